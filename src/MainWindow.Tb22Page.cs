/*
 * Builds and drives the TB22 page of the main window: the hero layout, the status panel, the play
 * area and the rail rows for each game. BuildTb22 creates the hero and its two timers once, then
 * on every visit draws the page from shared fields (alphaStatus, alphaUnlock, alphaState,
 * alphaNote, alphaNoteBad) and starts a refresh. Access comes through AlphaRoleUnlock, which runs
 * on a worker thread: it fetches a FENDANIX access note, trades its token with Tb22Api for a
 * Tb22Unlock, then hands over to AlphaRefresh. The alphaBusy and alphaRoleBusy flags keep
 * refreshes, unlocks and renewals from overlapping. DrawAlpha rebuilds the status rows and play
 * area each time any of this state changes.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FENDANIX
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one clickable rail row for a game. The row has a 32px logo badge and a title with
        /// a note that slides in with the rail. When on is set, the badge gets a red 2px ring and
        /// the cell keeps the NavOn background, which the hover handlers leave alone. When soon is
        /// set, a small amber lock disc sits at the badge's lower right, pushed 6px past its edge,
        /// and the note turns amber.
        /// </summary>
        private Border GameRow(string name, string note, bool soon, string logo, bool on, Action click)
        {
            var box = new Grid { Height = 44 };
            var badge = new Grid { Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Left, Margin = Ui.Th(2, 0, 0, 0) };
            badge.Children.Add(new Border { CornerRadius = new CornerRadius(9), Background = Ui.SoftGlass, BorderBrush = on ? Ui.Red : Brushes.Transparent, BorderThickness = new Thickness(on ? 2 : 0) });
            var img = new Image { Source = Ui.Res(logo, 96), Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            badge.Children.Add(img);
            if (soon)
            {
                var lock2 = Ui.Icon(IcLock, 9, Ui.Amber);
                lock2.HorizontalAlignment = HorizontalAlignment.Center; lock2.VerticalAlignment = VerticalAlignment.Center;
                badge.Children.Add(new Border { Width = 17, Height = 17, CornerRadius = new CornerRadius(9), Background = Ui.Bar, BorderBrush = Ui.B("#1FFFFFFF"), BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = Ui.Th(0, 0, -6, -6), Child = lock2 });
            }
            box.Children.Add(badge);
            var lab = new StackPanel { Margin = Ui.Th(46, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var title = Ui.H(name, 14, Ui.White); title.FontWeight = FontWeights.SemiBold;
            var sub = Ui.T(note, 11.5, soon ? Ui.Amber : Ui.Mut); sub.TextWrapping = TextWrapping.NoWrap;
            lab.Children.Add(title); lab.Children.Add(sub);
            // When the rail is collapsed, the label starts invisible and shifted 6px left, so it
            // can be revealed when the rail opens.
            lab.Opacity = railOpen ? 1 : 0; if (!railOpen) Motion.Shift(lab).X = -6;
            box.Children.Add(lab);
            // The insert index is one past the games bar's current child count, capped at the list
            // length. With 2 rows already in gamesBar and 5 labels, the label goes to index 3.
            // With only 2 labels, it is appended at index 2.
            railLabels.Insert(Math.Min(railLabels.Count, 1 + gamesBar.Children.Count), lab);
            var cell = new Border
            {
                Child = box, CornerRadius = new CornerRadius(10), Margin = Ui.Th(0, 0, 0, 4),
                Background = on ? NavOn : Brushes.Transparent, BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(2), Cursor = Cursors.Hand,
                Focusable = true, FocusVisualStyle = null
            };
            // Screen readers hear the title and the note together, for example the name followed
            // by ", " and the note text.
            AutomationProperties.SetName(cell, name + ", " + note);
            cell.MouseEnter += (s, e) => { if (!on) cell.Background = Ui.Raised; };
            cell.MouseLeave += (s, e) => { if (!on) cell.Background = Brushes.Transparent; };
            // The press is marked handled so it stops bubbling up the tree. The click itself fires
            // on button release.
            cell.MouseLeftButtonDown += (s, e) => e.Handled = true;
            cell.MouseLeftButtonUp += (s, e) => click();
            cell.GotKeyboardFocus += (s, e) => cell.BorderBrush = Ui.White;
            cell.LostKeyboardFocus += (s, e) => cell.BorderBrush = Brushes.Transparent;
            cell.KeyDown += (s, e) =>
            {
                // Enter and Space both activate the row. Key repeats are ignored, so holding a key
                // down fires the click only once.
                if ((e.Key == Key.Return || e.Key == Key.Space) && !e.IsRepeat)
                {
                    e.Handled = true;
                    click();
                }
            };
            return cell;
        }

        private void ThemeFor(int s)
        {
            // Nothing to do when the theme already matches.
            bool blue = OnTb22(s);
            if (blue == Ui.Blue) return;
            // The glide runs only once the window has opened and motion is on.
            bool glide = Motion.On && opened;
            // The shared palette is retinted first, then the background atmosphere follows with
            // the same glide choice, if one exists.
            Ui.Tint(blue, glide);
            if (atmosphere != null) atmosphere.Game(blue, glide);
        }

        private void BuildTb22()
        {
            // Sets the page heading and the line under it. The two trailing arguments are passed
            // empty.
            Head("Ready to play", "Play joins the server queue. The game opens automatically after a slot is confirmed.", "", "");
            // The hero grid and both timer handlers are created only on the first visit. Later
            // visits reuse the same hero, so the handlers are never attached twice.
            if (tb22Hero == null)
            {
                tb22Hero = Tb22Hero();
                // Each tick stops the refresh timer once the page is left or the window has
                // closed. A tick that arrives while a refresh is still running is skipped rather
                // than queued.
                alphaTimer.Tick += (s, e) => { if (step != Tb22 || closed) { alphaTimer.Stop(); return; } if (!alphaBusy) AlphaRefresh(); };
                // The renewal timer is started once and keeps running across page changes until
                // the window closes.
                alphaRenew.Tick += (s, e) => { if (closed) { alphaRenew.Stop(); return; } AlphaRenewDue(); };
                alphaRenew.Start();
            }
            content.Children.Add(tb22Hero);
            homeFoot.Child = Tb22Tiles();
            // The page is drawn at once from the last known state, then a fresh status fetch
            // begins, and the timer keeps it current from then on.
            DrawAlpha();
            AlphaRefresh();
            alphaTimer.Start();
        }

        /// <summary>
        /// Reports zero until the friends hub has been created by the first visit to TB22 Friends.
        /// </summary>
        private int Tb22Unread { get { return tb22Social != null ? tb22Social.Unread : 0; } }

        // Links the FENDANIX sign-in to the TB22 account. Unless forced it runs at
        // most every ten minutes; after a failure it is tried again in two.
        private async void LinkFendanix(bool now)
        {
            // Needs a live unlock and a FENDANIX account; a second call while one is in flight returns
            // at once, so links never overlap.
            if (tb21Linking || closed || !alphaUnlock.Live || live == null || live.Account == null) return;
            // An unforced call within ten minutes of the last link time returns without doing
            // anything.
            if (!now && DateTime.UtcNow - tb21LinkedAt < TimeSpan.FromMinutes(10)) return;
            tb21Linking = true;
            try
            {
                // Both network calls run off the UI thread. An empty token, from a failed or empty
                // note, yields false without calling Tb22Api at all.
                bool linked = await System.Threading.Tasks.Task.Run(delegate()
                {
                    var note = Api.Tb22LinkNote();
                    string token = note.Ok ? SocialHub.Str(note.Json, "token") : "";
                    return token != "" && Tb22Api.LinkFendanix(token).Ok;
                });
                // A failure back-dates the stamp by eight minutes, so the ten-minute gate reopens
                // two minutes later. A failure at time t stamps t minus 8, and the next unforced
                // call passes at t plus 2.
                tb21LinkedAt = linked ? DateTime.UtcNow : DateTime.UtcNow - TimeSpan.FromMinutes(8);
                if (linked && tb22Social != null && !closed)
                {
                    var social = tb22Social;
                    // The snapshot is taken on a worker thread. After the await, Apply runs back
                    // on the UI context.
                    var snap = await System.Threading.Tasks.Task.Run(delegate() { return tb22Social.Backend.Snapshot(); });
                    social.Apply(snap);
                }
            }
            catch { tb21LinkedAt = DateTime.UtcNow - TimeSpan.FromMinutes(8); }
            finally { tb21Linking = false; }
        }

        // Returns null when the server may be asked for TB22 access; otherwise
        // the reason it may not, with link set when the way on is signing in
        // with Discord.
        private string AlphaRoleWhy(out bool link)
        {
            link = false;
            // The checks run in order and the first failing one wins. An unknown status comes
            // before an unreachable server, the Discord link comes before the Discord role, and
            // the account check comes last.
            if (!statusKnown) return "Checking your FENDANIX sign-in.";
            if (live == null) return "Couldn't reach the FENDANIX server to check your access. Try again in a minute.";
            if (live.HasDiscord && !live.DiscordLinked)
            {
                link = true;
                return "Sign in with Discord in TB Hub to play TB22.";
            }
            // A player who has linked Discord but lacks a required role gets the Locked() text,
            // with link left false.
            if (live.HasDiscord && live.DiscordRequired && !live.DiscordAllowed) return Locked();
            if (live.Account == null) return "TB22 needs a FENDANIX account. Play FENDANIX once, then come back here.";
            return null;
        }

        // Trades a FENDANIX access note for a TB22 unlock. Unpressed attempts are
        // spaced two minutes apart and skipped after a logout; renewing a live
        // unlock never changes what the page shows when it fails.
        private async void AlphaRoleUnlock(bool pressed)
        {
            var status = alphaStatus;
            // Any refresh or unlock already running, a closed window, or a status that doesn't
            // offer role unlock ends the call.
            if (alphaRoleBusy || alphaBusy || closed || status == null || !status.RoleUnlock) return;
            // Automatic attempts respect a logout and wait at least two minutes after the previous
            // attempt. A press skips both of these checks.
            if (!pressed && (alphaLoggedOut || DateTime.UtcNow - alphaRoleTried < TimeSpan.FromMinutes(2))) return;
            // With a live unlock this call counts as a renewal, and every failure path below then
            // leaves the page untouched.
            bool renewing = alphaUnlock.Live;
            bool link;
            string why = AlphaRoleWhy(out link);
            if (why != null)
            {
                if (renewing) return;
                alphaRoleLink = link;
                // The note is drawn as an error only once the sign-in status is known. The
                // "Checking your FENDANIX sign-in." text therefore shows in the neutral colour.
                alphaState = "locked"; alphaNote = why; alphaNoteBad = statusKnown;
                DrawAlpha(); return;
            }
            // The attempt time is stamped before the call, so failed attempts also space out the
            // next automatic one.
            alphaRoleTried = DateTime.UtcNow;
            alphaRoleBusy = true; alphaRoleLink = false; alphaLoggedOut = false;
            ++alphaEpoch;
            // Only a first unlock switches the page to the checking state. A renewal runs without
            // any visible change.
            if (!renewing) { alphaState = "checking"; alphaNote = "Checking your FENDANIX access."; alphaNoteBad = false; DrawAlpha(); }
            Tb22Unlock got = null;
            string note = null;
            try
            {
                // The worker returns null on success and a message on failure. An ok reply without
                // a token, a failed reply with its own error text, and a failed reply without text
                // each get a different message.
                note = await System.Threading.Tasks.Task.Run(delegate()
                {
                    var k = Api.Tb22LinkNote();
                    string tk = k.Ok ? SocialHub.Str(k.Json, "token") : "";
                    if (tk == "") return k.Ok ? "FENDANIX sent no access note. Try again in a minute."
                        : (k.Error != "" ? k.Error : "Couldn't reach the FENDANIX server to check your access.");
                    Tb22Unlock u;
                    var r = Tb22Api.UnlockNote(tk, out u);
                    // The unlock is written from the worker thread and read only after the await
                    // has returned.
                    got = u;
                    return r.Ok && u != null ? null : r.Message;
                });
            }
            catch (Exception) { note = "Couldn't check your FENDANIX access. Try again in a minute."; }
            finally { alphaRoleBusy = false; }
            if (closed) return;
            // A received unlock replaces the current one and clears the note, and AlphaRefresh
            // takes over from there. This path applies to both first unlocks and renewals.
            if (got != null) { alphaUnlock = got; alphaNote = ""; alphaNoteBad = false; AlphaRefresh(); return; }
            if (renewing) return;
            alphaState = "locked"; alphaNote = note; alphaNoteBad = true; DrawAlpha();
        }

        // Renews the saved TB22 unlock once it is within two hours of expiring,
        // provided the server answers its status check.
        private async void AlphaRenewDue()
        {
            // Renewal waits its turn while a refresh or an unlock is running. The next timer tick
            // tries again.
            if (alphaBusy || alphaRoleBusy) return;
            // Judged on the saved unlock, not the last status snapshot.
            var held = Tb22Api.LoadUnlock();
            // The time left is compared with 7,200,000 ms. An unlock expiring in 90 minutes has
            // 5,400,000 ms left and goes ahead. One with three hours left, or no saved token,
            // returns.
            if (held.Token == "" || held.ExpiresAt - Tb22Api.NowMs() > 2L * 3600 * 1000) return;
            var status = await System.Threading.Tasks.Task.Run(delegate() { return Tb22Api.Status(); });
            // When the server isn't reached, nothing is changed and the next tick tries again.
            if (closed || !status.Reached) return;
            alphaStatus = status;
            alphaUnlock = held;
            // The fresh status and the saved unlock are installed first, so the unpressed attempt
            // reads RoleUnlock from current data. It is still held to the two-minute spacing and
            // the logout flag.
            AlphaRoleUnlock(false);
        }

        // TB22 Friends. Opening it links the FENDANIX name first; the social hub
        // and its view are set up the first time only.
        private void OpenTb22Friends()
        {
            // Linking is forced so the FENDANIX name is current before the friends list is shown.
            LinkFendanix(true);
            // Everything inside this block is wired only once. Later visits just switch to the
            // friends page.
            if (tb22Social == null)
            {
                tb22Social = new SocialHub(Dispatcher, new Tb22Social(), "TB22");
                tb22Social.Rename = Tb22Api.Rename;
                tb22Social.GameRunning = Tb22Game.Running;
                // Joining a friend brings the window back to TB22 and plays
                // when access is already unlocked.
                tb22Social.Play = delegate(string server)
                {
                    // base.Show() brings the window itself back, while Show(Tb22) switches the
                    // page. Restoring the state and activating lifts the window from a minimized
                    // or hidden state.
                    base.Show();
                    WindowState = WindowState.Normal;
                    Activate();
                    Show(Tb22);
                    // Play starts only when access is already unlocked. No button is passed, so
                    // none shows a busy state.
                    if (alphaState == "unlocked") AlphaPlay(null);
                };
                tb22Social.Changed += delegate()
                {
                    // Hub changes redraw the page only while TB22 is on screen, which keeps the
                    // Friends row's unread count current.
                    if (!closed && step == Tb22) DrawAlpha();
                };
                tb22Social.Notification += delegate(string text)
                {
                    // A balloon appears only when a tray icon exists and the notifications setting
                    // is "1", which is the default. It shows for 5000 ms.
                    if (tray != null && Config.Get("notifications", "1") == "1")
                        tray.ShowBalloonTip(5000, "TB22 Friends", text, System.Windows.Forms.ToolTipIcon.Info);
                };
                // Any key or mouse press anywhere in the window counts as recent input for the
                // hub.
                PreviewKeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) { tb22Social.LastInput = DateTime.UtcNow; };
                PreviewMouseDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { tb22Social.LastInput = DateTime.UtcNow; };
                // Closing the window disposes the friends view and then the hub.
                Closed += delegate(object s, EventArgs e) { tb22FriendsView.Dispose(); tb22Social.Dispose(); };
                tb22FriendsView = new SocialView(tb22Social) { Back = delegate() { Show(Tb22); } };
                // Minimizing, restoring, activating or deactivating the window lets the view
                // update its input state.
                StateChanged += delegate(object s, EventArgs e) { tb22FriendsView.UpdateInputState(); };
                Activated += delegate(object s, EventArgs e) { tb22FriendsView.UpdateInputState(); };
                Deactivated += delegate(object s, EventArgs e) { tb22FriendsView.UpdateInputState(); };
                // The hub starts only after every handler above is attached, so its first events
                // reach them.
                tb22Social.Start();
            }
            Show(Tb22Friends);
        }

        private Grid Tb22Hero()
        {
            // The layout has three columns: the copy fills the remaining width, a 26px gap
            // follows, and a fixed 286px column on the right holds the banner and status panel.
            var page = new Grid { Height = 520, ColumnDefinitions = { new ColumnDefinition() } };
            page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(286) });

            // Left column: status pill, headline, body copy and play area.
            var left = new Grid();
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            left.RowDefinitions.Add(new RowDefinition());
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The pill shows a coloured dot, the player count and the word online. DrawAlpha
            // updates the dot and the count in place.
            var status = new StackPanel { Orientation = Orientation.Horizontal };
            status.Children.Add(alphaDot);
            alphaPillText.FontFamily = Ui.Display; alphaPillText.FontSize = 13;
            alphaPillText.FontWeight = FontWeights.SemiBold; alphaPillText.Foreground = Ui.White;
            Ui.Tight(alphaPillText); Ui.Figures(alphaPillText);
            status.Children.Add(alphaPillText);
            status.Children.Add(Ui.T(" online", 12.5, Ui.Sub));
            left.Children.Add(new Border
            {
                Child = status, HorizontalAlignment = HorizontalAlignment.Left,
                Padding = Ui.Th(12, 6, 12, 6), CornerRadius = new CornerRadius(20),
                Background = Ui.Glass, BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1)
            });

            var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(copy, 1);
            var l1 = Ui.Headline("Dominate", 58, Ui.White);
            // The second headline line is built from runs, so only "COURT." takes the red headline
            // colour.
            var l2 = Ui.Headline("", 58, Ui.White);
            l2.Inlines.Add(new System.Windows.Documents.Run("THE "));
            l2.Inlines.Add(new System.Windows.Documents.Run("COURT.") { Foreground = HeadRed });
            copy.Children.Add(HeadLine(l1));
            copy.Children.Add(HeadLine(l2));
            var note = Ui.T("NBA 2K22 is live on TB22.", 14, Ui.B("#D9CFC8"));
            note.TextWrapping = TextWrapping.Wrap; note.Margin = Ui.Th(0, 14, 0, 0);
            note.MaxWidth = 360; note.HorizontalAlignment = HorizontalAlignment.Left; note.LineHeight = 21; note.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            copy.Children.Add(note);
            // alphaArea is an empty holder here. DrawAlpha fills it with the current play area.
            copy.Children.Add(alphaArea);
            left.Children.Add(copy);
            page.Children.Add(left);

            // Right column: the banner over the status panel.
            var right = new Grid();
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            right.RowDefinitions.Add(new RowDefinition());
            // Column 2 skips the 26px gap column.
            Grid.SetColumn(right, 2);

            var shot = new Grid { Height = 161 };
            // Neutral drop shadow under the banner.
            shot.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(14), Background = Ui.Navy, IsHitTestVisible = false,
                CacheMode = new BitmapCache(), Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black, Direction = 270, ShadowDepth = 14, BlurRadius = 34, Opacity = 0.45
                }
            });
            shot.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = new ImageBrush(Ui.Res("ui-tb22-banner.jpg")) { Stretch = Stretch.UniformToFill },
                BorderBrush = Ui.B("#1AFFFFFF"), BorderThickness = new Thickness(1)
            });
            AutomationProperties.SetName(shot, "TB22, Dominate the Court");
            right.Children.Add(shot);

            // The panel wraps alphaRows and sits in row 2, below the 12px spacer row.
            var panel = new Border
            {
                Child = alphaRows, Padding = Ui.Th(16, 14, 16, 6), CornerRadius = new CornerRadius(14),
                Background = Ui.Glass, BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1)
            };
            Grid.SetRow(panel, 2);
            right.Children.Add(panel);
            page.Children.Add(right);

            return page;
        }

        // The status pill, the status rows and the play area.
        private void DrawAlpha()
        {
            var status = alphaStatus;
            // The server counts as up only when a status exists, the server was reached and it
            // reports itself online.
            bool up = status != null && status.Reached && status.Online;
            // The dot is amber before any status arrives, green when the server is up and the
            // error colour otherwise.
            alphaDot.Fill = status == null ? Ui.Amber : (up ? Ui.Green : Ui.Bad);
            alphaPillText.Text = up ? status.Players.ToString() : "0";
            // The rows are cleared and rebuilt on every call, not updated in place.
            alphaRows.Children.Clear();
            var head = Ui.H("Status", 15, Ui.White); head.FontWeight = FontWeights.SemiBold; head.Margin = Ui.Th(0, 0, 0, 4);
            alphaRows.Children.Add(head);
            // With 12 players and capacity 20, the row reads "12 of 20 playing" with an Online
            // badge. With no status yet, it reads "Checking..." with no badge, still using the
            // down colours.
            alphaRows.Children.Add(Tb22Row(Ui.Icon(Ui.IcPulse, 20, Ui.Sub), "TB22 server",
                status == null ? "Checking..." : (up ? status.Players + " of " + status.Capacity + " playing" : "Not answering"),
                status == null ? null : (up ? "Online" : "Offline"),
                up ? Ui.Green : Ui.Bad, up ? Ui.GreenWash : Ui.RedWash, null));
            // The Friends row appears only while the unlock is live.
            if (alphaUnlock.Live)
            {
                alphaRows.Children.Add(Tb22Row(Ui.Icon(Ui.IcFriends, 18, Ui.Sub),
                    "Friends", Tb22Unread > 0 ? Tb22Unread + " waiting" : "Add friends, join them in game", "Open",
                    Ui.B("#2EC4B6"), Ui.B("#242EC4B6"), OpenTb22Friends));
            }
            // FENDANIX row with its own logo.
            var fendanix = new Image { Source = Ui.Res("ui-game21.png", 72), Width = 24, Height = 24 };
            RenderOptions.SetBitmapScalingMode(fendanix, BitmapScalingMode.HighQuality);
            // The FENDANIX row always reads Online, and clicking it opens the Play page.
            alphaRows.Children.Add(Tb22Row(fendanix, "FENDANIX", "Open as always", "Online", Ui.Green, Ui.GreenWash,
                delegate() { Show(Play); }));
            // The play area is rebuilt from the current state, then the games rail is redrawn.
            alphaArea.Child = AlphaAction();
            DrawGames();
        }

        private static string AlphaWhen(long ms)
        {
            // The milliseconds are counted from the Unix epoch in UTC, then converted to local
            // time.
            var t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms).ToLocalTime();
            // A time landing tomorrow at 18:05 reads "tomorrow 18:05". Later days use the current
            // culture's short weekday name before the time.
            string day = t.Date == DateTime.Today ? "today "
                : (t.Date == DateTime.Today.AddDays(1) ? "tomorrow " : t.ToString("ddd "));
            return day + t.ToString("HH:mm");
        }

        // The play area. Under role unlock a locked player gets the Discord or
        // Check again button, plus the password field when the server also
        // takes passwords; otherwise the password field alone. Unlocked shows
        // Play; offline or update required shows the state and Try again.
        private UIElement AlphaAction()
        {
            var stack = new StackPanel();
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };

            string t = alphaState;
            var s = alphaStatus;
            // Role mode applies only when a status exists and the server offers role unlock.
            bool roleMode = s != null && s.RoleUnlock;

            if (roleMode && (t == "locked" || t == "wrong"))
            {
                // The row gets a 10px bottom gap only when the password row follows beneath it.
                var roleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = Ui.Th(0, 0, 0, s.PasswordUnlock ? 10 : 0) };
                // The button stays disabled while a role unlock is in flight.
                var access = new Btn(alphaRoleLink ? "Sign in with Discord" : "Check again", true) { Enabled = !alphaRoleBusy };
                access.Look("play");
                // With a pending Discord link the button opens the Account page. Otherwise it
                // starts a pressed unlock, which skips the two-minute spacing.
                access.Click = delegate() { if (alphaRoleLink) Show(Account); else AlphaRoleUnlock(true); };
                roleRow.Children.Add(PlayGlow(access));
                stack.Children.Add(roleRow);
            }

            // The password form, shown unless role unlock is the only way in.
            if (t == "locked" || t == "wrong")
            {
                // In role mode the password form appears only when the server also accepts
                // passwords.
                if (!roleMode || s.PasswordUnlock)
                {
                    var box = new PasswordBox
                    {
                        MaxLength = 256, FontSize = 14, Padding = Ui.Th(10, 9, 10, 9), Width = 236,
                        VerticalContentAlignment = VerticalAlignment.Center, Background = Brushes.Transparent, Foreground = Ui.White,
                        CaretBrush = Ui.White, BorderThickness = new Thickness(0), SelectionBrush = Ui.Stripe
                    };
                    AutomationProperties.SetName(box, "TB22 password");
                    var field = new Border
                    {
                        Child = box, CornerRadius = new CornerRadius(10), Background = Ui.B("#59000000"),
                        BorderBrush = t == "wrong" ? Ui.Bad : Ui.Control, BorderThickness = new Thickness(1),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    box.GotKeyboardFocus += delegate(object o, KeyboardFocusChangedEventArgs e) { field.BorderBrush = Ui.White; };
                    // On losing focus the live alphaState is read, not the state the field was
                    // built with.
                    box.LostKeyboardFocus += delegate(object o, KeyboardFocusChangedEventArgs e) { field.BorderBrush = alphaState == "wrong" ? Ui.Bad : Ui.Control; };
                    var go = new Btn("Unlock", false) { Margin = Ui.Th(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Enabled = !alphaBusy };
                    go.Look("soft"); go.Fill(Ui.Red, Ui.RedHover); go.Label.Foreground = Brushes.White; go.Padding = Ui.Th(18, 10, 18, 10);
                    go.Click = delegate() { AlphaUnlockNow(box, go); };
                    box.KeyDown += delegate(object o, System.Windows.Input.KeyEventArgs e)
                    {
                        // Enter does the same as pressing Unlock, and key repeats are ignored.
                        if (e.Key == Key.Return && !e.IsRepeat)
                        {
                            e.Handled = true;
                            AlphaUnlockNow(box, go);
                        }
                    };
                    buttons.Children.Add(field); buttons.Children.Add(go);
                    // Focus is deferred to Input priority, so the box is in the visual tree first.
                    // The IsVisible check skips it if the page is no longer visible.
                    Dispatcher.BeginInvoke(new Action(delegate() { if (box.IsVisible) box.Focus(); }), System.Windows.Threading.DispatcherPriority.Input);
                }
            }
            else if (t == "checking")
            {
                // A busy Play that can't be pressed until the check is done.
                var play = new Btn("Play", true);
                play.Look("play");
                play.Enabled = false; play.Busy = true;
                buttons.Children.Add(PlayGlow(play));
            }
            else if (t == "unlocked")
            {
                var play = new Btn("Play", true);
                play.Look("play");
                // While a refresh runs, Play shows as busy and cannot be pressed.
                play.Enabled = !alphaBusy; play.Busy = alphaBusy;
                play.Click = delegate() { AlphaPlay(play); };
                buttons.Children.Add(PlayGlow(play));
                // The logout link is offered only when access came from the password form.
                if (!roleMode) buttons.Children.Add(AlphaLogoutLink());
                if (alphaPickGame)
                {
                    var pick = new Btn("Pick the game folder", false) { Margin = Ui.Th(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    pick.Look("soft");
                    pick.Click = delegate() { AlphaPickGame(); };
                    buttons.Children.Add(pick);
                }
            }
            else
            {
                // Server offline or update required: the state in words instead
                // of a Play button, with Try again beside it.
                var word = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // Only "update" reads UPDATE REQUIRED. Every other state in this branch reads
                // SERVER OFFLINE.
                var stateWord = Ui.H(t == "update" ? "UPDATE REQUIRED" : "SERVER OFFLINE", 20, Ui.Sub);
                stateWord.FontWeight = FontWeights.ExtraBold; stateWord.FontStyle = FontStyles.Italic;
                stateWord.VerticalAlignment = VerticalAlignment.Center;
                word.Children.Add(stateWord);
                buttons.Children.Add(new Border
                {
                    Child = word, Height = 58, Padding = Ui.Th(18, 0, 22, 0), CornerRadius = new CornerRadius(14),
                    Background = Ui.Two("#463D3B", "#3A4458", "#2A2423", "#222A38", 90)
                });
                var retry = new Btn("Try again", false) { Margin = Ui.Th(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Enabled = !alphaBusy };
                retry.Look("soft");
                // The old note is cleared before the refresh, so a stale message doesn't linger.
                retry.Click = delegate() { alphaNote = ""; AlphaRefresh(); };
                buttons.Children.Add(retry);
            }
            // FENDANIX's Play stays within reach while TB22 is playable or checking.
            if ((t == "unlocked" && !alphaPickGame) || t == "checking")
                buttons.Children.Add(PlayFendanix());
            stack.Children.Add(buttons);

            // A stored note always wins. Otherwise only the offline state gets a default message,
            // and every other state shows no message.
            string msg = alphaNote != "" ? alphaNote : (t == "offline" ? "Server offline. Try again soon." : "");
            if (msg != "")
            {
                // The message is drawn in the error colour only when alphaNoteBad is set.
                var m = Ui.T(msg, 12.5, alphaNoteBad ? Ui.Bad : Ui.Sub);
                m.TextWrapping = TextWrapping.Wrap; m.MaxWidth = 420;
                m.HorizontalAlignment = HorizontalAlignment.Left;
                m.Margin = Ui.Th(2, 10, 0, 0);
                stack.Children.Add(m);
            }
            return stack;
        }

    }
}
