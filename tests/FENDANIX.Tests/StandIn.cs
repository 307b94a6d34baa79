namespace FENDANIX.Tests;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// The stand-in server (stubs/Server, built by the test project) started for a test on a free port:
/// <c>new StandIn()</c>, <c>new StandIn("--tb22")</c> or <c>new StandIn("--updates", folder)</c>; Dispose stops it.
/// IniText is the fendanix.ini text for Api.Configure / SelfTest.Run, Tb22IniText the [server] text for TB22's server.ini.
/// Call makes one request as another client would (a second player, or a /stand-in/ control call).
/// </summary>
public sealed class StandIn : IDisposable
{
    public readonly int Port;
    /// <summary>The pin the launcher ships (src/payload/fendanix.ini): the SHA-256 of the stand-in's certificate.</summary>
    public readonly string Pin = Ini.Get(File.ReadAllText(Path.Combine(Root, "src", "payload", "fendanix.ini")), "pin_sha256");
    readonly Process process;

    public string IniText => "host = 127.0.0.1\nport = " + Port + "\npin_sha256 = " + Pin + "\n";
    public string Tb22IniText => "[server]\n" + IniText;

    public StandIn(params string[] options)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start(); Port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        string dll = Directory.GetFiles(Path.Combine(Root, "stubs", "Server", "bin"), "Server.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + Port + " " + string.Join(" ", options.Select(o => "\"" + o + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true });
        var ready = Task.Run(() => process.StandardOutput.ReadLine());
        if (!ready.Wait(60000) || ready.Result == null || !ready.Result.StartsWith("listening on"))
        {
            Dispose();
            throw new InvalidOperationException("The stand-in server didn't start.");
        }
        Task.Run(() => process.StandardOutput.ReadToEnd());
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    internal static string Root
    {
        get
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "Server", "Server.csproj"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }

    /// <summary>One request to https://127.0.0.1:Port + path (e.g. "/launcher/v1/start", "/stand-in/grant"), pinned.</summary>
    public (int Status, Dictionary<string, object> Json) Call(string method, string path, string json = null, string bearer = null, string alpha = null)
    {
        var req = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:" + Port + path);
        req.Method = method; req.Proxy = null;
        req.ServerCertificateValidationCallback = (s, cert, chain, errors) =>
        { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", "").ToLowerInvariant() == Pin; };
        if (bearer != null) req.Headers["Authorization"] = "Bearer " + bearer;
        if (alpha != null) req.Headers["X-TB22-Alpha"] = alpha;
        if (method == "POST")
        {
            byte[] b = Encoding.UTF8.GetBytes(json ?? "");
            req.ContentType = "application/json"; req.ContentLength = b.Length;
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        HttpWebResponse res;
        try { res = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
        using (res)
        using (var r = new StreamReader(res.GetResponseStream()))
            return ((int)res.StatusCode, new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.ReadToEnd()));
    }

    public void Dispose()
    {
        try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (InvalidOperationException) { }
        process.Dispose();
    }
}
