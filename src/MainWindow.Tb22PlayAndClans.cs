/*
 * Builds and runs part of the main window: a launch panel whose state moves between "checking",
 * "offline", "update", "locked", "wrong" and "unlocked", and a clans page. The unlock, play and
 * logout handlers do their blocking work inside Task.Run and share alphaBusy, so none of them
 * starts while another is running. They also bump alphaEpoch, so a refresh whose status arrives
 * after one of them has started drops its result. Each async handler checks closed after its
 * await, then writes alphaState and alphaNote and calls DrawAlpha to repaint. The clans page polls
 * through clanTimer, guards its requests with clanBusy and the window token, and DrawClan rebuilds
 * content from clanShown, clanError and clanSaid while keeping the scroll position.
 */
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace FENDANIX {
internal partial class MainWindow : Window
{
  /// <summary>
  /// Stacks two glow layers under the button in one grid. The hover layer starts transparent and
  /// fades in while the whole host lifts by 2 units.
  /// </summary>
  private Grid PlayGlow(Btn b)
  {
    Grid host = new Grid() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
    FrameworkElement rest = Glow(10d, 28d, 0.38, new Thickness(0d));
    FrameworkElement hover = Glow(14d, 36d, 0.6, new Thickness(-6d));
    hover.Opacity = 0d;
    host.Children.Add(rest);
    host.Children.Add(hover);
    host.Children.Add(b);
    Action<bool> over = on =>
    {
      // The hover response only runs while the button is enabled, so entering a disabled button
      // animates back to rest and never calls Sweep. Leaving always resets, because on is false.
      bool active = on && b.Enabled;
      Motion.To(Motion.Shift(host), TranslateTransform.YProperty, active ? -2 : 0, 220d, null, 0d);
      Motion.To(hover, UIElement.OpacityProperty, active ? 1 : 0, 250d, Motion.InOut, 0d);
      if (active)
        b.Sweep();
    };
    host.MouseEnter += (s, e) => over(true);
    host.MouseLeave += (s, e) => over(false);
    return host;
  }

  private Border AlphaLogoutLink()
  {
    TextBlock label = Ui.T("Log out", 13d, Ui.Sub, true);
    label.TextDecorations = TextDecorations.Underline;
    Border link = new Border() { Child = label, Padding = Ui.Th(12d, 8d, 12d, 8d), Margin = Ui.Th(6d, 0d, 0d, 0d), VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent, Cursor = Cursors.Hand };
    // Pressable wires the press behaviour to AlphaLogout, with the given text as the accessible
    // name.
    Pressable(link, "Log out of QUARIREL", AlphaLogout);
    return link;
  }

  private async void AlphaRefresh()
  {
    // Taking a fresh epoch lets any later unlock, play, logout or refresh supersede this call.
    // When the status returns, a changed epoch marks the result as stale and it is dropped.
    int epoch = ++alphaEpoch;
    alphaUnlock = Tb22Api.LoadUnlock();
    // "checking" is drawn only before the first status ever arrives. Later refreshes keep the
    // previous state on screen while they wait.
    if (alphaStatus == null)
    {
      alphaState = "checking";
      DrawAlpha();
    }
    // Liveness is read from the stored unlock before the network call, so the state decision below
    // uses what was loaded, not anything that changes during the wait.
    bool wasLive = alphaUnlock.Live;
    Tb22Status status = await Task.Run(() => Tb22Api.Status());
    if (epoch != alphaEpoch || closed)
      return;
    alphaStatus = status;
    // A stored token that was not live is forgotten through Tb22Api and replaced in memory by an
    // empty unlock.
    if (!wasLive && alphaUnlock.Token != "")
    {
      Tb22Api.ForgetUnlock();
      alphaUnlock = new Tb22Unlock();
    }
    string before = alphaState;
    // The checks run in order. An unreachable or offline server gives "offline", and a launcher
    // older than LauncherMin gives "update". A non-live unlock gives "checking" while a role check
    // is busy, keeps "wrong" so the wrong-password note survives a refresh, and otherwise gives
    // "locked". Only a live unlock that passes every earlier check becomes "unlocked".
    alphaState = !status.Reached || !status.Online ? "offline"
      : Tb22Api.OlderThan(status.LauncherMin) ? "update"
      : !wasLive ? (alphaRoleBusy ? "checking" : before == "wrong" ? "wrong" : "locked")
      : "unlocked";
    // The update note is written only when no note is showing, so an existing message is not
    // overwritten.
    if (alphaState == "update" && alphaNote == "")
    {
      alphaNote = "Update TB Hub to " + status.LauncherMin + " to play.";
      alphaNoteBad = true;
    }
    // A server that answers but reports itself offline has its own message shown, in the normal
    // rather than the error colour.
    if (!status.Online && status.Reached && status.Message != "")
    {
      alphaNote = status.Message;
      alphaNoteBad = false;
    }
    DrawAlpha();
    // After drawing, an unlocked panel goes on to LinkFendanix, and a locked or wrong panel goes
    // on to AlphaRoleUnlock.
    if (alphaState == "unlocked")
      LinkFendanix(false);
    else if (alphaState == "locked" || alphaState == "wrong")
      AlphaRoleUnlock(false);
  }

  private async void AlphaUnlockNow(PasswordBox box, Btn go)
  {
    // The press is ignored while another action runs or while the box is empty.
    if (alphaBusy || box.SecurePassword.Length == 0)
      return;
    alphaBusy = true;
    alphaEpoch++;
    go.Busy = true;
    go.Enabled = false;
    box.IsEnabled = false;
    // The background call uses a copy of the password, and the box is cleared at once. The finally
    // block disposes that copy whether Unlock returns or throws.
    SecureString pw = box.SecurePassword.Copy();
    box.Clear();
    Tb22Unlock got = null;
    Tb22Reply reply;
    try
    {
      reply = await Task.Run(() =>
      {
        Tb22Unlock unlock;
        Tb22Reply r = Tb22Api.Unlock(pw, out unlock);
        // A lambda cannot pass an out argument back to the caller, so the unlock is captured into
        // got and read after the await.
        got = unlock;
        return r;
      });
    }
    finally
    {
      pw.Dispose();
      alphaBusy = false;
    }
    if (closed)
      return;
    // Every outcome starts as an error; only the success branch switches the note back to the
    // normal colour.
    alphaNoteBad = true;
    if (reply.Ok && got != null)
    {
      alphaUnlock = got;
      alphaNote = "";
      alphaNoteBad = false;
      // On success the new unlock is stored, and AlphaRefresh works out the state from a fresh
      // status instead of jumping straight to "unlocked".
      AlphaRefresh();
      return;
    }
    if (reply.Code == "wrong_password")
    {
      object left;
      // A missing or null attemptsLeft gives -1 and the plain text. A value of 3 shows "3 tries
      // left.", 1 shows "1 try left.", and 0 shows "0 tries left." because 0 passes the >= 0 test.
      long tries = reply.Json != null && reply.Json.TryGetValue("attemptsLeft", out left) && left != null ? Convert.ToInt64(left) : -1L;
      alphaState = "wrong";
      alphaNote = tries >= 0L ? "Wrong password. " + (tries == 1L ? "1 try left." : tries.ToString() + " tries left.") : "Wrong password.";
    }
    else if (reply.Status == 0)
    {
      alphaState = "offline";
      alphaNote = reply.Message;
    }
    else
    {
      alphaState = "locked";
      alphaNote = reply.Message;
    }
    DrawAlpha();
  }

  private async void AlphaPlay(Btn b)
  {
    if (alphaBusy)
      return;
    alphaBusy = true;
    alphaEpoch++;
    // When no button is passed, the panel is redrawn after alphaBusy is set.
    if (b != null)
    {
      b.Busy = true;
      b.Enabled = false;
    }
    else
    {
      DrawAlpha();
    }
    alphaNoteBad = false;
    // This callback is called from the worker thread. It posts to the dispatcher and only updates
    // the note while the window is open and the Quarirel step is showing, so launch progress never
    // repaints another page.
    Action<string> progress = text =>
    {
      Dispatcher.BeginInvoke(new Action(() =>
      {
        if (!closed && step == Quarirel)
        {
          alphaNote = text;
          alphaNoteBad = false;
          DrawAlpha();
        }
      }));
    };
    // If the game folder is not found, the state stays "unlocked". Otherwise it becomes whatever
    // Tb22Play.Run reports through after.
    string state = "unlocked";
    string error;
    try
    {
      error = await Task.Run(() =>
      {
        string game = Tb22Game.Find();
        if (game == null)
        {
          state = "unlocked";
          return "NBA 2K22 (Steam) not found. Pick its folder.";
        }
        string after;
        string result = Tb22Play.Run(game, progress, out after, null);
        state = after;
        return result;
      });
    }
    finally
    {
      alphaBusy = false;
    }
    if (closed)
      return;
    // The pick-folder prompt is switched on by matching the start of the error text, so this
    // prefix and the message returned above must stay identical.
    alphaPickGame = error != null && error.StartsWith("NBA 2K22 (Steam) not found", StringComparison.Ordinal);
    alphaState = state;
    // A launch that ends locked also drops the unlock held in memory.
    if (state == "locked")
      alphaUnlock = new Tb22Unlock();
    alphaNote = error ?? "Starting NBA 2K22 through Steam.";
    alphaNoteBad = error != null;
    DrawAlpha();
    // A clean start goes on to watch for the game process. A locked result triggers
    // AlphaRoleUnlock with true.
    if (error == null)
      WatchTb22Start();
    else if (state == "locked")
      AlphaRoleUnlock(true);
  }

  private async void WatchTb22Start()
  {
    // Each watch takes a new number. A newer watch, or a busy unlock, play or logout when this one
    // ends, makes its result be ignored.
    int mine = ++alphaWatch;
    Tb22Start started = await Task.Run(() => Tb22Play.Watch(Tb22Game.Running, Tb22Api.NowMs, ms => Thread.Sleep(ms), 120000, 20000));
    if (closed || mine != alphaWatch || alphaBusy)
      return;
    alphaNote = Tb22Play.WatchNote(started);
    // Only Tb22Start.Started is treated as a good outcome; any other value turns the
    // note red.
    alphaNoteBad = started != Tb22Start.Started;
    // The note is always updated, but it is drawn only while the Quarirel step is showing.
    if (step == Quarirel)
      DrawAlpha();
  }

  private void AlphaPickGame()
  {
    using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Pick the NBA 2K22 folder (the one holding NBA2K22.exe)" })
    {
      // Cancelling the dialog leaves every field unchanged.
      if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        return;
      string found = Tb22Game.Pick(dialog.SelectedPath);
      // A null from Tb22Game.Pick keeps the pick prompt on and turns the note red. Otherwise the
      // prompt clears and the user is told to press Play.
      alphaPickGame = found == null;
      alphaNote = found == null ? "No NBA2K22.exe in that folder." : "Found NBA 2K22. Press Play.";
      alphaNoteBad = found == null;
      DrawAlpha();
    }
  }

  private async void AlphaLogout()
  {
    if (alphaBusy)
      return;
    alphaBusy = true;
    alphaEpoch++;
    try
    {
      await Task.Run(() => Tb22Api.Logout());
    }
    finally
    {
      alphaBusy = false;
    }
    if (closed)
      return;
    alphaUnlock = new Tb22Unlock();
    // No new status is fetched here. The panel shows "locked" only if the last known status was
    // reached and online, otherwise "offline".
    alphaState = alphaStatus != null && alphaStatus.Reached && alphaStatus.Online ? "locked" : "offline";
    alphaNote = "Logged out.";
    alphaNoteBad = false;
    alphaLoggedOut = true;
    DrawAlpha();
  }

  /// <summary>
  /// Builds a three-column row: a 24-unit icon column, a stretching text column and an auto-sized
  /// badge column. The badge is added only when pill is not null, and the click behaviour only when
  /// click is not null, using main as the accessible name.
  /// </summary>
  private Border Tb22Row(FrameworkElement icon, string main, string sub, string pill, Brush ink, Brush wash, Action click)
  {
    Grid grid = new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(24d) });
    grid.ColumnDefinitions.Add(new ColumnDefinition());
    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
    icon.HorizontalAlignment = HorizontalAlignment.Center;
    icon.VerticalAlignment = VerticalAlignment.Center;
    grid.Children.Add(icon);
    StackPanel text = new StackPanel() { Margin = Ui.Th(11d, 0d, 0d, 0d), VerticalAlignment = VerticalAlignment.Center };
    TextBlock title = Ui.T(main, 13d, Ui.White, true);
    title.TextWrapping = TextWrapping.NoWrap;
    TextBlock line = Ui.T(sub, 11.5, Ui.Sub, false);
    line.TextWrapping = TextWrapping.NoWrap;
    // Both lines stay on one line, and the subtitle is cut with an ellipsis, so long text never
    // makes the row taller.
    line.TextTrimming = TextTrimming.CharacterEllipsis;
    text.Children.Add(title);
    text.Children.Add(line);
    Grid.SetColumn(text, 1);
    grid.Children.Add(text);
    if (pill != null)
    {
      TextBlock pillText = Ui.T(pill, 11d, ink, true);
      pillText.TextWrapping = TextWrapping.NoWrap;
      Border badge = new Border() { Child = pillText, Padding = Ui.Th(8d, 2d, 8d, 3d), CornerRadius = new CornerRadius(10d), Background = wash, VerticalAlignment = VerticalAlignment.Center, Margin = Ui.Th(8d, 0d, 0d, 0d) };
      Grid.SetColumn(badge, 2);
      grid.Children.Add(badge);
    }
    // The 1-unit top border draws the separator between stacked rows.
    Border row = new Border() { Child = grid, Padding = Ui.Th(0d, 8d, 0d, 8d), BorderBrush = Ui.B("#12FFFFFF"), BorderThickness = Ui.Th(0d, 1d, 0d, 0d), Background = Brushes.Transparent };
    if (click != null)
      Pressable(row, main, click);
    return row;
  }

  private Border PlayFendanix()
  {
    StackPanel inner = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    FrameworkElement chevron = Ui.Icon(IcChev, 16d, Ui.AccentText);
    chevron.RenderTransformOrigin = new Point(0.5, 0.5);
    // Rotating 180 degrees around the icon's centre turns the chevron around in place.
    chevron.RenderTransform = new RotateTransform(180d);
    inner.Children.Add(chevron);
    TextBlock label = Ui.H("Play FENDANIX", 14d, Ui.White);
    label.FontWeight = FontWeights.SemiBold;
    label.Margin = Ui.Th(6d, 0d, 0d, 0d);
    inner.Children.Add(label);
    Border button = new Border() { Child = inner, Height = 58d, Padding = Ui.Th(14d, 0d, 16d, 0d), Margin = Ui.Th(8d, 0d, 0d, 0d), CornerRadius = new CornerRadius(14d), Background = Brushes.Transparent, Cursor = Cursors.Hand, Focusable = true, FocusVisualStyle = null, BorderThickness = new Thickness(2d), BorderBrush = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center };
    AutomationProperties.SetName(button, "Play FENDANIX");
    button.MouseEnter += (s, e) => button.Background = Ui.B("#0FFFFFFF");
    button.MouseLeave += (s, e) => button.Background = Brushes.Transparent;
    button.GotKeyboardFocus += (s, e) => button.BorderBrush = Ui.White;
    button.LostKeyboardFocus += (s, e) => button.BorderBrush = Brushes.Transparent;
    // Marking mouse-down handled keeps it from reaching parent elements; navigation to Play
    // happens on release.
    button.MouseLeftButtonDown += (s, e) => e.Handled = true;
    button.MouseLeftButtonUp += (s, e) => Show(Play);
    button.KeyDown += (s, e) =>
    {
      // The IsRepeat check stops a held key from calling Show again and again.
      if ((e.Key == Key.Return || e.Key == Key.Space) && !e.IsRepeat)
      {
        e.Handled = true;
        Show(Play);
      }
    };
    return button;
  }

  private UIElement Tb22Tiles()
  {
    return new UniformGrid()
    {
      Columns = 4,
      Margin = Ui.Th(-5d, 0d, -5d, 0d),
      Children =
      {
        Shortcut(IcChat, Ui.B("#8C96FF"), Ui.B("#295865F2"), "Discord", "News and runs", OpenTb22Discord),
        Shortcut(IcBolt, Ui.Gold, Ui.GoldWash, "Skip the line", "PlayNow, TB+", () => Show(Membership)),
        Shortcut(Ui.IcFriends, Ui.B("#2EC4B6"), Ui.B("#242EC4B6"), "Play together",
          !alphaUnlock.Live ? "Friends, invites" : Tb22Unread > 0 ? Tb22Unread.ToString() + " waiting" : "QUARIREL friends",
          () =>
          {
            if (alphaUnlock.Live)
            {
              OpenTb22Friends();
              return;
            }
            Say("Get QUARIREL access first, then add your QUARIREL friends.", false);
          }),
        Shortcut(IcShirt, Ui.AccentLit, Ui.RedWash, "Shirts", "Design yours", () =>
        {
          // If the browser cannot be opened, the address is shown so the user can open it by hand.
          if (!Ui.Open(ShirtsUrl))
            Say("Couldn't open your browser. The page is " + ShirtsUrl, false);
        })
      }
    };
  }

  private void OpenTb22Discord()
  {
    if (!Ui.Open(Tb22Discord))
      Say("Couldn't open your browser. The invite is " + Tb22Discord, false);
  }

  private void BuildClans()
  {
    Head("Clans", "Your clan, the ranking and your next clan war. Challenges, accepting and stakes stay in Discord: /clan.", "", "");
    clanSaid = "";
    // The Tick handler is attached only once, so repeat visits to the page do not stack handlers.
    // The handler stops the timer itself once the window closes or the page changes.
    if (!clanTimerHooked)
    {
      clanTimerHooked = true;
      clanTimer.Tick += (s, e) =>
      {
        if (closed || step != Clans)
        {
          clanTimer.Stop();
          return;
        }
        LoadClan();
      };
    }
    clanTimer.Start();
    // Drawing first shows any cached clan, or a loading row, before the fetch returns.
    DrawClan();
    LoadClan();
  }

  private async void LoadClan()
  {
    // clanBusy drops overlapping requests, so a timer tick during a load or a press does nothing.
    if (clanBusy)
      return;
    clanBusy = true;
    int my = token;
    ApiResult result;
    try
    {
      result = await Task.Run(() => fetchClan());
    }
    finally
    {
      clanBusy = false;
    }
    // If the token changed, the window closed or the page changed during the fetch, the result is
    // discarded.
    if (my != token || closed || step != Clans)
      return;
    if (result.Ok && result.Json != null)
    {
      clanShown = ClanText.Parse(result.Json);
      clanError = "";
    }
    else
    {
      // A 404 gets its own message; otherwise the server's error text is used, or a generic line.
      // clanShown is kept, so DrawClan can show the old data with a warning.
      clanError = result.Status == 404 ? "Clans are not on this server yet." : result.Error != "" ? result.Error : "Couldn't reach the FENDANIX server.";
    }
    DrawClan();
  }

  private async void PressClan(string action, long id, Btn button)
  {
    // clanBusy is shared with LoadClan, so a press during a load is ignored.
    if (clanBusy)
      return;
    clanBusy = true;
    button.Busy = true;
    int my = token;
    ApiResult result;
    try
    {
      result = await Task.Run(() => pressClan(action, id));
    }
    finally
    {
      clanBusy = false;
    }
    if (my != token || closed || step != Clans)
      return;
    button.Busy = false;
    if (result.Ok && result.Json != null)
    {
      clanShown = ClanText.Parse(result.Json);
      clanError = "";
    }
    // A server message is shown even on failure; its colour comes from result.Ok alone. A success
    // without one shows nothing.
    clanSaid = result.Json != null && result.Json.ContainsKey("message") ? Convert.ToString(result.Json["message"]) : result.Ok ? "" : result.Error != "" ? result.Error : "Couldn't reach the FENDANIX server.";
    clanSaidGood = result.Ok;
    DrawClan();
  }

  private void DrawClan()
  {
    if (step != Clans)
      return;
    // The offset is saved before content is cleared and restored after the rebuild, so a polling
    // refresh does not jump the page back to the top.
    double offset = pageScroll.VerticalOffset;
    content.Children.Clear();
    ClanInfo clan = clanShown;
    if (clan == null)
    {
      content.Children.Add(clanError == "" ? Ui.Row("dot", "Loading your clan", "", null) : Ui.Row("warn", clanError, "", null));
      // The Link Discord button appears only with an error and when the status is unknown, missing
      // or not linked to Discord.
      bool unlinked = !statusKnown || live == null || !live.DiscordLinked;
      if (clanError != "" && unlinked)
      {
        Btn link = new Btn("Link Discord", true) { Margin = Ui.Th(0d, 2d, 8d, 4d) };
        link.Click = () => Show(Account);
        StackPanel buttons = new StackPanel() { Orientation = Orientation.Horizontal };
        buttons.Children.Add(link);
        buttons.Children.Add(ClanRetry());
        content.Children.Add(buttons);
        return;
      }
      if (clanError != "")
        content.Children.Add(ClanRetry());
      return;
    }
    if (clanError != "")
      content.Children.Add(Ui.Row("warn", clanError, "as it was at " + ClanText.Clock(clan.Now, clan.Now), null));
    if (clanSaid != "")
    {
      TextBlock said = Ui.T(clanSaid, 12.5, clanSaidGood ? Ui.Green : Ui.Bad, false);
      said.Margin = Ui.Th(2d, 0d, 0d, 10d);
      content.Children.Add(said);
    }
    if (!clan.HasClan)
    {
      StackPanel body = new StackPanel() { Children = { Ui.H("No clan yet", 16d, Ui.White) } };
      TextBlock hint = Ui.T("Join a clan or start one in the FENDANIX Discord with /clan (a clan costs 50,000 VC). Then your clan, its members and its clan wars show here.", 12.5, Ui.Sub, false);
      hint.Margin = Ui.Th(0d, 4d, 0d, 0d);
      body.Children.Add(hint);
      Border card = Ui.Card(body, Ui.Th(16d, 14d, 16d, 14d));
      card.Margin = Ui.Th(0d, 0d, 0d, 12d);
      content.Children.Add(card);
    }
    else
    {
      content.Children.Add(ClanHeader(clan));
      if (clan.War != null)
        content.Children.Add(WarCard(clan, clan.War));
      else
        content.Children.Add(Ui.Row("dot", "No clan war booked", "your owner or a captain challenges a clan with /clan challenge", null));
      foreach (ClanWar other in clan.Others)
        content.Children.Add(Ui.Row("dot", ClanText.OtherLine(other, clan.Now), "", null));
      if (clan.Last != null)
      {
        // A Won value of "yes" gives an ok icon, "no" gives a fail icon, and anything else a dot.
        // A missing opponent shows "?", and a ClosedAt of 0 leaves the subtitle empty.
        content.Children.Add(Ui.Row(clan.Last.Won == "yes" ? "ok" : clan.Last.Won == "no" ? "fail" : "dot",
          "Last clan war: " + ClanText.Title(clan.Last) + " vs " + (clan.Last.HasOpponent ? "[" + clan.Last.OppTag + "]" : "?") + ": " + ClanText.Result(clan.Last),
          clan.Last.ClosedAt > 0L ? ClanText.Clock(clan.Last.ClosedAt, clan.Now) : "", null));
      }
    }
    // With a clan, members go in column 0 and the ranking in column 2, with a 14-unit gap between
    // them. Without a clan, the ranking spans all three columns.
    Grid columns = new Grid() { Margin = Ui.Th(0d, 4d, 0d, 12d) };
    columns.ColumnDefinitions.Add(new ColumnDefinition());
    columns.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(14d) });
    columns.ColumnDefinitions.Add(new ColumnDefinition());
    if (clan.HasClan)
      columns.Children.Add(MembersCard(clan));
    UIElement ranking = RankingCard(clan);
    Grid.SetColumn(ranking, clan.HasClan ? 2 : 0);
    if (!clan.HasClan)
      Grid.SetColumnSpan(ranking, 3);
    columns.Children.Add(ranking);
    content.Children.Add(columns);
    // The page heading and description are hidden while a clan is shown.
    paneHead.Visibility = clan.HasClan ? Visibility.Collapsed : Visibility.Visible;
    desc.Visibility = clan.HasClan ? Visibility.Collapsed : Visibility.Visible;
    content.Children.Add(ClanRetry());
    // Layout is updated first so the scroll extent reflects the new content; otherwise the saved
    // offset could be clamped to the old, empty extent.
    pageScroll.UpdateLayout();
    pageScroll.ScrollToVerticalOffset(offset);
  }

  private Btn ClanRetry()
  {
    Btn retry = new Btn("Refresh", false) { HorizontalAlignment = HorizontalAlignment.Left, Margin = Ui.Th(0d, 2d, 0d, 4d) };
    retry.Look("soft");
    retry.Click = () =>
    {
      clanSaid = "";
      LoadClan();
    };
    return retry;
  }

  private static Border TagPill(string tag, string color, double size)
  {
    Color fill;
    try
    {
      // An empty colour falls back to a fixed default, and an unparseable string falls back to a
      // fixed RGB colour.
      fill = (Color)ColorConverter.ConvertFromString(color == "" ? "#E10600" : color);
    }
    catch
    {
      fill = Color.FromRgb(225, 6, 0);
    }
    // Perceived brightness uses weights of 0.299, 0.587 and 0.114. White gives 1.0, above 0.6, so
    // it gets dark ink. Pure red, 255,0,0, gives 0.299, so it gets white text.
    double light = (0.299 * fill.R + 0.587 * fill.G + 0.114 * fill.B) / 255d;
    TextBlock label = Ui.H(tag, size, light > 0.6 ? Ui.Ink : Brushes.White);
    label.FontFamily = Ui.Head;
    label.FontWeight = FontWeights.ExtraBold;
    label.HorizontalAlignment = HorizontalAlignment.Center;
    // Padding, corner radius and minimum width all scale with size. For example, size 12 gives a
    // radius of 5.4 and a minimum width of 38.4.
    return new Border() { Child = label, Padding = Ui.Th(size * 0.55, size * 0.15, size * 0.55, size * 0.2), CornerRadius = new CornerRadius(size * 0.45), Background = new SolidColorBrush(fill), VerticalAlignment = VerticalAlignment.Center, MinWidth = size * 3.2 };
  }

  /// <summary>
  /// Builds a rounded glass chip with a small muted label followed by a larger semibold value.
  /// </summary>
  private static Border Stat(string label, string value)
  {
    StackPanel row = new StackPanel() { Orientation = Orientation.Horizontal };
    TextBlock name = Ui.T(label, 12d, Ui.Sub, false);
    name.Margin = Ui.Th(0d, 0d, 7d, 0d);
    TextBlock amount = Ui.H(value, 13d, Ui.White);
    amount.FontWeight = FontWeights.SemiBold;
    row.Children.Add(name);
    row.Children.Add(amount);
    return new Border() { Child = row, Padding = Ui.Th(11d, 5d, 11d, 6d), Margin = Ui.Th(0d, 0d, 8d, 8d), CornerRadius = new CornerRadius(10d), Background = Ui.Glass, BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1d) };
  }
}
}
