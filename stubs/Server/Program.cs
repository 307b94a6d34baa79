// Stand-in for the servers TB Hub talks to, which can't be had here (what the launcher sends and reads:
// shared/reference/server-contract.md):
// - the FENDANIX launcher API server (https://<host>:<port>/launcher/v1/...), with its parks' ping answer on GET /;
// - with --tb22, the TB22 API server instead (the same paths under /launcher/v1, TB22's rules);
// - Discord's and Steam's sign-in pages: the stand-in plays the browser and calls the launcher's loopback port itself.
// Everything is held in memory; parks, clans and wars are seeded from seed.json beside this file.
//
//   dotnet run --project stubs/Server -- [--port 20443] [--updates <folder>] [--tb22]
//
// It listens on 127.0.0.1 over TLS 1.2 with server.crt/server.key beside it (its DER SHA-256 is the pin in
// src/payload/fendanix.ini). --updates serves /updates/latest and /updates/<sha256>.exe from the newest .exe in
// the folder (Fendanix.cs says how its version is known). Test-only control calls, never made by the launcher,
// are under /stand-in/ (Control below); it prints "listening on 127.0.0.1:<port>" once it takes connections.
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace StandIn;

/// <summary>One request as a handler sees it: its session and player (authenticated paths), its JSON body, the
/// route's {arg}.</summary>
public sealed class Req
{
    public HttpContext Http; public Session S; public JsonObject Body; public string Arg; public long Size;
    public Player P => S?.P;
    public string Str(string k) => Body?[k] is JsonValue v ? v.ToString() : "";
    public string Query(string k) => Http.Request.Query[k].ToString();
}

/// <summary>A reply with a status other than 200.</summary>
public sealed record Reply(int Status, object Body);

public static class Program
{
    public static bool Tb22;
    public static string Updates, Folder = AppContext.BaseDirectory;
    /// <summary>Guards all the state; handlers run under it and never block.</summary>
    public static readonly object Gate = new();
    static readonly JsonSerializerOptions Opts = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static JsonNode Node(object o) => JsonSerializer.SerializeToNode(o, Opts);
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
    public static Reply No(int status, string error, string message) => new(status, new { error, message });

    static async Task Main(string[] args)
    {
        int port = 20443;
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--updates": Updates = Path.GetFullPath(args[++i]); break;
                case "--tb22": Tb22 = true; break;
                default: Console.Error.WriteLine("options: --port N, --updates <folder>, --tb22"); Environment.Exit(2); break;
            }
        using var pem = X509Certificate2.CreateFromPemFile(Path.Combine(Folder, "server.crt"), Path.Combine(Folder, "server.key"));
        // Re-imported: Windows' TLS can't use a key that was only read from PEM into memory.
        var cert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
        var b = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = Folder });
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l =>
        {
            l.Protocols = HttpProtocols.Http1;
            l.UseHttps(cert, h => h.SslProtocols = SslProtocols.Tls12);
        }));
        var app = b.Build();
        Store.Seed(File.ReadAllText(Path.Combine(Folder, "seed.json")), port);
        // Park pings and the connection test: any framed reply on a kept-alive connection.
        app.MapGet("/", (HttpContext c) => Write(c, new { ok = true }));
        if (Tb22) Tb22Api.Map(app); else Fendanix.Map(app);
        Social.Map(app);
        Control(app);
        app.MapFallback((HttpContext c) => Write(c, No(404, "not_found", "There is nothing at " + c.Request.Path + ".")));
        await app.StartAsync();
        Console.WriteLine("listening on 127.0.0.1:" + port + (Tb22 ? " (TB22)" : ""));
        await app.WaitForShutdownAsync();
    }

    /// <summary>Maps one /launcher/v1 path. auth: a known bearer is needed (401 no_session, as both launchers
    /// recover from); alpha: a live TB22 unlock in X-TB22-Alpha too. A handler returns a Reply, raw bytes, a
    /// Task of either (it then takes the lock itself), or the object of a 200 reply.</summary>
    public static void On(WebApplication app, string method, string path, Func<Req, object> handler, bool auth = true, bool alpha = false)
    {
        app.MapMethods("/launcher/v1" + path, new[] { method }, async (HttpContext c) =>
        {
            var r = new Req { Http = c, Arg = c.Request.RouteValues["arg"] as string };
            using (var ms = new MemoryStream())
            {
                await c.Request.Body.CopyToAsync(ms);
                r.Size = ms.Length;
                try { r.Body = ms.Length > 0 ? JsonNode.Parse(ms.ToArray()) as JsonObject : null; } catch (JsonException) { }
            }
            object o;
            lock (Gate)
            {
                string bearer = c.Request.Headers.Authorization.ToString();
                r.S = bearer.StartsWith("Bearer ") ? Store.Session(bearer.Substring(7)) : null;
                if (r.S != null) r.P.SeenAt = Now;
                o = auth && r.S == null ? No(401, "no_session", "Your session ended. Sign in again.")
                    : alpha && !Tb22Api.Live(c.Request.Headers["X-TB22-Alpha"].ToString()) ? No(403, "locked", "Unlock TB22 first.")
                    : handler(r);
            }
            if (o is Task<object> t) o = await t;
            await Write(c, o);
        });
    }

    /// <summary>Writes a reply; it is rendered under the Gate, as it may still read the state.</summary>
    static Task Write(HttpContext c, object o)
    {
        var reply = o as Reply;
        byte[] body = o as byte[];
        c.Response.StatusCode = reply?.Status ?? 200;
        c.Response.ContentType = body != null ? "application/octet-stream" : "application/json";
        lock (Gate) body ??= JsonSerializer.SerializeToUtf8Bytes(reply != null ? reply.Body : o, Opts);
        c.Response.ContentLength = body.Length;
        return c.Response.Body.WriteAsync(body).AsTask();
    }

    /// <summary>The test-only calls: what a test sets up that only the server's owners could in real life.</summary>
    static void Control(WebApplication app)
    {
        void Post(string path, Func<JsonObject, object> h) => app.MapPost("/stand-in/" + path, async (HttpContext c) =>
        {
            JsonObject body = null;
            try { body = await JsonNode.ParseAsync(c.Request.Body) as JsonObject; } catch (JsonException) { }
            object o;
            lock (Gate) o = h(body ?? new JsonObject());
            await Write(c, o);
        });
        string S(JsonObject b, string k) => b[k] is JsonValue v ? v.ToString() : "";
        // {name, tier}: gives the named account a paid tier ("" takes it away); every account starts unpaid.
        Post("tier", b => Store.Named(S(b, "name")) is Player p ? Done(() => p.Tier = S(b, "tier")) : No(404, "no_player", "No such account."));
        // {code, text, closeGame, name?}: raises a notice for the named account, or for everyone.
        Post("notice", b => Done(() => Store.Notices.Add(new Notice(Token()[..12], S(b, "code"), S(b, "text"), Now,
            b["closeGame"]?.GetValueKind() == JsonValueKind.True, S(b, "name")))));
        // {id, players?, max?}: fills a park with players who aren't there, or sets its capacity.
        Post("park", b => Store.Parks.Find(k => k.Id == S(b, "id")) is Park k
            ? Done(() => { if (b["players"] != null) k.Others = (int)b["players"]; if (b["max"] != null) k.Max = (int)b["max"]; })
            : No(404, "no_park", "No such park."));
        // {platform?}: signs in every session that isn't yet, as a finished Discord (or Steam) sign-in would.
        Post("link", b => Done(() => { foreach (var s in Store.Sessions.Values) if (!s.P.Account) Fendanix.SignIn(s, S(b, "platform") == "steam" ? "steam" : "discord"); }));
        // Forgets every session, as a restart of the real server does: the launcher's next call gets 401 no_session.
        Post("forget", b => Done(() => Store.Sessions.Clear()));
        // TB22: from now on the unlock through the FENDANIX role is granted.
        Post("grant", b => Done(() => Tb22Api.Granted = true));
    }

    static object Done(Action a) { a(); Store.Change(); return new { ok = true }; }
}
