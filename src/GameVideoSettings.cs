using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace FENDANIX {
  /// <summary>Makes the game start in borderless window mode (VideoSettings.cfg, "WINDOWMODE":2) without wiping the player's other display settings.</summary>
  public static class GameVideoSettings {
    /// <summary>Where the game reads its display settings from. FENDANIX_LAUNCHER_DATA redirects it into the launcher's data folder.</summary>
    public static string PathForLaunch() {
      // FENDANIX_LAUNCHER_DATA counts only when set and non-empty; an empty value falls back to the
      // per-user roaming folder.
      return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FENDANIX_LAUNCHER_DATA"))
        ? Path.Combine(Paths.DataDir, "game-video", "VideoSettings.cfg")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "2K Sports", "NBA 2K21", "VideoSettings.cfg");
    }

    private const string KeptSettings = "Your existing display settings were kept.";

    /// <summary>
    /// Checks that the first end bytes are "{" followed by one or more "null," entries, with
    /// whitespace only between entries. A short read, any other byte or a half-finished entry
    /// returns false.
    /// </summary>
    private static bool NullPadding(FileStream file, long end) {
      file.Position = 0; byte[] buffer = new byte[65536];
      byte[] entry = Encoding.ASCII.GetBytes("null,"); bool open = false; int matched = 0; long padding = 0; long remaining = end;
      while (remaining > 0) {
        int read = file.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length)); if (read == 0) return false; remaining -= read;
        for (int j = 0; j < read; j++) { byte b = buffer[j];
          if ((matched == 0 || matched == 4) && (b == 9 || b == 10 || b == 13 || b == 32)) continue;
          if (!open) { if (b != 123) return false; open = true; continue; }
          if (b != entry[matched]) return false;
          if (++matched == entry.Length) { matched = 0; padding++; } } }
      return open && matched == 0 && padding > 0;
    }

    /// <summary>Returns null on success; otherwise a message saying the file was kept.</summary>
    public static string Prepare(string configFile) {
      string temp = null;
      try {
        var json = new JavaScriptSerializer();
        var root = new Dictionary<string, object>();
        bool repair = false;
        bool existed = File.Exists(configFile);
        if (existed) {
          using (var file = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            // Only the last 65536 bytes are read. On a larger file the offset is non-zero, which
            // forces the repair path below.
            long offset = Math.Max(0, file.Length - (UInt16.MaxValue + 1));
            file.Position = offset;
            var bytes = new byte[file.Length - offset];
            int count = 0;
            while (count < bytes.Length) {
              int read = file.Read(bytes, count, bytes.Length - count);
              if (read == 0) throw new IOException("Settings file changed while reading.");
              count += read;
            }
            string text;
            // Strict decoding throws on invalid UTF-8, so a damaged file lands in the outer catch
            // and is kept as it is.
            if (offset == 0) { using (var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true))
            { text = reader.ReadToEnd(); } } else text = Encoding.UTF8.GetString(bytes);
            try {
              // A partial read cannot be parsed as a whole document, so it goes straight to the
              // null-padding check.
              if (offset != 0) throw new InvalidDataException();
              root = json.Deserialize<Dictionary<string, object>>(text);
            } catch {
              // Repair assumes the real settings start at the first quote and that everything
              // before it is "{" followed by repeated "null," entries.
              int boundary = text.IndexOf('"');
              // The byte length of the prefix is added to the offset, so the scan covers the file
              // from byte 0 up to that first quote.
              if (boundary < 0 || !NullPadding(file, offset + Encoding.UTF8.GetByteCount(text.Substring(0, boundary)))) return KeptSettings;
              root = json.Deserialize<Dictionary<string, object>>("{\n" + text.Substring(boundary));
              repair = true;
            }
          }
          // A file without WINDOWMODE is never written, so an unfamiliar format is left alone.
          if (root == null || !root.ContainsKey("WINDOWMODE")) return KeptSettings;
          // A file that already parsed cleanly is rewritten only when WINDOWMODE is not 2.
          if (!repair && Equals(root["WINDOWMODE"], 2)) return null;
        }
        // A new, repaired or other-mode file gets WINDOWMODE 2; its other settings are kept.
        root["WINDOWMODE"] = 2;
        Directory.CreateDirectory(Path.GetDirectoryName(configFile));
        // A unique temp name means two launches never share one partial file.
        temp = configFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, json.Serialize(root) + "\r\n", new UTF8Encoding(false));
        // File.Replace swaps the file in whole and leaves a uniquely named backup of the old one.
        if (existed) File.Replace(temp, configFile, configFile + ".fendanix-borderless-" + Guid.NewGuid().ToString("N") + ".bak");
        else File.Move(temp, configFile);
        return null;
      } catch { return KeptSettings; } finally { if (temp != null && File.Exists(temp)) { try { File.Delete(temp); } catch {} } }
    }
  }
}
