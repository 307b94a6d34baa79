/*
 * Tracks server health, park pings, downtime, server notices and modal cards for the launcher
 * window, and builds its shell. CheckServer reads the launcher ini, asks for status on a worker
 * thread, passes any downtime to NoteDowntime, and hands the answer to ApplyStatus and
 * ShowDowntime. ApplyStatus replaces the shared `live` status, writes cached pings into its parks,
 * starts MeasurePings, updates queue figures and chooses the page. Notices come from a status
 * answer or from PollNotice and go to HandleNotice, which can close the game and open a ShowCard
 * overlay on `root`. Busy flags stop overlapping runs, and `statusEpoch` discards answers that are
 * out of date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SysBitmap = System.Drawing.Bitmap;
using SysRectangle = System.Drawing.Rectangle;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Panel = System.Windows.Controls.Panel;


namespace FENDANIX
{
    partial class MainWindow : Window
    {
        /// <summary>
        /// Runs on the UI thread and returns at once if a run is in progress, the window is closed
        /// or no park list is known. Each chosen host is pinged on its own worker task, and results
        /// are written back to `pings` and `pingAt`, both keyed by the lowercased host.
        /// </summary>
        async void MeasurePings()
        {
            if (pingBusy || closed || live == null || live.Servers == null) return;
            // up to eight hosts, each pinged at most once every five minutes
            var picks = live.Servers
                .Where(p => p.Online && p.Host != "" && p.Host.Length <= 253 && p.Port > 0 && p.Port < 65536)
                .GroupBy(p => p.Host.ToLowerInvariant())
                .Where(g => !pingAt.ContainsKey(g.Key) || (DateTime.UtcNow - pingAt[g.Key]).TotalSeconds > 300)
                .Select(g => Tuple.Create(g.Key, g.Select(p => p.Port).Distinct().Take(3).ToList()))
                .Take(8)
                .ToList();
            // `pingBusy` is set only once there is work, so an empty pick never blocks a later
            // run.
            if (picks.Count == 0) return;
            pingBusy = true;
            // Copies the delegate into a local so the worker lambdas do not read the field.
            var parkMs = this.parkMs;
            Tuple<string, int>[] done = null;
            try
            {
                // A host's ports are tried in order and the first non-negative time wins; later
                // ports are never pinged. Example: ports 7777 → -1, 7778 → 42 gives 42, and a
                // third port is skipped. If every port fails, DefaultIfEmpty yields -1.
                done = await Task.WhenAll(picks.Select(t => Task.Run(() =>
                    Tuple.Create(t.Item1, t.Item2.Select(port => parkMs(t.Item1, port)).Where(ms => ms >= 0).DefaultIfEmpty(-1).First()))));
            }
            catch { }
            finally { pingBusy = false; }
            // If any task threw, `done` stays null and `pingAt` is not stamped, so those hosts
            // qualify again on the next call.
            if (closed || done == null) return;
            foreach (var m in done)
            {
                // Failed hosts are stamped too, so they also wait out the 300 second gap, and
                // their old ping is dropped rather than kept stale.
                pingAt[m.Item1] = DateTime.UtcNow;
                if (m.Item2 >= 0) pings[m.Item1] = m.Item2; else pings.Remove(m.Item1);
            }
            // Pings are written into the parks before the default park is chosen and the picker is
            // redrawn.
            ApplyPings();
            ChooseDefaultPark();
            RefreshParkPicker();
        }

        // Each park takes the ping measured for its host, or -1 when there is none.
        void ApplyPings()
        {
            if (live == null || live.Servers == null) return;
            // Lowercases the host to match the keys MeasurePings stores.
            foreach (var p in live.Servers) p.Ping = pings.TryGetValue(p.Host.ToLowerInvariant(), out int ms) ? ms : -1;
        }

        /// <summary>
        /// Polls the server status. It is skipped while queued, while any other request is running,
        /// or while the window is minimized. Without a host or a numeric port in the ini, the
        /// status is cleared and no request is sent.
        /// </summary>
        async void CheckServer()
        {
            if (closed || queued || queueBusy || serverBusy || roleBusy || signInBusy || playBusy || WindowState == WindowState.Minimized) return;
            string ini = Installer.LauncherIniText(game == null ? "" : game.Dir);
            string host = Ini.Get(ini, "host");
            int port;
            if (host == "" || !int.TryParse(Ini.Get(ini, "port"), out port))
            {
                srvDot.Fill = Ui.Mut;
                srvText.Text = "No server set";
                ApplyStatus(null);
                return;
            }
            // Api must be configured from the current ini before AskStatus or any later Api call.
            Api.Configure(ini);
            serverBusy = true;
            // If `statusEpoch` changes while the request is out, the answer is discarded on
            // return.
            int epoch = statusEpoch;
            try
            {
                // The quiet flag is read once so the request and the branch below agree even if
                // the field changes meanwhile.
                bool publicOnly = queueQuiet;
                var probe = await Task.Run(() =>
                {
                    StatusAnswer said = Api.AskStatus(!publicOnly);
                    // `&&` binds tighter than `||`, so the server counts as online when a status
                    // came back. Otherwise it counts as online only when there is no downtime and
                    // the port opens within 3000. The port probe runs only when both the status
                    // and the downtime are missing.
                    return Tuple.Create(said.Status != null || said.Downtime == null
                        && SelfTest.PortOpen(host, port, 3000), said);
                });
                if (closed || epoch != statusEpoch) return;
                StatusInfo fresh = probe.Item2.Status;
                // Downtime is settled first because the dot and the label below read the updated
                // field.
                NoteDowntime(probe.Item2.Downtime, probe.Item1);
                srvDot.Fill = downtime != null ? Ui.Amber : probe.Item1 ? Ui.Green : Ui.Red;
                srvText.Text = downtime != null ? downtime.Title : ("FENDANIX servers" + (probe.Item1 ? " online" : " offline"));
                if (publicOnly)
                {
                    // while quiet, the answer only refreshes the public stats
                    if (fresh != null && live != null)
                    {
                        live.Online = fresh.Online; live.Cap = fresh.Cap;
                        live.Queue = fresh.Queue; live.Servers = fresh.Servers;
                        ApplyPings(); ChooseDefaultPark(); RefreshParkPicker(); ShowStats();
                    }
                    // Quiet mode ends only when an answer with a status arrives after
                    // `queueQuietUntil`.
                    if (fresh != null && DateTime.UtcNow > queueQuietUntil) queueQuiet = false;
                }
                else if (fresh != null) { statusMisses = 0; ApplyStatus(fresh); }
                else if (downtime != null) { statusMisses = 0; if (live == null) ApplyStatus(null); }
                else { int miss = ++statusMisses; if (miss >= 2 || live == null) ApplyStatus(null); }
                ShowDowntime();
            }
            finally { serverBusy = false; }
        }

        /// <summary>
        /// A reported downtime replaces the stored one and restarts the grace clock. `answered` is
        /// the online result from CheckServer.
        /// </summary>
        void NoteDowntime(DowntimeInfo said, bool answered)
        {
            if (said != null)
            {
                downtime = said;
                downtimeSeen = DateTime.UtcNow;
                return;
            }
            // The block ends once the server answers without one or has
            // been silent for five minutes.
            if (answered || downtime == null || (DateTime.UtcNow - downtimeSeen).TotalMinutes > DowntimeGraceMinutes)
            {
                downtime = null;
                return;
            }
            // Keep blocking while the server is away.
            downtime.Starting = true;
        }

        /// <summary>
        /// Redraws only when the title or the note text, taken at the current time, changes. An
        /// identical key returns before any work is done.
        /// </summary>
        void ShowDowntime()
        {
            string key = downtime == null ? "" : downtime.Title + "|" + downtime.Note(DateTime.UtcNow);
            if (key == downtimeShown) return;
            // `cleared` is true only when a downtime that was shown has just ended.
            bool cleared = key == "" && downtimeShown != "";
            downtimeShown = key;
            ShowStats();
            // Only pages 0 and 5 redraw, never during sign-in, a queue or a play click.
            if (signInBusy || queued || playBusy || step != Play && step != Account) return;
            // When a downtime ends on the Account page, the gate is open and a target page is
            // pending, the player is sent on to that page instead of redrawing Account.
            if (cleared && step == Account && live != null && !Gated() && resume > 0)
                Show(resume);
            else
                Show(step);
        }

        /// <summary>
        /// Builds a fingerprint of the account and membership fields, so ApplyStatus can tell
        /// whether the account-bearing pages need a redraw. Park lists and counts are not part of
        /// it. A null status gives "-", which differs from any real key.
        /// </summary>
        static string StatusKey(StatusInfo s)
        {
            if (s == null) return "-";
            return s.Platform + "|" + s.PlatformId + "|" +
                (s.Account == null ? "" : s.Account.Name) + "|" +
                s.HasDiscord.ToString() + s.DiscordLinked.ToString() + s.DiscordAllowed.ToString() + "|" +
                s.DiscordReason + "|" + s.DiscordName + "|" + s.DiscordRole + "|" +
                s.DiscordAvatar + "|" + s.DiscordBanner + "|" + s.DiscordAccent + "|" + (s.DiscordTier ?? "") + "|" + s.DiscordRank.ToString() + "|" + string.Join(",", s.Memberships) + "|" +
                (s.Account == null ? 0L : s.Account.NameChangeAt);
        }

        void ApplyStatus(StatusInfo st)
        {
            // `first` is true on the very first call, even when the status is null.
            bool first = !statusKnown;
            statusKnown = true;
            // Compared before `live` is replaced, against the previous status.
            bool changed = first || StatusKey(live) != StatusKey(st);
            live = st;
            ApplyPings();
            ChooseDefaultPark();
            // Not awaited; MeasurePings runs up to its first await and then continues on its own.
            MeasurePings();
            // Queue figures are updated only while queued and only from a real status.
            if (queued && st != null)
            {
                // Position and wait belong to the park the player queued
                // for, not to whichever park happens to look best now.
                ParkInfo mine = st.Servers == null ? null
                    : st.Servers.Find(s => s.Id == queueServer);
                if (mine != null)
                {
                    queuePosition = mine.Position;
                    queueWaiting = mine.Waiting;
                }
                else if (st.Servers == null && st.Queue != null)
                {
                    queuePosition = st.Queue.Position;
                    queueWaiting = st.Queue.Waiting;
                }
                RefreshQueueText();
            }
            RefreshParkPicker();
            ShowStats();
            if (st != null && st.Notice != null)
                HandleNotice(st.Notice);
            // A live answer that vouches for the player ends the short poll interval.
            if (st != null && st.Account != null)
                fastUntil = DateTime.MinValue;
            // Page changes are held back during sign-in, although the status is already stored.
            if (signInBusy) return;
            bool gated = Gated();
            // A gated player is forced to the Account page unless the current page passes Aux.
            if (gated && step != Account && !Aux(step)) { Show(Account); return; }
            // The first answer that lifts the gate resumes the page the player was headed for.
            if (first && !gated && step == Account && resume > 0) { Show(resume); return; }
            // Only pages that show account data are redrawn, and only when the fingerprint
            // changed.
            if (changed && (step == Account || step == Play || step == Membership))
                Show(step);
        }

        // Asks the server for a notice while the game is running.
        async void PollNotice()
        {
            // Runs only while the game is running, and never overlaps a previous poll.
            if (closed || noticeBusy || !gameRunning()) return;
            string ini = Installer.LauncherIniText(game == null ? "" : game.Dir);
            if (Ini.Get(ini, "host") == "") return;
            Api.Configure(ini);
            noticeBusy = true;
            try
            {
                // A null answer means no notice. Exceptions are swallowed so a failed poll never
                // surfaces.
                NoticeInfo n = await Task.Run(() => Api.Notice());
                if (!closed && n != null) HandleNotice(n);
            }
            catch { }
            finally { noticeBusy = false; }
        }

        /// <summary>
        /// NoticeGate decides whether to act, using the last handled id and the last play time. The
        /// id is stored at once, so the same notice arriving from both a poll and a status answer
        /// is acted on only once.
        /// </summary>
        async void HandleNotice(NoticeInfo n)
        {
            if (!NoticeGate.Acts(n, noticeDone, lastPlayMs)) return;
            noticeDone = n.Id;
            if (!n.CloseGame)
            {
                // A notice that leaves the game running is only shown,
                // never pulled to the front.
                if (step == Play && !queued) Say(n.Text);
                if (tray != null && WindowState == WindowState.Minimized)
                {
                    queueBalloon = true;
                    tray.ShowBalloonTip(10000, "FENDANIX", n.Text, ToolTipIcon.Warning);
                }
                return;
            }
            string gdir = game == null ? "" : game.Dir;
            // The game directory is copied before the worker starts. If closing fails, the notice
            // is still shown.
            try { await Task.Run(() => closeGame(gdir)); }
            catch { }
            if (closed) return;
            if (tray != null)
            {
                queueBalloon = true;
                tray.ShowBalloonTip(15000, NoticeBalloonTitle(n.Code), n.Text, ToolTipIcon.Warning);
            }
            // Restores and activates the window. Setting Topmost to true and back raises it above
            // other windows without leaving it pinned there.
            base.Show();
            WindowState = WindowState.Normal;
            Activate();
            bool was = Topmost;
            Topmost = true;
            Topmost = was;
            // Show the notice on page 5 unless a queue, an aux page or a lock holds the screen.
            if (!queued && !Aux(step) && Locked() == null) { Show(Play); Say(n.Text); }
            // A test hook in `askNotice` replaces the card when set.
            bool again = askNotice != null
                ? askNotice(NoticeTitle(n.Code), n.Text)
                : await ShowNotice(NoticeTitle(n.Code), n.Text, NoticeAccent(n.Code), NoticeOffersPlay(n.Code));
            if (closed) return;
            // Tell the server the notice was seen.
            string seenId = n.Id;
            try { await Task.Run(() => Api.NoticeSeen(seenId)); }
            catch { }
            // `again` can be true only when the card offered Play again. For cheat or banned codes
            // the sole button returns false.
            if (again && !closed && !queued)
            {
                Show(Play);
                DoPlay();
            }
        }

        /// <summary>
        /// ShowCard compares titles against these strings to decide on the guard tag, so editing a
        /// title changes that tag too.
        /// </summary>
        static string NoticeTitle(string code)
        {
            switch (code)
            {
                case "cheat":     return "Removed by TB Guard";
                case "anticheat": return "Anti-cheat must be running";
                case "banned":    return "You are banned";
                case "afk_kick":  return "Removed for being AFK";
                default:          return "FENDANIX";
            }
        }
        /// <summary>
        /// The default also covers unknown codes and differs from NoticeTitle's default.
        /// </summary>
        static string NoticeBalloonTitle(string code)
        {
            switch (code)
            {
                case "cheat":     return "FENDANIX: removed (anti-cheat)";
                case "anticheat": return "FENDANIX: anti-cheat must be running";
                case "banned":    return "FENDANIX: you are banned";
                default:          return "FENDANIX: removed for being AFK";
            }
        }
        /// <summary>
        /// The accent also sets the card's colours and whether ShowNotice adds the appeal row.
        /// </summary>
        static Brush NoticeAccent(string code)
        {
            return code == "cheat" || code == "banned" ? Ui.Bad : Ui.Amber;
        }
        // No "Play again" after an anti-cheat removal or a ban.
        static bool NoticeOffersPlay(string code)
        {
            return code != "cheat" && code != "banned";
        }

        /// <summary>
        /// The primary button returns `offerPlay`, so only a Play again card can return true. A
        /// Close button appears only next to Play again.
        /// </summary>
        Task<bool> ShowNotice(string title, string body, Brush accent, bool offerPlay)
        {
            return ShowCard(title, body, accent, offerPlay ? "Play again" : "OK",
                /*yesMeans*/ offerPlay, offerPlay ? "Close" : null, /*appeal*/ accent == Ui.Bad);
        }

        // A plain yes / cancel question.
        Task<bool> Ask(string title, string body, string yes, string no = "Cancel")
        {
            // The primary button returns true, and the second button or Escape returns false.
            return ShowCard(title, body, Ui.Amber, yes, /*yesMeans*/ true, no, false);
        }

        // A styled modal in the launcher's own chrome, not a system dialog.
        Task<bool> ShowCard(string title, string body, Brush accent,
                            string yes, bool yesMeans, string no, bool appeal)
        {
            var tcs = new TaskCompletionSource<bool>();
            if (root == null) { tcs.SetResult(false); return tcs.Task; }
            // Brushes compare by reference here, so only the very Ui.Bad or Ui.Green instances
            // pick those styles. Any other brush gets the third style.
            bool bad = accent == Ui.Bad;
            bool guard = title == NoticeTitle("cheat") || title == NoticeTitle("anticheat") || title == NoticeTitle("banned");
            bool good = accent == Ui.Green;
            Color hue = bad ? Color.FromRgb(228, 34, 27) : good ? Color.FromRgb(63, 184, 110) : Color.FromRgb(242, 166, 59);
            Color hot = bad ? Color.FromRgb(255, 122, 107) : good ? Color.FromRgb(140, 232, 174) : Color.FromRgb(255, 200, 107);
            // The cast requires Ui.Sheet to be a SolidColorBrush.
            Color dark = ((SolidColorBrush)Ui.Sheet).Color;

            var stack = new StackPanel { Width = 372 };

            // Hero: a status-tinted wash over the card, with a glass disc that
            // holds the mark.
            var hero = new Grid { Height = 92 };
            // Fades from the tint at the top to a transparent sheet colour, so the wash blends
            // into the card body.
            hero.Children.Add(new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(74, hue.R, hue.G, hue.B), 0),
                        new GradientStop(Color.FromArgb(0, dark.R, dark.G, dark.B), 1)
                    }
                }
            });
            // A radial glow centred near the bottom edge, behind the disc.
            hero.Children.Add(new Border
            {
                Background = new RadialGradientBrush
                {
                    Center = new Point(0.5, 0.95), GradientOrigin = new Point(0.5, 0.95),
                    RadiusX = 0.4, RadiusY = 0.85,
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(112, hue.R, hue.G, hue.B), 0),
                        new GradientStop(Color.FromArgb(0, hue.R, hue.G, hue.B), 1)
                    }
                }
            });
            // The mark follows the same bad, good or other split as the colours.
            var mark = Ui.Icon(bad ? "M12,3 L20,6 V12 C20,16.5 16.6,20 12,21 C7.4,20 4,16.5 4,12 V6 Z M9.5,9.5 L14.5,14.5 M14.5,9.5 L9.5,14.5"
                                  : good ? "M12,3 L20,6 V12 C20,16.5 16.6,20 12,21 C7.4,20 4,16.5 4,12 V6 Z M8.8,12.2 L11.2,14.6 L15.4,9.8"
                                  : "M12,3 L20,6 V12 C20,16.5 16.6,20 12,21 C7.4,20 4,16.5 4,12 V6 Z M12,8.5 V13 M12,16 V16.01",
                               30, new SolidColorBrush(hot));
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            mark.VerticalAlignment = VerticalAlignment.Center;
            var disc = new Border
            {
                Width = 64, Height = 64, CornerRadius = new CornerRadius(32),
                Background = new SolidColorBrush(Color.FromArgb(46, hue.R, hue.G, hue.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(153, hot.R, hot.G, hot.B)),
                BorderThickness = new Thickness(1.5),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = Ui.Th(0, 0, 0, -10),
                Child = mark,
                Effect = new DropShadowEffect { Color = hue, BlurRadius = 26, ShadowDepth = 0, Opacity = 0.55 }
            };
            hero.Children.Add(disc);
            if (guard)
            {
                var guardTag = Ui.T("TB GUARD", 10.5, Ui.White, true);
                guardTag.FontWeight = FontWeights.Bold;
                hero.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Background = Ui.B("#14FFFFFF"), BorderBrush = Ui.B("#1FFFFFFF"), BorderThickness = new Thickness(1),
                    Padding = Ui.Th(8, 3, 9, 3), Margin = Ui.Th(14, 12, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    Child = guardTag
                });
            }
            stack.Children.Add(hero);

            var text = new StackPanel { Margin = Ui.Th(26, 22, 26, 0) };
            var headline = Ui.Headline(title, 28, Ui.White);
            headline.TextWrapping = TextWrapping.Wrap;
            headline.TextAlignment = TextAlignment.Center;
            headline.HorizontalAlignment = HorizontalAlignment.Center;
            text.Children.Add(headline);
            var bodyText = Ui.T(body, 14, Ui.Sub);
            bodyText.TextWrapping = TextWrapping.Wrap;
            bodyText.TextAlignment = TextAlignment.Center;
            bodyText.Margin = Ui.Th(0, 10, 0, 0);
            // An exact line rhythm: WPF leaves daylight between loosely stacked
            // lines, so pin the stride to the size the design wants.
            bodyText.LineHeight = 20;
            bodyText.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            text.Children.Add(bodyText);
            stack.Children.Add(text);

            Border scrim = null;
            // The first button or key to fire wins; later calls see the completed task and do
            // nothing.
            Action<bool> done = play =>
            {
                if (tcs.Task.IsCompleted) return;
                // Only this card's own scrim.
                root.Children.Remove(scrim);
                tcs.TrySetResult(play);
            };

            var buttons = new StackPanel { Margin = Ui.Th(22, 20, 22, 22) };
            var primary = new Btn(yes, /*prominent*/ true);
            // A one-button notice card returns false, because yesMeans is false there.
            primary.Click = () => done(yesMeans);
            Red(primary);
            Wide(primary, 44);
            buttons.Children.Add(primary);
            if (no != null)
            {
                var second = new Btn(no, false);
                second.Look("soft");
                // The second button always returns false.
                second.Click = () => done(false);
                Wide(second, 40);
                second.Margin = Ui.Th(0, 8, 0, 0);
                buttons.Children.Add(second);
            }
            // The appeal row appears only for Bad-accent notice cards.
            if (appeal)
            {
                var appealRow = new Grid { Margin = Ui.Th(2, 14, 0, 0) };
                appealRow.ColumnDefinitions.Add(new ColumnDefinition());
                appealRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var hint = Ui.T("Think this is wrong? Ask in the FENDANIX Discord.", 12.5, Ui.Mut);
                hint.VerticalAlignment = VerticalAlignment.Center; hint.TextWrapping = TextWrapping.Wrap;
                appealRow.Children.Add(hint);
                var discord = new Btn("Discord", false); discord.Look("soft");
                discord.Click = OpenDiscord; discord.Margin = Ui.Th(10, 0, 0, 0);
                Grid.SetColumn(discord, 1);
                appealRow.Children.Add(discord);
                buttons.Children.Add(appealRow);
            }
            stack.Children.Add(buttons);

            var card = new Border
            {
                Child = stack, CornerRadius = new CornerRadius(18), Background = Ui.Sheet,
                BorderBrush = Ui.Control, BorderThickness = new Thickness(1)
            };
            // Clip the card to its rounded corners so the hero wash stays inside.
            card.SizeChanged += (s, e) =>
            {
                if (card.ActualWidth > 0)
                    card.Clip = new RectangleGeometry(
                        new Rect(0, 0, card.ActualWidth, card.ActualHeight), 18, 18);
            };

            var pop = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            // The shadow sits on a separate border behind the card, because the card's own clip
            // would cut it off. BitmapCache keeps it from being re-rendered while the pop
            // animates.
            pop.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(18), Background = Ui.Sheet, IsHitTestVisible = false,
                CacheMode = new BitmapCache(),
                Effect = new DropShadowEffect { Color = Colors.Black, Direction = 270, ShadowDepth = 14, BlurRadius = 44, Opacity = 0.6 }
            });
            pop.Children.Add(card);

            // Covers all of `root` and is focusable, so it receives the key presses handled below.
            scrim = new Border
            {
                Background = Ui.B("#D90D0B0A"),
                Child = pop, Focusable = true
            };
            Panel.SetZIndex(scrim, 2000);
            scrim.KeyDown += (s, e) =>
            {
                // Escape counts as a refusal and completes with false.
                if (e.Key == Key.Escape) { e.Handled = true; done(false); return; }
                // Enter presses the primary button only when the scrim itself has focus.
                if (e.Key == Key.Return && !e.IsRepeat && e.OriginalSource == scrim) { e.Handled = true; primary.Click(); }
            };
            root.Children.Add(scrim);
            // The fade, slide and scale run only when motion is on. Otherwise the card appears in
            // place.
            if (Motion.On)
            {
                scrim.BeginAnimation(UIElement.OpacityProperty, Motion.From(0, 0, 180, Motion.Out));
                Motion.Shift(pop).BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, Motion.From(18, 0, 360, Motion.Out));
                var sc = Motion.Size(pop);
                sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, Motion.From(0.95, 0, 360, Motion.Out));
                sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, Motion.From(0.95, 0, 360, Motion.Out));
            }
            // Focus moves to the overlay so Escape and Enter reach it straight away.
            scrim.Focus();
            return tcs.Task;
        }

        /// <summary>
        /// Stretches the button across its container, clears MinWidth and fixes the height. If the
        /// button's Grid has a second child, that child is centred.
        /// </summary>
        static void Wide(Btn b, double height)
        {
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.MinWidth = 0;
            b.Height = height;
            b.Padding = Ui.Th(16, 0, 16, 0);
            var g = b.Child as Grid;
            if (g != null && g.Children.Count > 1)
                ((FrameworkElement)g.Children[1]).HorizontalAlignment = HorizontalAlignment.Center;
        }

        /// <summary>
        /// Applies the soft look first, then overrides the fill and hover brushes and makes the
        /// label white.
        /// </summary>
        static void Red(Btn b)
        {
            b.Look("soft");
            b.Fill(Ui.Red, Ui.RedHover);
            b.Label.Foreground = System.Windows.Media.Brushes.White;
        }

        /// <summary>
        /// Loads the embedded icon at the small system icon size. Any exception, including a
        /// missing resource, falls back to the icon associated with the running executable.
        /// </summary>
        static System.Drawing.Icon TrayIcon()
        {
            try
            {
                using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("tbhub.ico"))
                    return new System.Drawing.Icon(st, SystemInformation.SmallIconSize);
            }
            catch { return System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
        }
        // After seven seconds, render the frame to a PNG and close.
        void Snapshot()
        {
            // A one-shot timer: it stops on its first tick, renders `frame` at a fixed 780x648 at
            // 96 DPI, writes the PNG to `shotPath` and closes the window.
            var tmr = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
            tmr.Tick += (s, e) =>
            {
                tmr.Stop();
                var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(780, 648, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(frame);
                var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                using (var fs = File.Create(shotPath)) png.Save(fs);
                Close();
            };
            tmr.Start();
        }

        static bool Rounded { get { return Ui.Rounded; } }
        void RoundCorners()
        {
            // The window handle exists only after SourceInitialized, which is why this is hooked
            // to that event below.
            Ui.RoundWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle, false);
        }

        /// <summary>
        /// Builds the visual tree. The order of the Add calls sets the stacking: atmosphere, then
        /// the main stage, then the scrim, then the nav rail on top. It must run before ShowCard or
        /// Ambient can do anything, since both rely on `root` and `atmosphere`.
        /// </summary>
        void BuildShell()
        {
            // The box is drawn by an outer Border, not Window.BorderThickness.
            frame = new Border
            {
                Background = Ui.Navy,
                BorderBrush = Ui.Control, BorderThickness = new Thickness(Rounded ? 0 : 1)
            };
            root = new Grid();
            frame.Child = root;
            Content = frame;

            atmosphere = new Atmosphere();
            root.Children.Add(atmosphere);

            // The transparent background lets empty areas take clicks, and a drag starts only when
            // the press lands on `main` itself. The left margin of 60 matches the scrim below.
            main = new Grid { Margin = Ui.Th(60, 0, 0, 0), Background = System.Windows.Media.Brushes.Transparent };
            main.MouseLeftButtonDown += (s, e) => { if (e.OriginalSource == main && e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            stageDock = new DockPanel();
            UIElement rail = Rail();
            DockPanel.SetDock(rail, Dock.Left);
            stageDock.Children.Add(rail);
            stageDock.Children.Add(Pane());
            main.Children.Add(stageDock);
            // The ghost sits above the stage pane and below the back link.
            main.Children.Add(ghost);
            backLink = BackLink();
            main.Children.Add(backLink);
            winButtons = WindowButtons();
            main.Children.Add(winButtons);
            root.Children.Add(main);
            // Scrim over the stage pane; opacity follows the collapsed fraction.
            scrim = new System.Windows.Shapes.Rectangle
            {
                Fill = Ui.B("#73000000"), Opacity = 0, IsHitTestVisible = false,
                Margin = Ui.Th(60, 0, 0, 0)
            };
            root.Children.Add(scrim);
            // Icon rail drawn last so it sits above the scrim.
            root.Children.Add(NavRail());
            parkScroll.Content = parkPicker;
            // The style parsed from SlimScrollBar is keyed by the ScrollBar type, so it applies to
            // every scrollbar inside the park list without naming one.
            parkScroll.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar),
                System.Windows.Markup.XamlReader.Parse(SlimScrollBar));
            // Ambient is called again only when the game-running state flips, not on every tick.
            ambientTimer.Tick += (s, e) =>
            {
                bool now = gameRunning();
                if (now != ambientGame)
                {
                    ambientGame = now;
                    Ambient();
                }
            };
            StateChanged += (s, e) => Ambient();
            IsVisibleChanged += (s, e) => Ambient();
            SourceInitialized += (s, e) => RoundCorners();
            // A change of rendering tier may switch the ambient layers on or off.
            System.Windows.Media.RenderCapability.TierChanged += (s, e) => Ambient();
        }

        // Ambient layers keep animating only while the launcher is up, visible and
        // not behind the game; timers and animation clocks stop otherwise.
        void Ambient()
        {
            // The layers run only when motion is on, Atmosphere reports smooth rendering, the
            // window is open, visible and not minimized, and the game is not running.
            if (atmosphere == null) return;
            atmosphere.Run(Motion.On && Atmosphere.Smooth && !closed && IsVisible
                && WindowState != WindowState.Minimized && !ambientGame);
        }
    }
}
