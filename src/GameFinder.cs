namespace FENDANIX;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>Finds NBA 2K21 in the Epic and Steam libraries, or in a folder the player picked.</summary>
public static class GameFinder
{
    public const string Exe = "NBA2K21.exe", SteamApp = "1225330";

    /// <summary>Steam's record of the game, in the library's steamapps folder two levels up from the game.</summary>
    public static string SteamManifest(string dir) => Path.Combine(dir, "..", "..", "appmanifest_" + SteamApp + ".acf");

    // A folder as a key: full path, no trailing separator (the dictionaries ignore case).
    static string Key(string dir) => Path.GetFullPath(dir).TrimEnd('\\', '/');

    /// <summary>Epic's install manifests: the game's folder to its app name.</summary>
    static Dictionary<string, string> EpicApps()
    {
        var apps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
            foreach (string item in Directory.GetFiles(dir, "*.item"))
                try
                {
                    var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Installer.Read(item));
                    apps[Key(m["InstallLocation"].ToString())] = m["AppName"].ToString();
                }
                catch { }   // a manifest of another shape
        }
        catch { }   // no Epic launcher
        return apps;
    }

    /// <summary>The Steam folder from the registry and the libraries its libraryfolders.vdf lists; none where it can't ask.</summary>
    internal static IEnumerable<string> SteamLibraries()
    {
        string steam = null;
        try { steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string; } catch { }
        if (string.IsNullOrEmpty(steam)) return new string[0];
        // Both layouts: "path" "D:\\Lib" inside numbered blocks, or the older "1" "D:\\Lib"; the app sizes the pattern also catches are no rooted folders.
        var listed = Regex.Matches(Installer.Read(Path.Combine(steam, "steamapps", "libraryfolders.vdf")), "\"(?:path|\\d+)\"\\s+\"([^\"]+)\"")
            .Cast<Match>().Select(m => m.Groups[1].Value.Replace(@"\\", @"\"));
        return new[] { steam }.Concat(listed).Where(p => Path.IsPathRooted(p) && Directory.Exists(p));
    }

    public static List<GameInstall> FindAll()
    {
        var steamDirs = SteamLibraries().Select(lib => Path.Combine(lib, "steamapps"))
            .Select(apps => Regex.Match(Installer.Read(Path.Combine(apps, "appmanifest_" + SteamApp + ".acf")), "\"installdir\"\\s+\"([^\"]+)\"")
                is { Success: true } m ? Path.Combine(apps, "common", m.Groups[1].Value) : null);
        var epic = EpicApps();
        return epic.Keys.Concat(steamDirs).Where(d => d != null).Select(d => Make(d, epic)).Where(g => g != null)
            .GroupBy(g => Key(g.Dir), StringComparer.OrdinalIgnoreCase).Select(same => same.First()).ToList();
    }

    /// <summary>The game in a folder, or at the path of its NBA2K21.exe; null when there is none.</summary>
    public static GameInstall FromFolder(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string dir = Directory.Exists(path) ? path
            : string.Equals(Path.GetFileName(path), Exe, StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(path) : null;
        return dir == null ? null : Make(dir, EpicApps());
    }

    static GameInstall Make(string dir, Dictionary<string, string> epic)
    {
        try
        {
            if (!File.Exists(Path.Combine(dir, Exe))) return null;
            if (File.Exists(SteamManifest(dir)))
                return new GameInstall { Dir = dir, Store = "steam", StoreName = "Steam", LaunchUri = "steam://rungameid/" + SteamApp };
            if (epic.TryGetValue(Key(dir), out var app))
                return new GameInstall { Dir = dir, Store = "epic", StoreName = "Epic Games", LaunchUri = "com.epicgames.launcher://apps/" + app + "?action=launch&silent=true" };
            // Epic's own folder without a launcher manifest: Epic, but it can't be started from here.
            if (Directory.Exists(Path.Combine(dir, ".egstore"))) return new GameInstall { Dir = dir, Store = "epic", StoreName = "Epic Games" };
            return new GameInstall { Dir = dir };
        }
        catch { return null; }   // a path Windows won't take
    }
}
