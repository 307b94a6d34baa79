using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace FENDANIX
{
    // TB22, the cloud copy of the game.
    //
    // This launcher only ever talks to one address, checks that the certificate on
    // the other end is the one that was baked in here, and checks the file list it
    // installs from against a signature made with a key that never left its makers.
    //
    // The order going in is: reach the server, fetch the manifest, verify it, download
    // winmm.dll, fingerprint it, then install. Nothing else has to get lucky.

    public static class Tb22Api
    {
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        static readonly object Gate = new object();
        static string session;

        // The connect timeout, one number on its own because "why is the launcher
        // asleep" has only one place to look. The total is kept separately so the
        // day they want to differ it is one edit.
        public const int ConnectMs = 5000;
        public const int TotalMs = 10000;
        const long MaxFile = 32L * 1024 * 1024;

        // When a call last got an answer of any kind, a rejection counts. Set from
        // the call's worker thread and read from whichever thread is about to open
        // a socket, so it has to go round Interlocked rather than read as a bare
        // long, which on x86 can be torn.
        static long answeredAt;

        // The launcher's clock, in Unix milliseconds.
        public static long NowMs() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

        // The address a cached session is bound to, looked up at each use rather
        // than captured. A session saved against an old address must not dial a
        // new one.
        static string Where { get { return Tb22Server.Host + ":" + Tb22Server.Port; } }

        // The server's JSON, read without trusting it to be the right shape. Every
        // getter in this file says what type it wants back and falls back to a
        // default instead of throwing.
        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            // A missing or null value reads as "", never null.
            return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }

        static long Num(Dictionary<string, object> d, string k, long def)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) { return def; }
            // A value that won't convert falls back to def. A JSON number like 3.7 is rounded,
            // giving 4.
            try { return Convert.ToInt64(v); } catch { return def; }
        }

        static bool Flag(Dictionary<string, object> d, string k)
        {
            object v;
            // Only a real JSON true counts. The string "true" or the number 1 reads as false.
            return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        // --- keeping the session where the running copy can still see it -------
        static string Load(string name)
        {
            try
            {
                string[] cached = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Tb22Paths.File(name)), null, DataProtectionScope.CurrentUser)).Split('\n');
                // The first line records the address the file was saved against. If it differs
                // from the current one, the cache is ignored instead of being sent to a new host.
                return cached.Length >= 2 && cached[0] == Where ? string.Join("\n", cached.Skip(1)) : null;
            }
            catch { return null; }
        }

        static void Save(string name, string value)
        {
            try
            {
                if (value == null) { File.Delete(Tb22Paths.File(name)); return; }
                Directory.CreateDirectory(Tb22Paths.DataDir);
                File.WriteAllBytes(Tb22Paths.File(name), ProtectedData.Protect(Encoding.UTF8.GetBytes(Where + "\n" + value), null, DataProtectionScope.CurrentUser));
            }
            catch { }
        }

        public static Tb22Unlock LoadUnlock()
        {
            string u = Load("alpha.bin");
            Tb22Unlock r = new Tb22Unlock();
            if (u == null) { return r; }
            string[] p = u.Split('\n');
            long t;
            // The saved unlock is used only if it is exactly two lines: a 43-character token and a
            // parseable number. Anything else yields an empty unlock.
            if (p.Length == 2 && Regex.IsMatch(p[0], @"^[\w-]{43}$") && long.TryParse(p[1], out t)) { r.Token = p[0]; r.ExpiresAt = t; }
            return r;
        }

        static void SaveUnlock(Tb22Unlock u)
        {
            Save("alpha.bin", u == null ? null : u.Token + "\n" + u.ExpiresAt);
        }

        public static void ForgetUnlock()
        {
            SaveUnlock(null);
        }

        // Enough of the way in for a call about to be made, without making one. If
        // the last one to get an answer was within the minute, the address still
        // works. Otherwise a plain TCP connect is tried, bounded by ConnectMs.
        static bool Reachable()
        {
            // An answer within the last 60000 ms skips the probe. Failures reset answeredAt to 0,
            // so the next call always probes again.
            if (NowMs() - Interlocked.Read(ref answeredAt) < 60000) { return true; }
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    IAsyncResult wait = tcp.BeginConnect(Tb22Server.Host, Tb22Server.Port, null, null);
                    // If the connect has not finished within ConnectMs, the attempt is abandoned
                    // and the client is disposed by the using block.
                    if (!wait.AsyncWaitHandle.WaitOne(ConnectMs)) { return false; }
                    tcp.EndConnect(wait);
                    return true;
                }
            }
            catch { return false; }
        }

        static readonly RemoteCertificateValidationCallback Pinned = delegate (object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            if (cert == null) { return false; }
            using (SHA256 sha = SHA256.Create())
            { return BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", "").ToLowerInvariant() == Tb22Server.Pin; }
        };

        static Tb22Reply Call(string method, string path, byte[] body, bool withSession, string alpha, int totalMs = TotalMs)
        {
            Tb22Reply r = new Tb22Reply();
            // OR-ing adds TLS 1.2 without switching off any protocol already enabled process-wide.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            if (ServicePointManager.DefaultConnectionLimit < 8) { ServicePointManager.DefaultConnectionLimit = 8; }
            if (!Reachable()) { r.Message = "Server offline. Try again soon."; return r; }

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://" + Where + path);
                req.Method = method;
                req.Timeout = totalMs;
                req.ReadWriteTimeout = totalMs;
                req.Proxy = null;
                // Redirects are not followed, so a request never leaves the pinned address. A 3xx
                // comes back as its own status.
                req.AllowAutoRedirect = false;
                req.KeepAlive = true;
                req.ServerCertificateValidationCallback = Pinned;
                req.UserAgent = "TBHub/" + typeof(Tb22Api).Assembly.GetName().Version + " TB22";
                string held;
                lock (Gate) { held = session; }
                if (withSession && held != null) { req.Headers["Authorization"] = "Bearer " + held; }
                if (!string.IsNullOrEmpty(alpha)) { req.Headers["X-TB22-Alpha"] = alpha; }
                if (body != null)
                {
                    req.ContentType = "application/json";
                    req.ContentLength = body.Length;
                    using (Stream o = req.GetRequestStream()) { o.Write(body, 0, body.Length); }
                }

                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException e)
                {
                    resp = e.Response as HttpWebResponse;
                    if (resp == null)
                    {
                        // With no response at all, the address is treated as unknown again. A
                        // TrustFailure means the pin check refused the certificate.
                        Interlocked.Exchange(ref answeredAt, 0);
                        r.Message = e.Status == WebExceptionStatus.TrustFailure ? "The server's certificate didn't match. Don't play until this is fixed." : "The server didn't answer in time. Try again.";
                        return r;
                    }
                }
                // Any HTTP answer, a rejection included, marks the address as recently reachable.
                Interlocked.Exchange(ref answeredAt, NowMs());

                using (resp)
                using (MemoryStream ms = new MemoryStream())
                {
                    r.Status = (int)resp.StatusCode;
                    Stream s = resp.GetResponseStream();
                    byte[] chunk = new byte[65536];
                    int n; long total = 0;
                    while ((n = s.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        total += n;
                        // Reading stops once the body passes MaxFile, 33554432 bytes, so an
                        // oversized reply is never buffered whole. Status 0 makes the reply a
                        // failure.
                        if (total > MaxFile) { r.Status = 0; r.Message = "The server sent more than expected."; return r; }
                        ms.Write(chunk, 0, n);
                    }
                    byte[] data = ms.ToArray();
                    string type = resp.ContentType ?? "";
                    // Only a JSON content type is parsed. JSON that fails to parse leaves Json
                    // null and Message "". Any other content type is kept as raw bytes.
                    if (type.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                    { try { r.Json = Js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data)); } catch { r.Json = null; } r.Message = Str(r.Json, "message"); }
                    else { r.Bytes = data; }
                }
                // Every failed reply carries some message, falling back to the status number.
                if (!r.Ok && r.Message == "") { r.Message = "The server said no (" + r.Status + ")."; }
                return r;
            }
            catch (Exception)
            {
                Interlocked.Exchange(ref answeredAt, 0);
                r.Status = 0;
                r.Message = "Couldn't reach the server. Check your connection.";
                return r;
            }
        }

        static byte[] JsonBody(Dictionary<string, object> d) { return Encoding.UTF8.GetBytes(Js.Serialize(d)); }

        // A session is taken once and kept on disk for the next start. 10 seconds
        // matches the rest of these calls.
        static bool EnsureSession()
        {
            // Loading and checking happen under one lock, so two threads don't both read the
            // cache. The network call itself runs outside the lock.
            lock (Gate) { if (session == null) { session = Load("session.bin"); } if (session != null) { return true; } }
            Tb22Reply r = Call("POST", "/launcher/v1/start", null, false, null, Tb22Api.TotalMs);
            string t = Str(r.Json, "token");
            // The token must be 20 to 100 word or dash characters. Anything else is not stored.
            if (!r.Ok || !Regex.IsMatch(t, @"^[\w-]{20,100}$")) { return false; }
            lock (Gate) { session = t; Save("session.bin", t); }
            return true;
        }

        static Tb22Reply Authed(string method, string path, byte[] body, string alpha, int totalMs = TotalMs)
        {
            if (!EnsureSession()) { return new Tb22Reply { Message = "Server offline. Try again soon." }; }
            Tb22Reply r = Call(method, path, body, true, alpha, totalMs);
            // A server restart forgets the session. There is no UI for it, so the
            // launcher quietly takes a new one and tries again once.
            if (r.Status == 401 && r.Code == "no_session")
            {
                // The dead session is dropped from memory and from disk before a new one is taken,
                // so a restart cannot pick it up again.
                lock (Gate) { session = null; Save("session.bin", null); }
                // If no new session can be had, the original 401 reply is returned unchanged.
                if (!EnsureSession()) { return r; }
                r = Call(method, path, body, true, alpha, totalMs);
            }
            return r;
        }

        public static ApiResult Friends(string method, string path, Dictionary<string, object> body, int totalMs = TotalMs)
        {
            Tb22Reply r = Authed(method, "/launcher/v1" + path, body == null ? null : JsonBody(body), LoadUnlock().Token, totalMs);
            return new ApiResult { Ok = r.Ok, Status = r.Status, Json = r.Json, Error = r.Ok ? "" : r.Message };
        }

        public static ApiResult Rename(string name) { return Friends("POST", "/name", new Dictionary<string, object> { { "name", name } }); }
        public static ApiResult LinkFendanix(string note) { return Friends("POST", "/fendanix/link", new Dictionary<string, object> { { "token", note } }); }

        public static string SendGuardReport(Dictionary<string, object> report)
        {
            try
            {
                Tb22Unlock unlock = LoadUnlock();
                if (!unlock.Live) { return null; }
                Tb22Reply reply = Authed("POST", "/launcher/v1/tbguard/report", JsonBody(report), unlock.Token);
                // Too big: drop the details the server has no room for and try once more.
                if (reply.Status == 413 && Guard.DropDetails(Guard.Tb22, report))
                { reply = Authed("POST", "/launcher/v1/tbguard/report", JsonBody(report), unlock.Token); }
                // Delivery counts only when the server explicitly answers accepted as a JSON true.
                Guard.Delivered(Guard.Tb22, report, reply.Ok && Flag(reply.Json, "accepted"));
                // The server's action is returned only for a successful reply. Every other
                // outcome, exceptions included, gives null.
                return reply.Ok ? Str(reply.Json, "action") : null;
            }
            catch { return null; }
        }

        public static Tb22Status Status()
        {
            Tb22Reply reply = Call("GET", "/launcher/v1/alpha/status", null, false, null);
            Tb22Status s = new Tb22Status { Reached = reply.Ok, Error = reply.Ok ? "" : reply.Message };
            if (!reply.Ok) { return s; }
            s.Online = Flag(reply.Json, "online"); s.Open = Flag(reply.Json, "open"); s.RoleUnlock = Flag(reply.Json, "roleUnlock");
            // An older server doesn't report this at all, and the page has to not flash shut against a build that still mails out keys.
            if (reply.Json != null && reply.Json.ContainsKey("passwordUnlock")) { s.PasswordUnlock = Flag(reply.Json, "passwordUnlock"); }
            s.Players = (int)Num(reply.Json, "players", 0); s.Capacity = (int)Num(reply.Json, "capacity", 0); s.Message = Str(reply.Json, "message");
            // A build value that is not an object gives null here, and every field below then
            // falls back to its default.
            Dictionary<string, object> b = reply.Json != null && reply.Json.ContainsKey("build") ? reply.Json["build"] as Dictionary<string, object> : null;
            s.Server = Str(b, "server"); s.Dll = Str(b, "dll"); s.MinDll = (int)Num(b, "minDll", 0); s.LauncherMin = Str(b, "launcherMin");
            return s;
        }

        public static bool OlderThan(string minimum)
        {
            Version need;
            // An empty or unparseable minimum never counts as newer. The launcher's assembly
            // version is compared field by field.
            return !string.IsNullOrEmpty(minimum) && Version.TryParse(minimum, out need) && typeof(Tb22Api).Assembly.GetName().Version < need;
        }

        // The password as a JSON body. It is copied out of the SecureString into
        // char arrays only, never into a managed string, and every buffer is wiped
        // before this returns.
        static byte[] PasswordBody(SecureString password)
        {
            IntPtr native = IntPtr.Zero; char[] chars = null, encoded = null;
            try
            {
                native = Marshal.SecureStringToGlobalAllocUnicode(password);
                chars = new char[password.Length];
                Marshal.Copy(native, chars, 0, chars.Length);
                encoded = new char[chars.Length * 6 + 16];
                int pos = 0;
                // The JSON scaffolding around the value is plain text, written by hand
                // so that nothing of the password ends up outside these arrays.
                string head = "{\"password\":\"";
                for (int i = 0; i < head.Length; i++) { encoded[pos++] = head[i]; }
                foreach (char ch in chars)
                {
                    if (ch == '"' || ch == '\\') { encoded[pos++] = '\\'; encoded[pos++] = ch; }
                    else if (ch < 0x20) { encoded[pos++] = '\\'; encoded[pos++] = 'u'; encoded[pos++] = '0'; encoded[pos++] = '0'; encoded[pos++] = "0123456789abcdef"[ch >> 4]; encoded[pos++] = "0123456789abcdef"[ch & 0xF]; }
                    else { encoded[pos++] = ch; }
                }
                encoded[pos++] = '"'; encoded[pos++] = '}';
                return Encoding.UTF8.GetBytes(encoded, 0, pos);
            }
            finally
            {
                // All three buffers are wiped on every path, including when encoding throws. The
                // native copy is zeroed as it is freed.
                if (chars != null) { Array.Clear(chars, 0, chars.Length); }
                if (encoded != null) { Array.Clear(encoded, 0, encoded.Length); }
                if (native != IntPtr.Zero) { Marshal.ZeroFreeGlobalAllocUnicode(native); }
            }
        }

        public static Tb22Reply Unlock(SecureString password, out Tb22Unlock unlock)
        {
            unlock = null;
            byte[] body = PasswordBody(password);
            // The encoded body holds the password, so it is cleared once the call returns or
            // throws.
            try { return Unlocked(Authed("POST", "/launcher/v1/alpha/unlock", body, null), out unlock); }
            finally { Array.Clear(body, 0, body.Length); }
        }

        public static Tb22Reply UnlockNote(string note, out Tb22Unlock unlock)
        {
            return Unlocked(Authed("POST", "/launcher/v1/alpha/unlock", JsonBody(new Dictionary<string, object> { { "note", note } }), null), out unlock);
        }

        static Tb22Reply Unlocked(Tb22Reply r, out Tb22Unlock unlock)
        {
            unlock = null;
            string t = Str(r.Json, "token");
            long exp = Num(r.Json, "expiresAt", 0);
            // A token is kept only if it has the 43-character shape and an expiry still in the
            // future. A 2xx reply that fails either check is turned into a failure with status 0.
            if (r.Ok && Regex.IsMatch(t, @"^[\w-]{43}$") && exp > NowMs()) { unlock = new Tb22Unlock { Token = t, ExpiresAt = exp }; SaveUnlock(unlock); }
            else if (r.Ok) { r.Status = 0; r.Message = "The server's answer didn't make sense. Try again."; }
            return r;
        }

        public static void Logout()
        {
            Tb22Unlock u = LoadUnlock();
            // Failures talking to the server are ignored, and the local unlock is forgotten either
            // way.
            try { if (u.Token != "") { Authed("POST", "/launcher/v1/alpha/logout", null, u.Token); } } catch { }
            ForgetUnlock();
        }

        // --- the manifest -------------------------------------------------------
        // A fixed-width R||S P-256 signature over the exact manifest text, by a key
        // this launcher knows.
        public static bool VerifyManifest(string text, string sig)
        {
            return VerifyManifest(text, sig,
                "cSJDE7ci7JM00BUINHUC0hCyvOuXe0JxxueqUxv7ooI=",
                "hggFJR7I82H7yv1vxV7+WOv5DVBt3EDDxhFfNC5RtZo=");
        }

        public static bool VerifyManifest(string text, string sig, string keyX, string keyY)
        {
            try
            {
                // The signature arrives base64url-encoded and may lack padding, so '-' and '_' are
                // mapped back and '=' is added up to a multiple of four. An 86-character signature
                // gets 2 '=' and decodes to 64 bytes. An 88-character one gets none.
                byte[] r = Convert.FromBase64String(sig.Replace('-', '+').Replace('_', '/').PadRight(sig.Length + (4 - sig.Length % 4) % 4, '='));
                // Only the fixed-width R||S form is accepted: 32 bytes of R followed by 32 of S.
                // Any other length is refused before a key is built.
                if (r.Length != 64) { return false; }
                ECParameters key = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = Convert.FromBase64String(keyX), Y = Convert.FromBase64String(keyY) } };
                // The signature covers the UTF-8 bytes of the manifest text exactly as received,
                // so the text must not be reparsed or reformatted before this check.
                using (ECDsa ecdsa = ECDsa.Create(key)) { return ecdsa.VerifyData(Encoding.UTF8.GetBytes(text), r, HashAlgorithmName.SHA256); }
            }
            catch { return false; }
        }

        public static Tb22Manifest Manifest(out string error)
        {
            bool reached;
            return Manifest(out error, out reached);
        }

        // `reached` says the server answered with something worth looking at --
        // including a refusal the user needs to see -- rather than nobody being
        // there at all.
        public static Tb22Manifest Manifest(out string error, out bool reached)
        {
            Tb22Reply reply = Call("GET", "/launcher/v1/alpha/manifest", null, false, null);
            // Status 0 means nobody answered. Any HTTP status, even an error, counts as reached.
            reached = reply.Status != 0;
            if (!reply.Ok) { error = reply.Message; return null; }
            string text = Str(reply.Json, "manifest");
            string sig = Str(reply.Json, "sig");
            // An empty manifest returns null with an empty error, which a caller can tell apart
            // from a refusal that carries a message.
            if (text == "") { error = ""; return null; }
            if (!VerifyManifest(text, sig)) { error = "The TB22 client file failed its signature check. Nothing was installed."; return null; }
            try
            {
                Dictionary<string, object> d = Js.Deserialize<Dictionary<string, object>>(text);
                // Exactly one file is accepted; a list of any other length is refused.
                ArrayList files = d.ContainsKey("files") ? d["files"] as ArrayList : null;
                // Anything other than a list of exactly one file leaves f null. Name then reads as
                // "" and the name check below refuses it.
                Dictionary<string, object> f = files != null && files.Count == 1 ? files[0] as Dictionary<string, object> : null;
                Tb22Manifest m = new Tb22Manifest { Version = Str(d, "dllVersion"), MinDll = (int)Num(d, "minDll", 0), Name = Str(f, "name"), Sha256 = Str(f, "sha256").ToLowerInvariant(), Url = Str(f, "url"), Size = Num(f, "size", -1) };
                // The URL has to start with the files path plus this same hash, so a signed
                // manifest can only point at a file named by its own fingerprint. Size must lie in
                // 1..MaxFile, and the -1 default for a missing size always fails.
                if (m.Name != "winmm.dll" || !Regex.IsMatch(m.Sha256, @"^[0-9a-f]{64}$") || !m.Url.StartsWith("/launcher/v1/alpha/files/" + m.Sha256 + "/", StringComparison.Ordinal) || m.Size <= 0 || m.Size > MaxFile) { error = "The TB22 client file list looks wrong. Nothing was installed."; return null; }
                error = ""; return m;
            }
            catch { error = "The TB22 client file list looks wrong. Nothing was installed."; return null; }
        }

        // `code` carries the server's error code along, so a caller can tell a
        // missing file apart from any other failure.
        public static byte[] Download(Tb22Manifest m, string alpha, out string error)
        {
            string code;
            return Download(m, alpha, out error, out code);
        }

        public static byte[] Download(Tb22Manifest m, string alpha, out string error, out string code)
        {
            // Downloads get 60000 ms instead of the default TotalMs, since the file can be up to
            // 32 MiB.
            Tb22Reply reply = Authed("GET", m.Url, null, alpha, 60000);
            code = reply.Code;
            if (!reply.Ok || reply.Bytes == null) { error = reply.Ok ? "The download came back empty." : reply.Message; return null; }
            // Both the byte count and the SHA-256 must match the signed manifest. Only then are
            // the bytes returned, so a caller never receives unchecked bytes.
            if (reply.Bytes.Length != m.Size || Tb22Game.Sha256(reply.Bytes) != m.Sha256) { error = "The downloaded client file didn't match its fingerprint. Nothing was installed."; return null; }
            error = null; return reply.Bytes;
        }

        public static Tb22Reply Play(string alpha)
        {
            return Authed("POST", "/launcher/v1/play", null, alpha);
        }
    }

    // Adapts the TB22 session to the same roster contract FENDANIX uses.
    public sealed class Tb22Social : ISocialApi
    {
        public ApiResult Snapshot() { return Tb22Api.Friends("GET", "/social/snapshot", null); }
        /// <summary>
        /// The events call gets 30000 ms, longer than the other friends calls.
        /// </summary>
        public ApiResult Events(string revision, bool away) { return Tb22Api.Friends("GET", "/social/events?revision=" + Uri.EscapeDataString(revision) + "&away=" + (away ? "1" : "0"), null, 30000); }
        public ApiResult Search(string query) { return Tb22Api.Friends("GET", "/social/search?q=" + Uri.EscapeDataString(query), null); }
        public ApiResult Command(string action, Dictionary<string, object> body) { return Tb22Api.Friends("POST", "/social/" + action, body); }
    }

    public static class Tb22Window
    {
        public const string Key = "tb22_window_background";
        /// <summary>
        /// Any stored value other than "0", including a missing one, means background is on.
        /// </summary>
        public static bool Background() { return Config.Get(Key, "1") != "0"; }
    }

    public class Tb22Install { public string Error; public Tb22Game.Build Build; }

}
