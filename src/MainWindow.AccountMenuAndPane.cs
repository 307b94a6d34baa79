/*
 * Runs the account popover and the page chrome of the main window. ShowAccount puts a full-window
 * transparent layer holding a shadowed card into root and records it in accountLayer, accountCard
 * and accountOpen. CloseAccount and CloseAccountNow read and clear that state, one animated and
 * one instant; OpenAccountMenu fills the card and toggles it. Pane builds the page grid once, and
 * Head, PlacePane, DrawSteps and GroupRows reshape it for each page. Leave fades a snapshot of the
 * old stage, Arrive staggers in the new parts, and Opening plays the window's one-time entrance
 * guarded by opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Wpf = System.Windows.Media;


namespace FENDANIX
{
    internal partial class MainWindow : Window
    {
        // Account pill + self-dismissing popover. The pill toggles it; ANY dismissal closes
        // the whole account layer together.
        private void ShowAccount(FrameworkElement body)
        {
            // Removes any layer still recorded and resets the flag and chip without animation, so
            // a second call replaces the popover instead of stacking another one on top.
            CloseAccountNow();
            var card = new Border {
                Child = body, CornerRadius = new CornerRadius(14),
                Background = Ui.Sheet, BorderBrush = Ui.Control, BorderThickness = new Thickness(1)
            };
            // Re-clips on every size change to rounded corners matching the 14 radius, so the
            // banner at the top cannot show square corners; a pass with zero width is skipped.
            card.SizeChanged += (_, __) => {                  // clip exactly once it has a size
                if (card.ActualWidth > 0)
                    card.Clip = new Wpf.RectangleGeometry(
                        new Rect(0, 0, card.ActualWidth, card.ActualHeight), 14, 14);
            };
            // Anchored bottom-left with a 10 margin; the transform origin near the lower-left
            // makes the scale-in grow from that corner.
            var holder = new Grid { HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = Ui.Th(10, 10, 0, 10), RenderTransformOrigin = new Point(0.1, 1) };
            // The shadow sits on its own non-hit-testable border behind the card because the
            // card's Clip would also cut away an effect set on the card itself; BitmapCache keeps
            // the large blur from being redrawn on every animation frame.
            holder.Children.Add(new Border { CornerRadius = new CornerRadius(14), Background = Ui.Sheet, IsHitTestVisible = false, CacheMode = new Wpf.BitmapCache(),
                Effect = new Wpf.Effects.DropShadowEffect { Color = Wpf.Colors.Black, Direction = 270, ShadowDepth = 10, BlurRadius = 34, Opacity = 0.55 } });
            holder.Children.Add(card);

            // A Transparent brush, unlike a null background, makes the whole layer hit-testable,
            // so clicks anywhere outside the card reach it.
            var layer = new Grid { Background = Wpf.Brushes.Transparent };
            // Only a press on the bare layer dismisses; presses that bubble up from inside the
            // card have another OriginalSource and are left alone.
            layer.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource == layer) { e.Handled = true; CloseAccount(); } };
            // KeyDown only reaches the layer while focus is inside it, which is why the card takes
            // focus at the end of this method.
            layer.KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; CloseAccount(); } };
            layer.Children.Add(holder);
            Panel.SetZIndex(layer, 1500);
            root.Children.Add(layer);
            // These three fields are the shared state that CloseAccount and CloseAccountNow test
            // and clear.
            accountLayer = layer;
            accountCard = card;
            accountOpen = true;
            chip.Background = Ui.SelectedGlass;
            if (Motion.On) {                                  // pops up out of the pill, pushes nothing
                holder.BeginAnimation(OpacityProperty, Motion.From(0, 0, 200, Motion.Out));
                Motion.Shift(holder).BeginAnimation(Wpf.TranslateTransform.YProperty, Motion.From(14, 0, 320, Motion.Out));
                var sc = Motion.Size(holder); holder.RenderTransformOrigin = new Point(0.1, 1);
                sc.BeginAnimation(Wpf.ScaleTransform.ScaleXProperty, Motion.From(0.96, 0, 320, Motion.Out));
                sc.BeginAnimation(Wpf.ScaleTransform.ScaleYProperty, Motion.From(0.96, 0, 320, Motion.Out));
            }
            // A Border is not focusable by default, so Focusable must be set before Focus can move
            // keyboard focus in and let Escape bubble to the layer.
            card.Focusable = true; card.Focus();              // into the card
        }

        // The chip's menu: the Discord banner, the display name, Steam sign-in and sign out.
        private void OpenAccountMenu()
        {
            // Acts as a toggle: pressing the chip while the popover is open only closes it.
            if (accountOpen) { CloseAccount(); return; }
            var banner = new Border { Height = 84, Background = BannerLook() };
            ShowDiscordBanner(banner);
            var list = new StackPanel { Margin = Ui.Th(16, 12, 16, 16) };
            // Name and role are copied from the chip's text at open time and are not refreshed
            // while the menu stays open.
            list.Children.Add(Ui.H(chipName.Text, 16, Ui.White));
            list.Children.Add(Ui.T(chipRole.Text, 12.5, Ui.Sub));
            // Starts empty and receives the Steam progress hint and each request's outcome.
            var note = Ui.T("", 12.5, Ui.Sub);
            // A finished request: its status is applied and its outcome shown under the buttons.
            Action<SignInResult, string> told = (r, done) => {
                // Called after an await that began on the UI thread, so it runs back on the UI
                // thread; a closed window makes it do nothing.
                if (closed) return;
                if (r.Status != null) ApplyStatus(r.Status);
                // Applying it can redraw the page, which closes the menu: the outcome is then said there.
                if (!accountOpen) { Say(r.Error ?? done, r.Error == null); return; }
                note.Text = r.Error ?? done;
                note.Foreground = r.Error == null ? Ui.Sub : Ui.Bad;
            };
            // The name editor appears only when there is a live account to rename.
            if (live != null && live.Account != null)
            {
                // MaxLength stops typing beyond 16 characters; the text is trimmed before it is
                // sent, so surrounding spaces never count.
                var field = new TextBox { Text = live.Account.Name, FontSize = 14, Padding = new Thickness(8, 7, 8, 7), MaxLength = 16,
                    Background = Ui.SoftGlass, Foreground = Ui.White, CaretBrush = Ui.White, BorderBrush = Ui.Control, Margin = Ui.Th(0, 12, 0, 6) };
                AutomationProperties.SetName(field, "Display name");
                var save = new Btn("Change name") { HorizontalAlignment = HorizontalAlignment.Left };
                save.Click = async () => {
                    // nameBusy blocks a second request while one is running; finally clears both
                    // flags even if setName throws, but in that case told is never reached.
                    if (nameBusy) return;
                    nameBusy = true; save.Busy = true;
                    string wanted = field.Text.Trim();
                    SignInResult r;
                    // setName runs on the thread pool so the window keeps responding during the
                    // request.
                    try { r = await System.Threading.Tasks.Task.Run(() => setName(wanted)); }
                    finally { nameBusy = false; save.Busy = false; }
                    told(r, "Name changed. The game uses it from your next Play.");
                };
                list.Children.Add(field);
                list.Children.Add(save);
            }
            // Steam sign-in is offered only for a Steam copy of the game when there is no session
            // or the session is not already a Steam one.
            if (game != null && game.Store == "steam" && (live == null || live.Platform != "steam"))
            {
                var steam = new Btn("Sign in with Steam", true) { HorizontalAlignment = HorizontalAlignment.Left, Margin = Ui.Th(0, 12, 0, 0) };
                // Captures the token as it was when the menu opened; the predicate given to
                // SteamSignIn returns true once token has changed or the menu is no longer open.
                var mine = token;
                steam.Click = async () => {
                    // Refuses while another sign-in or a role request is still running.
                    if (signInBusy || roleBusy) return;
                    signInBusy = true; steam.Busy = true;
                    note.Text = "Finish on the Steam page that opened in your browser."; note.Foreground = Ui.Sub;
                    SignInResult r;
                    try { r = await System.Threading.Tasks.Task.Run(() => Api.SteamSignIn(() => mine != token || !accountOpen)); }
                    finally { signInBusy = false; steam.Busy = false; }
                    told(r, "Signed in with Steam.");
                };
                list.Children.Add(steam);
            }
            if (live != null && live.SignedIn)
            {
                var signOut = new Btn("Sign out") { HorizontalAlignment = HorizontalAlignment.Left, Margin = Ui.Th(0, 12, 0, 0) };
                // The popover is closed before signing out.
                signOut.Click = () => { CloseAccount(); DoSignOut(); };
                list.Children.Add(signOut);
            }
            list.Children.Add(note);
            // A fixed 300 width keeps the banner and the name field from resizing the card.
            var body = new StackPanel { Width = 300 };
            body.Children.Add(banner);
            body.Children.Add(list);
            ShowAccount(body);
        }

        private void CloseAccount()                           // animated, for the popover dismissals
        {
            // The flag is cleared first, so repeated dismissals return here straight away.
            if (!accountOpen) return;
            accountOpen = false;
            var layer = accountLayer; accountLayer = null;
            chip.Background = Wpf.Brushes.Transparent; chip.BorderBrush = Wpf.Brushes.Transparent;
            // The rail folds away unless the pointer or keyboard focus is still inside it;
            // CloseAccountNow never touches the rail.
            if (!railPanel.IsMouseOver && !railPanel.IsKeyboardFocusWithin) RailOpen(false);
            if (layer == null) return;
            // The fading layer stays in root for 140 ms, so it is made invisible to input at once
            // to keep it from swallowing clicks meant for the page.
            layer.IsHitTestVisible = false;                   // gone to every input, instantly
            if (!Motion.On) { root.Children.Remove(layer); return; }
            // The holder is the layer's first and only child, as ShowAccount built it.
            var holder = layer.Children[0];
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140)) { EasingFunction = Motion.Away };
            // Removal waits for the fade; from here on accountLayer no longer points to this
            // layer, so CloseAccountNow cannot reach it.
            fade.Completed += (_, __) => root.Children.Remove(layer);
            holder.BeginAnimation(OpacityProperty, fade);
            Motion.Shift(holder).BeginAnimation(Wpf.TranslateTransform.YProperty,
                new DoubleAnimation(0, 8, TimeSpan.FromMilliseconds(140)) { EasingFunction = Motion.Away });
        }

        private void CloseAccountNow()                        // instant
        {
            // The chip null check lets this run before the chip has been built.
            if (accountLayer != null) root.Children.Remove(accountLayer);
            accountLayer = null;
            if (accountOpen) {
                accountOpen = false;
                if (chip != null) { chip.Background = Wpf.Brushes.Transparent; chip.BorderBrush = Wpf.Brushes.Transparent; }
            }
        }

        private UIElement Pane()
        {
            // Four rows: header, description, a star row that takes all remaining height, and the
            // footer.
            paneGrid = new Grid { Margin = Ui.Th(32, 30, 26, 22) };
            paneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // kicker + title
            paneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // description
            paneGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            paneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // nav

            var lead = new StackPanel();
            kicker.TextWrapping = TextWrapping.NoWrap;
            kicker.Margin = Ui.Th(0, 0, 0, 4);
            lead.Children.Add(Stepper());
            lead.Children.Add(kicker);
            lead.Children.Add(title);
            paneHead = lead;
            paneGrid.Children.Add(lead);

            desc.Margin = Ui.Th(0, 6, 0, 16);
            desc.LineHeight = 20; desc.MaxWidth = 620;
            desc.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetRow(desc, 1);
            paneGrid.Children.Add(desc);

            // The scroll viewer reaches 16 past each side while the content is pushed back by 16,
            // so content stays aligned with the title yet has room to draw past its own edges
            // before the viewer clips it.
            pageScroll.Margin = Ui.Th(-16, 0, -16, 0);
            content.Margin = Ui.Th(16, 0, 16, 0);
            Grid.SetRow(pageScroll, 2);
            paneGrid.Children.Add(pageScroll);
            // The friends pane shares row 2 with the page scroller, and homeFoot shares row 3 with
            // footCard, so the Visibility of each decides which one is seen.
            Grid.SetRow(friendsPane, 2);
            paneGrid.Children.Add(friendsPane);

            paneFooter.Margin = new Thickness(0);
            // Back sits in an auto column on the left, Next in an auto column on the right, and
            // the star column between them holds the step note.
            paneFooter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            paneFooter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            paneFooter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            back.VerticalAlignment = VerticalAlignment.Center;
            next.VerticalAlignment = VerticalAlignment.Center;
            paneFooter.Children.Add(back);
            Grid.SetColumn(next, 2);
            paneFooter.Children.Add(next);
            // Step-count note, quiet, centred between Back and Next.
            stepNote.HorizontalAlignment = HorizontalAlignment.Center;
            stepNote.TextAlignment = TextAlignment.Center;
            stepNote.Margin = Ui.Th(12, 0, 12, 0);
            Ui.Figures(stepNote);
            Grid.SetColumn(stepNote, 1);
            paneFooter.Children.Add(stepNote);
            footCard = new Border { Child = paneFooter, CornerRadius = new CornerRadius(10),
                Margin = Ui.Th(0, 12, 0, 0) };
            Grid.SetRow(footCard, 3);
            paneGrid.Children.Add(footCard);
            homeFoot.Margin = Ui.Th(0, 18, 0, 0);
            Grid.SetRow(homeFoot, 3);
            paneGrid.Children.Add(homeFoot);
            return paneGrid;
        }

        /// <summary>
        /// Uppercases both parts and colours the second in HeadRed; for example t "Pick a ", red
        /// "server" shows PICK A SERVER with SERVER in red. An empty over collapses the kicker, and
        /// an empty d later collapses desc in PlacePane.
        /// </summary>
        private void Head(string t, string d, string over = "", string red = "")
        {
            title.Inlines.Clear();
            title.Inlines.Add(new System.Windows.Documents.Run(t.ToUpperInvariant()));
            if (red != "") title.Inlines.Add(new System.Windows.Documents.Run(red.ToUpperInvariant()) { Foreground = HeadRed });
            desc.Text = d;
            kicker.Text = over;
            kicker.Visibility = over == "" ? Visibility.Collapsed : Visibility.Visible;
        }

        private void PlacePane(int s)
        {
            // Play and Tb22 get no header, description or scrolling; Settings loses the same
            // pieces but keeps its own margin.
            bool flush = s == Play || s == Tb22;
            bool settings = s == Settings;
            // Servers gets extra top and right room (32, 52, 40, 22), Settings a tighter (26, 28,
            // 26, 22), and every other page (32, 30, 26, 22).
            paneGrid.Margin = flush ? Ui.Th(32, 30, 26, 22) : (s == Servers ? Ui.Th(32, 52, 40, 22) : (settings ? Ui.Th(26, 28, 26, 22) : Ui.Th(32, 30, 26, 22)));
            paneHead.Visibility = flush || settings ? Visibility.Collapsed : Visibility.Visible;
            railBox.Visibility = Visibility.Collapsed;
            // The stepper and its note appear only on pages numbered below Play, which are taken
            // as the five setup steps.
            stepper.Visibility = s < Play ? Visibility.Visible : Visibility.Collapsed;
            stepNote.Visibility = s < Play ? Visibility.Visible : Visibility.Collapsed;
            // For example, s = Install gives "Step 3 of 5". The text is set for every page but only
            // shown for s below Play.
            stepNote.Text = "Step " + (s + 1) + " of 5 · Runs once. Redo any step later from Settings.";
            // Rows are grouped into cards only on setup pages.
            if (s < Play) GroupRows();
            // Reads desc.Text, so it reflects whatever Head set most recently.
            desc.Visibility = (flush || settings || desc.Text == "") ? Visibility.Collapsed : Visibility.Visible;
            backLink.Visibility = s == Servers ? Visibility.Visible : Visibility.Collapsed;
            pageScroll.VerticalScrollBarVisibility = (flush || settings) ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;

        }

        private UIElement Stepper()                              // five circles: done / current / upcoming
        {
            for (int i = 0; i < 5; i++) stepItems.ColumnDefinitions.Add(new ColumnDefinition());
            stepper.Children.Add(stepTrack);
            stepper.Children.Add(stepFill);
            stepper.Children.Add(stepItems);
            // The track spans four fifths of the width, from the first column to the start of the
            // fifth, where the last left-aligned circle sits; a 500 wide stepper gives a 400
            // track.
            stepper.SizeChanged += (_, __) => { double w = stepper.ActualWidth / 5 * 4; stepTrack.Width = w; stepFill.Width = w; };
            return stepper;
        }

        /// <summary>
        /// Rebuilds every circle from step and maxReached. For example, step 1 with maxReached 3:
        /// steps 0 and 2 are done, 1 is current, 3 is reachable but unnumbered-done, and 4 cannot
        /// be reached.
        /// </summary>
        private void DrawSteps()
        {
            stepItems.Children.Clear();
            for (int i = 0; i < 5; i++) {
                // A for loop shares one variable across iterations, so each handler needs its own
                // copy of the index.
                int target = i;
                bool on = i == step, done = i < maxReached && !(i == step), reachable = i <= maxReached;
                var circle = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                    BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left,
                    Background = done ? Ui.Red : (on ? Ui.White : Ui.Raised),
                    BorderBrush = done ? Ui.Red : (on ? Ui.White : Ui.Control) };
                if (done) circle.Child = Ui.Icon(Ui.IcCheck, 14, Wpf.Brushes.White);
                else {
                    var num = Ui.H((i + 1).ToString(), 12, on ? Ui.Ink : Ui.Sub);
                    num.FontWeight = FontWeights.Bold; num.HorizontalAlignment = HorizontalAlignment.Center;
                    circle.Child = num;
                }
                if (on) circle.Effect = new Wpf.Effects.DropShadowEffect { Color = Wpf.Color.FromRgb(0xF5, 0xF1, 0xEC),
                    BlurRadius = 10, ShadowDepth = 0, Opacity = 0.25 };
                var label = Ui.H(StepNames[i], 12.5, on || done ? Ui.White : Ui.Sub);
                label.FontWeight = FontWeights.SemiBold; label.Margin = Ui.Th(0, 7, 0, 0);
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                var inner = new StackPanel();
                inner.Children.Add(circle); inner.Children.Add(label);
                var item = new Border { Child = inner, Background = Wpf.Brushes.Transparent,
                    Focusable = reachable, FocusVisualStyle = null,
                    Cursor = reachable && !on ? Cursors.Hand : Cursors.Arrow };
                AutomationProperties.SetName(item, StepNames[i] + (done ? ", done" : on ? ", this step" : ""));
                // Only reachable steps other than the current one navigate; ignoring key repeats
                // stops a held Enter from reopening the page again and again.
                if (reachable && !on) {
                    item.MouseLeftButtonUp += (s, e) => Show(target);
                    item.KeyDown += (s, e) => { if (e.Key == Key.Return || e.Key == Key.Space) { if (!e.IsRepeat) { e.Handled = true; Show(target); } } };
                    item.MouseEnter += (s, e) => label.Foreground = Ui.White;
                    item.MouseLeave += (s, e) => label.Foreground = done ? Ui.White : Ui.Sub;
                }
                // Focus swaps the ring to the accent colour; losing focus restores the same brush
                // chosen above.
                item.GotKeyboardFocus += (s, e) => circle.BorderBrush = Ui.AccentText;
                item.LostKeyboardFocus += (s, e) => circle.BorderBrush = done ? Ui.Red : on ? Ui.White : Ui.Control;
                Grid.SetColumn(item, i);
                stepItems.Children.Add(item);
            }
            // The fill scales to step / 4, so step 2 fills half the track and any page from Play
            // on fills it completely.
            Motion.To((Wpf.ScaleTransform)stepFill.RenderTransform, Wpf.ScaleTransform.ScaleXProperty, step < Play ? step / 4.0 : 1, 400, null, 0);
        }

        // Groups each run of consecutive rows into one rounded card with hairline dividers.
        private void GroupRows()
        {
            // Works on a snapshot because rows are pulled out of the live collection while the
            // loop runs.
            var kids = content.Children.Cast<UIElement>().ToList();
            for (int i = 0; i < kids.Count; i++) {
                var r = kids[i] as Border;
                if (r == null || !"row".Equals(r.Tag)) continue;
                var rows = new List<Border>();
                int j = i;
                while (j < kids.Count && kids[j] is Border && "row".Equals(((Border)kids[j]).Tag)) rows.Add((Border)kids[j++]);
                // The insert position is taken from the live collection, since earlier groups have
                // already shrunk it relative to the snapshot.
                int at = content.Children.IndexOf(r);
                var group = new StackPanel();
                foreach (var row in rows) {
                    content.Children.Remove(row);
                    row.Background = Wpf.Brushes.Transparent; row.CornerRadius = new CornerRadius(0);
                    row.Margin = new Thickness(0);
                    row.Padding = Ui.Th(16, 10, 16, 10);
                    // Only rows after the first get a one-pixel top border, so the dividers fall
                    // between rows and never above the first.
                    row.BorderBrush = Ui.B("#12FFFFFF"); row.BorderThickness = Ui.Th(0, group.Children.Count == 0 ? 0 : 1, 0, 0);
                    // Retagging keeps a later call from grouping the same rows again.
                    row.Tag = "grouped";
                    group.Children.Add(row);
                }
                var card = new Border { Child = group, Margin = Ui.Th(0, 0, 0, 12),
                    CornerRadius = new CornerRadius(14), Background = Ui.Glass, BorderBrush = Ui.GlassEdge,
                    BorderThickness = new Thickness(1), Padding = Ui.Th(0, 2, 0, 2) };
                content.Children.Insert(at, card);
                // Skips the rows just grouped; with [header, row, row, row, text] the card
                // replaces indices 1 to 3 and the loop resumes at 4.
                i += rows.Count - 1;
            }
        }

        private void Leave()
        {
            // Skipped with motion off, before the window's opening has run, or while the stage has
            // no width.
            if (!Motion.On || !opened || stageDock.ActualWidth < 1) return;
            try {
                var src = PresentationSource.FromVisual(stageDock);
                // Without a presentation source, this render target cannot be built.
                if (src?.CompositionTarget == null) return;
                Wpf.Matrix dpi = src.CompositionTarget.TransformToDevice;
                double w = stageDock.ActualWidth, h = stageDock.ActualHeight;
                // Pixel size follows the device scale: an 800 by 600 stage at 150 % renders as
                // 1200 by 900 at 144 dpi, so the ghost stays sharp.
                var bmp = new RenderTargetBitmap((int)Math.Ceiling(w * dpi.M11), (int)Math.Ceiling(h * dpi.M22), 96 * dpi.M11, 96 * dpi.M22, Wpf.PixelFormats.Pbgra32);
                bmp.Render(stageDock); bmp.Freeze();
                ghost.Source = bmp; ghost.Width = w; ghost.Height = h; ghost.Visibility = Visibility.Visible;
                var a = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200)) { EasingFunction = Motion.Away };
                a.Completed += (s, e) => {
                    // Removing the animation returns opacity to its base value for the next use,
                    // and clearing Source lets the bitmap go.
                    ghost.BeginAnimation(OpacityProperty, null); ghost.Source = null; ghost.Visibility = Visibility.Collapsed;
                };
                ghost.BeginAnimation(OpacityProperty, a);
                Motion.Shift(ghost).BeginAnimation(Wpf.TranslateTransform.YProperty, new DoubleAnimation(0, -10, TimeSpan.FromMilliseconds(220)) { EasingFunction = Motion.Away });
            }
            catch { ghost.Source = null; ghost.Visibility = Visibility.Collapsed; }   // platform cannot snapshot - step simply cuts
        }

        private void Arrive(int s)
        {
            // The list is cleared even with motion off so it never carries over to the next page.
            if (!Motion.On) { arriveParts.Clear(); return; }
            // The first page waits 260 ms for the window entrance; later pages start at once.
            double d = opened ? 0 : 260;
            if (s == Play) {
                PlayArrive(d);                              // banner owns the arrival
            } else {
                Motion.In(paneHead, d, 620, 16);
                Motion.In(desc, d + 55, 620, 16);
                if (s == Friends || s == Tb22Friends) Motion.In(friendsPane, d + 110, 620, 16);
                // When a page has filled arriveParts, only those parts animate; otherwise every
                // child of content does.
                var parts = arriveParts.Count > 0 ? arriveParts.ToList() : content.Children.Cast<UIElement>().ToList();
                for (int i = 0; i < parts.Count; i++)
                    Motion.In(parts[i], d + 110 + 55 * Math.Min(i, 10), 500, 16);
                // The footer enters just after the last part.
                if (footCard.Visibility == Visibility.Visible)
                    Motion.In(footCard, d + 110 + 55 * Math.Min(parts.Count, 10), 500, 12);
            }
            arriveParts.Clear();
        }

        private void Opening()
        {
            // Runs once; opened also switches Arrive and Leave into their normal mode.
            if (opened) return;
            if (Motion.On) {
                frame.BeginAnimation(OpacityProperty, Motion.From(0, 0, 350, Motion.Out));
                atmosphere.BeginAnimation(OpacityProperty, Motion.From(0, 0, 900, Motion.Out));
                var rail = new List<UIElement> { railMarkRow };
                rail.AddRange(tabBar.Children.Cast<UIElement>());
                rail.Add(railFoot);
                // Rail items slide in from the left one after another, 45 ms apart, starting at
                // 120 ms.
                for (int i = 0; i < rail.Count; i++) Motion.In(rail[i], 120 + 45 * i, 550, 0, -16);
            }
            opened = true;
            ambientTimer.Start();
            // Ambient is called straight away so the first effect does not wait for the timer's
            // first tick.
            Ambient();
        }
    }
}
