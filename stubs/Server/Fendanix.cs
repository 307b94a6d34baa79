using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static StandIn.Program;

namespace StandIn;

/// <summary>The FENDANIX launcher API; Play, Name, Guard and SignIn are TB22's too.</summary>
public static class Fendanix
{
    public static void Map(WebApplication app)
    {
        On(app, "POST", "/start", r => new { token = Store.Start().Token }, auth: false);
        // An unknown bearer here is anonymous: the launcher doesn't recover a 401 on /status.
        On(app, "GET", "/status", r => Status(r.S), auth: false);
        On(app, "POST", "/discord/begin", r => Begin(r, "discord"));
        On(app, "POST", "/steam/begin", r => Begin(r, "steam"));
        On(app, "POST", "/discord/verify", r => Verify(r, "discord"));
        On(app, "POST", "/steam/verify", r => Verify(r, "steam"));
        On(app, "POST", "/discord/check", r => Status(r.S));
        On(app, "POST", "/play", r => Play(r, () => Status(r.S)));
        On(app, "POST", "/name", r => (object)Name(r) ?? Status(r.S));
        On(app, "POST", "/signout", r => { Leave(r.P, null); Store.Sessions.Remove(r.S.Token); Store.Change(); return new { ok = true }; });
        On(app, "GET", "/notice", r => new { notice = Notice(r.P) });
        On(app, "POST", "/notice/seen", r => { r.P.Seen.Add(r.Str("id")); return new { ok = true }; });
        On(app, "POST", "/tbguard/report", Guard);
        On(app, "POST", "/tb22/link", r => r.P.Account ? new { token = Note(r.P.Name) } : No(403, "no_account", "Sign in with Discord first."));
        On(app, "GET", "/clan", Clans.Get);
        On(app, "POST", "/clan/{arg}", Clans.Press);
        On(app, "GET", "/updates/latest", r => Latest(), auth: false);
        On(app, "GET", "/updates/{arg}.exe", r => Published.TryGetValue(r.Arg, out var f) && File.Exists(f)
            ? File.ReadAllBytes(f) : No(404, "no_release", "No such release."), auth: false);
    }

    // From the top: the launcher reads the first active play tier's index as the rank, 0 the front of the line.
    static readonly string[] Tiers = { "PlayNow 3", "PlayNow 2", "PlayNow 1", "TB+" };

    public static JsonObject Status(Session s)
    {
        var p = s?.P;
        bool linked = p != null && p.Discord != "";
        return (JsonObject)Node(new
        {
            players = new { online = Store.Parks.Sum(k => k.Players), cap = Store.Parks.Sum(k => k.Max) },
            queue = new { waiting = Store.Parks.Sum(k => k.Queue.Count), position = Store.Parks.Max(k => k.Queue.IndexOf(p) + 1) },
            servers = Store.Parks.Select(k => new
            {
                id = k.Id, name = k.Name, online = true, chosen = p?.Chosen == k, players = k.Players, max = k.Max, waiting = k.Queue.Count,
                position = k.Queue.IndexOf(p) + 1, full = k.Full, host = "127.0.0.1", port = Store.Port, region = k.Region,
            }),
            signedIn = p?.Account == true ? new { platform = p.Platform, id = p.PlatformId } : null,
            account = p?.Account == true ? new { name = p.Name, level = "Rookie 1", vc = 0, rep = 0, levelAt = 0, nextAt = 1000, nameChangeAt = p.NameChangeAt } : null,
            // A linked Discord account holds the community role; paid tiers are held only where a test set one.
            discord = new
            {
                required = true, linked, allowed = linked, name = linked ? p.Discord : null, role = linked ? "Member" : null,
                tier = linked && p.Tier != "" ? p.Tier : null, memberships = linked ? new[] { "Member" } : null,
                tiers = Tiers.Select(t => new { name = t, active = linked && p.Tier == t, play = t.StartsWith("PlayNow") }),
            },
            notice = p == null ? null : Notice(p),
        });
    }

    // One that leaves the game running counts as seen once sent: the launcher marks only those that close it.
    static object Notice(Player p) => Store.Notices.LastOrDefault(n => (n.To == "" || n.To == p.Name) && !p.Seen.Contains(n.Id)) is Notice n
        && (n.CloseGame || p.Seen.Add(n.Id))
        ? new { id = n.Id, code = n.Code, text = n.Text, at = n.At, closeGame = n.CloseGame } : null;

    // ---- sign-in: the stand-in plays the browser and calls the launcher's loopback port itself
    static object Begin(Req r, string how)
    {
        int port;
        if (how == "steam") { if (!int.TryParse(r.Str("port"), out port) || port < 1 || port > 65535) return No(400, "bad_port", "No return port was sent."); }
        else { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
        r.S.State = Token(); r.S.Code = Token();
        string back = Uri.EscapeDataString("http://127.0.0.1:" + port + "/" + how);
        string target = how == "discord" ? "/discord?code=" + r.S.Code + "&state=" + r.S.State
            : "/steam?openid.mode=id_res&openid.claimed_id=" + Uri.EscapeDataString("https://steamcommunity.com/openid/id/7656119" + RandomNumberGenerator.GetInt32(1000000000, int.MaxValue))
              + "&openid.response_nonce=" + r.S.Code + "&openid.return_to=" + back;
        _ = Task.Run(() => Browse(port, target));
        return how == "discord"
            ? new { url = "https://discord.com/oauth2/authorize?response_type=code&scope=identify&client_id=0&state=" + r.S.State + "&redirect_uri=" + back, port }
            : (object)new { url = "https://steamcommunity.com/openid/login?openid.mode=checkid_setup&openid.return_to=" + back };
    }

    /// <summary>The browser's part: the launcher binds its port only after it has the address, so this retries.</summary>
    static async Task Browse(int port, string target)
    {
        for (var until = DateTime.UtcNow.AddMinutes(2); DateTime.UtcNow < until; await Task.Delay(100))
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, port);
                var stream = tcp.GetStream();
                await stream.WriteAsync(Encoding.ASCII.GetBytes("GET " + target + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nConnection: close\r\n\r\n"));
                string line = await new StreamReader(stream).ReadLineAsync(new CancellationTokenSource(5000).Token);
                if (line != null && line.Contains(" 200 ")) return;
            }
            catch (Exception e) when (e is SocketException or IOException or OperationCanceledException) { }
    }

    static object Verify(Req r, string how)
    {
        var q = System.Web.HttpUtility.ParseQueryString(r.Str("query"));
        bool ok = r.S.Code != null && (how == "discord" ? q["code"] == r.S.Code && q["state"] == r.S.State
            : q["openid.mode"] == "id_res" && q["openid.response_nonce"] == r.S.Code);
        if (!ok) return No(400, "bad_sign_in", "The sign-in didn't match. Try again.");
        r.S.Code = r.S.State = null;
        SignIn(r.S, how, how == "steam" ? q["openid.claimed_id"]?.Split('/').Last() : null);
        return Status(r.S);
    }

    /// <summary>Makes the session's player an account (a new one, with a name of its own) or links Discord to it.</summary>
    public static void SignIn(Session s, string how, string id = null)
    {
        var p = s.P;
        if (!p.Account) { p.Name = Store.NewName(); Store.Players.Add(p); Clans.Join(p); }
        if (how == "discord") p.Discord = p.Name.ToLowerInvariant();
        if (how != "discord" || p.Platform == "") { p.Platform = how; p.PlatformId = id ?? (Now << 22 | (long)RandomNumberGenerator.GetInt32(1 << 22)).ToString(); }
        Store.Change();
    }

    // ---- play: admitted while the park has room, else in its line; PlayNow tiers go ahead of the rest
    public static object Play(Req r, Func<JsonObject> snapshot)
    {
        var p = r.P;
        if (!p.Account) return No(403, "sign_in", "Sign in with Discord to play.");
        foreach (var q in Store.Parks) q.Queue.RemoveAll(x => Now - x.SeenAt > 60000);   // lines left
        string id = r.Str("server");
        var k = id == "" ? p.Chosen ?? Store.Parks.OrderBy(x => x.Full).ThenBy(x => x.Queue.Count).First() : Store.Parks.Find(x => x.Id == id);
        if (k == null) return No(404, "no_server", "That park isn't there any more.");
        Leave(p, k);
        p.Chosen = k;
        var reply = new { kind = "ticket", ticket = Token(), reserved = true, server = k.Id, message = (string)null, queued = false, queue = (object)null };
        if (!k.Seated.Contains(p))
        {
            bool paid = p.Tier.StartsWith("PlayNow");
            if (!k.Queue.Contains(p)) k.Queue.Insert(paid ? k.Queue.Count(x => x.Tier.StartsWith("PlayNow")) : k.Queue.Count, p);
            int at = k.Queue.IndexOf(p) + 1;
            if (at > k.Max - k.Players)
                reply = new { kind = "queue", ticket = (string)null, reserved = false, server = k.Id, message = "#" + at + " in line for " + k.Name + ".",
                    queued = true, queue = (object)new { position = at, waiting = k.Queue.Count } };
            else
            {
                k.Queue.Remove(p); k.Seated.Add(p);
                foreach (var j in Social.Joins.Where(j => j.Who == p && j.Park == k && j.State == "waiting")) { j.State = "joined"; j.Message = "Joined " + j.Target.Name + " on " + k.Name + "."; }
            }
        }
        Store.Change();
        var o = snapshot();
        foreach (var kv in (JsonObject)Node(reply)) o[kv.Key] = kv.Value?.DeepClone();
        return o;
    }

    /// <summary>Gives up the player's seat and place in line everywhere but in keep.</summary>
    public static void Leave(Player p, Park keep)
    {
        foreach (var k in Store.Parks.Where(k => k != keep)) { k.Seated.Remove(p); k.Queue.Remove(p); }
    }

    /// <summary>null when the name was taken on, else the refusal.</summary>
    public static Reply Name(Req r)
    {
        string n = r.Str("name").Trim();
        if (r.P.Fendanix != "") return No(403, "linked", "Your name comes from FENDANIX. Change it there.");
        if (!r.P.Account) return No(403, "sign_in", "Sign in first.");
        if (!Regex.IsMatch(n, "^[A-Za-z0-9 ]{3,16}$")) return No(400, "bad_name", "Use 3 to 16 letters, numbers or spaces.");
        if (Store.Named(n) is Player other && other != r.P) return No(409, "taken", "That name is taken.");
        if (r.P.NameChangeAt > Now) return No(429, "too_soon", "You can change your name once a week.");
        r.P.Name = n; r.P.NameChangeAt = Now + 7 * 86400000L;
        Store.Change();
        return null;
    }

    /// <summary>Keeps the last 100 reports of a player; one over the size limit is refused with 413.</summary>
    public const int ReportLimit = 64 * 1024;
    public static object Guard(Req r)
    {
        if (r.Size > ReportLimit) return No(413, "too_large", "The report is too large.");
        if (r.Body == null) return No(400, "bad_report", "The report isn't JSON.");
        r.P.Reports.Add(r.Body);
        if (r.P.Reports.Count > 100) r.P.Reports.RemoveAt(0);
        return new { accepted = true, action = "none" };
    }

    // ---- the note FENDANIX gives for TB22: the account's name and an expiry, signed with a key derived from
    // server.key, so that the TB22 stand-in (another process) can check it.
    static byte[] NoteKey => SHA256.HashData(File.ReadAllBytes(Path.Combine(Folder, "server.key")));
    static string Note(string name)
    {
        string body = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(name + "\n" + (Now + 600000)));
        return body + "." + Base64Url.EncodeToString(HMACSHA256.HashData(NoteKey, Encoding.ASCII.GetBytes(body)));
    }
    /// <summary>The name in a note, or null when it isn't one of ours or has run out.</summary>
    public static string NoteName(string note)
    {
        string[] part = note.Split('.');
        try
        {
            if (part.Length != 2 || !CryptographicOperations.FixedTimeEquals(Base64Url.DecodeFromChars(part[1]), HMACSHA256.HashData(NoteKey, Encoding.ASCII.GetBytes(part[0])))) return null;
            string[] t = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(part[0])).Split('\n');
            return long.Parse(t[1]) > Now ? t[0] : null;
        }
        catch (FormatException) { return null; }
    }

    // ---- updates: the newest .exe in the --updates folder. Its version is its assembly version in three parts,
    // as the launcher's Program.Version (its file version for an exe that isn't .NET). A release is downloaded by
    // the hash /updates/latest announced, with the file's bytes as they are then.
    static readonly Dictionary<string, string> Published = new();
    static object Latest()
    {
        var f = Updates == null ? null : new DirectoryInfo(Updates).GetFiles("*.exe").OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault();
        if (f == null) return No(404, "no_release", "No release is published.");
        string sha = Hex(SHA256.HashData(File.ReadAllBytes(f.FullName))), version;
        Published[sha] = f.FullName;
        try { version = AssemblyName.GetAssemblyName(f.FullName).Version.ToString(3); }
        catch (BadImageFormatException) { version = FileVersionInfo.GetVersionInfo(f.FullName).FileVersion ?? ""; }
        return new { version, required = false, sha256 = sha };
    }
}
