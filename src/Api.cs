/*
 * Wraps a launcher HTTP API reached over HTTPS, with optional certificate pinning and a bearer
 * session token kept on disk under DPAPI. Configure must run first: it sets the host, port and
 * pin, loads any token saved for that server and bumps an epoch counter. CallOnce snapshots those
 * values under Gate, sends one request and folds the outcome into an ApiResult. Call repeats a
 * dropped request only when it has no side effect, and Authed obtains a token through /start and
 * recovers once from a 401. Parse turns status JSON into StatusInfo for the status, sign-in and
 * play paths, and the Steam and Discord flows catch the browser's redirect on a loopback listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace FENDANIX
{
    /// <summary>
    /// Every member is static, so the settings, token, epoch and KnownDisplayName are shared by the
    /// whole process and by every thread that calls in.
    /// </summary>
    public static class Api
    {
        /// <summary>
        /// One serializer instance is shared by all calls, and every Serialize and Deserialize
        /// below locks on the instance itself. Objects come back as Dictionary&lt;string,
        /// object&gt; and numbers in varying numeric types, which is why Num converts rather than
        /// casts.
        /// </summary>
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        // Guards the server settings, the bearer token and its epoch. It is
        // released before network requests; the serializer has its own lock.
        static readonly object Gate = new object();

        /// <summary>
        /// An empty host or pin and a null token mean "not configured", "no pin" and "no session";
        /// CallOnce and UpdateDownload test for exactly these values.
        /// </summary>
        static string host = "", pin = "", token;
        // Raw SHA-256 is read by the certificate callback from the TCP worker.
        // Keep it outside Gate so a slow TLS handshake cannot block auth/parsing,
        // while still never being replaced half way through a certificate check.
        static volatile string pinNow = "";
        // Incremented whenever the token is replaced or dropped, so a response
        // issued under an older session can be recognised and rejected.
        static int authEpoch;
        // Display name from the last parsed account snapshot; handed to the
        // game together with the login ticket.
        public static volatile string KnownDisplayName;
        /// <summary>
        /// Zero means no port is configured; CallOnce refuses to send anything in that state.
        /// </summary>
        static int port;
        /// <summary>
        /// The path is rebuilt from Paths.DataDir on each access rather than cached.
        /// </summary>
        static string TokenFile { get { return Path.Combine(Paths.DataDir, "session.bin"); } }

        #region config / pin
        /// <summary>
        /// Reads host, port and pin_sha256 from INI text and switches the whole client to that
        /// server. If nothing changed it returns at once, keeping the token and epoch. Otherwise it
        /// closes pooled connections to the old endpoint, stores the new values and loads a token
        /// only if one was saved for this exact host and port. It then bumps the epoch so social
        /// responses already in flight under the old session are rejected.
        /// </summary>
        public static void Configure(string iniText)
        {
            // The whole swap runs under Gate, so CallOnce never snapshots a new host together with
            // an old port, pin or token.
            lock (Gate)
            {
            string h = Ini.Get(iniText, "host");
            // A missing or non-numeric port is left as 0, which CallOnce then reports as "No
            // server set."
            int p; int.TryParse(Ini.Get(iniText, "port"), out p);
            // The pin is lowercased because CheckCertificate compares it against lowercase hex.
            string f = Ini.Get(iniText, "pin_sha256").ToLowerInvariant();
            // Calling again with identical text is a no-op: the session, epoch and pooled
            // connections all survive.
            if (h == host && p == port && f == pin) return;
            // The pinned certificate is enforced per connection; a pooled
            // connection opened under the previous configuration would carry
            // the previous certificate bytes.
            if (host != "" && port != 0)
                try { ServicePointManager.FindServicePoint(
                    new Uri("https://" + host + ":" + port + "/"))
                    .CloseConnectionGroup(null); } catch { }
            // pinNow is written in the same step as pin, so the certificate callback sees the new
            // pin without taking Gate.
            host = h; port = p; pin = f; pinNow = f;
            // LoadToken compares the stored record with host and port, so it has to run after both
            // are assigned; a token saved for another server loads as null.
            token = LoadToken();
            // The epoch advances even when the same token is reloaded, because a configuration
            // change alone makes earlier social responses stale.
            authEpoch++;
            // The |= adds TLS 1.2 to whatever protocols are already enabled rather than replacing
            // them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Raise the two-connection .NET default so parallel requests
            // don't wait on each other.
            if (ServicePointManager.DefaultConnectionLimit < 8)
                ServicePointManager.DefaultConnectionLimit = 8;
            }
        }

        // Diagnostics aid: measures the round trip to a server instance using
        // the configured pin.
        public static int ParkMs(string parkHost, int parkPort)
        {
            // The pin is copied under Gate so a concurrent Configure cannot be seen half-done; the
            // round trip itself then runs outside the lock with a 3000 ms limit.
            string p; lock (Gate) { p = pin; }
            return SelfTest.RoundTripMs(parkHost, parkPort, p, 3000);
        }

        // The session token is bound to the server it was issued by and saved
        // under DataDir\session.bin, encrypted to this Windows account. It is
        // deleted by sign-out and rewritten whenever it is issued again.
        // File format (one record): "host:port\ntoken" under DPAPI.
        static string LoadToken()
        {
            try
            {
                // CurrentUser scope means only the same Windows account can decrypt the file; any
                // other account, a missing file or corrupt bytes throw and fall to the catch.
                string[] r = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    File.ReadAllBytes(TokenFile), null,
                    DataProtectionScope.CurrentUser)).Split('\n');
                // The record must split into exactly two parts whose first matches the current
                // server. Example: for host h and port 443, "h:443\nabc" yields "abc", while
                // "h:8443\nabc" yields null.
                return r.Length == 2 && r[0] == host + ":" + port
                    ? r[1] : null;
            }
            catch { return null; }   // missing, unreadable, for another server
        }

        /// <summary>
        /// Writes the current token, host and port, or deletes the file when the token is null.
        /// Every caller shown holds Gate, so all three values come from one consistent state.
        /// </summary>
        static void SaveToken()
        {
            try
            {
                // A null token is the signed-out state, so the file is removed instead of
                // rewritten.
                if (token == null) { File.Delete(TokenFile); return; }   // signed out
                Directory.CreateDirectory(Paths.DataDir);
                File.WriteAllBytes(TokenFile, ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(host + ":" + port + "\n" + token),
                    null, DataProtectionScope.CurrentUser));
            }
            catch { }   // persistence is a convenience, never its own error
        }
        #endregion

        #region json / http
        /// <summary>
        /// A null dictionary, missing key or null value all give "", so callers compare against ""
        /// and never check for null. Non-string values come back as their ToString text.
        /// </summary>
        static string Str(Dictionary<string, object> d, string k)
        {
            object v; return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }
        /// <summary>
        /// Only a real JSON boolean true counts; "true" as a string or 1 as a number reads as
        /// false.
        /// </summary>
        static bool Flag(Dictionary<string, object> d, string k)
        {
            object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
        }
        /// <summary>
        /// Convert.ToInt64 accepts any numeric type and numeric strings and rounds fractions, so
        /// 3.7 becomes 4 and "12" becomes 12. A missing key, a null or an unconvertible value such
        /// as "x" returns def.
        /// </summary>
        static long Num(Dictionary<string, object> d, string k, long def)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            try { return Convert.ToInt64(v); } catch { return def; }
        }

        // The one TLS hook for every session-bearing call. Without a pin this
        // is the default validation (valid chain, right hostname). With a pin
        // the SHA-256 of the server certificate must match it exactly, which
        // replaces the chain check for the self-signed server.
        static readonly RemoteCertificateValidationCallback Pinned = CheckCertificate;
        /// <summary>
        /// f reads pinNow once, so a whole check compares against one pin even if Configure
        /// replaces it mid-handshake. The hash covers the certificate's raw DER bytes, and
        /// BitConverter gives text like "AB-01" that becomes "ab01" after the dash removal and
        /// lowercasing, matching the pin's format.
        /// </summary>
        static bool CheckCertificate(object sender, X509Certificate cert,
            X509Chain chain, SslPolicyErrors errors)
        {
            string f = pinNow;
            if (f == "") return errors == SslPolicyErrors.None;
            // With a pin set but no certificate presented, there is nothing to hash, so the
            // connection is refused.
            if (cert == null) return false;
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(
                    sha.ComputeHash(cert.GetRawCertData())).Replace("-", "").ToLowerInvariant() == f;
        }

        /// <summary>
        /// Maps a transport failure with no HTTP response to a message for the player. Statuses
        /// that are not listed get the generic text.
        /// </summary>
        static string Unreachable(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.Timeout:
                    return "The FENDANIX server didn't answer in time. Try again in a moment.";
                case WebExceptionStatus.NameResolutionFailure:
                    return "Couldn't find the FENDANIX server's address. Check your internet connection.";
                case WebExceptionStatus.ConnectFailure:
                    return "Couldn't connect to the FENDANIX server. It may be restarting, or a firewall is blocking the launcher.";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return "Couldn't make a secure connection to the FENDANIX server. Close the launcher and open it again to update it.";
                default:
                    return "Couldn't reach the FENDANIX server.";
            }
        }

        // One deadline per request budget. A single throttled or silently
        // dropped connection must not be able to stall the launcher forever.
        static int TimeLimit(string path)
        {
            // Prefixes are compared ordinally, and /status has to match exactly, so "/status?x"
            // falls through to the 15 s default. Each value serves as both Timeout and
            // ReadWriteTimeout in CallOnce.
            if (path.StartsWith("/social/events", StringComparison.Ordinal)) return 28000;
            if (path.StartsWith("/updates/", StringComparison.Ordinal)) return 4000;
            if (path == "/status") return 8000;
            return 15000;
        }

        // A blind replay of a POST that already reached the server could do
        // anything twice (sign in twice, begin a second pending OAuth that
        // self-destructs the first). Only requests with no effect may repeat;
        // everything else reports the failure and waits for the player or the
        // next scheduled read.
        static bool Repeatable(string method, string path)
        {
            // Every GET may repeat, plus two specific POSTs. Any other POST, including /start and
            // /signout, is sent at most once by Call.
            return method == "GET" || path == "/play" || path == "/discord/check";
        }

        /// <summary>
        /// Makes at most two attempts, and only when the first produced no HTTP status and was
        /// marked Dropped. Example: a refused GET /clan is sent again once, while a refused POST
        /// /notice/seen is not; the second result is returned whatever it is.
        /// </summary>
        static ApiResult Call(string method, string path, object body, bool auth)
        {
            ApiResult r = CallOnce(method, path, body, auth);
            // Status 0 also comes from a non-JSON reply, but CallOnce leaves Dropped false in that
            // case, so such replies are never repeated.
            if (r.Status == 0 && r.Dropped && Repeatable(method, path))
                r = CallOnce(method, path, body, auth);
            return r;
        }

        /// <summary>
        /// Sends one request and never throws. Every failure becomes an ApiResult with Ok false,
        /// Status 0 for transport or non-JSON failures, and a player-facing Error. Ok is true only
        /// for HTTP 200 with a JSON object body, and otherwise Error takes the body's "message"
        /// field.
        /// </summary>
        static ApiResult CallOnce(string method, string path, object body, bool auth)
        {
            var r = new ApiResult();
            string h, tok; int p;
            lock (Gate)
            {
                // The snapshot lets the network call run without Gate. AuthEpoch records which
                // session the token belonged to, for Authed's 401 handling and the social
                // staleness check.
                h = host; p = port; tok = token;
                r.AuthEpoch = authEpoch;
            }
            // This also applies before the first Configure, since host starts as "" and port as 0.
            if (h == "" || p == 0) { r.Error = "No server set."; return r; }
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(
                    "https://" + h + ":" + p + "/launcher/v1" + path);
                req.Method = method;
                // Timeout bounds GetRequestStream and GetResponse, and ReadWriteTimeout bounds the
                // reads and writes on their streams.
                req.Timeout = req.ReadWriteTimeout = TimeLimit(path);
                // A null proxy connects straight to the server, so the pinned certificate is the
                // server's own and not a proxy's.
                req.Proxy = null;
                req.KeepAlive = true;
                // A 3xx is returned to the caller like any other non-200 response; it is never
                // followed to another address.
                req.AllowAutoRedirect = false;
                req.UserAgent = "TB21Launcher/" + Program.Version;
                // The callback is set per request, so the pin applies only to these calls and not
                // to other HTTPS traffic in the process.
                req.ServerCertificateValidationCallback = Pinned;
                // When auth is requested but no token is held, the request simply goes out without
                // the header.
                if (auth && tok != null)
                    req.Headers["Authorization"] = "Bearer " + tok;
                if (body != null)
                {
                    byte[] b;
                    // The serializer is not shared across threads unguarded, so serializing takes
                    // its lock.
                    lock (Js) b = Encoding.UTF8.GetBytes(Js.Serialize(body));
                    req.ContentType = "application/json";
                    // The length is the UTF-8 byte count, not the character count, so text with
                    // multi-byte characters declares the right size.
                    req.ContentLength = b.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                }
                else if (method == "POST")
                    req.ContentLength = 0;   // /signout: no body, none declared
                HttpWebResponse res;
                // HttpWebRequest throws for 4xx and 5xx statuses; the catch recovers that response
                // so its status and JSON message are still read.
                try { res = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex)
                {
                    res = ex.Response as HttpWebResponse;
                    // No response object means nothing came back at all, such as a refused
                    // connection, a timeout or a DNS failure.
                    if (res == null)
                    {
                        r.Error = Unreachable(ex.Status);
                        // Timed-out attempts are not replayed.
                        r.Dropped = ex.Status != WebExceptionStatus.Timeout
                            && ex.Status != WebExceptionStatus.TrustFailure
                            && ex.Status != WebExceptionStatus.NameResolutionFailure;
                        return r;   // refused, not listening, name unresolvable
                    }
                }
                string text;
                // Both using blocks dispose the response and reader before parsing, so the
                // connection returns to the pool even when parsing fails.
                using (res)
                using (var sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    r.Status = (int)res.StatusCode;
                    // The content type is matched by a case-insensitive prefix, so
                    // "application/json; charset=utf-8" passes. Any other type leaves text empty
                    // and is treated as having no JSON.
                    text = (res.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)
                        ? sr.ReadToEnd() : "";
                }
                // Malformed JSON or a top-level array makes Deserialize throw; the catch leaves
                // r.Json null.
                try { if (text != "") lock (Js) r.Json = Js.Deserialize<Dictionary<string, object>>(text); }
                catch { }
                // Any reply without a JSON object, whatever its HTTP code, becomes Status 0 with
                // Dropped false. Example: an HTML 404 page gives Status 0 and this message, and
                // Call does not repeat it.
                if (r.Json == null)
                {
                    r.Status = 0;
                    r.Error = "This server doesn't offer launcher sign-in yet.";
                    return r;
                }
                // Only exactly 200 counts, so a 201 or 204 is reported as a failure.
                r.Ok = r.Status == 200;
                if (!r.Ok) r.Error = Str(r.Json, "message");
                // Re-check the issuing auth epoch before accepting a social
                // response: if the session was replaced meanwhile, reject the
                // stale exchange rather than showing the old account's data.
                if (auth && path.StartsWith("/social/", StringComparison.Ordinal))
                    lock (Gate)
                        if (r.AuthEpoch != authEpoch)
                        {
                            // Changing the status to 409 means Authed's 401 branch ignores this
                            // result, so the current token is kept. The caller sees a distinct
                            // failure with no stale data.
                            r.Ok = false; r.Status = 409; r.Json = null;
                            r.Error = "Your sign-in changed. Reconnect Friends.";
                        }
                return r;
            }
            catch (WebException ex)
            {
                // This catches WebExceptions thrown outside GetResponse, for example from
                // GetRequestStream while sending the body.
                r.Status = 0; r.Json = null; r.Ok = false;
                r.Error = Unreachable(ex.Status);
                // As above: a call that timed out on the client may still have
                // run on the server, so it is not replayed. See Repeatable.
                r.Dropped = ex.Status != WebExceptionStatus.Timeout
                    && ex.Status != WebExceptionStatus.TrustFailure
                    && ex.Status != WebExceptionStatus.NameResolutionFailure;
                return r;
            }
            catch (Exception)
            {
                // Covers anything else, such as an IOException while reading the body or a
                // malformed URI built from a bad host. Dropped is true, so a repeatable request
                // gets its second attempt.
                r.Status = 0; r.Json = null; r.Ok = false;
                r.Error = "Couldn't reach the FENDANIX server.";
                r.Dropped = true;
                return r;
            }
        }

        /// <summary>
        /// Returns true at once when a token is held. Otherwise it posts /start without auth,
        /// stores the token, bumps the epoch and saves it. The exchange runs inside Gate, so
        /// concurrent callers without a token wait and then find the token the first one obtained.
        /// CallOnce takes Gate again on the same thread, which works because lock is reentrant.
        /// </summary>
        static bool EnsureSession()
        {
            lock (Gate)
            {
                if (token != null) return true;
                ApiResult r = Call("POST", "/start", null, false);
                // A failed /start or an empty token field leaves token null, and the caller then
                // falls back to an unauthenticated call.
                if (!r.Ok || Str(r.Json, "token") == "") return false;
                token = Str(r.Json, "token");
                authEpoch++;
                SaveToken();
                return true;
            }
        }

        /// <summary>
        /// Sends a request with the session token and recovers once from a 401. If no session can
        /// be started, the request still goes out without auth, so public endpoints answer. On a
        /// 401 it drops the token only if no other request has replaced it, starts a new session
        /// and resends. That is at most /start, the call, /start and the call again, each possibly
        /// repeated once by Call.
        /// </summary>
        static ApiResult Authed(string method, string path, object body)
        {
            if (!EnsureSession()) return Call(method, path, body, false);
            ApiResult r = Call(method, path, body, true);
            // Only 401 triggers renewal; 403, 409 and every other failure are returned as they
            // are.
            if (r.Status != 401) return r;
            lock (Gate)
            {
                // A parallel request may have replaced this token while the
                // first response was in flight; leave that one alone. Only the
                // request that still carries the current token discards it.
                if (r.AuthEpoch != authEpoch) return r;
                // Clearing the token, bumping the epoch and saving happen together under Gate, so
                // SaveToken deletes the stored copy as well.
                token = null;
                authEpoch++;
                SaveToken();
            }
            // If the new session cannot be started, the original 401 result is returned.
            if (!EnsureSession()) return r;
            // The resend goes through Call, so a dropped repeatable request may still be sent
            // twice more.
            return Call(method, path, body, true);
        }

        // Best-effort. Returns the server's advisory action on a delivered
        // report, or null when nothing was said. A 413 is retried once with
        // the details dropped.
        public static string SendGuardReport(Dictionary<string, object> report)
        {
            // Any exception, from here or from Guard, ends in a null action, so reporting cannot
            // break the caller.
            try
            {
                ApiResult r = Authed("POST", "/tbguard/report", report);
                // The resend happens only when DropDetails returns true; otherwise the 413 result
                // is what Delivered receives.
                if (r.Status == 413 && Guard.DropDetails(report))
                    r = Authed("POST", "/tbguard/report", report);
                // Delivered is told the outcome whether the report succeeded or failed, and only
                // once, after any retry.
                Guard.Delivered(report, r.Ok);
                // A failed delivery gives null; a successful one gives the "action" text through
                // Str.
                return r.Ok && r.Json != null ? Str(r.Json, "action") : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a StatusInfo from status-shaped JSON. A missing "players" object returns null,
        /// which the callers treat like a failed request. The other sections (queue, servers,
        /// event, signedIn, account, discord) are optional and filled only when present and of the
        /// right shape.
        /// </summary>
        static StatusInfo Parse(Dictionary<string, object> j)
        {
            if (j == null) return null;
            var pl = j.ContainsKey("players") ? j["players"] as Dictionary<string, object> : null;
            if (pl == null) return null;
            var s = new StatusInfo();
            s.Notice = ParseNotice(j);
            // Missing counts read as 0, and the (int) cast keeps only the low 32 bits of larger
            // values.
            s.Online = (int)Num(pl, "online", 0);
            s.Cap = (int)Num(pl, "cap", 0);
            var q = j.ContainsKey("queue") ? j["queue"] as Dictionary<string, object> : null;
            // Queue stays at StatusInfo's own default when the server sends no "queue" object.
            if (q != null) s.Queue = new QueueInfo { Waiting = (int)Num(q, "waiting", 0), Position = (int)Num(q, "position", 0) };
            object sv;
            // The string check matters because a string is itself IEnumerable and would otherwise
            // be walked character by character.
            if (j.TryGetValue("servers", out sv) && sv is IEnumerable && !(sv is string))
            {
                s.Servers = new List<ParkInfo>();
                foreach (var e in (IEnumerable)sv)
                {
                    var d = e as Dictionary<string, object>;
                    string id = Str(d, "id");
                    // The first entry for an id wins, and entries that are not objects or lack an
                    // id are skipped. Example: [{id:"a"},{id:"a",name:"B"}] keeps only the first,
                    // named "a".
                    if (id == "" || s.Servers.Exists(delegate (ParkInfo x) { return x.Id == id; })) continue;
                    // Full is the server's flag, or players at or above a positive max. Example:
                    // 40 of 40 is full, while max 0 means no known limit, so the entry is never
                    // full unless flagged.
                    s.Servers.Add(new ParkInfo {
                        Id = id, Name = Str(d, "name") == "" ? id : Str(d, "name"),
                        Online = Flag(d, "online"), Chosen = Flag(d, "chosen"),
                        Players = (int)Num(d, "players", 0), Max = (int)Num(d, "max", 0),
                        Waiting = (int)Num(d, "waiting", 0), Position = (int)Num(d, "position", 0),
                        Full = Flag(d, "full") || (Num(d, "max", 0) > 0 && Num(d, "players", 0) >= Num(d, "max", 0)),
                        Host = Str(d, "host"), Port = (int)Num(d, "port", 0),
                        Region = Str(d, "region"),
                    });
                }
            }
            var ev = j.ContainsKey("event") ? j["event"] as Dictionary<string, object> : null;
            // An event without a title is ignored entirely and leaves Event unset.
            if (ev != null && Str(ev, "title") != "")
                s.Event = new LiveEvent {
                    Title = Str(ev, "title"), Line = Str(ev, "line"),
                    NoteLabel = Str(ev, "noteLabel"), Note = Str(ev, "note"),
                    EndsAt = Num(ev, "endsAt", 0)
                };
            var sg = j.ContainsKey("signedIn") ? j["signedIn"] as Dictionary<string, object> : null;
            if (sg != null) { s.Platform = Str(sg, "platform"); s.PlatformId = Str(sg, "id"); }
            var acct = j.ContainsKey("account") ? j["account"] as Dictionary<string, object> : null;
            if (acct != null)
            {
                s.Account = new AccountInfo
                {
                    Name = Str(acct, "name"), Level = Str(acct, "level"),
                    Vc = Num(acct, "vc", 0), Rep = Num(acct, "rep", 0),
                    LevelAt = Num(acct, "levelAt", 0), NextAt = Num(acct, "nextAt", -1),
                    NameChangeAt = Num(acct, "nameChangeAt", -1)
                };
                // The name is forwarded only when nameChangeAt is present and not -1; otherwise
                // KnownDisplayName is cleared. This process-wide value is what PreparePlay hands
                // to the installer.
                KnownDisplayName = s.Account.NameChangeAt != -1 ? s.Account.Name : null;
            }
            var dc = j.ContainsKey("discord") ? j["discord"] as Dictionary<string, object> : null;
            if (dc != null)
            {
                // HasDiscord is true whenever the object exists, even if every flag in it is
                // false.
                s.HasDiscord = true;
                s.DiscordRequired = Flag(dc, "required"); s.DiscordLinked = Flag(dc, "linked");
                s.DiscordAllowed = Flag(dc, "allowed"); s.DiscordName = Str(dc, "name");
                s.DiscordRole = Str(dc, "role"); s.DiscordReason = Str(dc, "reason");
                s.DiscordTier = Str(dc, "tier");
                // -1 marks "no rank sent", which the tier loop below may then fill.
                s.DiscordRank = (int)Num(dc, "rank", -1);
                s.DiscordAvatar = Str(dc, "avatar"); s.DiscordBanner = Str(dc, "banner");
                s.DiscordAccent = Str(dc, "accent");
                object rs;
                // Memberships keep only non-empty strings without duplicates, up to 16; later
                // entries are dropped silently.
                if (dc.TryGetValue("memberships", out rs) && rs is IEnumerable && !(rs is string))
                    foreach (object x in (IEnumerable)rs)
                        if (x is string && (string)x != "" && s.Memberships.Count < 16
                            && !s.Memberships.Contains((string)x)) s.Memberships.Add((string)x);
                object ts;
                if (dc.TryGetValue("tiers", out ts) && ts is IEnumerable && !(ts is string))
                    foreach (object x in (IEnumerable)ts)
                    {
                        var t = x as Dictionary<string, object>;
                        // Entries that are not objects are skipped without counting, and at most
                        // 32 tiers are kept.
                        if (t == null || s.Tiers.Count >= 32) continue;
                        var tier = new TierInfo { Name = Str(t, "name"), Active = Flag(t, "active"),
                            Play = Flag(t, "play") };
                        s.Tiers.Add(tier);
                        // An active tier also counts as a membership, and the
                        // first active play tier sets the rank when none was sent.
                        if (tier.Active && tier.Name != "")
                        {
                            // The rank is the tier's index in s.Tiers. Example: with tiers
                            // [{name:"A"}, {name:"B",active:true,play:true}] and no rank sent, the
                            // rank becomes 1, and "B" joins Memberships if the 16-entry limit
                            // allows.
                            if (s.DiscordRank < 0 && tier.Play) s.DiscordRank = s.Tiers.Count - 1;
                            if (s.Memberships.Count < 16 && !s.Memberships.Contains(tier.Name))
                                s.Memberships.Add(tier.Name);
                        }
                    }
            }
            return s;
        }

        // A notice counts only when it carries both an id and a text.
        public static NoticeInfo ParseNotice(Dictionary<string, object> j)
        {
            // A missing or non-object "notice" gives null, the same as no notice.
            var n = j != null && j.ContainsKey("notice")
                ? j["notice"] as Dictionary<string, object> : null;
            if (n == null) return null;
            var notice = new NoticeInfo { Id = Str(n, "id"), Code = Str(n, "code"),
                Text = Str(n, "text"), At = Num(n, "at", 0),
                CloseGame = Flag(n, "closeGame") };
            // Example: id "n1" with empty text returns null, so callers never see a half-filled
            // notice.
            return notice.Id != "" && notice.Text != "" ? notice : null;
        }
        public static NoticeInfo Notice()
        {
            // Any failure, including a dropped connection, reads as "no notice".
            ApiResult r = Authed("GET", "/notice", null);
            return r.Ok ? ParseNotice(r.Json) : null;
        }
        public static void NoticeSeen(string id)
        {
            // The result is ignored; this is a POST that Call never repeats, so a dropped
            // connection loses the acknowledgement.
            Authed("POST", "/notice/seen", new Dictionary<string, object> { { "id", id } });
        }

        // GET /status with the held token (no slot is confirmed).
        public static StatusInfo Status()
        {
            // This uses Call, not Authed, so the token goes out if one is held, but no session is
            // started and a 401 does not clear the token.
            ApiResult r = Call("GET", "/status", null, true);
            return r.Ok ? Parse(r.Json) : null;
        }

        // GET /status without authentication.
        public static StatusInfo PublicStatus()
        {
            ApiResult r = Call("GET", "/status", null, false);
            return r.Ok ? Parse(r.Json) : null;
        }
        public static StatusAnswer AskStatus(bool auth)
        {
            // On success, Downtime is null; on failure, it is read from the error body. Transport
            // failures leave Json null, so both fields end up null.
            var r = Call("GET", "/status", null, auth);
            return new StatusAnswer
            {
                Status = r.Ok ? Parse(r.Json) : null,
                Downtime = r.Ok ? null : ParseDowntime(r.Json),
            };
        }
        public static DowntimeInfo ParseDowntime(Dictionary<string, object> j)
        {
            var d = j != null && j.ContainsKey("downtime")
                ? j["downtime"] as Dictionary<string, object> : null;
            if (d == null) return null;
            // Runs of whitespace collapse to one space and the result is trimmed, then capped at
            // 160 characters. Example: "  Back\n soon " becomes "Back soon".
            string r = Regex.Replace(Str(d, "reason"), @"\s+", " ").Trim();
            if (r.Length > 160) r = r.Substring(0, 160);
            // Any kind other than "restart", including a missing one, is reported as
            // "maintenance".
            return new DowntimeInfo {
                Kind = Str(d, "kind") == "restart" ? "restart" : "maintenance",
                Reason = r, Since = Num(d, "since", 0), Until = Num(d, "until", 0),
            };
        }

        // POST /discord/check: the server asks Discord right now whether the
        // linked account still holds a supporter role, and refreshes the snapshot.
        public static SignInResult CheckDiscord()
        {
            // /discord/check is repeatable, so a dropped first attempt is sent once more. The
            // error is chosen in order: a parsed snapshot means no error; a 200 without "players"
            // means an incomplete check; a 404 means an outdated server; anything else uses the
            // server's own message.
            ApiResult r = Authed("POST", "/discord/check", null);
            var st = r.Ok ? Parse(r.Json) : null;
            return new SignInResult {
                Status = st,
                Error = st != null ? null
                    : r.Ok ? "The server sent an incomplete role check. Please try again."
                    : r.Status == 404 ? "The server needs the role-refresh update. Ask the server owner to install it."
                    : r.Error,
            };
        }

        // A 404 means the server has no display names; any other refusal
        // below 500 carries the server's own words.
        public static SignInResult SetName(string name)
        {
            // Example outcomes: a 400 with message "Taken" shows "Taken"; a 503 with a message, or
            // any transport failure (status 0), falls to the generic retry text.
            ApiResult r = Authed("POST", "/name", new Dictionary<string, object> { { "name", name } });
            var st = r.Ok ? Parse(r.Json) : null;
            // Read whatever the status; Str returns "" when Json is null, so the checks below need
            // no null test.
            string deny = Str(r.Json, "message");
            return new SignInResult {
                Status = st,
                Error = st != null ? null
                        : r.Status == 404
                            ? "This server doesn't have display names yet."
                            : deny != "" && r.Status != 0 && r.Status < 500 ? deny
                            : "Couldn't save the name. Please try again.",
            };
        }

        // ---------------------------------------------------------------- social
        // GET /updates/latest, unauthenticated.
        public static ApiResult UpdateManifest()
        { return Call("GET", "/updates/latest", null, false); }

        // Every social message goes through the same bearer auth as the rest;
        // 401 self-heals with one fresh /start.
        public static ApiResult Social(string action, Dictionary<string, object> body)
        { return Authed("POST", "/social/" + action, body); }

        // The social state as one snapshot.
        public static ApiResult SocialSnapshot()
        { return Authed("GET", "/social/snapshot", null); }

        // Roster lookup by name.
        public static ApiResult SocialSearch(string query)
        { return Authed("GET", "/social/search?q=" + Uri.EscapeDataString(query), null); }

        // This account's clan menu.
        public static ApiResult Clan()
        { return Authed("GET", "/clan", null); }
        /// <summary>
        /// The action text is appended to the path as it is, and id is sent as a JSON number. As a
        /// POST, Call never repeats it.
        /// </summary>
        public static ApiResult ClanPress(string action, long id)
        { return Authed("POST", "/clan/" + action, new Dictionary<string, object> { { "id", id } }); }

        // Long-poll for social events newer than `revision`.
        public static ApiResult SocialEvents(string revision, bool away, bool tb22 = false)
        { return Authed("GET", "/social/events?revision=" + Uri.EscapeDataString(revision)
            + "&away=" + (away ? "1" : "0") + (tb22 ? "&tb22=1" : ""), null); }

        /// <summary>
        /// With no body, CallOnce declares Content-Length 0 for this POST.
        /// </summary>
        public static ApiResult Tb22LinkNote()
        { return Authed("POST", "/tb22/link", null); }

        // The request for one update body by its digest. It requires a
        // configured pin and checks the server certificate against it.
        public static HttpWebRequest UpdateDownload(string sha256)
        {
            // Only exactly 64 lowercase hex characters pass; uppercase digests are rejected. Since
            // the digest goes into the URL path, nothing else can reach it.
            if (!Regex.IsMatch(sha256, "^[a-f0-9]{64}$"))
                throw new IOException("Invalid update fingerprint.");
            string h; int p; string f;
            lock (Gate) { h = host; p = port; f = pin; }
            // Unlike the API calls, there is no fallback to normal chain validation: without a
            // well-formed pin and a server, no request is built.
            if (h == "" || p == 0 || !Regex.IsMatch(f, "^[a-f0-9]{64}$"))
                throw new IOException("Updates need the trusted FENDANIX server configuration.");
            var r = (HttpWebRequest)WebRequest.Create(
                "https://" + h + ":" + p + "/launcher/v1/updates/" + sha256 + ".exe");
            r.Timeout = r.ReadWriteTimeout = 15000;
            r.AllowAutoRedirect = false;
            r.Proxy = null;
            // Keep-alive is off, so the download connection closes afterwards instead of joining
            // the pool.
            r.KeepAlive = false;
            r.UserAgent = "TB21Launcher/" + Program.Version;
            // f is captured when the request is built, so a later Configure does not change which
            // certificate this request accepts; SSL policy errors are ignored in favour of the
            // hash match.
            r.ServerCertificateValidationCallback = delegate(object s,
                X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
            {
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData()))
                        .Replace("-", "").ToLowerInvariant() == f;
            };
            // Nothing has been sent yet; the caller must call GetResponse and dispose the
            // response.
            return r;
        }

        // Tells the server the token is done before the local copy goes away.
        // Best-effort and silent: with no session there is nothing to revoke.
        public static void SignOut()
        {
            // Without a token there is nothing to revoke, so no request is made.
            lock (Gate) if (token == null) return;   // unsigned-out is the normal case
            // The outcome is ignored: the local token is cleared even if the server never heard
            // the sign-out.
            Call("POST", "/signout", null, true);
            // The epoch bump makes in-flight social responses stale, and SaveToken deletes the
            // file because token is now null.
            lock (Gate) { token = null; authEpoch++; SaveToken(); }
        }
        #endregion

        #region sign-in (the one place Windows launches a browser)
        /// <summary>
        /// The title is inserted into the HTML without escaping; the callers shown pass only fixed
        /// literal titles.
        /// </summary>
        static string DonePage(string what)
        {
            return "<!doctype html><meta charset=utf-8><title>FENDANIX</title>"
                + "<body style=\"background:#050B20;color:#fff;font-family:Segoe UI,sans-serif;"
                + "text-align:center;padding-top:18vh\"><h2>" + what + "</h2>"
                + "<p style=\"color:#AEB6D6\">You can close this tab and go back to TB Hub.</p></body>";
        }

        static string WaitForBrowser(TcpListener listener, string prefix, string doneTitle,
            Func<bool> cancelled, out string error)
        {
            error = null;
            // The five-minute deadline is measured in UTC, so clock adjustments between time zones
            // do not shorten or extend it.
            DateTime giveUp = DateTime.UtcNow.AddMinutes(5);
            while (true)
            {
                if (cancelled()) return null;
                if (DateTime.UtcNow > giveUp) { error = "Sign-in timed out. Try again."; return null; }
                // Polling Pending every 100 ms lets cancellation and the deadline be checked
                // without blocking inside AcceptTcpClient.
                if (!listener.Pending()) { System.Threading.Thread.Sleep(100); continue; }
                try
                {
                    using (var c = listener.AcceptTcpClient())
                    {
                        // The 3 s timeouts stop a silent client from holding the loop; a timeout
                        // surfaces as an IOException, the catch ends that attempt and the loop
                        // waits for the next connection.
                        c.ReceiveTimeout = 3000; c.SendTimeout = 3000;
                        var stream = c.GetStream();
                        var rd = new StreamReader(stream, Encoding.ASCII);
                        string request = rd.ReadLine() ?? "";
                        // Header lines are read only to drain them before replying, up to 100 of
                        // them or the blank line that ends them.
                        for (int i = 0; i < 100; i++)
                        {
                            string hdr = rd.ReadLine();
                            if (string.IsNullOrEmpty(hdr)) break;
                        }
                        string[] parts = request.Split(' ');
                        // The path must start with prefix followed by "?". Example: "GET
                        // /steam?a=1&b=2 HTTP/1.1" with prefix "/steam" returns "a=1&b=2", while
                        // "/steam/x?a=1", a POST or a bare "/steam" gets a 404 and the wait goes
                        // on.
                        bool ours = parts.Length >= 2 && parts[0] == "GET"
                            && parts[1].StartsWith(prefix + "?", StringComparison.Ordinal);
                        byte[] body = Encoding.UTF8.GetBytes(ours ? DonePage(doneTitle) : "");
                        byte[] head = Encoding.ASCII.GetBytes(
                            "HTTP/1.1 " + (ours ? "200 OK" : "404 Not Found") + "\r\n"
                            + "Content-Type: text/html; charset=utf-8\r\n"
                            + "Content-Length: " + body.Length + "\r\n"
                            + "Cache-Control: no-store\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                        // The reply is written before returning, and leaving the using block
                        // closes the client connection.
                        if (ours) return parts[1].Substring(prefix.Length + 1);
                    }
                }
                catch (IOException) { }
            }
        }

        public static SignInResult SteamSignIn(Func<bool> cancelled)
        {
            var result = new SignInResult();
            TcpListener listener = null;
            try
            {
                // Port 0 lets the OS pick a free loopback port, which is then reported to the
                // server in /steam/begin.
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int cbPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                ApiResult begin = Authed("POST", "/steam/begin",
                    new Dictionary<string, object> { { "port", cbPort } });
                if (!begin.Ok) { result.Error = begin.Error; return result; }
                string url = Str(begin.Json, "url");
                // The browser is opened only for a URL on Steam's OpenID login; anything else the
                // server sends is refused before any process starts.
                if (!url.StartsWith("https://steamcommunity.com/openid/login?", StringComparison.Ordinal))
                {
                    result.Error = "The server sent an unexpected sign-in address.";
                    return result;
                }
                // UseShellExecute opens the URL in the user's default browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                string query = WaitForBrowser(listener, "/steam", "Signed in with Steam",
                    cancelled, out result.Error);
                // A null query means cancellation (Error stays null) or the timeout (Error set by
                // WaitForBrowser).
                if (query == null) return result;
                ApiResult done = Authed("POST", "/steam/verify",
                    new Dictionary<string, object> { { "query", query } });
                if (!done.Ok) { result.Error = done.Error; return result; }
                result.Status = Parse(done.Json);
                return result;
            }
            catch (Exception) { result.Error = "Steam sign-in didn't finish. Try again."; return result; }
            finally { if (listener != null) listener.Stop(); }
        }

        public static SignInResult DiscordLink(Func<bool> cancelled)
        {
            var result = new SignInResult();
            TcpListener listener = null;
            try
            {
                // Same session, server state and pinned API connection as Steam
                // sign-in. Only Discord's OAuth callback uses loopback; the
                // code exchange stays on the HTTPS server.
                ApiResult begin = Authed("POST", "/discord/begin", null);
                // Unlike Steam sign-in, the server picks the callback port here, so the listener
                // can be bound only after the reply is checked.
                if (!begin.Ok) { result.Error = begin.Error; return result; }
                string url = Str(begin.Json, "url");
                // A missing port reads as 0 and fails the range check below; ports under 1024 are
                // rejected as well.
                int cbPort = (int)Num(begin.Json, "port", 0);
                if (!url.StartsWith("https://discord.com/oauth2/authorize?", StringComparison.Ordinal)
                    || cbPort < 1024 || cbPort > 65535)
                {
                    result.Error = "The server sent an unexpected Discord address.";
                    return result;
                }
                // Only a failure to bind the port is reported as "in use"; any other exception
                // reaches the outer catch.
                try { listener = new TcpListener(IPAddress.Loopback, cbPort); listener.Start(); }
                catch (SocketException)
                {
                    listener = null;
                    result.Error = "Another program is using port " + cbPort
                        + ", which Discord linking needs. Close it and try again.";
                    return result;
                }
                // The browser opens only after the listener is running, so the redirect cannot
                // arrive before anything is listening.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                string query = WaitForBrowser(listener, "/discord", "Discord answered",
                    cancelled, out result.Error);
                if (query == null) return result;
                ApiResult done = Authed("POST", "/discord/verify",
                    new Dictionary<string, object> { { "query", query } });
                if (!done.Ok) { result.Error = done.Error; return result; }
                result.Status = Parse(done.Json);
                return result;
            }
            catch (Exception) { result.Error = "Discord linking didn't finish. Try again."; return result; }
            finally { if (listener != null) listener.Stop(); }
        }
        #endregion

        #region play
        // Synchronous wrapper: returns the ticket kind, or "refused:" and the
        // reason. It is never cancelled.
        public static string PrepareTicket(string gameDir)
        {
            // The delegate always returns false, so this launch cannot be cancelled.
            var result = PreparePlay(gameDir, delegate() { return false; });
            return result.Kind != "" ? result.Kind : "refused:" + result.Error;
        }

        /// <summary>
        /// Asks /play for a slot, optionally on one server, and sorts the reply into queued, a
        /// final error, retry-later or a ticket. A ticket is written to a new file in DataDir and
        /// handed to Installer together with KnownDisplayName and the voice relay and token.
        /// Cancellation is checked before the request, after it, before writing the file and before
        /// handing it over.
        /// </summary>
        public static PlayResult PreparePlay(string gameDir, Func<bool> cancelled,
            string server = null)
        {
            if (cancelled()) return new PlayResult { Error = "Launch cancelled." };
            // Without a server, the body is null and the POST carries Content-Length 0.
            var body = string.IsNullOrEmpty(server) ? null : new Dictionary<string, object> { { "server", server } };
            ApiResult r = Authed("POST", "/play", body);
            if (cancelled())
                return new PlayResult { Error = "Launch cancelled." };
            // The reply is parsed whatever the status, so Status carries any snapshot the server
            // sent along with an error; it is null when there is no "players" object.
            StatusInfo status = Parse(r.Json);
            var queue = r.Json != null && r.Json.ContainsKey("queue")
                ? r.Json["queue"] as Dictionary<string, object> : null;
            string kind = Str(r.Json, "kind"), error = Str(r.Json, "error");
            // Only a 200 or 403 can mean queued, either with error "queue" or with no error and
            // some queue signal. Example: a 403 with error "queue" is queued, while a 403 with
            // error "banned" goes to the error path.
            bool queued = (r.Status == 403 || r.Ok)
                && (error == "queue" || error == "" && (kind == "queue" || kind == "queued"
                    || Flag(r.Json, "queued") || Num(queue, "position", 0) > 0));
            if (queued)
            {
                // The fallback position comes from message text such as "#3 in line", which gives
                // 3; no match gives 0.
                var line = Regex.Match(Str(r.Json, "message"), @"#(\d+)\s+in line");
                int fallback; int.TryParse(line.Success ? line.Groups[1].Value : "0", out fallback);
                ParkInfo park = status != null && status.Servers != null
                    ? status.Servers.Find(delegate(ParkInfo s) { return s.Id == server; })
                    : null;
                // Position prefers the chosen server's own entry, then queue.position, then a
                // top-level position, then the number from the message; Waiting falls back to -1
                // when unknown. With no server named, the Find matches nothing because Parse skips
                // empty ids.
                return new PlayResult {
                    Queued = true, Status = status, Error = Str(r.Json, "message"),
                    Position = park != null ? park.Position : (int)Num(queue, "position",
                        Num(r.Json, "position", fallback)),
                    Waiting = park != null ? park.Waiting : (int)Num(queue, "waiting",
                        Num(r.Json, "waiting", -1)),
                };
            }
            if (!r.Ok)
            {
                if (error == "update_required")
                    return new PlayResult { Status = status, UpdateRequired = true,
                        Error = r.Error == "" ? "This TB Hub is out of date. Close it and open it again to update, then press Play." : r.Error };
                // Transport failures (0), 429 and any 5xx are retryable; other refusals such as a
                // plain 403 are final.
                return new PlayResult { Status = status, Retry = r.Status == 0 || r.Status == 429 || r.Status >= 500,
                    Error = r.Error == "" ? "Couldn't confirm access. Try again before starting the game." : r.Error };
            }
            // Any kind other than "ticket" or "link", including a missing one, means the slot is
            // not confirmed yet.
            if (kind != "ticket" && kind != "link")
                return new PlayResult { Status = status, Retry = true,
                    Error = "Waiting for the server to confirm your slot." };
            string ticket = r.Ok ? Str(r.Json, "ticket") : "";
            if (ticket == "")
                return new PlayResult { Status = status, Retry = true,
                    Error = "Waiting for the server to send your login ticket." };
            object reserved; string ticketServer = Str(r.Json, "server");
            // A "reserved" key, when present, must be a real true. When a specific server was
            // asked for, the ticket must not name a different one. Example: asking for "a" and
            // getting a ticket for "b" means wait and retry.
            if (error != "" || (r.Json.TryGetValue("reserved", out reserved)
                && (!(reserved is bool) || !(bool)reserved))
                || !string.IsNullOrEmpty(server) && ticketServer != "" && ticketServer != server)
                return new PlayResult { Status = status, Retry = true,
                    Error = "Waiting for the server to confirm your slot." };
            try
            {
                if (cancelled()) return new PlayResult { Error = "Launch cancelled." };
                Directory.CreateDirectory(Paths.DataDir);
                // Tickets are single-use credentials at rest: clear any left
                // behind by earlier launches before writing this one. A file
                // that can't be deleted right now is skipped.
                foreach (string old in Directory.GetFiles(Paths.DataDir, "ticket-*.txt"))
                    try { File.Delete(old); } catch { }
                // The "N" format gives 32 hex digits, so each launch writes a fresh name that the
                // sweep above matches next time.
                string f = Path.Combine(Paths.DataDir, "ticket-" + Guid.NewGuid().ToString("N") + ".txt");
                // ASCII encoding turns any non-ASCII character into "?".
                File.WriteAllText(f, ticket, Encoding.ASCII);
                var voice = r.Json.ContainsKey("voice")
                    ? r.Json["voice"] as Dictionary<string, object> : null;
                // If the launch was cancelled after the write, or Installer reports failure,
                // control falls through to the delete, so no ticket is left behind.
                if (!cancelled()
                    && Installer.SetTicketFile(gameDir, f, KnownDisplayName,
                        Str(voice, "relay"), Str(voice, "token")))
                    return new PlayResult { Status = status, Kind = kind };
                File.Delete(f);
            }
            catch { }
            // Any exception ends here. A ticket written before an exception stays on disk until
            // the next launch's sweep removes it.
            return new PlayResult { Status = status,
                Error = "Couldn't prepare your login ticket. Check that the game folder is writable and try again." };
        }
        #endregion

    }
}
