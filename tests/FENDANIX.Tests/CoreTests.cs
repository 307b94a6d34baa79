namespace FENDANIX.Tests;

using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class CoreTests
{
    [Fact]
    public void ServerSettingsAreReadFromIniText()
    {
        // Both "\n" and "\r\n" endings, and spaces around '=', must parse. Lines starting with ';'
        // or '#' are comments.
        const string plain = "; comment\nhost = 127.0.0.1\r\nport=20443\n";
        const string sectioned = "# comment\n[server]\nhost = api.example.test\nport = 1\npin_sha256 = AB\n[other]\nhost = x\n";
        Assert.Equal("127.0.0.1", Ini.Get(plain, "host"));
        Assert.Equal("20443", Ini.Get(plain, "port"));
        // With no section named, the [server] value is read, not the later one under [other].
        Assert.Equal("api.example.test", Ini.Get(sectioned, "host"));
        Assert.Equal("x", Ini.Get(sectioned, "other", "host"));
        // A missing key reads as "", never null.
        Assert.Equal("", Ini.Get(plain, "pin_sha256"));
        Assert.Equal("", Ini.Get(sectioned, "server", "world_port"));
        // SelfTest stops at once when the ini names no server.
        var lines = SelfTest.Run("world_port = 20054\n");
        Assert.Equal("fail", Assert.Single(lines).State);
    }

    [Fact]
    public void SettingIsKeptAcrossLoad()
    {
        Config.Set("park", "park-2");
        Config.Load();
        // A value set before Load survives it; the second argument is returned only for keys never
        // set.
        Assert.Equal("park-2", Config.Get("park", "auto"));
        Assert.Equal("auto", Config.Get("never_set", "auto"));
    }
}

public class LauncherReportTests
{
    [Fact]
    public void ReportGivesVersionStoreAndLastErrorsWithAddressesHidden()
    {
        LauncherLog.Error("park ping", new System.Exception("no answer from 203.0.113.7:20443"));
        // A null exception must still be logged under its context name.
        LauncherLog.Error("window", null);
        string report = LauncherLog.Report("Steam");
        Assert.Contains(typeof(Config).Assembly.GetName().Version.ToString(3), report);
        Assert.Contains("Steam", report);
        Assert.Contains("park ping", report);
        Assert.Contains("[server]", report);
        // Addresses in exception text must be hidden in the report.
        Assert.DoesNotContain("203.0.113.7", report);
        Assert.Contains("window", report);
    }

    [Fact]
    public void EveryResourceTheCodeLoadsIsEmbedded()
    {
        var embedded = typeof(Config).Assembly.GetManifestResourceNames();
        var loaded = System.IO.Directory.GetFiles(System.IO.Path.Combine(StandIn.Root, "src"), "*.cs")
            .SelectMany(f => Regex.Matches(System.IO.File.ReadAllText(f), "\"(ui-[a-z0-9-]+\\.(png|jpg)|tbhub\\.ico|presence\\.ini)\"").Cast<Match>())
            .Select(m => m.Groups[1].Value).Concat(EmbeddedPayload.Names).Distinct().ToList();
        // This guards against the pattern matching nothing, which would make the check below pass
        // with an empty list.
        Assert.True(loaded.Count > 10);
        Assert.Empty(loaded.Except(embedded));
    }
}
