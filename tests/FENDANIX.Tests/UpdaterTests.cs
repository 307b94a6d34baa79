namespace FENDANIX.Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Xunit;

// Api is configured once per process, so tests that point it at a stand-in share one collection and run one at a time.
[Collection("Api")]
public class UpdaterTests
{
    /// <summary>An empty assembly with the given version, as the stand-in reads a release's version.</summary>
    static string Release(string dir, string version, int minutes)
    {
        string name = "TB Hub " + version + ".exe";
        // Save writes the assembly to disk, which needs a runtime that can save dynamic
        // assemblies, as Mono can.
        var asm = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("release") { Version = new Version(version) }, AssemblyBuilderAccess.Save, dir);
        asm.DefineDynamicModule("release", name);
        asm.Save(name);
        string path = Path.Combine(dir, name);
        // Write times 1, 2, 3 minutes ahead make each release newer on disk than the last; 0.9.0
        // is later than the current build yet still not offered, so versions decide, not dates.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(minutes));
        return path;
    }

    static string Sha(string path)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public void OnlyANewerReleaseIsFoundAndItDownloadsWithItsHash()
    {
        string dir = TestData.Folder("updates");
        // Three parts, major.minor.build, to match release versions like "9.1.0".
        string current = typeof(Updater).Assembly.GetName().Version.ToString(3);
        using (var server = new StandIn("--updates", dir))
        {
            Api.Configure(server.IniText);
            Release(dir, current, 1);
            // The same version as the running build isn't an update.
            Assert.Null(Updater.Check());
            Release(dir, "0.9.0", 2);
            Assert.Null(Updater.Check());
            string newer = Release(dir, "9.1.0", 3);
            UpdateRelease release = Updater.Check();
            Assert.Equal("9.1.0", release.Version);
            Assert.Equal(Sha(newer), release.Sha256);

            var seen = new List<int>();
            // The progress callback ends at 100; the cancel callback never asks to stop.
            string path = Updater.Download(release, seen.Add, () => false);
            Assert.Equal(100, seen[seen.Count - 1]);
            Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(path));

            // A cancelled download stops and leaves nothing behind.
            File.Delete(path);
            // Cancelled from the start, the download throws and deletes its partial file.
            Assert.Throws<OperationCanceledException>(() => Updater.Download(release, p => { }, () => true));
            Assert.False(File.Exists(path));
        }
    }

    [Fact]
    public void InstallRefusesAFileWhoseHashDiffers()
    {
        string file = Path.Combine(TestData.Folder("install"), "new.exe");
        File.WriteAllText(file, "not the release");
        // A hash that doesn't match the file's SHA-256 stops the install with an IOException.
        Assert.Throws<IOException>(() => Updater.StartInstall(file, new string('0', 64)));
    }

    [Fact]
    public void ApplyPutsTheNewExeInPlaceOfTheOldAndStartsIt()
    {
        string dir = TestData.Folder("apply"), fresh = Path.Combine(dir, "new.exe"), old = Path.Combine(dir, "TB Hub.exe");
        File.WriteAllText(fresh, "new"); File.WriteAllText(old, "old");
        string started = null;
        // With --skip-update nothing is replaced or started.
        Assert.False(Updater.ApplyIfRequested(new[] { "--skip-update" }, p => started = p));
        Assert.Null(started);
        // The old launcher's pid names no running process: it has already ended.
        Assert.True(Updater.ApplyIfRequested(new[] { "--apply-update", fresh, old, int.MaxValue.ToString() }, p => started = p));
        Assert.Equal("new", File.ReadAllText(old));
        // The replaced path is started, not new.exe.
        Assert.Equal(old, started);
    }
}
