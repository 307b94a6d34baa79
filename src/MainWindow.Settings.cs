/*
 * Builds the launcher's settings screen and the games bar. Each section's rows are first collected
 * in order. They are then laid out as cards in a scrolling list, with a menu rail on the left
 * holding one item per section; clicking an item scrolls to its card, and scrolling moves the menu
 * highlight. State is shared with the rest of the window through settingsHold, settingsOffset,
 * shown, arriveParts and railLabels. Toggle, RowText and Line build the individual rows, and
 * MenuItem and MenuOn build the rail entries and their highlight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FENDANIX
{
    partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a soft-look button whose click opens PrioUrl; when Ui.Open reports failure, Say
        /// shows the address so the user can open it by hand.
        /// </summary>
        Btn GetButton(string text)
        {
            var b = new Btn(text) { VerticalAlignment = VerticalAlignment.Center };
            b.Look("soft");
            ((StackPanel)b.Label.Parent).HorizontalAlignment = HorizontalAlignment.Center;
            b.Click = delegate
            {
                // A false result from Ui.Open is the only failure handled here.
                if (!Ui.Open(PrioUrl))
                    Say("Couldn't open your browser. The page is " + PrioUrl);
            };
            return b;
        }

        // Settings screen: a section rail beside grouped rows.
        void BuildSettings()
        {
            Head("Settings", "", "", "");
            // The order of this list decides both the card order on the right and the menu order
            // on the left.
            var sections = new List<Tuple<string, List<Border>>>();
            // Stores each section's rows as a list so they can be indexed when the top hairlines
            // are set.
            Action<string, Border[]> sect = delegate(string name, Border[] rows)
            { sections.Add(Tuple.Create(name, rows.ToList())); };

            // Microphone list: the system default, then every input device.
            var mics = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("", "Windows default") };
            // The Windows default entry stays first, ahead of every device VoiceMic.Devices
            // reports.
            foreach (var m in VoiceMic.Devices()) mics.Add(new KeyValuePair<string, string>(m.Id, m.Name));
            // A saved microphone that is not among the current devices is still listed and marked
            // unplugged. Without it, the choice would have no matching entry. The saved name is
            // used when there is one, and is what picking that entry saves again.
            string savedMic = VoiceMic.Get(), savedName = VoiceMic.Name();
            // Marked unplugged only when a microphone id is saved and no listed entry carries that
            // id.
            bool unplugged = savedMic != "" && !mics.Any(m => m.Key == savedMic);
            if (unplugged)
                mics.Add(new KeyValuePair<string, string>(savedMic,
                    (savedName != "" ? savedName : "Your microphone") + " (unplugged)"));
            // One key list is built here and shared by both key-choice rows below.
            var keyList = VoiceKeys.Values.Select(v => new KeyValuePair<string, string>(v, VoiceKeys.Label(v))).ToList();

            // In game - the cluster for the voice-chat games.
            sect("In game", new Border[] {
                ChoiceRow("Green release effect", "What a perfect (green) release looks like. Used from your next Play.",
                    GreenEffect.Values.Select((v, i) => new KeyValuePair<string, string>(v, GreenEffect.Labels[i])).ToList(),
                    GreenEffect.Get(), GreenEffect.Set),
                // A chosen mic that is unplugged still shows in the list, so
                // reopening the screen never reads as a reset.
                ChoiceRow("Voice chat microphone", "The microphone voice chat uses in court games. Used from your next Play.",
                    mics, VoiceMic.Get(),
                    delegate(string id) { VoiceMic.Set(id, unplugged && id == savedMic ? savedName : mics.Where(m => m.Key == id).Select(m => m.Value).FirstOrDefault()); }),
                ChoiceRow("Voice chat: how you talk", "Hold V or the DualSense mute button to talk. Open mic: use headphones.",
                    VoiceTalk.Values.Select((v, i) => new KeyValuePair<string, string>(v, VoiceTalk.Labels[i])).ToList(),
                    VoiceTalk.Get(), VoiceTalk.Set),
                SliderRow("Voice chat volume", "How loud other players are. Used from your next Play.",
                    200, 5, 100, VoiceVolume.Get(), VoiceVolume.Set),
                ChoiceRow("Mute my mic key", "Press in game to mute or unmute your microphone.", keyList,
                    VoiceKeys.MuteKey(), VoiceKeys.SetMuteKey),
                ChoiceRow("Mute who is talking key", "Mutes the player talking now. Press again within 5 s to undo.", keyList,
                    VoiceKeys.TalkerKey(), VoiceKeys.SetTalkerKey),
                Toggle("Show who is talking (corner list)", "Top right in game: who is talking and who you muted.",
                    "voice_corner_list", "1")});
            // NBA 2K22.
            sect("NBA 2K22", new Border[] {
                Toggle("Keep the game running in the background (Windowed Full Screen)",
                    "Alt+Tab never pauses or minimises NBA 2K22. Off: the game's own display mode and Alt+Tab. Used from your next Play.",
                    "tb22_window_background", "1")});
            // Game.
            sect("Game", new Border[] {
                SettingRow("Game folder", game == null ? "Not selected yet" : game.StoreName + ": " + game.Dir, "Change",
                    delegate { game = null; checkOk = false; if (maxReached > Find) maxReached = Find; Show(Find); })});
            // Setup and repair.
            sect("Setup and repair", new Border[] {
                SettingRow("Rerun setup", "Go through every setup step again from the start.", "Rerun",
                    delegate { Config.Set("done", "0"); maxReached = Account; Show(Account); }),
                SettingRow("Repair FENDANIX files", "Put the four FENDANIX files in the game folder again.", "Repair",
                    delegate { if (game == null) { Show(Find); return; } RunInstall(true); }),
                SettingRow("Connection test", "Check that this PC can reach the FENDANIX server.", "Run",
                    delegate { Show(Test); }),
                SettingRow("Controller test", "Check buttons and sticks before you play.", "Open",
                    delegate { Show(Pad); })});
            // Launcher.
            sect("Launcher", new Border[] {
                Toggle("Keep running in the tray when closed", "Friend alerts keep working after you close the window.",
                    "background", "0"),
                Toggle("Friend request and invitation alerts", "A small Windows notice when someone adds or invites you.",
                    "notifications", "1"),
                Toggle("Install launcher updates automatically", "Optional updates install when TB Hub starts. Off: you choose when. Required updates always install.",
                    "autoUpdates", "1"),
                ChoiceRow("Animations", "On by default. Follow Windows uses your Windows setting. They stop while NBA 2K21 runs either way.",
                    Motion.Values.Select((v, i) => new KeyValuePair<string, string>(v, Motion.Labels[i])).ToList(),
                    Motion.Mode, v => { Config.Set("animations", v); Ambient(); })});
            // Discord.
            sect("Discord", new Border[] {
                Toggle("Show FENDANIX on my Discord status", "Your place, server and player count while you play. Now: " + presence.Status,
                    "presence", "1"),
                Toggle("Show my FENDANIX name on Discord", "Adds \"Playing as\" and your FENDANIX name to the FENDANIX picture on your Discord status.",
                    "presence_name", "0")});
            // Help and legal.
            sect("Help and legal", new Border[] {
                SettingRow("Logs", "Open the folder with the launcher's log files.", "Open", delegate {
                    // CreateDirectory makes sure the log folder exists before Explorer is asked to
                    // open it; if the folder already exists, nothing changes.
                    Directory.CreateDirectory(Paths.LogDir); Ui.Explore(Paths.LogDir); }),
                SettingRow("Support", "Ask in the FENDANIX Discord. Staff and players answer there.", "Open",
                    delegate { Show(Support); }),
                SettingRow("Report a problem", "Copies a short report (versions, game, last errors) and opens the FENDANIX Discord. Paste it in support.",
                    "Report", ReportProblem),
                SettingRow("Privacy", "What TB Hub and TB Guard send to FENDANIX, and what stays on your PC.",
                    "Read", ShowPrivacy),
                SettingRow("Open-source licences",
                    "The licence texts of the open-source parts FENDANIX ships (Opus voice codec, Kanit and Big Shoulders fonts).",
                    "View", ShowLicences)});
            // Remove.
            sect("Remove", new Border[] {
                SettingRow("Uninstall FENDANIX", "Removes the FENDANIX files from your game folder. Your game and saves are not touched.",
                    "Uninstall", RemoveFiles, true),
                SettingRow("Remove TB Hub from this PC", "The FENDANIX files, your sign-in, TB Hub's shortcuts, settings and logs. Your game and saves stay.",
                    "Remove", RemoveHub, true)});

            // Two columns: the menu reads as a nav rail, the settings as a grouped list.
            var split = new Grid { Height = 598 };
            // The menu rail gets a fixed width of 176.
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(176) });
            // An 18-wide gap column separates the rail from the list.
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            // The star-sized third column takes the rest of the width for the settings list.
            split.ColumnDefinitions.Add(new ColumnDefinition());

            var menu = new StackPanel();
            var kicker = Ui.T("Launcher", 12, Ui.AccentText, true);
            kicker.Margin = Ui.Th(6, 0, 0, 4);
            menu.Children.Add(kicker);
            var menuTitle = Ui.Headline("Settings", 40, Ui.White);
            menuTitle.Margin = Ui.Th(6, 4, 0, 16);
            menu.Children.Add(menuTitle);

            // The list is the ScrollViewer's content, so positions measured relative to it are
            // also scroll offsets.
            var list = new StackPanel { Margin = Ui.Th(0, 2, 6, 6) };
            var scroll = new ScrollViewer { Content = list,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
            // Only the scroller is set to column 2; the menu stays in the default column 0.
            Grid.SetColumn(scroll, 2);

            // items and blocks are filled in the same loop, so index i in each refers to the same
            // section; the scroll handler relies on this.
            var items = new List<Border>();
            var blocks = new List<FrameworkElement>();
            foreach (var section in sections)
            {
                var grp = new StackPanel { Margin = Ui.Th(0, 0, 0, 14) };
                var head = Ui.T(section.Item1, 12, Ui.Mut, true);
                head.Margin = Ui.Th(4, 0, 0, 7);
                grp.Children.Add(head);
                var rows = new StackPanel();
                for (int i = 0; i < section.Item2.Count; i++)
                {
                    var r = section.Item2[i];
                    // The first row of a card gets no top border and each later row gets a 1-pixel
                    // one, so hairlines appear only between rows. This overrides the zero
                    // thickness Line sets.
                    r.BorderThickness = Ui.Th(0, i == 0 ? 0 : 1, 0, 0);
                    rows.Children.Add(r);
                }
                // The rows are wrapped in a rounded glass card with its own 1-pixel edge.
                grp.Children.Add(new Border { Child = rows, CornerRadius = new CornerRadius(14),
                    Background = Ui.Glass, BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1) });
                list.Children.Add(grp);
                blocks.Add(grp);
                // Each card joins arriveParts in section order; the menu is put ahead of them at
                // the end.
                arriveParts.Add(grp);

                // Copying the card to a loop-local variable gives each click closure its own
                // target card.
                var target = grp;
                // item is declared first so the click closure can refer to itself when it picks
                // which entry to highlight.
                Border item = null;
                // Only the first section starts highlighted, because items is empty only on the
                // first pass.
                item = MenuItem(section.Item1, items.Count == 0, delegate {
                    // Pushes settingsHold 500 ms ahead so the ScrollChanged handler leaves the
                    // clicked highlight alone while the list scrolls.
                    settingsHold = DateTime.UtcNow.AddMilliseconds(500);
                    foreach (var it in items) MenuOn(it, it == item);
                    // The card's top relative to the list is the vertical offset that brings that
                    // card to the top of the viewport.
                    double off = target.TransformToAncestor(list).Transform(new Point(0, 0)).Y;
                    scroll.ScrollToVerticalOffset(off);
                });
                items.Add(item);
                menu.Children.Add(item);
            }
            // The hint goes last on the rail, below every section item.
            var hint = Ui.T("Setup, repair and removal. Nothing here changes a game file.", 11.5, Ui.Mut, false);
            hint.Margin = Ui.Th(6, 14, 6, 0);
            menu.Children.Add(hint);

            split.Children.Add(menu);
            split.Children.Add(scroll);

            scroll.ScrollChanged += delegate
            {
                // The offset is saved on every scroll, even during a hold, so a re-render can
                // restore it.
                settingsOffset = scroll.VerticalOffset;
                // During a menu-click hold, or with no sections, the highlight is left as it is.
                if (DateTime.UtcNow < settingsHold || blocks.Count == 0) return;
                // cur ends as the last card whose top lies within 24 px below the current offset.
                // For example, with offset 300 and card tops at 0, 210 and 320, the top at 320 is
                // at most 324, so cur is 2.
                int cur = 0;
                for (int i = 0; i < blocks.Count; i++)
                    if (blocks[i].TransformToAncestor(list).Transform(new Point(0, 0)).Y <= scroll.VerticalOffset + 24) cur = i;
                // A short final section never reaches the top in a scrollable panel, so at the
                // bottom of the page it is the current one.
                if (scroll.VerticalOffset >= scroll.ScrollableHeight - 2 && scroll.ScrollableHeight > 0) cur = blocks.Count - 1;
                // Highlights exactly one menu item, the one at index cur.
                for (int i = 0; i < items.Count; i++) MenuOn(items[i], i == cur);
            };
            // A rebuild while Settings is already shown restores the saved offset once the new
            // scroller loads. keep is copied because ScrollChanged on the new scroller overwrites
            // settingsOffset. Opening Settings from another screen starts at the top.
            if (shown == Settings) { double keep = settingsOffset;
                scroll.Loaded += delegate { scroll.ScrollToVerticalOffset(keep); }; }   // stay put on re-render
            else settingsOffset = 0;

            content.Children.Add(split);
            // The menu is inserted at index 0 so it comes before every card in arriveParts.
            arriveParts.Insert(0, menu);
        }

        /// <summary>
        /// Builds a rail entry from a grid: a 3-wide red bar pulled 12 left into the padding, with
        /// the label on top. Its Tag holds the on state that MenuOn sets.
        /// </summary>
        Border MenuItem(string name, bool on, Action click)
        {
            var label = Ui.T(name, 13.5, Ui.Sub);
            label.TextWrapping = TextWrapping.NoWrap;

            var grid = new Grid();
            grid.Children.Add(new Border
            {
                Width = 3, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = Ui.Th(-12, 1, 0, 1), CornerRadius = new CornerRadius(2),
                Background = Ui.Red
            });
            grid.Children.Add(label);

            var item = new Border
            {
                Child = grid, Padding = Ui.Th(12, 7, 12, 7), Margin = Ui.Th(0, 0, 0, 2),
                CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand,
                Focusable = true, FocusVisualStyle = null, BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent
            };
            AutomationProperties.SetName(item, name);
            // MenuOn runs before the handlers are attached, so Tag is already a bool when the
            // hover handlers cast it.
            MenuOn(item, on);
            // The hover look applies only to items that are not highlighted, so the active item
            // keeps its colours.
            item.MouseEnter += delegate { if (!(bool)item.Tag) { item.Background = Ui.B("#0DFFFFFF"); label.Foreground = Ui.White; } };
            item.MouseLeave += delegate { if (!(bool)item.Tag) { item.Background = Brushes.Transparent; label.Foreground = Ui.Sub; } };
            item.GotKeyboardFocus += delegate { item.BorderBrush = Ui.White; };
            item.LostKeyboardFocus += delegate { item.BorderBrush = Brushes.Transparent; };
            // Handling the press keeps it from reaching parent elements; the action itself runs on
            // button release.
            item.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };
            item.MouseLeftButtonUp += delegate { click(); };
            item.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Return or Space activate the item, but held-key repeats are ignored so one press
                // gives one click.
                if ((e.Key == Key.Return || e.Key == Key.Space) && !e.IsRepeat) { e.Handled = true; click(); }
            };
            return item;
        }

        /// <summary>
        /// Relies on MenuItem's child order: index 0 is the red bar and index 1 is the label.
        /// </summary>
        static void MenuOn(Border b, bool on)
        {
            // Stores the state in Tag, where the hover handlers read it.
            b.Tag = on;
            var grid = (Grid)b.Child;
            grid.Children[0].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            var label = (TextBlock)grid.Children[1];
            label.Foreground = on ? Ui.White : Ui.Sub;
            label.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            b.Background = on ? Ui.B("#BF180E0D") : Brushes.Transparent;
        }

        // A settings row: the setting on the left, the control on the right, hairline between rows.
        Border Toggle(string name, string note, string key, string fallback)
        {
            // Two columns: the text takes the remaining width and the switch sizes to fit.
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(),
                new ColumnDefinition { Width = GridLength.Auto } } };
            row.Children.Add(RowText(name, note));

            // The saved value counts as on only when it is "1"; the fallback applies when nothing
            // is saved.
            bool on = Config.Get(key, fallback) == "1";
            var red = new Border { CornerRadius = new CornerRadius(11), Background = Ui.Red,
                Opacity = on ? 1 : 0 };                                   // the red fill eases on top
            var knob = new Ellipse { Width = 16, Height = 16, Fill = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Margin = Ui.Th(3, 0, 0, 0) };
            // With a 38-wide track, a 16-wide knob and a 3-pixel inset, the knob travels 38 - 16 -
            // 3 - 3 = 16, which is the "on" shift.
            var slide = Motion.Shift(knob);                            // the knob slides between the two sides
            slide.X = on ? 16 : 0;

            // Layers in order: the grey base, then the red fill, then the knob on top.
            var track = new Grid { Width = 38, Height = 22 };
            track.Children.Add(new Border { CornerRadius = new CornerRadius(11), Background = Ui.Control });
            track.Children.Add(red);
            track.Children.Add(knob);

            var sw = new Border { Child = track, CornerRadius = new CornerRadius(13),
                BorderThickness = new Thickness(2), BorderBrush = Brushes.Transparent,   // swapped on focus
                Padding = new Thickness(0), Margin = Ui.Th(12, 0, 0, 0), Cursor = Cursors.Hand,
                Focusable = true, FocusVisualStyle = null, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(sw, name);
            // The screen-reader help text and the tooltip both show the current state.
            AutomationProperties.SetHelpText(sw, on ? "On" : "Off");
            sw.ToolTip = on ? "On" : "Off";

            Action flip = delegate
            {
                // Each flip reads the saved value again rather than the captured on, so repeated
                // flips keep alternating; on only sets the starting look.
                bool now = Config.Get(key, fallback) != "1";
                Config.Set(key, now ? "1" : "0");
                // The knob slides over 180 ms and the red fill fades over 160 ms, ending at the
                // same positions used at build time.
                Motion.To(slide, TranslateTransform.XProperty, now ? 16 : 0, 180);
                Motion.To(red, UIElement.OpacityProperty, now ? 1 : 0, 160, Motion.InOut);
                sw.ToolTip = now ? "On" : "Off";
                AutomationProperties.SetHelpText(sw, now ? "On" : "Off");
            };
            sw.GotKeyboardFocus += delegate { sw.BorderBrush = Ui.White; };
            sw.LostKeyboardFocus += delegate { sw.BorderBrush = Brushes.Transparent; };
            // The press is swallowed so the row or parents do not act on it; the switch flips on
            // release.
            sw.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };
            sw.MouseLeftButtonUp += delegate { flip(); };
            sw.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Return and Space toggle from the keyboard, and key repeats are ignored so
                // holding a key does not flicker the switch.
                if ((e.Key == Key.Return || e.Key == Key.Space) && !e.IsRepeat) { e.Handled = true; flip(); }
            };
            Grid.SetColumn(sw, 1);
            row.Children.Add(sw);
            // Line adds the row padding and the hairline brush that BuildSettings turns on for
            // every row after the first.
            return Line(row);
        }

        /// <summary>
        /// Stacks the bold setting name above a wrapping note. The note's fixed 16-pixel line
        /// height with BlockLineHeight keeps its wrapped lines evenly spaced.
        /// </summary>
        static UIElement RowText(string name, string note)
        {
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
                Margin = Ui.Th(0, 0, 12, 0), Children = { Ui.T(name, 13.5, Ui.White, true) } };
            var n = Ui.T(note, 12, Ui.Sub);
            n.TextWrapping = TextWrapping.Wrap; n.LineHeight = 16; n.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            stack.Children.Add(n);
            return stack;
        }

        /// <summary>
        /// Starts with zero border thickness, so a row draws no hairline until its top thickness is
        /// set.
        /// </summary>
        static Border Line(UIElement child)
        {
            return new Border { Child = child, Padding = Ui.Th(16, 11, 14, 11),
                BorderBrush = Ui.B("#12FFFFFF"), BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        }

        // The domain row: the games this launcher knows about. FENDANIX is this build; TB22 opens its page.
        void DrawGames()
        {
            foreach (UIElement c in gamesBar.Children)      // the rows are rebuilt, so their old labels leave railLabels
                if (c is Border && ((Border)c).Child is Grid)
                    foreach (UIElement ch in ((Grid)((Border)c).Child).Children)
                        railLabels.Remove(ch as FrameworkElement);
            // The bar is cleared and rebuilt in full on each call.
            gamesBar.Children.Clear();
            // FENDANIX and TB22 are plain game rows; the selected one is marked.
            gamesBar.Children.Add(GameRow("FENDANIX", "NBA 2K21 · open", false, "ui-game21.png", !OnTb22(step), delegate { if (OnTb22(step)) Show(Play); }));
            // Exactly one of the two rows is marked, because the FENDANIX row uses the opposite of
            // OnTb22(step). The FENDANIX row navigates to Play only from a TB22 step, while the
            // TB22 row always shows Tb22.
            gamesBar.Children.Add(GameRow("TB22", "NBA 2K22 · open", false, "ui-game22.png", OnTb22(step), delegate { Show(Tb22); }));
        }

        /// <summary>
        /// Both the Tb22 step and the Tb22Friends step count as being on TB22.
        /// </summary>
        static bool OnTb22(int s) { return s == Tb22 || s == Tb22Friends; }
    }
}
