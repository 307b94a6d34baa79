namespace FENDANIX;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

/// <summary>NBA 2K22 on this PC: whether it runs and which folder holds it.</summary>
public static class Tb22Game
{
    public const string Exe = "NBA2K22.exe";

    /// <summary>What went into the game folder for one Play; nothing reads it yet.</summary>
    public class Build { }

    public static bool Running()
    {
        try { return Process.GetProcessesByName("NBA2K22").Length > 0; } catch { return false; }
    }

    /// <summary>The folder Pick saved while it still holds NBA2K22.exe, else the first Steam library copy; null when none.</summary>
    public static string Find()
    {
        try
        {
            string saved = File.Exists(Tb22Paths.File("game.txt")) ? File.ReadAllText(Tb22Paths.File("game.txt")).Trim() : "";
            if (saved != "" && File.Exists(Path.Combine(saved, Exe))) return saved;
            return GameFinder.SteamLibraries().Select(lib => Path.Combine(lib, "steamapps", "common"))
                .SelectMany(common => Directory.Exists(common) ? Directory.GetDirectories(common) : new string[0])
                .FirstOrDefault(dir => File.Exists(Path.Combine(dir, Exe)));
        }
        catch { return null; }
    }

    /// <summary>The folder when it holds NBA2K22.exe, saved for Find; else null.</summary>
    public static string Pick(string folder)
    {
        if (string.IsNullOrEmpty(folder) || !File.Exists(Path.Combine(folder, Exe))) return null;
        try { Directory.CreateDirectory(Tb22Paths.DataDir); File.WriteAllText(Tb22Paths.File("game.txt"), folder); } catch { }
        return folder;
    }

    public static string Sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
}
