namespace FENDANIX.Tests;

using System.Collections.Generic;
using Xunit;

/// <summary>The launcher's own connection test and park pings against the stand-in server, under Mono (TLS 1.2).</summary>
public class StandInTests
{
    [Fact]
    public void SelfTestAndParkPingsReachTheStandInWithThePin()
    {
        using (var server = new StandIn())
        {
            var parks = new List<ParkInfo> { new ParkInfo { Id = "sunset", Name = "Sunset Beach", Host = "127.0.0.1", Port = server.Port } };
            var lines = SelfTest.Run(server.IniText, parks);
            Assert.All(lines, l => Assert.Equal("ok", l.State));
            Assert.Contains(lines, l => l.Text == "Server certificate matches");
            // A successful ping takes at least 1 ms and stays within the 3000 ms limit it was
            // given.
            Assert.InRange(SelfTest.RoundTripMs("127.0.0.1", server.Port, server.Pin, 3000), 1, 3000);
        }
    }

    [Fact]
    public void AWrongPinFailsTheCertificateAndThePing()
    {
        using (var server = new StandIn())
        {
            // Same length as the real pin, so only the value differs.
            string wrong = new string('0', 64);
            Assert.Contains(SelfTest.Run(server.IniText.Replace(server.Pin, wrong), null), l => l.State == "fail" && l.Text.StartsWith("Server certificate doesn't match"));
            // -1 is what a failed ping returns.
            Assert.Equal(-1, SelfTest.RoundTripMs("127.0.0.1", server.Port, wrong, 3000));
        }
    }
}
