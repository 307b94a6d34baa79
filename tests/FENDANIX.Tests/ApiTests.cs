namespace FENDANIX.Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>One stand-in server for the class; the launcher's Api is configured with its ini text, as Program does.</summary>
public sealed class ApiServer : IDisposable
{
    public readonly StandIn Server = new StandIn();
    public ApiServer() => Api.Configure(Server.IniText);
    public void Dispose() => Server.Dispose();
}

/// <summary>The launcher's account, play, friends, clan, notice and guard jobs through Api against the stand-in.</summary>
public class ApiTests : IClassFixture<ApiServer>
{
    readonly StandIn server;
    public ApiTests(ApiServer fixture) { server = fixture.Server; }

    static string SessionFile => Path.Combine(Paths.DataDir, "session.bin");
    /// <summary>The bearer token the launcher keeps in session.bin.</summary>
    static string Token() => Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), null, DataProtectionScope.CurrentUser)).Split('\n')[1];
    static List<Dictionary<string, object>> Rows(Dictionary<string, object> json, string key) => SocialHub.Rows(json, key);

    /// <summary>Discord sign-in as the Account page runs it. Mono 6.8 on Linux can't shell-open the address (it finds
    /// xdg-open but never runs it: its handler fallback is unreachable there), so DiscordLink ends with its error after
    /// it read the stand-in's begin answer; the test-only link call then does what the browser's callback would.</summary>
    void SignIn()
    {
        var r = Api.DiscordLink(() => false);
        if (r.Error == null) return;
        Assert.Equal("Discord linking didn't finish. Try again.", r.Error);
        // Only this one error message is accepted; any other failure fails the test at the line
        // above.
        server.Call("POST", "/stand-in/link");
    }

    /// <summary>The launcher's status, signed in first where it isn't.</summary>
    StatusInfo Linked()
    {
        // A null status counts as not linked, so sign-in runs.
        if (Api.Status()?.DiscordLinked != true) SignIn();
        return Api.Status();
    }

    [Fact]
    public void DiscordSignInGivesAnAccountWithTheCommunityRole()
    {
        Api.SignOut();
        Assert.False(Api.Status().DiscordAllowed);
        SignIn();
        var s = Api.Status();
        Assert.True(s.DiscordRequired && s.DiscordLinked && s.DiscordAllowed);
        Assert.Equal("Member", s.DiscordRole);
        Assert.Equal("discord", s.Platform);
        Assert.NotEqual("", s.Account.Name);
    }

    [Fact]
    public void StatusListsTheParksAtTheServersAddress()
    {
        var s = Api.PublicStatus();
        Assert.Equal(new[] { "sunset", "oldtown", "rivet" }, s.Servers.Select(p => p.Id));
        Assert.All(s.Servers, p => Assert.Equal("127.0.0.1:" + server.Port, p.Host + ":" + p.Port));
        // The online total must equal the sum of the parks' player counts.
        Assert.Equal(s.Servers.Sum(p => p.Players), s.Online);
    }

    [Fact]
    public void PlayHandsTheTicketToTheGameFolderAndTakesASeat()
    {
        string name = Linked().Account.Name, game = TestData.Folder("game");
        var r = Api.PreparePlay(game, () => false, "rivet");
        Assert.Equal("ticket", r.Kind);
        string handOff = File.ReadAllText(Path.Combine(game, Installer.TicketFileName));
        Assert.Equal(name, Ini.Get(handOff, "display_name"));
        // The ticket must be 43 characters of letters, digits, '_' and '-'. For example, 32 bytes
        // in unpadded base64url come to 43 such characters.
        Assert.Matches(@"^[\w-]{43}$", File.ReadAllText(Ini.Get(handOff, "ticket_file")));
        // This holds only while no other test in the class seats a player in rivet.
        Assert.Equal(1, r.Status.Servers.Find(p => p.Id == "rivet").Players);
    }

    [Fact]
    public void AFullParkQueuesWithAPosition()
    {
        Linked();
        string game = TestData.Folder("game");
        // Setting sunset's outside count to 20 is what this test relies on to make the park full.
        // The launcher's player is then first and only in the line.
        server.Call("POST", "/stand-in/park", "{\"id\":\"sunset\",\"players\":20}");
        var r = Api.PreparePlay(game, () => false, "sunset");
        Assert.True(r.Queued);
        Assert.Equal(1, r.Position);
        Assert.Equal(1, r.Waiting);
        // A queued play must not leave a ticket in the game folder.
        Assert.False(File.Exists(Path.Combine(game, Installer.TicketFileName)));
    }

    [Fact]
    public void SignOutDropsTheSessionHereAndOnTheServer()
    {
        Linked();
        string token = Token();
        Api.SignOut();
        Assert.False(File.Exists(SessionFile));
        Assert.Null(Api.Status().Account);
        // The old token must no longer carry an account on the server, not just be gone locally.
        Assert.False(server.Call("GET", "/launcher/v1/status", bearer: token).Json.ContainsKey("account"));
    }

    [Fact]
    public void ADroppedSessionIsReplacedAndTheCallRepeated()
    {
        Linked();
        string token = Token();
        // The server drops its sessions. CheckDiscord must then start a new session and repeat the
        // call without reporting an error.
        server.Call("POST", "/stand-in/forget");
        var r = Api.CheckDiscord();
        Assert.Null(r.Error);
        Assert.False(r.Status.DiscordLinked);   // a new session, not signed in yet
        Assert.NotEqual(token, Token());
    }

    [Fact]
    public void AFriendRequestAcceptedByTheOtherAccountShowsInBothSnapshots()
    {
        string me = Linked().Account.Name;
        // A second session started straight on the server, beside the launcher's own.
        string other = (string)server.Call("POST", "/launcher/v1/start").Json["token"];
        server.Call("POST", "/stand-in/link");
        var them = (string)((Dictionary<string, object>)server.Call("GET", "/launcher/v1/status", bearer: other).Json["account"])["name"];
        var found = Rows(Api.SocialSearch(them).Json, "results").Single();
        // The request targets the id that search returned, not the name.
        var sent = Api.Social("request", new Dictionary<string, object> { { "target", found["id"] } });
        Assert.Equal(them, Rows(sent.Json, "outgoing").Single()["name"]);
        var asked = Rows(server.Call("GET", "/launcher/v1/social/snapshot", bearer: other).Json, "incoming").Single();
        Assert.Equal(me, asked["name"]);
        // The other account accepts by the requester's id taken from its own incoming list.
        server.Call("POST", "/launcher/v1/social/accept", "{\"target\":\"" + asked["id"] + "\"}", other);
        Assert.Equal(them, Rows(Api.SocialSnapshot().Json, "friends").Single()["name"]);
        Assert.Equal(me, Rows(server.Call("GET", "/launcher/v1/social/snapshot", bearer: other).Json, "friends").Single()["name"]);
    }

    [Fact]
    public void AClanCheckInIsTakenForTheOpenWar()
    {
        Linked();
        var war = ClanText.Parse(Api.Clan().Json).War;
        // This relies on the seeded open war being in its check-in hour while the test runs.
        Assert.True(war.CanCheckIn && !war.CheckedIn);
        var r = Api.ClanPress("checkin", war.Id);
        Assert.True(r.Ok);
        Assert.True(ClanText.Parse(r.Json).War.CheckedIn);
    }

    [Fact]
    public void ANoticeIsReadAndMarkedSeen()
    {
        server.Call("POST", "/stand-in/notice", "{\"code\":\"afk_kick\",\"text\":\"You were idle.\",\"closeGame\":true}");
        var n = Api.Notice();
        Assert.Equal("afk_kick", n.Code);
        Assert.Equal("You were idle.", n.Text);
        Assert.True(n.CloseGame);
        Api.NoticeSeen(n.Id);
        Assert.Null(Api.Notice());
    }

    [Fact]
    public void AGuardReportIsDeliveredAndOneTooLargeIsSentAgainWithoutDetails()
    {
        // 70000 characters of process details make the report too large to deliver whole.
        var proc = new Dictionary<string, object> { { "processes", new[] { "NBA2K21.exe" } }, { "processDetails", new string('x', 70000) } };
        Assert.Equal("none", Api.SendGuardReport(new Dictionary<string, object> { { "seq", 1 }, { "proc", proc } }));
        // The retry removes processDetails from the caller's own dictionary.
        Assert.False(proc.ContainsKey("processDetails"));
    }
}
