using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static StandIn.Program;

namespace StandIn;

/// <summary>TB22's API (--tb22). Its alpha unlock is an access key the stand-in doesn't have: every password is
/// wrong, and the unlock through the FENDANIX role is refused unless a test granted it (/stand-in/grant). The
/// manifest is signed with a key made at start, so the launcher's fixed release key refuses it, as it must.</summary>
public static class Tb22Api
{
    public static bool Granted;
    static readonly Dictionary<string, long> Unlocks = new();   // alpha token → expiresAt
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly byte[] Dll = Encoding.ASCII.GetBytes("TB22 winmm.dll stand-in: the real file is native code built elsewhere.\n");
    static readonly string Sha = Hex(SHA256.HashData(Dll));

    public static bool Live(string alpha) => Unlocks.TryGetValue(alpha, out long until) && until > Now;

    public static void Map(WebApplication app)
    {
        On(app, "POST", "/start", r => new { token = Store.Start().Token }, auth: false);
        On(app, "GET", "/alpha/status", r => new
        {
            online = true, open = true, roleUnlock = true, passwordUnlock = true, players = Store.Parks.Sum(k => k.Players),
            capacity = Store.Parks.Sum(k => k.Max), message = "", build = new { server = "stand-in", dll = "0.0.0", minDll = 1, launcherMin = "1.0.0" },
        }, auth: false);
        On(app, "POST", "/alpha/unlock", Unlock);
        On(app, "POST", "/alpha/logout", r => { Unlocks.Remove(r.Http.Request.Headers["X-TB22-Alpha"].ToString()); return new { ok = true }; });
        On(app, "GET", "/alpha/manifest", r => Manifest(), auth: false);
        On(app, "GET", "/alpha/files/{arg}/winmm.dll", r => r.Arg == Sha ? Dll : No(404, "no_file", "That file isn't here."), alpha: true);
        On(app, "POST", "/play", r => Fendanix.Play(r, () => new()), alpha: true);
        On(app, "POST", "/tbguard/report", Fendanix.Guard, alpha: true);
        On(app, "POST", "/name", r => (object)Fendanix.Name(r) ?? new { ok = true }, alpha: true);
        On(app, "POST", "/fendanix/link", Link, alpha: true);
    }

    static object Unlock(Req r)
    {
        if (r.Body?["note"] != null)
        {
            if (!Granted || r.Str("note") == "") return No(403, "not_allowed", "Your FENDANIX access doesn't include TB22 yet.");
            string token = Token(); long until = Now + 24 * 3600000L;
            Unlocks[token] = until;
            return new { token, expiresAt = until };
        }
        r.S.Attempts = Math.Max(0, r.S.Attempts - 1);
        return new Reply(403, new { error = "wrong_password", attemptsLeft = r.S.Attempts, message = "Wrong password." });
    }

    static object Manifest()
    {
        string text = JsonSerializer.Serialize(new
        {
            dllVersion = "0.0.0", minDll = 1,
            files = new[] { new { name = "winmm.dll", sha256 = Sha, url = "/launcher/v1/alpha/files/" + Sha + "/winmm.dll", size = Dll.Length } },
        });
        return new { manifest = text, sig = Base64Url.EncodeToString(Key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256)) };
    }

    /// <summary>Takes the FENDANIX name from FENDANIX's note; the name is FENDANIX's from then on.</summary>
    static object Link(Req r)
    {
        string name = Fendanix.NoteName(r.Str("token"));
        if (name == null) return No(403, "bad_note", "FENDANIX's note didn't check out. Try again.");
        r.P.Name = r.P.Fendanix = name;
        Store.Change();
        return new { ok = true };
    }
}
