namespace FENDANIX;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// The launcher's settings, one "key = value" a line in DataDir\settings.ini. They are held in
/// memory, since Get runs on every animation, and the file is written at every Set.
/// </summary>
public static class Config
{
    static readonly object Gate = new object();
    static Dictionary<string, string> values = new Dictionary<string, string>();

    static string FilePath => Path.Combine(Paths.DataDir, "settings.ini");

    public static void Load()
    {
        string text = "";
        try { text = File.ReadAllText(FilePath, Encoding.UTF8); } catch { }
        // The file has no sections, so every key comes back as ".key".
        var read = PresenceConfig.Lines(text).ToDictionary(kv => kv.Key.Substring(1), kv => kv.Value);
        lock (Gate) values = read;
    }

    public static string Get(string key, string fallback)
    {
        lock (Gate) return values.TryGetValue(key, out var value) ? value : fallback ?? "";
    }

    public static void Set(string key, string value)
    {
        lock (Gate)
        {
            values[key] = (value ?? "").Replace("\r", "").Replace("\n", " ");
            try
            {
                Directory.CreateDirectory(Paths.DataDir);
                File.WriteAllLines(FilePath, values.Select(kv => kv.Key + " = " + kv.Value), Encoding.UTF8);
            }
            catch { }   // a setting that can't be saved still holds for this run
        }
    }
}
