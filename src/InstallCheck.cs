namespace FENDANIX;

using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>What the folder can tell of a complete, unmodified retail copy: the exe, the store's own record, no other mod's file in FENDANIX's names.</summary>
public static class InstallCheck
{
    public static List<Line> Run(GameInstall game, out bool ok)
    {
        bool exe = File.Exists(Path.Combine(game.Dir, GameFinder.Exe));
        var lines = new List<Line> { new Line(exe ? "ok" : "fail", GameFinder.Exe, exe ? "present" : "missing") };
        if (game.Store == "steam")
        {
            bool record = File.Exists(GameFinder.SteamManifest(game.Dir));
            lines.Add(new Line(record ? "ok" : "fail", "Steam's record of the game", record ? "present" : "missing"));
        }
        else if (game.Store == "epic")
        {
            bool record = Directory.Exists(Path.Combine(game.Dir, ".egstore"));
            lines.Add(new Line(record ? "ok" : "fail", "Epic's record of the game (.egstore)", record ? "present" : "missing"));
        }
        else lines.Add(new Line("warn", "Not from a store this launcher knows", "store files not checked"));
        // Only names that FileStatus reports as "foreign" fail here; any other status of a payload
        // file adds no line.
        foreach (string name in EmbeddedPayload.Names.Where(n => Installer.FileStatus(game.Dir, n) == "foreign"))
            lines.Add(new Line("fail", name + " is another mod's file", "remove it first"));
        // Only "fail" lines clear ok; the "warn" for an unknown store still lets the check pass.
        ok = !lines.Any(l => l.State == "fail");
        return lines;
    }
}
