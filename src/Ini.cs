namespace FENDANIX;

using System.Linq;

/// <summary>Reads one value from ini text in the format PresenceConfig.Lines parses.</summary>
public static class Ini
{
    /// <summary>
    /// A key before any section, else the same key in the first section that holds it; "" when
    /// none does.
    /// </summary>
    public static string Get(string text, string key)
    {
        var lines = PresenceConfig.Lines(text);
        if (lines.TryGetValue("." + key, out var value)) return value;
        return lines.FirstOrDefault(kv => kv.Key.EndsWith("." + key, System.StringComparison.OrdinalIgnoreCase)).Value ?? "";
    }

    public static string Get(string text, string section, string key)
    {
        return PresenceConfig.Lines(text).TryGetValue(section + "." + key, out var value) ? value : "";
    }
}
