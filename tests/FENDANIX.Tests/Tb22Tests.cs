/*
 * Exercises the TB22 side of the launcher against a StandIn started with "--tb22". The shared
 * fixture writes that instance's server.ini, gets a link note from a second, FENDANIX StandIn, and
 * posts the grant, so tests can unlock with that note. The tests cover Watch outcomes on a clock
 * they drive, game folder picking, Run without and with an unlock, manifest signatures, download
 * size and hash checks, and the friend request flow. Tests that need an unlock call Unlock
 * themselves, because another test clears it with ForgetUnlock.
 */
namespace FENDANIX.Tests;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>One TB22 stand-in for the run: Tb22Server reads server.ini once per process, so it is written before
/// anything reads it (no other test class touches Tb22Server). Note is a real FENDANIX /tb22/link note.</summary>
public sealed class Tb22StandIn : IDisposable
{
    /// <summary>
    /// Tb22IniText from this instance becomes server.ini, so Tb22Server reads this instance's
    /// settings.
    /// </summary>
    public readonly StandIn Server = new StandIn("--tb22");
    public readonly string Note;

    public Tb22StandIn()
    {
        // The folder is created first because WriteAllText fails when its directory is missing.
        Directory.CreateDirectory(Tb22Paths.DataDir);
        File.WriteAllText(Tb22Paths.File("server.ini"), Server.Tb22IniText);
        // Only Note is kept from this instance, which is disposed when the block ends.
        using (var fendanix = new StandIn())
        {
            string session = (string)fendanix.Call("POST", "/launcher/v1/start").Json["token"];
            fendanix.Call("POST", "/stand-in/link");
            // The session token from start is passed as the fourth argument, after the link call
            // has been made.
            Note = (string)fendanix.Call("POST", "/launcher/v1/tb22/link", null, session).Json["token"];
        }
        // The grant is posted after Note exists, and Unlock depends on it.
        Server.Call("POST", "/stand-in/grant");
    }

    /// <summary>The launcher's role unlock (saved as alpha.bin), which the test's grant allows.</summary>
    public string Unlock()
    {
        // A failed UnlockNote fails the calling test here, so callers either get a token or stop.
        Assert.True(Tb22Api.UnlockNote(Note, out Tb22Unlock unlock).Ok);
        return unlock.Token;
    }

    /// <summary>
    /// Only Server needs disposing here, since the FENDANIX instance was disposed in the
    /// constructor.
    /// </summary>
    public void Dispose() => Server.Dispose();
}

/// <summary>
/// xUnit builds one Tb22StandIn for every test in this class and disposes it after the last one.
/// </summary>
public class Tb22Tests : IClassFixture<Tb22StandIn>
{
    readonly Tb22StandIn tb22;
    public Tb22Tests(Tb22StandIn tb22) { this.tb22 = tb22; }

    // The game shows up at appearAt and is gone at goneAt, on a clock that only the given sleep moves.
    [Theory]
    [InlineData(5000, long.MaxValue, Tb22Start.Started)]
    [InlineData(long.MaxValue, long.MaxValue, Tb22Start.NeverStarted)]
    [InlineData(5000, 12000, Tb22Start.ClosedEarly)]
    public void WatchReadsOnlyTheClockAndProcessItIsGiven(long appearAt, long goneAt, Tb22Start expected)
    {
        long now = 0;
        // Only the sleep delegate advances now. With appearAt 5000 and goneAt 12000, the check
        // turns true at 5000 and false again at 12000, which Watch reports as ClosedEarly.
        Tb22Start got = Tb22Play.Watch(() => now >= appearAt && now < goneAt, () => now, ms => now += ms, 120000, 20000);
        Assert.Equal(expected, got);
        // The two limits add up to 140000 ms, and up to 1000 ms beyond that is tolerated.
        Assert.True(now <= 120000 + 20000 + 1000, "watched past its limits: " + now);
    }

    [Fact]
    public void EachWatchOutcomeHasItsOwnNote()
    {
        var notes = Enum.GetValues(typeof(Tb22Start)).Cast<Tb22Start>().Select(Tb22Play.WatchNote).ToList();
        Assert.All(notes, n => Assert.False(string.IsNullOrEmpty(n)));
        // Equal counts mean no two outcomes share the same note text.
        Assert.Equal(notes.Count, notes.Distinct().Count());
    }

    [Fact]
    public void PickTakesOnlyAFolderWithTheGameAndFindReturnsIt()
    {
        string empty = TestData.Folder("no-2k22"), game = TestData.Folder("nba2k22");
        // An empty file named NBA2K22.exe is enough for Pick to accept the folder.
        File.WriteAllText(Path.Combine(game, "NBA2K22.exe"), "");
        Assert.Null(Tb22Game.Pick(empty));
        Assert.Equal(game, Tb22Game.Pick(game));
        // Find takes no argument, yet it must return this same folder.
        Assert.Equal(game, Tb22Game.Find());
    }

    [Fact]
    public void RunWithoutALiveUnlockIsLockedAndTouchesNothing()
    {
        // Clearing the unlock makes Run start locked, whatever earlier tests did.
        Tb22Api.ForgetUnlock();
        string game = TestData.Folder("nba2k22-locked");
        // The last delegate throws if Run tries to start the game, which fails the test.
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
            // This converts to base64url by trimming '=' and swapping '+' and '/'. A 64-byte P-256
            // signature gives 88 base64 characters, or 86 after trimming, matching the
            // 86-character value above.
            string sig = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string x = Convert.ToBase64String(p.Q.X), y = Convert.ToBase64String(p.Q.Y);
            Assert.True(Tb22Api.VerifyManifest(text, sig, x, y));
            // Changing a single character in the text makes the same signature fail.
            Assert.False(Tb22Api.VerifyManifest(text.Replace("\"1\"", "\"2\""), sig, x, y));
            // The launcher's own release key refuses what this key signed.
            Assert.False(Tb22Api.VerifyManifest(text, sig));
        }
    }

    // The stand-in signs with a key of its own; on Mono (no ECDsa) the check refuses everything. Either way, this message.
    [Fact]
    public void RunWithAGrantedUnlockStopsAtTheSignatureCheck()
    {
        tb22.Unlock();
        string game = TestData.Folder("nba2k22-unlocked");
        Assert.Equal("The TB22 client file failed its signature check. Nothing was installed.",
            Tb22Play.Run(game, _ => { }, out string after, _ => throw new InvalidOperationException("started")));
        Assert.Equal("unlocked", after);
        Assert.Empty(Directory.GetFiles(game));
    }

    [Fact]
    public void ADownloadIsKeptOnlyWhenItsSizeAndHashMatchTheManifest()
    {
        string alpha = tb22.Unlock();
        // The manifest comes as a JSON string inside the response, so it is deserialized a second
        // time.
        var served = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)tb22.Server.Call("GET", "/launcher/v1/alpha/manifest").Json["manifest"]);
        // JavaScriptSerializer returns arrays as ArrayList and objects as Dictionary. This takes
        // the first file entry.
        var file = (Dictionary<string, object>)((ArrayList)served["files"])[0];
        var m = new Tb22Manifest { Name = "winmm.dll", Sha256 = (string)file["sha256"], Url = (string)file["url"], Size = Convert.ToInt64(file["size"]) };
        Assert.Equal(m.Sha256, Tb22Game.Sha256(Tb22Api.Download(m, alpha, out string error)));
        const string refused = "The downloaded client file didn't match its fingerprint. Nothing was installed.";
        // A size off by one is refused with the same message. The size is then restored and the
        // hash alone is made wrong.
        m.Size++;
        Assert.Null(Tb22Api.Download(m, alpha, out error));
        Assert.Equal(refused, error);
        m.Size--; m.Sha256 = new string('0', 64);
        Assert.Null(Tb22Api.Download(m, alpha, out error));
        Assert.Equal(refused, error);
    }

    // A second TB22 account, unlocked the same way, finds the launcher's account by its code and asks to be friends.
    [Fact]
    public void Tb22FriendsListAndAcceptARequest()
    {
        tb22.Unlock();
        var social = new Tb22Social();
        string code = (string)((Dictionary<string, object>)social.Snapshot().Json["me"])["code"];
        // A second session on Server stands for the other TB22 account.
        string other = (string)tb22.Server.Call("POST", "/launcher/v1/start").Json["token"];
        string alpha = (string)tb22.Server.Call("POST", "/launcher/v1/alpha/unlock", "{\"note\":\"" + tb22.Note + "\"}", other).Json["token"];
        // A search by the launcher's code must return at least one result, and the first one is
        // used.
        var found = (Dictionary<string, object>)((ArrayList)tb22.Server.Call("GET", "/launcher/v1/social/search?q=" + code, null, other, alpha).Json["results"])[0];
        Assert.Equal(200, tb22.Server.Call("POST", "/launcher/v1/social/request", "{\"target\":\"" + found["id"] + "\"}", other, alpha).Status);

        // The request shows up as the first incoming entry in the launcher's snapshot.
        var incoming = (Dictionary<string, object>)((ArrayList)social.Snapshot().Json["incoming"])[0];
        ApiResult accepted = social.Command("accept", new Dictionary<string, object> { { "target", incoming["id"] } });
        Assert.True(accepted.Ok, accepted.Error);
        // After accepting, the first friend's name must match the requester's name.
        Assert.Equal(incoming["name"], ((Dictionary<string, object>)((ArrayList)social.Snapshot().Json["friends"])[0])["name"]);
    }
}
