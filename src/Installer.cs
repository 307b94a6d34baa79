namespace FENDANIX;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Puts the four payload files in the game folder and takes them out again. Each file there reads
/// "current" (the bytes this launcher was built with), "none" (absent), "old" (a FENDANIX copy this
/// launcher wrote earlier) or "foreign" (another mod's file of that name, never overwritten or deleted).
/// </summary>
public static class Installer
{
    /// <summary>Older picture packs that tbcdn.bin replaced; Install and Remove take them out. None is known.</summary>
    public static readonly string[] OldPacks = new string[0];

    /// <summary>The file SetTicketFile writes in the game folder for the game-side files.</summary>
    public const string TicketFileName = "fendanix.ticket.ini";

    static readonly Dictionary<string, string> Built = EmbeddedPayload.Names.ToDictionary(n => n, n => Tb22Game.Sha256(EmbeddedPayload.Bytes(n)));
    // The SHA-256 of every FENDANIX file this launcher has put in a game folder, one a line.
    static string WrittenPath => Path.Combine(Paths.DataDir, "installed.txt");
    // File hashes by path, size and time, so Overall (every 15 s on the UI thread) reads no file twice.
    static readonly Dictionary<string, string> Hashes = new Dictionary<string, string>();

    static string HashOf(string path)
    {
        var f = new FileInfo(path);
        if (!f.Exists) return null;
        string key = f.FullName + "|" + f.Length + "|" + f.LastWriteTimeUtc.Ticks;
        lock (Hashes)
        {
            if (!Hashes.TryGetValue(key, out var hash)) Hashes[key] = hash = Tb22Game.Sha256(File.ReadAllBytes(path));
            return hash;
        }
    }

    static string[] Written()
    {
        try { return File.ReadAllLines(WrittenPath); } catch { return new string[0]; }
    }

    internal static string Read(string path)
    {
        try { return File.ReadAllText(path); } catch { return ""; }
    }

    public static string FileStatus(string gameDir, string name)
    {
        string hash = HashOf(Path.Combine(gameDir, name));
        return hash == null ? "none" : hash == Built[name] ? "current" : Written().Contains(hash) ? "old" : "foreign";
    }

    /// <summary>"foreign" when any file is, "current" when all are, else "old" when any is, else "none".</summary>
    public static string Overall(string gameDir)
    {
        var all = EmbeddedPayload.Names.Select(n => FileStatus(gameDir, n)).ToList();
        return all.Contains("foreign") ? "foreign" : all.All(s => s == "current") ? "current" : all.Contains("old") ? "old" : "none";
    }

    public static bool PayloadPresent() => Directory.Exists(Paths.Payload);

    /// <summary>null, or the name of the first payload file that is not the one built in.</summary>
    public static string PayloadProblem(string payloadDir) =>
        EmbeddedPayload.Names.FirstOrDefault(n => HashOf(Path.Combine(payloadDir, n)) != Built[n]);

    /// <summary>null once the four files are in the game folder, else what went wrong.</summary>
    public static string Install(string gameDir)
    {
        if (!PayloadPresent()) return "The launcher's payload folder is missing. Download the launcher again.";
        string problem = PayloadProblem(Paths.Payload);
        if (problem != null) return problem + " in the launcher's payload folder is not the file this launcher was built with. Download the launcher again.";
        if (Overall(gameDir) == "foreign") return "Another mod's file is in the game folder. FENDANIX won't overwrite it.";
        try
        {
            // Remembered before the copy, so what was written always reads as FENDANIX's own.
            var written = Written();
            if (Built.Values.Except(written).Any())
            {
                Directory.CreateDirectory(Paths.DataDir);
                File.WriteAllLines(WrittenPath, written.Union(Built.Values));
            }
            foreach (string name in EmbeddedPayload.Names) File.Copy(Path.Combine(Paths.Payload, name), Path.Combine(gameDir, name), true);
            foreach (string pack in OldPacks) File.Delete(Path.Combine(gameDir, pack));
            return null;
        }
        catch (Exception e) { return "Couldn't copy the FENDANIX files into " + gameDir + ": " + e.Message; }
    }

    /// <summary>Takes out FENDANIX's own files and the ticket hand-off file; another mod's file stays.</summary>
    public static string Remove(string gameDir)
    {
        try
        {
            var ours = EmbeddedPayload.Names.Where(n => FileStatus(gameDir, n) is "current" or "old");
            foreach (string name in ours.Concat(OldPacks).Append(TicketFileName))
                if (File.Exists(Path.Combine(gameDir, name))) File.Delete(Path.Combine(gameDir, name));
            return null;
        }
        catch (Exception e) { return "Couldn't remove the FENDANIX files from " + gameDir + ": " + e.Message; }
    }

    /// <summary>The payload's fendanix.ini, the one Program configured Api with at start; "" when none.</summary>
    public static string LauncherIniText(string gameDir) => Read(Path.Combine(Paths.Payload, "fendanix.ini"));

    /// <summary>The fendanix.ini that is active in the game folder, else the payload's; "" when none.</summary>
    public static string ActiveIniText(string gameDir)
    {
        string inGame = string.IsNullOrEmpty(gameDir) ? "" : Path.Combine(gameDir, "fendanix.ini");
        return File.Exists(inGame) ? Read(inGame) : LauncherIniText(gameDir);
    }

    /// <summary>
    /// Hands the game-side files the one-use ticket file and the values for this Play through
    /// TicketFileName in the game folder (key = value, one a line). False when it can't be written.
    /// </summary>
    public static bool SetTicketFile(string gameDir, string ticketFile, string displayName, string voiceRelay, string voiceToken)
    {
        var values = new List<(string Key, string Value)>
        {
            ("ticket_file", ticketFile),
            ("display_name", displayName),
            ("voice_relay", voiceRelay),
            ("voice_token", voiceToken),
            // The in-game settings (Settings, "In game"), under their Config keys.
            (VoiceMic.Key, VoiceMic.Get()), (VoiceTalk.Key, VoiceTalk.Get()), (VoiceVolume.Key, VoiceVolume.Get().ToString()),
            (VoiceKeys.MuteKeyName, VoiceKeys.MuteKey()), (VoiceKeys.TalkerKeyName, VoiceKeys.TalkerKey()),
            ("voice_corner_list", Config.Get("voice_corner_list", "1")), (GreenEffect.Key, GreenEffect.Get()),
        };
        try
        {
            File.WriteAllLines(Path.Combine(gameDir, TicketFileName), new[] { "; Written by TB Hub at every Play for the FENDANIX game-side files." }
                .Concat(values.Select(v => v.Key + " = " + (v.Value ?? "").Replace("\r", "").Replace("\n", " "))));
            return true;
        }
        catch { return false; }
    }
}
