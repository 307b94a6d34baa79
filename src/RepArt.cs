using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FENDANIX {
  /// <summary>The Rep icons.</summary>
  internal static class RepArt {
    internal static readonly string[] Cut = new[] {
      "16 127 94", "16 127 94", "16 127 94",
      "16 98 100 122,148 105.6,108.4 66,92 26.4,108.4 10,148 26.4,187.6 66,204 105.6,187.6",
      "16 98 100 122,148 105.6,108.4 66,92 26.4,108.4 10,148 26.4,187.6 66,204 105.6,187.6",
      "16 98 100 122,148 105.6,108.4 66,92 26.4,108.4 10,148 26.4,187.6 66,204 105.6,187.6",
      "21 112 84 21,112 63,120 105,112 97,154 105,196 63,188 21,196 29,154",
      "21 112 84 21,112 63,120 105,112 97,154 105,196 63,188 21,196 29,154",
      "21 112 84 21,112 63,120 105,112 97,154 105,196 63,188 21,196 29,154",
      "22 119 100",
      "-15 62 124",
      "24 98 116 89,102 104,128 148,136 132,168 128,202 90,208 52,202 44,168 28,136 74,128",
      "28 60 116 32,68 124,68 140,80 140,128 86,174 32,128",
      "-4 34 164 58,38 76,68 104,80 126,84 126,124 92,164 58,194 24,164 -2,124 4,84 32,80 40,68",
      "-4 36 164 58,50 74,76 104,76 128,80 128,140 92,168 58,196 24,168 -2,140 2,80 34,76 44,76",
    };
    const int Cell = 64;
    static readonly ImageSource[] Icons = new ImageSource[16];

    public static int Index(string level) {
      level = (level ?? "").Trim();
      if (level.StartsWith("Legend", StringComparison.OrdinalIgnoreCase)) return 15;
      var tiers = new[] { "Rookie", "Pro", "All-Star", "Superstar", "Elite" };
      for (int t = 0; t < tiers.Length; t++) {
        if (!level.StartsWith(tiers[t], StringComparison.OrdinalIgnoreCase)) continue;
        int number; if (!int.TryParse(level.Substring(tiers[t].Length).Trim(), out number)) number = 1;
        // Each tier has three cells. For example, "Pro 2" is 1*3+2-1 = 4. A missing number counts
        // as 1 and out-of-range numbers are clamped to 1..3, so indexes run 0..14 and Legend is
        // 15.
        return t * 3 + Math.Max(1, Math.Min(3, number)) - 1;
      }
      return -1;
    }

    /// <summary>The cropped medal for a level, or null where the level is not known.</summary>
    public static ImageSource Picture(string level) {
      int i = Index(level);
      if (i < 0) return null;
      // The sprite sheet is one row of 64-pixel cells. Each crop is frozen and cached, so it is
      // built once per level.
      if (Icons[i] == null) { var c = new CroppedBitmap((BitmapSource)Ui.Res("ui-rep.png"), new Int32Rect(i * Cell, 0, Cell, Cell)); c.Freeze(); Icons[i] = c; }
      return Icons[i];
    }
  }
}
