/*
 * Builds and wires the launcher's main window. The constructor creates the social hub and friends
 * view, styles the window, hooks timers to their polling handlers, and picks a starting step from
 * saved settings and command-line arguments. On Loaded it shows that step and starts the server
 * checks; outside screenshot mode it also starts the tray, social, notice, guard and presence
 * loops. Closing decides whether the window really closes or hides in the tray while a game runs,
 * and Closed stops the timers and disposes what the window owns. PresenceTick runs every second
 * and also counts game-free ticks, so a window hidden with closeAfterGame set closes itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using IOPath = System.IO.Path;
using Forms = System.Windows.Forms;

namespace FENDANIX
{
    internal partial class MainWindow : Window
    {
        private List<Line> testLines = new List<Line>();
        private string testIni = "";
        private string downtimeShown = "";
        private int queueWaiting = -1;
        private readonly DispatcherTimer queueTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        private readonly TextBlock queueText = Ui.T("", 16, Ui.White, true);
        private readonly TextBlock queueNote = Ui.T(QueueKeep, 12, Ui.Mut);
        private readonly TextBlock queueBig = Ui.Figures(Ui.H("", 40, Ui.White));
        private readonly StackPanel parkPicker = new StackPanel();
        private readonly ScrollViewer parkScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                                                      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
        private Func<GameInstall, string> startGame = Game.Start;
        private Func<bool> gameRunning = Game.Running;
        /// <summary>
        /// Deadline for the 5 s fastTimer. Each tick calls CheckServer until UtcNow passes this
        /// value, and then the timer stops itself.
        /// </summary>
        private DateTime fastUntil = DateTime.MinValue;
        private readonly TextBlock stPlayers = Ui.T("–", 15, Ui.White, true);
        private readonly TextBlock stVc = Ui.T("–", 15, Ui.White, true);
        private readonly TextBlock stRep = Ui.T("–", 15, Ui.White, true);
        private readonly TextBlock stHint = Ui.T("", 11, Ui.Mut);
        private readonly TextBlock stQueue = Ui.T("", 12, Ui.Sub);
        private readonly Border stSep = new Border { Width = 1, Height = 12, Background = Ui.B("#33FFFFFF"), Margin = Ui.Th(11, 1, 11, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly Ellipse stDot = new Ellipse { Width = 8, Height = 8, Fill = Ui.Mut, Margin = Ui.Th(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Start as a 0:1 star split, so the first column takes no width until something resizes
        /// these columns.
        /// </summary>
        private readonly ColumnDefinition stDone = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
        private readonly ColumnDefinition stLeft = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        private readonly DispatcherTimer fastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        private readonly StackPanel railSteps = new StackPanel();
        private readonly StackPanel content = new StackPanel();
        private readonly StackPanel tabBar = new StackPanel();
        private readonly Grid hero = new Grid();
        private readonly Btn autoRow = new Btn("Auto", false) { HorizontalAlignment = HorizontalAlignment.Stretch };
        private readonly TextBlock serverTitle = Ui.T("Auto", 13, Ui.White, true);
        private readonly TextBlock serverSub = Ui.T("", 12, Ui.Sub);
        private readonly TextBlock chipName = Ui.T("", 13, Ui.White);
        private readonly TextBlock chipInitial = Ui.H("", 11, Ui.Sub);
        private readonly TextBlock gameText = Ui.T("", 12, Ui.Sub);
        private readonly Image chipBadge = new Image { Height = 15, Margin = Ui.Th(0, 0, 10, 0), Visibility = Visibility.Collapsed };
        private readonly Grid playHost = new Grid { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        private readonly Border homeFoot = new Border { Visibility = Visibility.Collapsed };
        private readonly TextBlock tierName = Ui.H("", 14, Ui.White);
        private readonly Image tierImg = new Image { Width = 30, Height = 30, Margin = Ui.Th(-8, 0, 6, 0) };
        private readonly Ellipse pillDot = new Ellipse { Width = 7, Height = 7, Fill = Ui.Mut, Margin = Ui.Th(0, 1, 9, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock stBuilds = Ui.T("", 13, Ui.Sub);
        private string avatarUrl = "";
        private Func<string, byte[]> fetchPicture = FetchPicture;
        private readonly Dictionary<string, int> pings = new Dictionary<string, int>();
        private readonly Dictionary<string, DateTime> pingAt = new Dictionary<string, DateTime>();
        private List<string> parkOrder = new List<string>();
        private Func<string, int, int> parkMs = Api.ParkMs;
        private Func<string, SignInResult> setName = Api.SetName;
        /// <summary>
        /// Calls CheckServer every 30 s once Loaded has started it.
        /// </summary>
        private readonly DispatcherTimer srvTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        private readonly DispatcherTimer noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Only the first tick uses this 10 s interval. After that, GuardTick sets 15 s while no
        /// game runs, or Guard.NextDelayMs while one does.
        /// </summary>
        private readonly DispatcherTimer guardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        private readonly DiscordPresence presence = new DiscordPresence(Game.Running, "discord-ipc-", null);
        /// <summary>
        /// Calls PresenceTick once a second, so the five-tick auto-close in PresenceTick comes to
        /// about five seconds.
        /// </summary>
        private readonly DispatcherTimer presenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private string noticeDone = "";
        private Func<string, int> closeGame = dir => Game.Close(dir, 10000);
        private readonly ContentControl friendsPane = new ContentControl { Visibility = Visibility.Collapsed,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        private readonly Grid paneFooter = new Grid { Margin = Ui.Th(0, 12, 0, 0) };
        /// <summary>
        /// Starts at -1, so the first Changed event with any other Unread value redraws the rail
        /// and sets the tray text.
        /// </summary>
        private int socialBadge = -1;
        private int shown = -1;
        private readonly TextBlock title = Ui.Headline("", 40, Ui.White);
        private readonly TextBlock desc = Ui.T("", 13.5, Ui.Sub);
        private readonly TextBlock msg = Ui.T("", 13, Ui.Bad);
        private readonly Btn back = new Btn("Back", false);
        private readonly Btn next = new Btn("Continue", true);
        private readonly Ellipse srvDot = new Ellipse { Width = 8, Height = 8, Fill = Ui.Mut, Margin = Ui.Th(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock srvText = Ui.T("Checking server", 12, Ui.Sub);
        private readonly DispatcherTimer padTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        private string bannerUrl = "";
        private readonly TranslateTransform railSlide = new TranslateTransform(-152, 0);
        private readonly TranslateTransform railBack = new TranslateTransform(152, 0);
        private readonly List<FrameworkElement> railLabels = new List<FrameworkElement>();
        private readonly TextBlock railCount = Ui.T("", 11.5, Ui.Sub);
        private readonly TextBlock railState = Ui.T("Checking", 11.5, Ui.Mut);
        private readonly TextBlock chipRole = Ui.T("", 11.5, Ui.Gold);
        private readonly TextBlock welcomeName = Ui.Headline("FENDANIX", 22, Ui.White);
        private readonly TextBlock welcomeLine = Ui.T("Welcome to", 11.5, Ui.Mut);
        private readonly TextBlock kicker = Ui.T("", 12, Ui.AccentText, true);
        private readonly Image ghost = new Image { IsHitTestVisible = false, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left,
                                                   VerticalAlignment = VerticalAlignment.Top, Stretch = Stretch.Fill };
        private readonly DispatcherTimer ambientTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        private readonly List<UIElement> arriveParts = new List<UIElement>();
        private readonly Grid stepper = new Grid { Margin = Ui.Th(0, 0, 0, 22) };
        private readonly Grid stepItems = new Grid();
        private readonly Border stepTrack = new Border { Height = 2, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                                                         Margin = Ui.Th(14, 13, 0, 0), Background = Ui.Raised2 };
        private readonly Border stepFill = new Border { Height = 2, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                                                        Margin = Ui.Th(14, 13, 0, 0), Background = Ui.Red, RenderTransform = new ScaleTransform(0, 1) };
        private readonly TextBlock stepNote = Ui.T("", 12, Ui.Mut);
        private readonly TextBlock leadLine = Ui.T("", 14, Ui.B("#D9CFC8"));
        private readonly StackPanel playNotes = new StackPanel();
        private readonly Border eventSlot = new Border();
        private readonly Border parkSignal = new Border { Width = 24, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock parkPillText = Ui.T("", 11, Ui.Green, true);
        private readonly TextBlock rolePillText = Ui.T("", 11, Ui.Gold, true);
        private readonly TextBlock friendsTitle = Ui.T("", 13, Ui.White, true);
        private readonly TextBlock friendsSub = Ui.T("", 11.5, Ui.Sub);
        private readonly TextBlock friendsPillText = Ui.T("", 11, Ui.B("#FF6A5C"), true);
        private readonly List<FrameworkElement> statusRows = new List<FrameworkElement>();
        private readonly WrapPanel linePips = new WrapPanel();
        private readonly TextBlock lineAhead = Ui.T("", 12.5, Ui.Sub);
        private readonly DispatcherTimer queueClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private DateTime queuedSince = DateTime.MinValue;
        private readonly UniformGrid regionTiles = new UniformGrid { Rows = 1 };
        private readonly StackPanel gamesBar = new StackPanel();
        private string alphaState = "checking";
        private Tb22Unlock alphaUnlock = Tb22Api.LoadUnlock();
        private string alphaNote = "";
        private readonly DispatcherTimer alphaTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        private readonly Border alphaArea = new Border { Margin = Ui.Th(0, 20, 0, 0) };
        private readonly StackPanel alphaRows = new StackPanel();
        private readonly TextBlock alphaPillText = Ui.T("Checking...", 12.5, Ui.Sub);
        private readonly Ellipse alphaDot = new Ellipse { Width = 8, Height = 8, Fill = Ui.Amber, Margin = Ui.Th(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        private DateTime tb21LinkedAt = DateTime.MinValue;
        private readonly DispatcherTimer alphaRenew = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        private DateTime alphaRoleTried = DateTime.MinValue;
        private readonly DispatcherTimer clanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        private Func<ApiResult> fetchClan = Api.Clan;
        private Func<string, long, ApiResult> pressClan = Api.ClanPress;
        private string clanError = "";
        private string clanSaid = "";

        public MainWindow(string[] args)
        {
            // The hub is created first because friendsView and the handlers below all read it.
            social = new SocialHub(Dispatcher, null, "FENDANIX");
            friendsView = new SocialView(social) { Back = () => Show(returnTo), Account = () => Show(Account) };
            friendsPane.Content = friendsView;
            pageScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content, Focusable = false };
            // A join request from the social layer restores and focuses the window, joins the
            // given server, moves to Play and starts DoPlay, in that order.
            social.Play = server =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
                JoinPark(server);
                Show(Play);
                DoPlay();
            };
            social.PingNote = FarRegionNote;
            social.GameRunning = Game.Running;
            // Friends are redrawn on every change, but the rail and tray tooltip change only when
            // the unread count moves. With Unread 3 the tooltip becomes "TB Hub · 3 requests /
            // invites"; with 0 it is plain "TB Hub".
            social.Changed += () =>
            {
                if (!closed) ShowFriends();
                if (!closed && socialBadge != social.Unread)
                {
                    socialBadge = social.Unread; DrawRail();
                    if (tray != null) tray.Text = "TB Hub" + (social.Unread > 0 ? " · " + social.Unread + " requests / invites" : "");
                }
            };
            // A balloon shows only when a tray icon exists and the notifications setting is "1",
            // which is the default. Clearing queueBalloon makes a click on this balloon open
            // Friends instead of Play.
            social.Notification += text => { if (tray != null && Config.Get("notifications", "1") == "1") { queueBalloon = false; tray.ShowBalloonTip(5000, "FENDANIX Friends", text, Forms.ToolTipIcon.Info); } };
            // Any key or mouse press inside the window records the time of the last input in UTC.
            PreviewKeyDown += (s, e) => social.LastInput = DateTime.UtcNow;
            PreviewMouseDown += (s, e) => social.LastInput = DateTime.UtcNow;

            Title = "TB Hub";
            Width = 780; Height = 648; WindowStyle = WindowStyle.None;
            Background = Ui.Navy; ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            UseLayoutRounding = true;
            Ui.Crisp(this);
            Resources.Add(typeof(ScrollBar), XamlReader.Parse(SlimScrollBar));
            BuildShell(); BuildHero();
            // On an auxiliary step, Back returns to the step stored in returnTo. Otherwise it goes
            // back one step but never below Account, and on Account it does nothing.
            back.Click = () => { if (Aux(step)) Show(returnTo); else if (step > Account) Show(step - 1); };
            next.Click = OnNext;
            padTimer.Tick += (s, e) => UpdatePad();
            srvTimer.Tick += (s, e) => CheckServer();
            // While fastUntil lies ahead, this adds a server check every 5 s on top of srvTimer's
            // 30 s.
            fastTimer.Tick += (s, e) => { if (DateTime.UtcNow > fastUntil) fastTimer.Stop(); else CheckServer(); };
            queueTimer.Tick += (s, e) => PollQueue();
            noticeTimer.Tick += (s, e) => PollNotice();
            guardTimer.Tick += (s, e) => GuardTick();
            presenceConfig = PresenceConfig.Load();
            // --presence-debug only turns on logging. --presence-dry-run turns on logging and sets
            // DryRun as well.
            if (args.Contains("--presence-debug")) presenceConfig.Log = true;
            if (args.Contains("--presence-dry-run")) { presenceConfig.Log = true; presenceConfig.DryRun = true; }
            presenceTimer.Tick += (s, e) => PresenceTick();
            // The queue is always left, even when the close is later cancelled. If the window was
            // queued or busy starting play, it is moved to the Play step first.
            Closing += (s, e) =>
            {
                bool wasQueued = queued || playBusy;
                LeaveQueue();
                if (wasQueued) Show(Play);
                token++;
                // A Quit from the tray menu, an automatic quit, or screenshot mode lets the close
                // go through. None of the hide rules below are checked.
                if (quitting || shotPath != null) return;
                // With the background setting at "1", the close is cancelled and the window only
                // hides.
                if (Config.Get("background", "0") == "1") { e.Cancel = true; Hide(); return; }
                // While the second game runs, the window hides and closeAfterGame is set, so
                // PresenceTick closes the window after that game ends. The tray note appears once,
                // and a saved flag stops it from showing again.
                if (Tb22Game.Running())
                {
                    e.Cancel = true; closeAfterGame = true; Hide();
                    if (tray != null && Config.Get("tb22_tray_note", "0") != "1")
                    {
                        Config.Set("tb22_tray_note", "1");
                        tray.ShowBalloonTip(10000, "TB Hub stays open while NBA 2K22 runs",
                            "TB Guard (anti-cheat) runs from TB Hub while you play TB22, so it stays in the tray and closes with the game.", Forms.ToolTipIcon.Info);
                    }
                    return;
                }
                // Applies only when presence is enabled, which is the default. Setting
                // queueBalloon makes a click on this note open Play. When no rule here matches,
                // the close goes ahead.
                if (Config.Get("presence", "1") == "1" && Game.Running())
                {
                    e.Cancel = true; closeAfterGame = true; Hide();
                    if (tray != null && Config.Get("presence_tray_note", "0") != "1")
                    {
                        Config.Set("presence_tray_note", "1");
                        queueBalloon = true;
                        tray.ShowBalloonTip(10000, "FENDANIX keeps your Discord status",
                            "The launcher stays in the tray while NBA 2K21 runs and closes with the game. To close it now, right-click the FENDANIX icon and pick Quit FENDANIX.", Forms.ToolTipIcon.Info);
                    }
                }
            };
            // Showing the window again cancels the pending auto-close, and PresenceTick stops
            // counting.
            IsVisibleChanged += (s, e) => { if (IsVisible) closeAfterGame = false; };
            Closed += (s, e) =>
            {
                // Setting closed makes GuardTick and PresenceTick return at once if a tick is
                // still queued. The queue, pad, server, fast, notice, guard, presence and ambient
                // timers are then stopped before the views, presence client and tray icon are
                // disposed.
                closed = true; token++; statusEpoch++; queueTimer.Stop(); padTimer.Stop(); srvTimer.Stop(); fastTimer.Stop(); noticeTimer.Stop(); guardTimer.Stop(); presenceTimer.Stop(); ambientTimer.Stop();
                next.Busy = false;
                friendsView.Dispose();
                social.Dispose();
                presence.Dispose();
                if (tray != null) tray.Dispose();
            };
            // Only the Pad step runs the 33 ms (about 30 per second) pad timer; minimizing stops it and
            // compacts memory.
            StateChanged += (s, e) => { if (WindowState == WindowState.Minimized) { padTimer.Stop(); Tidy(); } else if (step == Pad) padTimer.Start(); friendsView.UpdateInputState(); };
            Activated += (s, e) => friendsView.UpdateInputState();
            Deactivated += (s, e) => friendsView.UpdateInputState();

            platform = Config.Get("platform", "epic");
            game = GameFinder.FromFolder(Config.Get("gameDir", ""));
            // Play is the start only when setup was marked done and the saved game folder
            // resolves. Otherwise setup starts at Account.
            int start = Config.Get("done", "0") == "1" && game != null ? Play : Account;
            // An install whose state is not "current" is sent to Install instead of Play.
            if (start == Play && Installer.Overall(game.Dir) != "current") start = Install;
            // The loop stops one short of the end so that args[i + 1] always exists. A flag given
            // as the last argument is ignored.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--shot") shotPath = args[i + 1];
                if (args[i] == "--step")
                {
                    // A value that is not a number sets start to 0, because TryParse writes 0 on
                    // failure. When a later step is forced and no install is saved, the first
                    // install found is used.
                    int.TryParse(args[i + 1], out start);
                    if (game == null && start > Account) game = GameFinder.FindAll().FirstOrDefault();
                }
            }
            // Steps past Find assume the game check already passed, as long as there is a game.
            if (start > Find && game != null) checkOk = true;
            // A --step value above Play is recorded as Play for the furthest step reached.
            maxReached = Math.Min(start, Play);
            resume = start;

            // Screenshot mode places the window far off-screen, keeps it out of the taskbar and
            // does not activate it.
            if (shotPath != null)
            {
                WindowStartupLocation = WindowStartupLocation.Manual; Left = -20000; Top = -20000;
                ShowInTaskbar = false; ShowActivated = false;
                Motion.Still = true;
            }
            // The first server check runs at once, and srvTimer takes over from there. In
            // screenshot mode only Snapshot follows. Otherwise PresenceTick is also called
            // directly, so presence updates without waiting for the first 1 s tick.
            Loaded += (s, e) =>
            {
                Show(start);
                Opening();
                CheckServer();
                srvTimer.Start();
                if (shotPath != null) Snapshot();
                else
                {
                    SetupTray();
                    social.Start();
                    noticeTimer.Start();
                    guardTimer.Start();
                    presence.Start();
                    PresenceTick();
                    presenceTimer.Start();
                    TidySoon();
                }
            };
        }

        /// <summary>
        /// One-shot delay: the timer stops itself before calling Tidy, so Tidy runs only once,
        /// about 6 s after start-up.
        /// </summary>
        private void TidySoon()
        {
            var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            wait.Tick += (s, e) => { wait.Stop(); Tidy(); };
            wait.Start();
        }

        /// <summary>
        /// Asks that the next full blocking collection also compact the large object heap. It then
        /// forces a blocking, compacting generation-2 collection and waits for the finalizers it
        /// queued. The CompactOnce setting resets itself after that collection.
        /// </summary>
        private static void Tidy()
        {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Forced, true, true);
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Runs on the dispatcher. While neither game runs, it only slows the timer to 15 s. The
        /// interval is changed before the busy check, so the cadence keeps changing even while a
        /// report is still being sent.
        /// </summary>
        private async void GuardTick()
        {
            if (closed) return;
            bool fendanix = Game.Running();
            bool tb22 = Tb22Game.Running();
            if (!fendanix && !tb22) { guardTimer.Interval = TimeSpan.FromSeconds(15); return; }
            guardTimer.Interval = TimeSpan.FromMilliseconds(Guard.NextDelayMs());
            // guardBusy keeps reports from overlapping. A tick that arrives while a report is
            // being sent is skipped, not queued.
            if (guardBusy) return;
            guardBusy = true;
            try
            {
                // Reports are built and sent on the thread pool. Each game's send has its own
                // catch, so a failure for one still lets the other go out.
                await Task.Run(() =>
                {
                    if (fendanix) { try { Api.SendGuardReport(Guard.BuildReport()); } catch { } }
                    if (tb22) { try { Tb22Api.SendGuardReport(Guard.BuildReport(Guard.Tb22)); } catch { } }
                });
            }
            catch { }
            finally { guardBusy = false; }
        }

        /// <summary>
        /// Presence is updated on every tick. While closeAfterGame is off, the counter stays at 0.
        /// </summary>
        private void PresenceTick()
        {
            if (closed) return;
            presence.Update(PresenceNow());
            if (!closeAfterGame) { noGameTicks = 0; return; }
            // The counter goes back to 0 whenever either game is seen running. Five ticks in a row
            // with no game, about 5 s, set quitting so that Closing lets Close go through.
            noGameTicks = Game.Running() || Tb22Game.Running() ? 0 : noGameTicks + 1;
            if (noGameTicks >= 5) { quitting = true; Close(); }
        }

        private PresenceInputs PresenceNow()
        {
            // The invite is fetched at most once a minute. If fetching throws, a fixed fallback
            // invite is used, and the timestamp still advances, so the next attempt comes a minute
            // later.
            if (presenceInvite == null || DateTime.UtcNow - presenceInviteAt > TimeSpan.FromMinutes(1))
            {
                try { presenceInvite = DiscordInvite(); }
                catch { presenceInvite = "https://discord.gg/fendanix"; }
                presenceInviteAt = DateTime.UtcNow;
            }
            // Presence is on by default and showing the name is off by default. Friend presence
            // counts as fresh for one minute.
            return new PresenceInputs
            {
                Enabled = Config.Get("presence", "1") == "1",
                ShowName = Config.Get("presence_name", "0") == "1",
                Queued = queued,
                QueuePosition = queuePosition,
                StartingMs = startingMs,
                Me = SocialHub.Obj(social.Snapshot, "me"),
                Here = social.FreshPresence(TimeSpan.FromMilliseconds(60000)),
                Invite = presenceInvite,
                Config = presenceConfig
            };
        }

        /// <summary>
        /// One Continue button is shared between the home Play area and the pane footer. It is
        /// moved only when its host changes, and Detach comes first because an element can have
        /// only one parent.
        /// </summary>
        private void PlaceNext(bool home)
        {
            Panel host = home ? playHost : paneFooter;
            if (next.Parent == host) return;
            Detach(next);
            host.Children.Add(next);
        }

        /// <summary>
        /// Returns an empty string for queue-status text and the message unchanged otherwise. "3rd
        /// IN LINE" gives "" because the match ignores case, "Waiting for slot" gives "", and
        /// "Server full" stays as it is.
        /// </summary>
        private static string QueueWords(string message)
        {
            if (message.IndexOf("in line", StringComparison.OrdinalIgnoreCase) < 0 && !message.StartsWith("Waiting for ", StringComparison.OrdinalIgnoreCase))
                return message;
            return "";
        }

        /// <summary>
        /// Restores and focuses the window before switching to the Friends step, so the step is
        /// shown even from the tray.
        /// </summary>
        private void OpenFriends()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            Show(Friends);
        }

        /// <summary>
        /// Every menu action and a double-click bring the window back. Quit sets quitting first so
        /// Closing does not hide the window again.
        /// </summary>
        private void SetupTray()
        {
            tray = new Forms.NotifyIcon { Text = "TB Hub", Visible = true, Icon = TrayIcon() };
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Open launcher", null, (s, e) => { Show(); WindowState = WindowState.Normal; Activate(); });
            menu.Items.Add("Friends & invitations", null, (s, e) => { Show(); OpenFriends(); });
            menu.Items.Add("Quit FENDANIX", null, (s, e) => { quitting = true; Close(); });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => { Show(); WindowState = WindowState.Normal; Activate(); };
            // queueBalloon holds which kind of balloon was shown last: true sends the click to
            // Play, and false sends it to Friends.
            tray.BalloonTipClicked += (s, e) =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
                if (queueBalloon) Show(Play);
                else OpenFriends();
            };
        }
    }
}
