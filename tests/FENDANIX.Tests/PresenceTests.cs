namespace FENDANIX.Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

/// <summary>DiscordPresence against a stand-in Discord side on a loopback socket.</summary>
public class PresenceTests
{
    // The Discord side: accepts the launcher, answers each frame with READY or a reply, and hands
    // back what it received.
    sealed class FakeDiscord : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Open reads it back from LocalEndpoint.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        TcpClient accepted;
        Stream side;
        public int Opened, Pipe = -1;

        public FakeDiscord() { listener.Start(); }

        /// <summary>
        /// Stands in for opening pipe n; counting calls and keeping n lets the test check
        /// reconnects and that `pipe = 3` was used.
        /// </summary>
        public Stream Open(int n)
        {
            Opened++;
            Pipe = n;
            return new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port).GetStream();
        }

        /// <summary>
        /// A frame is an 8-byte head, op at offset 0 and body length at 4 in BitConverter's byte
        /// order, then UTF-8 JSON. Every frame, handshake included, gets an op 1 READY back.
        /// </summary>
        public (int op, string json) Next()
        {
            if (side == null)
            {
                var accept = listener.AcceptTcpClientAsync();
                // Bounded, so a launcher that never connects fails the test instead of hanging it.
                Assert.True(accept.Wait(15000), "the launcher did not connect");
                accepted = accept.Result;
                side = accepted.GetStream();
                // A frame that never comes throws after 5 seconds rather than hanging.
                side.ReadTimeout = 5000;
            }
            byte[] head = Fill(8), body = Fill(BitConverter.ToInt32(head, 4));
            string json = Encoding.UTF8.GetString(body);
            byte[] reply = Encoding.UTF8.GetBytes("{\"evt\":\"READY\"}");
            side.Write(BitConverter.GetBytes(1), 0, 4);
            side.Write(BitConverter.GetBytes(reply.Length), 0, 4);
            side.Write(reply, 0, reply.Length);
            return (BitConverter.ToInt32(head, 0), json);
        }

        // True when nothing more arrives within a short while.
        public bool Quiet() { return !accepted.Client.Poll(700000, SelectMode.SelectRead); }

        byte[] Fill(int length)
        {
            var buffer = new byte[length];
            for (int at = 0; at < length;)
            {
                int got = side.Read(buffer, at, length - at);
                // Zero bytes means the launcher closed the connection; throwing keeps a short
                // frame from being read as zeros.
                if (got == 0) throw new EndOfStreamException();
                at += got;
            }
            return buffer;
        }

        // Discord goes away: the next connection is accepted afresh.
        public void Drop() { side.Dispose(); side = null; }

        public void Dispose() { listener.Stop(); if (side != null) side.Dispose(); }
    }

    static PresenceInputs Inputs(string ini, string place)
    {
        return new PresenceInputs
        {
            Enabled = true,
            Config = PresenceConfig.Parse(PresenceConfig.BuiltIn(), ini),
            Here = new Dictionary<string, object> { { "kind", "park" }, { "inGame", true }, { "placeKey", place }, { "serverName", "East" } },
        };
    }

    [Fact]
    public void SendsTheActivityOncePerChangeAndClearsIt()
    {
        using var discord = new FakeDiscord();
        using var presence = new DiscordPresence(() => true, "discord-ipc-", discord.Open);
        presence.Start();
        var park = Inputs("[discord]\napplication_id = 123456789012345678\npipe = 3", "BEACH");
        presence.Update(park);
        var hello = discord.Next();
        // After each connect the first frame is op 0, carrying the application id from the ini.
        Assert.Equal((0, "{\"v\":1,\"client_id\":\"123456789012345678\"}"), hello);
        var set = discord.Next();
        Assert.Equal(1, set.op);
        Assert.Contains("\"cmd\":\"SET_ACTIVITY\"", set.json);
        Assert.Contains("\"details\":\"Park · East\"", set.json);
        Assert.Contains("\"large_image\":\"logo\"", set.json);

        // Only the player count changed: not part of the key, so nothing is sent.
        park.Here["players"] = 4L;
        presence.Update(park);
        Assert.True(discord.Quiet());
        Assert.StartsWith("connected", presence.Status);

        presence.Update(Inputs("[discord]\napplication_id = 123456789012345678", "CAGES"));
        Assert.Contains("\"details\":\"Cages · East\"", discord.Next().json);

        discord.Drop();
        // Gives the launcher time to find the connection closed before the next Update.
        System.Threading.Thread.Sleep(200);
        presence.Update(park);
        Assert.Equal(0, discord.Next().op);
        Assert.Contains("Park · East", discord.Next().json);

        park.Enabled = false;
        presence.Update(park);
        // Turning presence off sends an empty activity rather than just closing; two opens are the
        // first connect and the one after the drop.
        Assert.Contains("\"activity\":null", discord.Next().json);
        Assert.Equal((2, 3), (discord.Opened, discord.Pipe));
    }

    [Fact]
    public void DryRunLogsAndNoApplicationIdIsOff()
    {
        using var discord = new FakeDiscord();
        using var presence = new DiscordPresence(() => true, "discord-ipc-", discord.Open);
        presence.Start();
        var lines = new List<string>();
        // Set back to null in finally so later tests don't write into this list.
        PresenceLog.Echo = lines.Add;
        try
        {
            presence.Update(Inputs("[discord]\napplication_id = 123456789012345678\n[debug]\ndry_run = 1", "BEACH"));
            Assert.Contains(lines, l => l.Contains("dry run: {") && l.Contains("Park · East"));
            Assert.StartsWith("dry run", presence.Status);

            // No application id in the ini turns presence off.
            presence.Update(Inputs("", "CAGES"));
            Assert.StartsWith("off", presence.Status);
            System.Threading.Thread.Sleep(300);
            // Neither dry run nor off opened a connection.
            Assert.Equal(0, discord.Opened);
        }
        finally { PresenceLog.Echo = null; }
    }
}
