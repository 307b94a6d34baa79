/*
 * Builds setting rows for a settings page, fills in the account identity shown in a chip and a
 * welcome line, and loads remote banner and avatar pictures. ChoiceRow and the plain SettingRow
 * overload both go through the full SettingRow, and every row type ends in Line. SliderRow keeps
 * its value in captured locals and reports it through its pick callback. Pictures pass
 * PictureAllowed before any fetch starts. The results are cached in bannerUrl/bannerPicture and
 * avatarUrl, and those fields, with the closed flag, decide whether a finished fetch is still
 * wanted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace FENDANIX {
    partial class MainWindow : Window {
        /// <summary>
        /// Accepts only an absolute https URL on the default port, with no user info, on that one
        /// host, whose path ends in .png or .jpg. The path is lower-cased first, so ".PNG" also
        /// passes, and a query string is not part of AbsolutePath, so "a.png?size=4" passes too. A
        /// null URL becomes "", which TryCreate rejects.
        /// </summary>
        internal static bool PictureAllowed(string url) {
            Uri u;
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out u)) return false;
            string path = u.AbsolutePath.ToLowerInvariant();
            return u.Scheme == "https" && u.IsDefaultPort && u.UserInfo == ""
                   && u.Host.Equals("cdn.discordapp.com", StringComparison.OrdinalIgnoreCase)
                   && (path.EndsWith(".png") || path.EndsWith(".jpg"));
        }

        /// <summary>
        /// Downloads the whole response body into memory on the calling thread and blocks until it
        /// finishes. Callers run it through Task.Run.
        /// </summary>
        internal static byte[] FetchPicture(string url) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // Both the connection and each read give up after 8 seconds, and the resulting
            // exception reaches the caller.
            req.Timeout = 8000; req.ReadWriteTimeout = 8000;
            // Redirects are not followed, so a request never leaves the host that PictureAllowed
            // checked.
            req.AllowAutoRedirect = false;
            req.UserAgent = "PelteRa/" + Program.Version;
            using (HttpWebResponse ok = (HttpWebResponse)req.GetResponse())
            using (Stream s = ok.GetResponseStream())
            using (MemoryStream m = new MemoryStream()) {
                byte[] buf = new byte[8192];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                    m.Write(buf, 0, n);
                    // The limit is checked after each write, so the stream can pass 1,048,576
                    // bytes by up to one 8 KiB chunk before the throw stops the download.
                    if (m.Length > 1024 * 1024) throw new IOException("picture too large");
                }
                return m.ToArray();
            }
        }

        /// <summary>
        /// Joins every embedded "license.*.txt" resource, sorted by name, into one text file and
        /// opens it in Notepad. Any failure, including a missing resource stream, is swallowed.
        /// </summary>
        void ShowLicences() {
            try {
                Assembly asm = Assembly.GetExecutingAssembly();
                StringBuilder all = new StringBuilder("FENDANIX open-source licences\r\n\r\n");
                foreach (string res in asm.GetManifestResourceNames()
                                          .Where(n => n.StartsWith("license.") && n.EndsWith(".txt"))
                                          .OrderBy(n => n)) {
                    using (StreamReader r = new StreamReader(asm.GetManifestResourceStream(res))) {
                        // Substring(8, Length - 12) drops the 8-character "license." prefix and
                        // the 4-character ".txt" suffix, so "license.foo.txt" gets the heading
                        // "foo". Line endings are first collapsed to \n and then widened, so mixed
                        // input ends up as CRLF only.
                        all.Append("==== " + res.Substring(8, res.Length - 12) + " ====\r\n\r\n"
                            + r.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n").Trim() + "\r\n\r\n");
                    }
                }
                // The file is written again on every call, so it always reflects the resources
                // embedded in the running assembly.
                Directory.CreateDirectory(Paths.DataDir);
                string path = System.IO.Path.Combine(Paths.DataDir, "licenses.txt");
                File.WriteAllText(path, all.ToString(), Encoding.UTF8);
                Process.Start(new ProcessStartInfo(System.IO.Path.Combine(Environment.SystemDirectory, "notepad.exe"),
                    "\"" + path + "\"") { UseShellExecute = false });
            } catch { /* nothing to open */ }
        }

        /// <summary>
        /// Convenience overload for rows whose button the caller never touches again.
        /// </summary>
        Border SettingRow(string name, string note, string button, Action click, bool danger = false) {
            Btn b; return SettingRow(name, note, button, click, danger, out b);
        }

        // The setting's current choice reads as the button's own label, so naming the option
        // and reading it back cannot disagree.
        Border ChoiceRow(string name, string note, IList<KeyValuePair<string, string>> choices,
                         string current, Action<string> pick) {
            // The label shown is the value paired with the current key. If no key matches, the
            // first choice's label is shown, so choices must not be empty.
            Btn b;
            string shown = choices.Where(c => c.Key == current).Select(c => c.Value).FirstOrDefault()
                           ?? choices[0].Value;
            // The row's button starts with a null click handler. Its content and click are
            // replaced below.
            Border row = SettingRow(name, note, shown, null, false, out b);

            StackPanel inner = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            TextBlock text = Ui.T(shown, 13, Ui.White, true);
            text.FontFamily = Ui.Display; text.FontWeight = FontWeights.Medium; Ui.Tight(text);
            // A long rule is cut, not allowed to bury the chevron past the row.
            text.MaxWidth = 170; text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.TextWrapping = TextWrapping.NoWrap;
            inner.Children.Add(text);
            inner.Children.Add(new TextBlock() { Text = "\uE70D", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 9, Foreground = Ui.Sub, Margin = Ui.Th(9, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center });

            // Given their own surface: like the others these buttons sit on a translucent
            // panel, and they must read as buttons, not as spare window.
            b.Custom(inner, Brushes.Transparent);
            b.ToolTip = shown;

            // With StaysOpen false, a click outside the popup closes it. Placement Bottom puts the
            // popup under the button.
            Popup pop = new Popup() {
                StaysOpen = false, Placement = PlacementMode.Bottom,
                VerticalOffset = 4, PlacementTarget = b
            };
            Ui.Crisp(pop);
            Ui.Plain(pop);
            // The list is rebuilt on every open, so it reflects the choices and the current key
            // that were captured when the row was built.
            b.Click = () => {
                if (pop.IsOpen) { pop.IsOpen = false; return; }
                // The popup is at least 260 wide, or as wide as the button if that is larger.
                // Setting HorizontalOffset to ActualWidth minus width lines up the right edges: a
                // 100-wide button gives an offset of -160.
                double width = Math.Max(260, b.ActualWidth);
                StackPanel list = new StackPanel() { Width = width - 14 };
                foreach (KeyValuePair<string, string> choice in choices) {
                    bool on = choice.Key == current;
                    Grid g = new Grid();
                    g.ColumnDefinitions.Add(new ColumnDefinition());
                    g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                    TextBlock t = Ui.T(choice.Value, 13, on ? Ui.White : Ui.Sub, on);
                    t.TextTrimming = TextTrimming.CharacterEllipsis;
                    t.TextWrapping = TextWrapping.NoWrap;
                    t.ToolTip = choice.Value;
                    g.Children.Add(t);
                    if (on) {
                        UIElement tick = Ui.Icon(Ui.IcCheck, 13, Ui.Green);
                        Grid.SetColumn(tick, 1); g.Children.Add(tick);
                    }
                    Border item = new Border() { Child = g, Padding = Ui.Th(10, 7, 10, 7),
                        CornerRadius = new CornerRadius(6), Background = Brushes.Transparent,
                        Cursor = Cursors.Hand };
                    item.MouseEnter += (s, e) => item.Background = Ui.SelectedGlass;
                    item.MouseLeave += (s, e) => item.Background = Brushes.Transparent;
                    // The popup closes before pick runs. The current key used for the tick and the
                    // label is fixed when the row is built, so it only changes when the row is
                    // built again.
                    item.MouseLeftButtonUp += (s, e) => { pop.IsOpen = false; pick(choice.Key); Show(Settings); e.Handled = true; };
                    list.Children.Add(item);
                }
                pop.Child = Ui.Menu(new ScrollViewer() { Content = list, MaxHeight = 320,
                                                         VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Ui.Th(6, 6, 6, 6));
                pop.HorizontalOffset = b.ActualWidth - width;
                pop.IsOpen = true;
            };
            return row;
        }

        // A level-deep track drawn by hand: two-way buttons cannot show a level, so a click reads
        // as empty. The click sets the value, the ends step it, and the arrow keys share both.
        Border SliderRow(string name, string note, int max, int step, int mark,
                         int current, Action<int> pick) {
            Grid g = new Grid() { ColumnDefinitions = { new ColumnDefinition() } };
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            g.Children.Add(RowText(name, note));

            // The track is 140 wide and the rail has an 8-unit inset on each side, which leaves
            // 124 units of travel. Value 0 sits at x = 8 and value max sits at x = 132.
            const double span = 124;
            Grid track = new Grid() { Width = 140, Height = 30, Margin = Ui.Th(12, 0, 0, 0),
                                       Background = Brushes.Transparent, Cursor = Cursors.Hand,
                                       Focusable = true, VerticalAlignment = VerticalAlignment.Center };
            KeyboardNavigation.SetIsTabStop(track, true);
            AutomationProperties.SetName(track, name);
            track.ToolTip = "Drag, or use the arrow keys. The mark is " + mark + "%.";
            Border rail = new Border() { Height = 4, CornerRadius = new CornerRadius(2),
                Background = Ui.Control, Margin = Ui.Th(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            Border lit = new Border() { Height = 4, CornerRadius = new CornerRadius(2),
                Background = Ui.Red, Margin = Ui.Th(8, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false };
            // The mark tick is centred at the mark's position on the rail. With max 100 and mark
            // 50, its left edge is 8 + 62 - 1 = 69.
            Border tick = new Border() { Width = 2, Height = 10, CornerRadius = new CornerRadius(1),
                Background = Ui.Mut, Margin = Ui.Th(8 + span * mark / max - 1, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false };
            Ellipse knob = new Ellipse() { Width = 16, Height = 16, Fill = Ui.White, Stroke = Ui.Navy,
                StrokeThickness = 1, HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            track.Children.Add(rail); track.Children.Add(lit); track.Children.Add(tick); track.Children.Add(knob);
            Grid.SetColumn(track, 1);
            g.Children.Add(track);

            TextBlock valueText = Ui.T("", 13, Ui.White, true);
            valueText.FontFamily = Ui.Display; Ui.Tight(valueText); Ui.Figures(valueText);
            valueText.Width = 46; valueText.TextAlignment = TextAlignment.Right; valueText.VerticalAlignment = VerticalAlignment.Center;
            valueText.Margin = Ui.Th(6, 0, 4, 0);
            Grid.SetColumn(valueText, 2);
            g.Children.Add(valueText);

            // The incoming value is clamped to 0..max. saved remembers the last value passed to
            // pick, so unchanged values are not reported.
            int value = Math.Max(0, Math.Min(max, current));
            int saved = value;
            // The knob's left margin equals the lit width. Because the knob is 16 wide, its centre
            // lands at wide + 8, exactly over the end of the lit part of the rail.
            Action draw = () => {
                        double wide = span * value / max;
                        lit.Width = wide;
                        knob.Margin = Ui.Th(wide, 0, 0, 0);
                        valueText.Text = value + "%";
                        AutomationProperties.SetHelpText(track, value + "%");
                    };
            // Called from several events. Only the first call after a change reaches pick, so a
            // mouse-up followed by LostMouseCapture reports once.
            Action save = () => { if (value != saved) { saved = value; pick(value); } };
            // Snaps to the nearest multiple of step and then clamps. With step 5, an input of 47
            // rounds 9.4 to 9 and becomes 45. Redrawing happens only when the value actually
            // changes.
            Action<int> set = v => {
                v = Math.Max(0, Math.Min(max, (int)Math.Round((double)v / step) * step));
                if (v != value) { value = v; draw(); }
            };
            // Turns a mouse x position into a raw value before snapping. With max 100, x = 70
            // gives (70 - 8) / 124 * 100 = 50. Positions outside the rail give out-of-range values
            // that set then clamps.
            Func<MouseEventArgs, int> at = e =>
                (int)Math.Round((e.GetPosition(track).X - 8) / span * max);

            // Capturing the mouse keeps MouseMove events coming when the pointer leaves the track
            // during a drag. Focus is taken first so the arrow keys work afterwards.
            track.MouseLeftButtonDown += (s, e) => { track.Focus(); track.CaptureMouse(); set(at(e)); e.Handled = true; };
            track.MouseMove += (s, e) => { if (track.IsMouseCaptured) set(at(e)); };
            track.MouseLeftButtonUp += (s, e) => {
                if (track.IsMouseCaptured) track.ReleaseMouseCapture();
                save(); e.Handled = true;
            };
            // Covers a capture lost without a button-up, so a drag's final value is still
            // reported.
            track.LostMouseCapture += (s, e) => save();
            // Each key press is reported straight away. Left/Down and Right/Up move one step,
            // PageDown and PageUp move five steps, and Home and End jump to the ends. Other keys
            // are left unhandled so they bubble on.
            track.KeyDown += (s, e) => {
                int to;
                switch (e.Key) {
                    case Key.Left: case Key.Down: to = value - step; break;
                    case Key.Up: case Key.Right: to = value + step; break;
                    case Key.PageDown: to = value - step * 5; break;
                    case Key.PageUp: to = value + step * 5; break;
                    case Key.Home: to = 0; break;
                    case Key.End: to = max; break;
                    default: return;
                }
                set(to); save(); e.Handled = true;
            };
            track.GotKeyboardFocus += (s, e) => { knob.Stroke = Ui.Red; knob.StrokeThickness = 3; };
            track.LostKeyboardFocus += (s, e) => { knob.Stroke = Ui.Navy; knob.StrokeThickness = 1; };
            // Draws the starting position, because set only redraws on a change.
            draw();
            return Line(g);
        }

        /// <summary>
        /// Lays out the name and note text in a stretching column and the button in an auto-width
        /// column. The button is handed back through b so callers can restyle it or replace its
        /// click.
        /// </summary>
        Border SettingRow(string name, string note, string button, Action click, bool danger, out Btn b) {
            Grid g = new Grid() { ColumnDefinitions = { new ColumnDefinition() } };
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            g.Children.Add(RowText(name, note));
            b = new Btn(button, false) { Margin = Ui.Th(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            b.Look("soft");  // a compact action, not a raised menu-list button
            b.MinWidth = 84; b.Height = 32;
            ((StackPanel)b.Label.Parent).HorizontalAlignment = HorizontalAlignment.Center;
            b.Click = click;
            // Danger rows get their own fill in place of the "soft" look.
            if (danger) b.Fill(Ui.RedDeep, Ui.B("#9A1A16"));
            Grid.SetColumn(b, 1);
            g.Children.Add(b);
            return Line(g);
        }

        void ShowIdentity() {
            // a Discord identity stands in for an account with no stamp of its own
            string name = live != null && live.Account != null ? live.Account.Name
                        : live != null && live.DiscordName != "" ? live.DiscordName : "";
            // With no name, the chip shows "Account" and "?". Otherwise it shows the name and its
            // first character upper-cased: "ada" gives "A".
            chipName.Text = name == "" ? "Account" : name;
            chipInitial.Text = name == "" ? "?" : name.Substring(0, 1).ToUpperInvariant();
            if (chip != null) chip.ToolTip = chipName.Text;
            // TB+ reads as an emblem, so it is not repeated as a word
            ShowAvatar(live == null ? "" : live.DiscordAvatar);

            // Holds("TB+") only toggles the badge image. The tier text comes from the chain that
            // follows.
            bool tbp = Holds("TB+");
            chipBadge.Source = tbp ? Ui.Res("ui-tbplus.png") : null;
            chipBadge.Visibility = tbp ? Visibility.Visible : Visibility.Collapsed;
            // The Discord tier wins. Otherwise the first membership with an emblem other than the
            // TB+ one is used, and with neither the tier is "", which hides the tier pill.
            string tier = live == null ? ""
                : live.DiscordTier != "" ? live.DiscordTier
                : live.Memberships.FirstOrDefault(m => Emblem(m) != null && Emblem(m) != "ui-tbplus.png") ?? "";
            string art = Emblem(tier);
            tierName.Text = tier;
            tierImg.Source = art == null ? null : Ui.Res(art);
            tierImg.Visibility = art == null ? Visibility.Collapsed : Visibility.Visible;
            if (tierPill != null) tierPill.Visibility = tier == "" ? Visibility.Collapsed : Visibility.Visible;
            // "Front" appears only for a live session with DiscordRank 0. A missing session and
            // every other rank show "Priority".
            rolePillText.Text = live != null && live.DiscordRank == 0 ? "Front" : "Priority";

            gameText.Text = game == null ? "No game folder yet" : "Game: " + game.StoreName;
            // The marketing line and the personal name are different things, so they stop looking like
            // one bold run. The welcome is its line only when there is a name to welcome.
            welcomeLine.Text = name == "" ? "Welcome to" : "Welcome to TB,";
            welcomeName.Text = name == "" ? "FENDANIX" : name.ToUpperInvariant();
            welcomeName.ToolTip = name == "" ? null : name;
            // The chip's second line falls back in order: the tier, the account level, then a
            // signed-out or a generic player label.
            chipRole.Text = tier != "" ? tier
                : (live != null && live.Account != null ? live.Account.Level
                   : (name == "" ? "Not signed in" : "FENDANIX player"));
            chipRole.Foreground = Ui.Sub;
        }

        /// <summary>
        /// Accepts only the exact "#RRGGBB" form. Any other input leaves c black and returns false.
        /// </summary>
        internal static bool TryColour(string hex, out Color c) {
            c = Colors.Black;
            if (hex == null || hex.Length != 7 || hex[0] != '#') return false;
            int n;
            if (!int.TryParse(hex.Substring(1), System.Globalization.NumberStyles.AllowHexSpecifier, null, out n)) return false;
            // The byte casts keep the low 8 bits of each shift. "#FF8000" gives n = 0xFF8000,
            // which yields R 255, G 128, B 0.
            c = Color.FromRgb((byte)(n >> 16), (byte)(n >> 8), (byte)n);
            return true;
        }

        // The art, or the flat colour the API gave as its fallback: real artwork when it loads,
        // the user's own colour otherwise, the generic banner only for a name with neither.
        Brush BannerLook() {
            // A cached picture is used only while the session's banner URL is still the URL it was
            // loaded from.
            string u = live == null ? "" : live.DiscordBanner;
            if (bannerPicture != null && u == bannerUrl)
                return new ImageBrush(bannerPicture) { Stretch = Stretch.UniformToFill };
            Color c;
            // The gradient runs from the accent colour to a darker copy at 45% of each channel, so
            // a channel of 200 ends at 90.
            if (live != null && TryColour(live.DiscordAccent, out c))
                return new LinearGradientBrush() {
                    StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
                    GradientStops = { new GradientStop(c, 0), new GradientStop(
                        Color.FromRgb((byte)(c.R * 0.45), (byte)(c.G * 0.45), (byte)(c.B * 0.45)), 1) }
                };
            return new ImageBrush(Ui.Res("ui-banner.jpg")) { Stretch = Stretch.UniformToFill, Opacity = 0.75 };
        }

        async void ShowDiscordBanner(Border banner) {
            string url = live == null ? "" : live.DiscordBanner;
            // Nothing is fetched for a URL that fails the check, or for one whose picture is
            // already cached.
            if (!PictureAllowed(url) || (bannerPicture != null && url == bannerUrl)) return;
            ImageSource img = null;
            try {
                Func<string, byte[]> fetch = fetchPicture;
                // Only the download runs on a worker thread. The bitmap is built back on the
                // calling context after the await.
                byte[] data = await Task.Run(() => fetch(url));
                BitmapImage b = new BitmapImage();
                b.BeginInit(); b.StreamSource = new MemoryStream(data);
                // Decoding at 600 pixels wide bounds memory use. OnLoad reads the stream fully
                // before EndInit returns, and Freeze makes the bitmap read-only.
                b.DecodePixelWidth = 600; b.CacheOption = BitmapCacheOption.OnLoad; b.EndInit(); b.Freeze();
                img = b;
            } catch { /* the flat colour stands in */ }
            // Drops the result if the window has closed, the load failed, or the session's banner
            // URL changed during the fetch.
            if (closed || img == null || live == null || url != live.DiscordBanner) return;
            bannerUrl = url; bannerPicture = img;
            // The picture is cached even when the account view is closed, so BannerLook can use it
            // later.
            if (!accountOpen) return;
            // With motion on, the brush starts transparent and fades in over 260 ms. Otherwise it
            // appears at once.
            ImageBrush look = new ImageBrush(img) { Stretch = Stretch.UniformToFill, Opacity = Motion.On ? 0 : 1 };
            banner.Background = look;
            if (Motion.On) look.BeginAnimation(Brush.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
        }

        // The navy ellipse is the fallback for no picture or a slow network; the letter only
        // ever stands in where there is nobody to draw.
        async void ShowAvatar(string url) {
            if (avatar == null) return;
            // A disallowed URL is treated the same as having no picture.
            if (!PictureAllowed(url)) url = "";
            if (url == avatarUrl) return;
            // The URL is recorded before the await, so a later call with a different URL
            // supersedes this one. A repeat call for the same URL returns early at the check
            // above.
            avatarUrl = url;
            avatar.Background = AvatarBlank;
            chipInitial.Visibility = Visibility.Visible;
            if (url == "") return;
            ImageSource img = null;
            try {
                Func<string, byte[]> fetch = fetchPicture;
                byte[] data = await Task.Run(() => fetch(url));
                BitmapImage b = new BitmapImage();
                b.BeginInit(); b.StreamSource = new MemoryStream(data);
                b.DecodePixelWidth = 102; b.CacheOption = BitmapCacheOption.OnLoad; b.EndInit(); b.Freeze();
                img = b;
            } catch { /* the letter stands in */ }
            // The check compares against the URL of the newest call, so a slower earlier fetch
            // cannot overwrite a newer picture.
            if (closed || url != avatarUrl) return;   // a busy page abandons by identity, not silence
            // On failure the recorded URL is cleared, so a later call with the same URL tries
            // again instead of being skipped.
            if (img == null) { avatarUrl = ""; return; }
            avatar.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
            chipInitial.Visibility = Visibility.Collapsed;
        }
    }
}
