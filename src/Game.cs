using System;
using System.Diagnostics;
using System.IO;

namespace FENDANIX {
  public static class Game {
    /// <summary>Whether the game is running.</summary>
    public static bool Running() {
      try { return Process.GetProcessesByName("NBA2K21").Length > 0; } catch { return false; }
    }

    /// <summary>Closes the game politely first and force-closes it only if it refuses. Returns how many were closed.</summary>
    public static int Close(string dir, int waitMs = 10000) {
      Process[] all;
      try { all = Process.GetProcessesByName("NBA2K21"); } catch { return 0; }
      int closed = 0;
      foreach (Process p in all) {
        try {
          string main = null;
          try { main = p.MainModule.FileName; } catch {}
          // A process whose path can't be read is closed anyway; only a known path in a different
          // folder is skipped.
          if (main != null && !string.IsNullOrEmpty(dir) && !SameFolder(Path.GetDirectoryName(main), dir)) continue;
          bool polite = false;
          try { polite = p.CloseMainWindow(); } catch {}
          // If the window refuses to close or does not exit within waitMs, the process is killed.
          if (!polite || !p.WaitForExit(waitMs)) {
            try { if (!p.HasExited) p.Kill(); } catch {}
            try { p.WaitForExit(5000); } catch {}
          }
          // Counted only once it has exited; a failed kill or a process still running after 5 s is not.
          if (p.HasExited) closed++;
        } catch {} finally { p.Dispose(); }
      }
      return closed;
    }

    private static bool SameFolder(string a, string b) {
      try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
      catch { return false; }
    }

    /// <summary>Asks the store to start the game, or says what a file install needs. Returns an error message or null.</summary>
    public static string Start(GameInstall g) {
      if (string.IsNullOrEmpty(g.LaunchUri)) return "Start NBA 2K21 from Epic or Steam as usual. The FENDANIX files are in place.";
      try { Process.Start(new ProcessStartInfo(g.LaunchUri) { UseShellExecute = true }); return null; }
      catch (Exception ex) { return "Couldn't ask " + g.StoreName + " to start the game (" + ex.Message + "). Start it from " + g.StoreName + " as usual."; }
    }
  }
}
