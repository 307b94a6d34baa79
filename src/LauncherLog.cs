namespace FENDANIX;

using System;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>The launcher's own errors, appended to launcher.log in the log folder.</summary>
public static class LauncherLog
{
    static readonly object Gate = new object();

    public static string FilePath => Path.Combine(Paths.LogDir, "launcher.log");

    /// <summary>Never throws: it runs from the crash handlers.</summary>
    public static void Error(string where, Exception e)
    {
        try
        {
            string what = e == null ? "(no details)" : e.GetType().Name + ": " + e.Message + " " + e.StackTrace;
            lock (Gate)
            {
                Directory.CreateDirectory(Paths.LogDir);
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + where + ": "
                    + what.Replace("\r", "").Replace("\n", " | ") + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>Versions, game and the last errors, for the support channel. Addresses are hidden as in SelfTest.Report.</summary>
    public static string Report(string storeName)
    {
        var sb = new StringBuilder();
        sb.AppendLine("TB Hub " + Program.Version + ", " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        sb.AppendLine("Windows: " + Environment.OSVersion.VersionString);
        sb.AppendLine("Game: " + (string.IsNullOrEmpty(storeName) ? "not found" : storeName));
        sb.AppendLine("Last errors:");
        string[] lines;
        lock (Gate) { try { lines = File.ReadAllLines(FilePath); } catch { lines = new string[0]; } }
        if (lines.Length == 0) sb.AppendLine("  none");
        foreach (string l in lines.Reverse().Take(10).Reverse()) sb.AppendLine("  " + SelfTest.HideAddresses(l));
        return sb.ToString();
    }
}
