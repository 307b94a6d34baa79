/*
 * Builds the application's WPF look from code: brushes, fonts, text, icons, badges, cards and
 * embedded images, all created on demand by static helpers. Brushes and gradient stops made
 * through Two, Stop and Follow are recorded in one shared list together with both of their palette
 * colours, so Tint can later switch every one of them, either snapping at once or fading over 700
 * ms. Fonts are unpacked from embedded resources into the data folder once, when the class
 * initialises, and the system families are the fallback. Images are decoded once and cached by
 * name, or by name and width. On Windows builds that Rounded accepts, popups and windows get their
 * corners and border set through DWM.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace FENDANIX {
  internal static class Ui {
  /// <summary>
  /// Path data here is drawn by Icon inside a 24 by 24 canvas, so every coordinate assumes that
  /// 24-unit space.
  /// </summary>
  public const string IcSignIn = "M15,8 V6 a2,2 0 0 0 -2,-2 H6 a2,2 0 0 0 -2,2 v12 a2,2 0 0 0 2,2 h7 a2,2 0 0 0 2,-2 v-2 M21,12 H8 M11,9 l-3,3 l3,3";
  public const string IcUser = "M8,8 a4,4 0 1 0 8,0 a4,4 0 1 0 -8,0 M6,21 v-2 a4,4 0 0 1 4,-4 h4 a4,4 0 0 1 4,4 v2";
  public const string IcSearch = "M3,10 a7,7 0 1 0 14,0 a7,7 0 1 0 -14,0 M21,21 l-6,-6";
  public const string IcDownload = "M4,17 v2 a2,2 0 0 0 2,2 h12 a2,2 0 0 0 2,-2 v-2 M7,11 l5,5 l5,-5 M12,4 v12";
  public const string IcPulse = "M3,12 h4 l3,8 l4,-16 l3,8 h4";
  public const string IcPad = "M4,6 h16 a2,2 0 0 1 2,2 v8 a2,2 0 0 1 -2,2 h-16 a2,2 0 0 1 -2,-2 v-8 a2,2 0 0 1 2,-2 z M6,12 h4 M8,10 v4 M15,11 v0.01 M18,13 v0.01";
  public const string IcFriends = "M8,3 a3,3 0 1 1 0,6 a3,3 0 1 1 0,-6 M2,20 v-3 a6,6 0 0 1 12,0 v3 M17,4 a3,3 0 0 1 0,6 M17,13 a5,5 0 0 1 5,5 v2";
  public const string IcPlay = "M7,4 v16 l13,-8 z";
  public const string IcCheck = "M5,12 l5,5 l10,-10";
  public const string IcHelp = "M3,12 a9,9 0 1 0 18,0 a9,9 0 1 0 -18,0 M9.5,9.5 a2.5,2.5 0 1 1 3.6,2.2 c-0.7,0.4 -1.1,0.9 -1.1,1.8 M12,17 v0.01";
  [DllImport("dwmapi.dll")]
  static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
  /// <summary>
  /// Frozen, so the brush can be shared across threads and elements, but Tint can never change it;
  /// use Two for anything that has to follow the palette.
  /// </summary>
  public static SolidColorBrush B(string hex) { SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
  /// <summary>
  /// Stays false until Tint is first called, so every themed brush built during static
  /// initialisation starts with its first colour.
  /// </summary>
  public static bool Blue { get; private set; }
  /// <summary>
  /// Each entry holds the object, the colour property to drive, the first-palette colour and the
  /// second-palette colour; Tint walks this list.
  /// </summary>
  static readonly List<Tuple<Animatable, DependencyProperty, Color, Color>> themed = new List<Tuple<Animatable, DependencyProperty, Color, Color>>();
  static Color Hex(string hex) { return (Color)ColorConverter.ConvertFromString(hex); }
  /// <summary>
  /// Left unfrozen on purpose, because a frozen brush could not be animated or re-coloured later.
  /// </summary>
  public static SolidColorBrush Two(string fendanix, string tb22) { SolidColorBrush b = new SolidColorBrush(Hex(Blue ? tb22 : fendanix)); themed.Add(Tuple.Create((Animatable)b, SolidColorBrush.ColorProperty, Hex(fendanix), Hex(tb22))); return b; }
  public static GradientStop Stop(string fendanix, string tb22, double at) { GradientStop s = new GradientStop(Hex(Blue ? tb22 : fendanix), at); themed.Add(Tuple.Create((Animatable)s, GradientStop.ColorProperty, Hex(fendanix), Hex(tb22))); return s; }
  /// <summary>
  /// Both stops are registered separately through Stop, so a themed gradient re-colours each end on
  /// its own.
  /// </summary>
  public static LinearGradientBrush Two(string from21, string from22, string to21, string to22, double angle = 0) { return new LinearGradientBrush(new GradientStopCollection { Stop(from21, from22, 0), Stop(to21, to22, 1) }, angle); }
  /// <summary>
  /// Registers any animatable property for theming, then sets its value for the palette in use
  /// right now.
  /// </summary>
  public static T Follow<T>(T a, DependencyProperty p, string fendanix, string tb22) where T : Animatable { themed.Add(Tuple.Create((Animatable)a, p, Hex(fendanix), Hex(tb22))); a.SetValue(p, Blue ? Hex(tb22) : Hex(fendanix)); return a; }
  public static Color Now(string fendanix, string tb22) { return Hex(Blue ? tb22 : fendanix); }
  /// <summary>
  /// With fade, each property animates over 700 ms and the animation keeps holding the final
  /// colour. Without fade, the running animation is removed first, because an active animation
  /// would otherwise override the value set next.
  /// </summary>
  public static void Tint(bool blue, bool fade) {
    Blue = blue;
    foreach (Tuple<Animatable, DependencyProperty, Color, Color> t in themed) {
      Color c = blue ? t.Item4 : t.Item3;
      if (fade) t.Item1.BeginAnimation(t.Item2, new ColorAnimation(c, TimeSpan.FromMilliseconds(700)) { EasingFunction = new CubicEase() { EasingMode = EasingMode.EaseInOut } });
      else { t.Item1.BeginAnimation(t.Item2, null); t.Item1.SetValue(t.Item2, c); }
    }
  }
  public static TextBlock Headline(string text, double size, Brush color) {
    // LineHeight is 94% of the size, rounded up, which packs capital text tightly; for example
    // size 40 gives 37.6, which becomes 38.
    return new TextBlock { Text = text.ToUpperInvariant(), FontFamily = Head, FontSize = size, FontWeight = FontWeights.ExtraBold, Foreground = color, TextWrapping = TextWrapping.NoWrap, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, LineHeight = Math.Ceiling(size * 0.94), VerticalAlignment = VerticalAlignment.Center };
  }
  public static readonly Brush White = B("#F5F1EC");
  public static readonly Brush Sub = Two("#B3AAA2", "#A9B2C3");
  public static readonly Brush Mut = Two("#8E8580", "#828B9F");
  public static readonly Brush Red = Two("#E4221B", "#22A6EE");
  public static readonly Brush Navy = Two("#0B0909", "#080A10");
  public static readonly Brush Hair = B("#12FFFFFF");
  public static readonly Brush Glass = Two("#9E180E0D", "#9E0B1420");
  public static readonly Brush GlassEdge = B("#14FFFFFF");
  public static readonly Brush Bad = B("#FF7A6B");
  public static readonly Brush Amber = B("#F2B33D");
  public static readonly Brush Green = B("#5FD38D");
  public static readonly Brush SelectedGlass = B("#0FFFFFFF");
  public static readonly Brush SoftGlass = Two("#151111", "#0B1420");
  public static readonly Brush Bar = Two("#0B0909", "#080A10");
  public static readonly Brush Sheet = Two("#1C1514", "#121B27");
  public static readonly Brush Ink = B("#171413");
  public static readonly Brush Stripe = B("#24386B");
  public static readonly Brush Pill = Two("#9E180E0D", "#9E0B1420");
  public static readonly Brush Control = Two("#463D3B", "#3A4458");
  public static readonly Brush CreamHover = B("#FFFFFF");
  public static readonly Brush RedHover = Two("#F0392F", "#4CC0FF");
  public static readonly Brush RedDeep = Two("#7A1210", "#0B4F8A");
  public static readonly Brush RedWash = Two("#2EE4221B", "#2E22A6EE");
  public static readonly Brush Gold = B("#F2B33D");
  public static readonly Brush GoldWash = B("#24F2B33D");
  public static readonly Brush GreenWash = B("#295FD38D");
  public static readonly Brush Raised = Two("#1F1A19", "#19202C");
  public static readonly Brush Raised2 = Two("#2A2423", "#222A38");
  public static readonly Brush AccentText = Two("#FF6A5C", "#8FD6FF");
  public static readonly Brush AccentLit = Two("#FF3B2F", "#4CC0FF");
  /// <summary>
  /// Each name must exist as an embedded resource called "font." plus the file name, or LoadDisplay
  /// falls back to the system fonts.
  /// </summary>
  static readonly string[] FontFiles = { "Kanit-Medium.ttf", "Kanit-SemiBold.ttf", "Kanit-Bold.ttf", "Kanit-ExtraBoldItalic.ttf", "BigShouldersDisplay-ExtraBold.ttf" };
  public static readonly FontFamily Display = LoadDisplay();
  /// <summary>
  /// Must come after Display, since static fields initialise in text order. A null BaseUri means
  /// LoadDisplay returned a system-only family, so Head uses system families too.
  /// </summary>
  public static readonly FontFamily Head = Display.BaseUri == null ? new FontFamily("Bahnschrift Condensed, Bahnschrift, Segoe UI") : new FontFamily(Display.BaseUri, "./#Big Shoulders Display, ./#Kanit, Bahnschrift Condensed, Segoe UI");
  public static readonly string[] PingWords = { "Great", "Good", "Okay", "Laggy" };
  static readonly Brush SignalOff = B("#33F3EAD8");
  /// <summary>
  /// A file is rewritten only when it is missing or its length differs from the resource. The first
  /// missing resource stops the loop and returns the fallback family. Any I/O failure is caught and
  /// returns the fallback as well.
  /// </summary>
  static FontFamily LoadDisplay() {
    try {
      string dir = Path.Combine(Paths.DataDir, "fonts"); Directory.CreateDirectory(dir);
      foreach (string f in FontFiles) using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("font." + f)) {
        if (s == null) return new FontFamily("Bahnschrift, Segoe UI");
        string to = Path.Combine(dir, f);
        if (!File.Exists(to) || new FileInfo(to).Length != s.Length) using (FileStream o = File.Create(to)) s.CopyTo(o);
      }
      // The trailing backslash makes the folder URI a directory, so that "./#Kanit" resolves
      // against the files extracted there.
      return new FontFamily(new Uri(dir.TrimEnd('\\') + "\\"), "./#Kanit, Bahnschrift, Segoe UI");
    } catch { return new FontFamily("Bahnschrift, Segoe UI"); }
  }
  public static TextBlock H(string text, double size, Brush color) { TextBlock t = T(text, size, color, true); t.FontFamily = Display; t.TextWrapping = TextWrapping.NoWrap; Tight(t); return t; }
  /// <summary>
  /// Line height is 1.24 times the font size, rounded up; size 13 gives 16.12, which becomes 17.
  /// </summary>
  public static void Tight(TextBlock t) { t.LineStackingStrategy = LineStackingStrategy.BlockLineHeight; t.LineHeight = Math.Ceiling(t.FontSize * 1.24); }
  public static TextBlock Label(string text) { return Spaced(text, 12, Sub); }
  /// <summary>
  /// Sizes below 12 are raised to 12.
  /// </summary>
  public static TextBlock Spaced(string text, double size, Brush color) { TextBlock t = T(text, Math.Max(12, size), color, true); t.TextWrapping = TextWrapping.NoWrap; return t; }
  public static TextBlock Figures(TextBlock t) { Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular); return t; }
  public static Border Card(UIElement child, Thickness padding) {
    return new Border { Background = Glass, BorderBrush = GlassEdge, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = padding, Child = child };
  }
  public static Grid Floating(UIElement child, Thickness padding) {
    // The shadow sits on a separate, non-hit-testable layer behind the content border, so the
    // border holding the content carries no effect itself.
    return new Grid { Margin = Th(0, 0, 10, 12), Children = {
      new Border { Background = Sheet, CornerRadius = new CornerRadius(16), IsHitTestVisible = false, Effect = new DropShadowEffect { Color = Colors.Black, Direction = 270, ShadowDepth = 6, BlurRadius = 22, Opacity = .5 } },
      new Border { Background = Sheet, BorderBrush = Control, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = padding, Child = child } } };
  }
  public static Border Menu(UIElement child, Thickness padding) {
    // The one-pixel outline is drawn only where Rounded is false; where it is true, RoundWindow
    // sets the window's own border instead.
    return new Border { Background = Sheet, BorderBrush = Rounded ? Brushes.Transparent : Control, BorderThickness = new Thickness(Rounded ? 0 : 1), Padding = padding, Child = child };
  }
  public static void Plain(Popup pop) {
    // Without transparency the popup is a real window with its own handle, which RoundWindow
    // needs; the handle is read only once the popup has opened.
    pop.AllowsTransparency = false;
    pop.Opened += delegate {
      HwndSource s = pop.Child == null ? null : PresentationSource.FromVisual(pop.Child) as HwndSource;
      if (s != null) RoundWindow(s.Handle, true);
    };
  }
  public static bool Rounded { get { return Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 22000; } }
  public static void RoundWindow(IntPtr hwnd, bool small) {
    // Does nothing on systems that fail the Rounded check or when there is no handle. DWM failures
    // are swallowed, so the window just keeps its default corners.
    if (!Rounded || hwnd == IntPtr.Zero) return;
    try {
      int v = small ? 3 : 2, border = 0x3B3D46;
      DwmSetWindowAttribute(hwnd, 33, ref v, 4);
      DwmSetWindowAttribute(hwnd, 34, ref border, 4);
    } catch { }
  }
  public static bool Open(string url) {
    Uri u;
    // Only absolute https addresses are opened; anything else, null included, returns false
    // without starting a process.
    if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps) return false;
    try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); return true; } catch { return false; }
  }
  /// <summary>
  /// Runs explorer.exe from the Windows folder directly instead of going through the shell, passing
  /// the folder in quotes so paths with spaces stay one argument.
  /// </summary>
  public static void Explore(string folder) { Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + folder + "\"") { UseShellExecute = false }); }
  public static Thickness Th(double l, double t, double r, double b) { return new Thickness(l, t, r, b); }
  /// <summary>0 great, 1 good, 2 okay, 3 lagging. Right on the boundary stays with the better word.</summary>
  public static int PingTier(int ms) { return ms <= 40 ? 0 : ms <= 80 ? 1 : ms <= 120 ? 2 : 3; }
  /// <summary>Four bars, filled by tier.</summary>
  public static FrameworkElement Signal(int ms) {
    // A negative ping is used as tier 4, which leaves every bar unfilled.
    int f = ms < 0 ? 4 : PingTier(ms);
    Brush fill = f < 2 ? Green : f == 2 ? Amber : Red;
    StackPanel p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    // Bar i is filled when i < 4 - tier, so tier 0 fills all four bars and tier 3 fills one.
    // Heights grow 5, 8, 11, 14 and the bars line up along the bottom.
    for (int i = 0; i < 4; i++)
      p.Children.Add(new Border { Width = 4, Height = 5 + 3 * i, CornerRadius = new CornerRadius(1), Background = i < 4 - f ? fill : SignalOff, Margin = Th(i == 0 ? 0 : 2, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom });
    return p;
  }
  public static Border Count(int count) {
    TextBlock t = T(count.ToString(), 11, Brushes.White, true);
    t.HorizontalAlignment = HorizontalAlignment.Center; Figures(t);
    // A corner radius of half the 17-pixel height turns the badge into a circle for one digit and
    // a pill for wider counts.
    return new Border { Child = t, MinWidth = 17, Height = 17, CornerRadius = new CornerRadius(8.5), Background = Red, Padding = Th(5, 0, 5, 0), Margin = Th(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
  }
  public static Border Tag(string text, Brush color, Brush fill) {
    TextBlock t = T(text, 11.5, color, false); t.TextWrapping = TextWrapping.NoWrap;
    return new Border { Child = t, Padding = Th(7, 1, 7, 2), Margin = Th(7, 0, 0, 0), CornerRadius = new CornerRadius(4), Background = fill, VerticalAlignment = VerticalAlignment.Center };
  }
  public static TextBlock T(string text, double size, Brush color, bool bold = false) {
    // The bold flag gives SemiBold, not Bold; text wraps unless the caller turns wrapping off.
    return new TextBlock { Text = text, FontSize = size, Foreground = color, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
  }
  public static void Crisp(DependencyObject root) {
    // Set on a root element, so that descendants inherit the display-mode ClearType text settings.
    TextOptions.SetTextFormattingMode(root, TextFormattingMode.Display);
    TextOptions.SetTextRenderingMode(root, TextRenderingMode.ClearType);
    RenderOptions.SetClearTypeHint(root, ClearTypeHint.Enabled);
  }
  public static FrameworkElement Icon(string data, double size, Brush stroke) {
    System.Windows.Shapes.Path p = new System.Windows.Shapes.Path {
      Data = Geometry.Parse(data),
      Stroke = stroke, StrokeThickness = 2,
      StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
    };
    Canvas c = new Canvas { Width = 24, Height = 24 };
    c.Children.Add(p);
    // The Viewbox scales the 24-unit canvas to the size asked for, and the 2-unit stroke scales
    // with it.
    return new Viewbox { Width = size, Height = size, Child = c };
  }
  static readonly Dictionary<string, ImageSource> images = new Dictionary<string, ImageSource>();
  /// <summary>
  /// Keyed as name@width, so each width is decoded separately. A missing resource returns null and
  /// is not cached, so later calls look for it again.
  /// </summary>
  public static ImageSource Res(string name, int width) {
    string key = name + "@" + width.ToString();
    ImageSource done;
    if (images.TryGetValue(key, out done)) return done;
    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
      if (s == null) return null;
      BitmapImage b = new BitmapImage();
      // OnLoad decodes the whole image before the stream is disposed. Freezing lets the image be
      // shared from the cache.
      b.BeginInit(); b.StreamSource = s; b.DecodePixelWidth = width; b.CacheOption = BitmapCacheOption.OnLoad; b.EndInit(); b.Freeze();
      images[key] = b;
      return b;
    }
  }
  /// <summary>Embedded resource at natural size, decoded once.</summary>
  public static ImageSource Res(string name) {
    ImageSource got;
    // Uses the same cache as the sized overload, with the plain name as key. A missing resource
    // caches null, so that name is never looked up again.
    if (images.TryGetValue(name, out got)) return got;
    got = Load(name);
    images[name] = got;
    return got;
  }
  static ImageSource Load(string name) {
    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
      if (s == null) return null;
      BitmapImage b = new BitmapImage();
      b.BeginInit(); b.StreamSource = s; b.CacheOption = BitmapCacheOption.OnLoad; b.EndInit(); b.Freeze();
      return b;
    }
  }
  public static Border Row(string state, string text, string note, Brush noteColor = null) {
    Grid g = new Grid();
    // The columns are: a fixed 24-pixel column for the state mark, a star column that takes the
    // remaining width for the wrapping text, and an auto column for the note.
    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
    g.ColumnDefinitions.Add(new ColumnDefinition());
    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    TextBlock m = T("", 12, Mut, false);
    Mark(m, state);
    g.Children.Add(m);
    TextBlock l = T(text, 13, White, false);
    Grid.SetColumn(l, 1);
    g.Children.Add(l);
    TextBlock right = T(note, 12, noteColor ?? Sub, false);
    right.Margin = Th(10, 0, 0, 0);
    Grid.SetColumn(right, 2);
    g.Children.Add(right);
    // The "row" tag marks these borders so other code can pick them out among their siblings.
    return new Border { Background = Glass, BorderBrush = GlassEdge, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = Th(12, 9, 12, 9), Margin = Th(0, 0, 0, 8), Child = g, Tag = "row" };
  }
  public static void Mark(TextBlock t, string state) {
    // Uses the Segoe MDL2 Assets icon font, so the glyph needs that font to be installed.
    t.FontFamily = new FontFamily("Segoe MDL2 Assets");
    t.FontSize = 12;
    t.FontWeight = FontWeights.Normal;
    // Only "ok", "warn" and "fail" get their own glyph and colour; any other state, null included,
    // gets the last glyph in the muted colour.
    t.Text = state == "ok" ? "\uE73E" : state == "warn" ? "\uE7BA" : state == "fail" ? "\uE711" : "\uEA3A";
    t.Foreground = state == "ok" ? Green : state == "warn" ? Amber : state == "fail" ? Bad : Mut;
  }
  }
}
