namespace FENDANIX.Tests;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class Tb22Tests
{
    // The game shows up at appearAt and is gone at goneAt, on a clock that only the given sleep moves.
    [Theory]
    [InlineData(5000, long.MaxValue, Tb22Start.Started)]
    [InlineData(long.MaxValue, long.MaxValue, Tb22Start.NeverStarted)]
    [InlineData(5000, 12000, Tb22Start.ClosedEarly)]
    public void WatchReadsOnlyTheClockAndProcessItIsGiven(long appearAt, long goneAt, Tb22Start expected)
    {
        long now = 0;
        Tb22Start got = Tb22Play.Watch(() => now >= appearAt && now < goneAt, () => now, ms => now += ms, 120000, 20000);
        Assert.Equal(expected, got);
        Assert.True(now <= 120000 + 20000 + 1000, "watched past its limits: " + now);
    }

    [Fact]
    public void EachWatchOutcomeHasItsOwnNote()
    {
        var notes = Enum.GetValues(typeof(Tb22Start)).Cast<Tb22Start>().Select(Tb22Play.WatchNote).ToList();
        Assert.All(notes, n => Assert.False(string.IsNullOrEmpty(n)));
        Assert.Equal(notes.Count, notes.Distinct().Count());
    }

    [Fact]
    public void PickTakesOnlyAFolderWithTheGameAndFindReturnsIt()
    {
        string empty = TestData.Folder("no-2k22"), game = TestData.Folder("nba2k22");
        File.WriteAllText(Path.Combine(game, "NBA2K22.exe"), "");
        Assert.Null(Tb22Game.Pick(empty));
        Assert.Equal(game, Tb22Game.Pick(game));
        Assert.Equal(game, Tb22Game.Find());
    }

    [Fact]
    public void RunWithoutALiveUnlockIsLockedAndTouchesNothing()
    {
        string game = TestData.Folder("nba2k22-locked");
        Assert.NotNull(Tb22Play.Run(game, _ => { }, out string after, _ => throw new InvalidOperationException("started")));
        Assert.Equal("locked", after);
        Assert.Empty(Directory.GetFiles(game));
    }

    [Fact]
    public void ManifestSignatureHoldsOnlyForTheExactTextAndKey()
    {
        string text = "{\"dllVersion\":\"1\",\"files\":[]}";
        ECDsa key;
        // Mono has no ECDsa; there the check must refuse everything, never wave a manifest through.
        try { key = ECDsa.Create(ECCurve.NamedCurves.nistP256); }
        catch (NotImplementedException) { Assert.False(Tb22Api.VerifyManifest(text, new string('A', 86), Tb22Server.ReleaseKeyX, Tb22Server.ReleaseKeyY)); return; }
        using (key)
        {
            ECParameters p = key.ExportParameters(false);
            string sig = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string x = Convert.ToBase64String(p.Q.X), y = Convert.ToBase64String(p.Q.Y);
            Assert.True(Tb22Api.VerifyManifest(text, sig, x, y));
            Assert.False(Tb22Api.VerifyManifest(text.Replace("\"1\"", "\"2\""), sig, x, y));
            // The launcher's own release key refuses what this key signed.
            Assert.False(Tb22Api.VerifyManifest(text, sig));
        }
    }
}
