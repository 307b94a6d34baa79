namespace FENDANIX.Tests;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

public class InstallTests
{
    /// <summary>
    /// The four files Install writes into a game folder; FileStatus reports each by name and
    /// Overall sums them up.
    /// </summary>
    static readonly string[] Names = { "winmm.dll", "xinput1_3.dll", "tbcdn.bin", "fendanix.ini" };

    static InstallTests() => EmbeddedPayload.Ensure();   // as Program does at start

    /// <summary>
    /// A folder counts as the game only with NBA2K21.exe in it; an empty folder gives null from
    /// FromFolder.
    /// </summary>
    static string Game(string name = "game")
    {
        string dir = TestData.Folder(name);
        File.WriteAllText(Path.Combine(dir, "NBA2K21.exe"), "exe");
        return dir;
    }

    /// <summary>
    /// Sorted so the order GetFiles returns doesn't matter, and with contents, so Remove must
    /// restore the bytes and not just the names.
    /// </summary>
    static string Snapshot(string dir) =>
        string.Join("\n", Directory.GetFiles(dir).OrderBy(f => f).Select(f => Path.GetFileName(f) + ":" + File.ReadAllText(f)));

    [Fact]
    public void InstallPutsTheFourFilesInAndRemoveLeavesTheFolderAsItWas()
    {
        string game = Game(), before = Snapshot(game);
        Assert.Equal("none", Installer.Overall(game));
        Assert.Null(Installer.Install(game));
        Assert.All(Names, n => Assert.Equal("current", Installer.FileStatus(game, n)));
        Assert.Equal("current", Installer.Overall(game));
        Assert.Equal("127.0.0.1", Ini.Get(Installer.ActiveIniText(game), "host"));
        Assert.Equal(Installer.LauncherIniText(""), Installer.ActiveIniText(""));

        // The Play hand-off is a file of its own: the four files stay current, and Remove takes it out too.
        Assert.True(Installer.SetTicketFile(game, @"C:\t\ticket-1.txt", "Jo\nDoe", "relay:1", "vt"));
        string handOff = File.ReadAllText(Path.Combine(game, Installer.TicketFileName));
        Assert.Equal(@"C:\t\ticket-1.txt", Ini.Get(handOff, "ticket_file"));
        Assert.Equal("Jo Doe", Ini.Get(handOff, "display_name"));
        Assert.Equal("current", Installer.Overall(game));
        // A folder that doesn't exist gives false.
        Assert.False(Installer.SetTicketFile(Path.Combine(game, "missing"), "t", "n", "", ""));

        Assert.Null(Installer.Remove(game));
        // Equal to the first snapshot: the four files and the hand-off are gone and NBA2K21.exe is
        // untouched.
        Assert.Equal(before, Snapshot(game));
    }

    [Fact]
    public void AnotherModsFileBlocksInstallAndSurvivesRemove()
    {
        string game = Game();
        // A winmm.dll this launcher didn't write counts as foreign.
        File.WriteAllText(Path.Combine(game, "winmm.dll"), "another mod");
        Assert.Equal("foreign", Installer.FileStatus(game, "winmm.dll"));
        Assert.Equal("foreign", Installer.Overall(game));
        Assert.NotNull(Installer.Install(game));
        // Nothing is written when any file is foreign, not even the files that were free.
        Assert.False(File.Exists(Path.Combine(game, "tbcdn.bin")));
        Assert.Contains(InstallCheck.Run(GameFinder.FromFolder(game), out bool ok), l => l.State == "fail" && l.Text.StartsWith("winmm.dll"));
        Assert.False(ok);

        Assert.Null(Installer.Remove(game));
        // Remove takes out only its own files; the other mod's file keeps its contents.
        Assert.Equal("another mod", File.ReadAllText(Path.Combine(game, "winmm.dll")));
    }

    [Fact]
    public void ACopyAnEarlierLauncherWroteReadsOldAndInstallUpdatesIt()
    {
        string game = Game();
        Assert.Null(Installer.Install(game));
        // An earlier build wrote other bytes and remembered them as its own.
        string earlier = "FENDANIX redirect, an earlier build";
        File.WriteAllText(Path.Combine(game, "winmm.dll"), earlier);
        // installed.txt holds one lowercase hex SHA-256 per line; a file whose hash is listed
        // there but isn't the current payload's reads as "old".
        using (var sha = SHA256.Create())
            File.AppendAllText(Path.Combine(Paths.DataDir, "installed.txt"),
                BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(game, "winmm.dll")))).Replace("-", "").ToLowerInvariant() + Environment.NewLine);
        Assert.Equal("old", Installer.FileStatus(game, "winmm.dll"));
        Assert.Equal("old", Installer.Overall(game));

        // Unlike a foreign file, an old one is overwritten.
        Assert.Null(Installer.Install(game));
        Assert.Equal("current", Installer.Overall(game));
    }

    [Fact]
    public void APayloadFileThatIsNotTheBuiltOneStopsInstall()
    {
        string game = Game(), tbcdn = Path.Combine(Paths.Payload, "tbcdn.bin");
        try
        {
            // Any change to the extracted payload changes its hash, and PayloadProblem names the
            // file.
            File.AppendAllText(tbcdn, "changed");
            Assert.Equal("tbcdn.bin", Installer.PayloadProblem(Paths.Payload));
            // Install's message starts with the bad file's name, and the game folder gets nothing.
            Assert.StartsWith("tbcdn.bin", Installer.Install(game));
            Assert.Equal("none", Installer.Overall(game));
        }
        finally { EmbeddedPayload.Ensure(); }
        Assert.Null(Installer.PayloadProblem(Paths.Payload));
    }

    [Fact]
    public void FromFolderTakesTheFolderOrTheExeAndChecksTheStoresRecord()
    {
        string plain = Game();
        var g = GameFinder.FromFolder(plain);
        Assert.Equal(("unknown", ""), (g.Store, g.LaunchUri));
        // Given the exe's path, the folder holding it is used.
        Assert.Equal(plain, GameFinder.FromFolder(Path.Combine(plain, "NBA2K21.exe")).Dir);
        Assert.Null(GameFinder.FromFolder(""));
        Assert.Null(GameFinder.FromFolder(TestData.Folder("empty")));
        Assert.NotNull(GameFinder.FindAll());   // no registry or Epic launcher here: none, no throw

        // A Steam library: the game under steamapps/common, Steam's record beside it.
        string steamapps = Path.Combine(TestData.Folder("lib"), "steamapps"), dir = Path.Combine(steamapps, "common", "NBA 2K21");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "NBA2K21.exe"), "exe");
        // The app id in the manifest's file name gives the Steam launch URI.
        File.WriteAllText(Path.Combine(steamapps, "appmanifest_1225330.acf"), "\"AppState\" { \"installdir\" \"NBA 2K21\" }");
        var steam = GameFinder.FromFolder(dir);
        Assert.Equal(("steam", "steam://rungameid/1225330"), (steam.Store, steam.LaunchUri));
        InstallCheck.Run(steam, out bool ok);
        Assert.True(ok);

        File.Delete(Path.Combine(steamapps, "appmanifest_1225330.acf"));
        File.Delete(Path.Combine(dir, "NBA2K21.exe"));
        var lines = InstallCheck.Run(steam, out ok);
        Assert.False(ok);
        // Both deletions show up as failures of their own.
        Assert.Equal(2, lines.Count(l => l.State == "fail"));
    }
}
