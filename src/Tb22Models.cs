/*
 * Finds the launcher's data folder: the TB22_LAUNCHER_DATA environment variable when it is set,
 * otherwise a TB22 folder under local application data. Holds plain data types for server status,
 * unlock tokens, replies and release manifests. Tb22Server starts from built-in connection
 * defaults, and its static constructor may replace host, port and pin together from server.ini in
 * that folder.
 */
namespace FENDANIX;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

public static class Tb22Paths
{
    public static readonly string DataDir = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TB22_LAUNCHER_DATA"))
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TB22")
        : Environment.GetEnvironmentVariable("TB22_LAUNCHER_DATA")!;

    public static string File(string name) => Path.Combine(DataDir, name);
}

public class Tb22Status
{
    public bool Reached, Online, Open, RoleUnlock;
    public bool PasswordUnlock = true;
    public int Players, Capacity;
    public int MinDll;
    public string Server = "", Dll = "", LauncherMin = "", Message = "", Error = "";
}

public class Tb22Unlock
{
    public string Token = "";
    public long ExpiresAt;
    /// <summary>
    /// Needs a token and an expiry more than 30000 ms past Tb22Api.NowMs(). A token that expires
    /// 20000 ms from now already counts as not live.
    /// </summary>
    public bool Live => Token != "" && ExpiresAt > Tb22Api.NowMs() + 30000;
}

public class Tb22Reply
{
    public int Status;
    public Dictionary<string,object>? Json;
    public byte[]? Bytes;
    public string Message = "";
    /// <summary>
    /// Only 2xx codes count, so 204 is Ok while 199 and 300 are not.
    /// </summary>
    public bool Ok => Status >= 200 && Status < 300;
    public string Code => Tb22Api.Str(Json, "error");
}

public class Tb22Manifest
{
    public string Version = "", Name = "", Sha256 = "", Url = "";
    public int MinDll;
    public long Size;
}

public static class Tb22Server
{
    const string DefaultHost = "203.0.113.10";
    const int DefaultPort = 22000;
    const string DefaultPin = "3cc3cbbb5ae6327fdc65bde30c037955e148dcd39dc819e94d4c8c4f6123cdf1";
    public static string Host = DefaultHost, Pin = DefaultPin;
    // Public X and Y coordinates of the server release signing key.
    public const string ReleaseKeyX = "cSJDE7ci7JM00BUINHUC0hCyvOuXe0JxxueqUxv7ooI=";
    public const string ReleaseKeyY = "hggFJR7I82H7yv1vxV7+WOv5DVBt3EDDxhFfNC5RtZo=";
    public static int Port = DefaultPort;

    static Tb22Server()
    {
        // Optional local configuration. It can only override the host, port and
        // certificate pin; missing or invalid files keep the defaults.
        try
        {
            var path = Tb22Paths.File("server.ini");
            if (!File.Exists(path)) return;
            var ini = File.ReadAllText(path);
            var host = Ini.Get(ini, "server", "host");
            var port = Ini.Get(ini, "server", "port");
            var pinSha256 = Ini.Get(ini, "server", "pin_sha256").ToLowerInvariant();
            // All three values must pass before any is applied, so one bad port keeps the default
            // host and pin too. The host allows 1–253 letters, digits, dots and hyphens, the port
            // 1–65535, and the pin 64 lowercase hex digits.
            if (Regex.IsMatch(host, @"^[A-Za-z0-9.-]{1,253}$") &&
                int.TryParse(port, out var parsedPort) && parsedPort is > 0 and < 65536 &&
                Regex.IsMatch(pinSha256, "^[0-9a-f]{64}$"))
            {
                Host = host;
                Port = parsedPort;
                Pin = pinSha256;
            }
        }
        catch { /* keep the defaults */ }
    }
}
