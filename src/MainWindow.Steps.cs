/*
 * Builds the setup wizard's pages inside the main window: the left rail of steps, the Show router,
 * and the pages for the Discord-gated account, finding the game, installing files and the
 * connection test. Show is the single entry point. It redirects gated steps to Account, bumps
 * token, clears content and the message, resets the Continue button, then calls one builder for
 * the step. Async builders and actions capture token before awaiting and drop their result if any
 * Show ran meanwhile. OnNext turns the main button into the step's action. Say places the one
 * shared message under the current page or, while queued, into the queue note.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;
using Forms = System.Windows.Forms;

#pragma warning disable 4014
namespace FENDANIX {
  partial class MainWindow : Window {
    // ---- left rail ----
    Border RailItem(int target, string name, string icon, bool done, bool reachable) {
      // Builds the rail entry for step target. Done steps get a green check badge; the current
      // step gets a white badge and bold label. Only reachable entries can take focus or respond
      // to Enter, Space or a click, and each of these calls Show(target).
      bool current = target == step;
      var back = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
        BorderThickness = new Thickness(1), Background = current ? Ui.White : done ? Ui.B("#1D2A1F") : Brushes.Transparent,
        BorderBrush = current ? Ui.White : done ? Ui.B("#3F6B47") : Ui.Control,
        Child = done ? Ui.Icon(Ui.IcCheck, 13, Ui.Green) : Ui.Icon(icon, 14, current ? Ui.Ink : Ui.Mut) };
      var label = Ui.T(name, 14, (current || done) ? Ui.White : Ui.Sub, current);
      label.Margin = Ui.Th(10, 0, 0, 0);
      var inner = new StackPanel { Orientation = Orientation.Horizontal };
      inner.Children.Add(back);
      inner.Children.Add(label);
      // WPF has no :focus-visible, so a keyboard Tab landing on a step must say where it is.
      var box = new Border { CornerRadius = new CornerRadius(6), Padding = Ui.Th(7, 6, 7, 6),
        Margin = Ui.Th(0, 0, 0, 4), BorderThickness = new Thickness(2), Child = inner,
        Background = current ? Ui.Glass : Brushes.Transparent, BorderBrush = Brushes.Transparent,
        FocusVisualStyle = null, Focusable = reachable };
      // Gives the focusable border the step name, since its own content is only a badge and a text
      // block.
      AutomationProperties.SetName(box, name);
      // The 2px border is already reserved as transparent, so turning it white shows the focus
      // ring without shifting the layout.
      box.GotKeyboardFocus += delegate { box.BorderBrush = Ui.White; };
      box.LostKeyboardFocus += delegate { box.BorderBrush = Brushes.Transparent; };
      box.KeyDown += delegate(object s, KeyEventArgs e) {
        // Repeats are ignored so holding Enter doesn't rebuild the page over and over; marking the
        // key handled stops it from reaching other handlers.
        if (!reachable || e.IsRepeat || (e.Key != Key.Return && e.Key != Key.Space)) return;
        e.Handled = true; Show(target);
      };
      // The current entry gets no hover or click, because showing it again would only rebuild the
      // same page.
      if (reachable && !current) {
        box.Cursor = Cursors.Hand;
        box.MouseEnter += delegate { box.Background = Ui.Glass; };
        box.MouseLeave += delegate { box.Background = Brushes.Transparent; };
        box.MouseLeftButtonUp += delegate { Show(target); };
      }
      return box;
    }

    /// <summary>
    /// Returns null when the account may go past the Account step; otherwise returns the sentence
    /// that explains why not. Checks run in order: status not yet known, no status from the server,
    /// a server without Discord checks, role allowed, then not linked, an "unknown" check result,
    /// and finally a missing role.
    /// </summary>
    string Locked() {
      if (!statusKnown) return Program.RequireDiscord ? "Checking your Discord role." : null;
      if (live == null) {
        // With no status, a known downtime supplies its own sentence for the current UTC time;
        // otherwise a generic connection message is returned.
        if (Program.RequireDiscord) return downtime == null ? "Couldn't reach the FENDANIX server to check your Discord role. Check your connection, then press Check again." : downtime.Sentence(DateTime.UtcNow);
        return null;
      }
      // If the launcher requires Discord, a server that has no Discord check, or doesn't enforce
      // it, is refused. If the launcher doesn't require it, such a server is open.
      if (!live.HasDiscord || (Program.RequireDiscord && !live.DiscordRequired)) return Program.RequireDiscord ? "This server doesn't check Discord roles yet, so this launcher can't open it." : null;
      if (live.DiscordAllowed) return null;
      // An empty DiscordRole gives "the required role"; a role named Member gives "the Member
      // role".
      string role = live.DiscordRole == "" ? "the required role" : "the " + live.DiscordRole + " role";
      if (!live.DiscordLinked) return "FENDANIX is only open to members of the FENDANIX Discord with " + role + ". Link your Discord account to continue.";
      if (live.DiscordReason == "unknown") return "Couldn't reach Discord to check your role. Try again in a minute.";
      return "Your Discord account doesn't have " + role + " in the FENDANIX Discord. Ask for it there, then press Check again.";
    }

    /// <summary>
    /// A non-null shotPath bypasses the lock entirely.
    /// </summary>
    bool Gated() { return shotPath == null && Locked() != null; }

    /// <summary>
    /// Every page change and rebuild goes through here. Passing a negative step re-shows the
    /// current page, or, from an auxiliary page, the last main step.
    /// </summary>
    void Show(int s) {
      if (s < 0) s = Aux(step) ? mainStep : step;
      // Main steps are never shown while locked; auxiliary pages stay open.
      if (s != Account && !Aux(s) && Gated()) s = Account;
      // && binds tighter than ||: the queue is left when moving to another main step, or to any
      // non-Play page while a play is busy.
      if (queued && s != Play && !Aux(s) || playBusy && s != Play) LeaveQueue();
      padTimer.Stop();
      // Async work that captured the old token now sees a mismatch and discards its result.
      token++;
      CloseAccountNow();
      // Leave and Arrive run only when the page actually changes, not when the same page is
      // rebuilt.
      bool fresh = s != shown;
      if (fresh) Leave();
      // returnTo is set only when entering an auxiliary page from a main one, so moving between
      // auxiliary pages keeps the original return point.
      if (Aux(s) && !Aux(step)) returnTo = step;
      step = s;
      ThemeFor(s);
      if (!Aux(s)) mainStep = s;
      // maxReached only grows here and stops at Play; RemoveFiles is what lowers it.
      if (s > maxReached && s <= Play) maxReached = s;

      // Relies on the step constants from Friends through Tb22Friends being consecutive.
      bool sidePage = s >= Friends && s <= Tb22Friends;
      bool friendsPage = s == Friends || s == Tb22Friends;
      next.Visibility = Aux(s) ? Visibility.Collapsed : Visibility.Visible;
      if (friendsPage) friendsPane.Content = s == Tb22Friends ? tb22FriendsView : friendsView;
      friendsPane.Visibility = friendsPage ? Visibility.Visible : Visibility.Collapsed;
      pageScroll.Visibility = friendsPage ? Visibility.Collapsed : Visibility.Visible;
      footCard.Visibility = sidePage || s == Play ? Visibility.Collapsed : Visibility.Visible;
      homeFoot.Visibility = s == Play || s == Tb22 ? Visibility.Visible : Visibility.Collapsed;
      PlaceNext(s == Play);
      railBox.Visibility = s < Play ? Visibility.Visible : Visibility.Collapsed;
      next.Look(s == Play ? "play" : "");
      next.Sub = "";
      DrawRail();
      content.Children.Clear();
      Say("", false);

      // Back appears on Support and on main steps strictly between Account and Play.
      back.Visibility = s == Support || (s > Account && s < Play) ? Visibility.Visible : Visibility.Collapsed;
      // Resets the button so each builder changes only what it needs.
      next.Enabled = true; next.Busy = false; next.Text = "Continue";
      switch (s) {
        case Account: BuildAccount(); break;
        case Find: BuildFind(); break;
        case Install: BuildInstall(); break;
        case Test: BuildTest(); break;
        case Pad: BuildPad(); break;
        case Support: BuildSupport(); break;
        case Membership: BuildMembership(); break;
        case Settings: BuildSettings(); break;
        case Friends: Head("Friends", "Stay connected. Invite your crew. Play together.", "", ""); break;
        case Clans: BuildClans(); break;
        case Servers: BuildServers(); break;
        case Tb22: BuildTb22(); break;
        case Tb22Friends: Head("TB22 Friends", "Add friends with a friend code and join them in TB22. No Steam friends needed.", "", ""); break;
        default: BuildPlay(); break;
      }
      // A builder may call Show itself, as BuildInstall does with no game. That nested call has
      // already finished the page, so this outer call stops.
      if (step != s) return;
      PlacePane(s);
      if (playGlow != null)
        playGlow.Visibility = playGlowHover.Visibility = s == Play && next.IsPlayLook && next.Enabled ? Visibility.Visible : Visibility.Collapsed;

      // On a rebuild of the same page, the pending arriveParts are cleared instead of passed to
      // Arrive.
      if (fresh) Arrive(s); else arriveParts.Clear();
      shown = s;

      if (fresh && s == Servers) ArriveRows();
    }

    void Say(string text, bool good = false) {
      // While queued, the message goes to the queue note instead.
      if (step == Play && queued) {
        // While queued, an empty message restores the standing QueueKeep note instead of clearing
        // it.
        queueNote.Text = text == "" ? QueueKeep : text;
        queueNote.Foreground = text == "" ? Ui.Mut : good ? Ui.Sub : Ui.Bad;
        text = "";
      }
      msg.Text = text;
      msg.Foreground = good ? Ui.Sub : Ui.Bad;
      msg.Margin = step == Play ? Ui.Th(2, 10, 0, 0) : Ui.Th(2, 4, 0, 0);
      msg.TextAlignment = TextAlignment.Left;
      msg.MaxWidth = step == Play ? 340 : double.PositiveInfinity;
      msg.HorizontalAlignment = HorizontalAlignment.Left;
      msg.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
      Panel want = step == Play ? playNotes : content;
      // A WPF element has one parent, so msg is detached before it moves between playNotes and
      // content. Show clears content, which is why it must be re-added after each rebuild.
      if (text != "" && !ReferenceEquals(msg.Parent, want)) { Detach(msg); want.Children.Add(msg); }
    }

    void OnNext() {
      switch (step) {
        case Find:
          if (game == null || !checkOk) return;
          Config.Set("gameDir", game.Dir);
          Show(Install);
          break;
        case Account:
          if (Locked() != null) {
            // Linking is started only when the server checks Discord and the account isn't linked;
            // any other lock re-runs the role check.
            if (statusKnown && live != null && live.HasDiscord && !live.DiscordLinked) DoDiscordLink();
            else DoCheckRole();
          } else Show(Find);
          break;
        case Install: DoInstall(); break;
        // While queued, the button just leaves the queue.
        case Play:
          if (queued) { LeaveQueue(); Show(Play); Say("Left the queue. Your place expires after 3 minutes.", true); }
          else DoPlay();
          break;
        // Other steps advance by one, relying on consecutive step numbers.
        default: Show(step + 1); break;
      }
    }

    void BuildAccount() {
      Head("Your account", "Sign in with Discord to play.", "", "");
      DiscordRows();
      if (live != null && live.Account != null)
        content.Children.Add(Ui.Row("ok", "FENDANIX account: " + live.Account.Name, "linked", null));
      if (live != null && live.SignedIn) {
        var signOut = new Btn("Sign out", false) { HorizontalAlignment = HorizontalAlignment.Left };
        signOut.Click = () => DoSignOut();
        content.Children.Add(signOut);
      }
      var locked = Locked();
      // The message is grey when the only problem is an unlinked account or a known downtime, and
      // red otherwise.
      if (locked != null && statusKnown) Say(locked, live != null && live.HasDiscord && !live.DiscordLinked || (live == null && downtime != null));
    }

    /// <summary>
    /// Adds one Discord status row chosen in priority order: busy, unknown status, no Discord
    /// check, allowed, unlinked, unknown result, missing role. It adds nothing when neither the
    /// launcher nor the server requires Discord.
    /// </summary>
    void DiscordRows() {
      if (!Program.RequireDiscord && (live == null || !live.DiscordRequired)) return;
      bool known = statusKnown && live != null && live.HasDiscord;
      string name = known && live.DiscordName != "" ? "Discord: " + live.DiscordName : "Discord account";
      if (roleBusy) content.Children.Add(Ui.Row("dot", name, "checking current roles...", null));
      else if (!statusKnown) content.Children.Add(Ui.Row("dot", "Discord role", "checking", null));
      else if (!known) content.Children.Add(Ui.Row("warn", "Discord role", "can't be checked right now", null));
      else if (live.DiscordAllowed) content.Children.Add(Ui.Row("ok", name, live.DiscordRequired ? "role verified" : "not needed on this server", null));
      else if (!live.DiscordLinked) content.Children.Add(Ui.Row("dot", name, "not linked", Ui.White));
      else if (live.DiscordReason == "unknown") content.Children.Add(Ui.Row("warn", name, "couldn't check the role", null));
      else content.Children.Add(Ui.Row("fail", name, "role missing", null));

      // When unlocked, the button keeps the default enabled "Continue".
      if (Locked() == null) return;
      next.Enabled = statusKnown;
      next.Text = !statusKnown ? "Checking" : known && !live.DiscordLinked ? "Link Discord" : "Check again";
      // Switching accounts is offered only after a linked account got a definite answer, not an
      // "unknown" one.
      if (known && live.DiscordLinked && live.DiscordReason != "unknown") {
        var other = new Btn("Use another Discord account", false) { HorizontalAlignment = HorizontalAlignment.Left, Margin = Ui.Th(0, 0, 0, 8) };
        other.Click = () => DoDiscordLink();
        other.Enabled = !roleBusy && !signInBusy;
        content.Children.Add(other);
      }
      // A running check or sign-in overrides the labels above and disables the button.
      if (roleBusy || signInBusy) {
        next.Enabled = false;
        next.Busy = true;
        next.Text = roleBusy ? "Checking role..." : "Waiting for browser...";
      }
    }

    /// <summary>
    /// The guard stops overlapping role checks, links or sign-outs, and any work after the window
    /// has closed.
    /// </summary>
    async void DoCheckRole() {
      if (roleBusy || signInBusy || closed) return;
      roleBusy = true;
      statusEpoch++;
      // Re-showing while roleBusy is true makes DiscordRows show the "checking current roles" row.
      if (step == Account) Show(Account);
      if (step == Membership) Show(Membership);
      if (step == Account) { next.Enabled = false; next.Busy = true; next.Text = "Checking role..."; }
      Say("Checking your current Discord roles...", true);
      // The 400 ms delay starts before the request and is awaited after it, so the checking state
      // stays visible at least that long even on a fast reply.
      var feedback = Task.Delay(400);
      SignInResult result;
      try {
        var ini = Installer.LauncherIniText(game == null ? "" : game.Dir);
        result = await Task.Run(() => { Api.Configure(ini); return Api.CheckDiscord(); });
        await feedback;
      } catch { result = new SignInResult { Error = "Couldn't complete the role check. Please try again." }; }
      finally { roleBusy = false; next.Busy = false; }
      if (closed) return;
      // A status in the reply means the server answered, so the indicator turns green before the
      // status is applied.
      if (result.Status != null) { srvDot.Fill = Ui.Green; srvText.Text = "FENDANIX servers online"; ApplyStatus(result.Status); }
      if (step == Membership) { Show(Membership); if (result.Error != null) Say(result.Error, false); }
      if (step == Account) {
        Show(Account);
        if (result.Error != null) Say(result.Error, false);
        else if (live != null && live.DiscordAllowed) Say("Role verified. You're ready to continue.", true);
        else Say(Locked() ?? "Role checked.", false);
      }
    }

    /// <summary>
    /// The callback passed to DiscordLink turns true as soon as any Show bumps token.
    /// </summary>
    async void DoDiscordLink() {
      if (signInBusy || roleBusy) return;
      signInBusy = true;
      var mine = token;
      statusEpoch++;
      next.Enabled = false; next.Busy = true; next.Text = "Waiting for Discord";
      Say("Finish on the Discord page that opened in your browser. No password is typed in the launcher.", true);
      var result = await Task.Run(() => Api.DiscordLink(() => mine != token));
      signInBusy = false;
      next.Busy = false;
      // A returned status is applied even if the user navigated away; only the page rebuild is
      // skipped.
      if (result.Status != null) { live = result.Status; ShowStats(); }
      if (mine != token) return;
      // Brings the window forward after the user finishes in the browser.
      Activate();
      Show(Account);
      if (result.Error != null) Say(result.Error, false);
    }

    /// <summary>
    /// Friends and social data are cleared before the request, so none of the old account's data
    /// stays visible.
    /// </summary>
    async void DoSignOut() {
      if (roleBusy || signInBusy) return;
      friendsView.Reset();
      social.Reset();
      statusEpoch++;
      signInBusy = true;
      next.Enabled = false;
      next.Busy = true;
      next.Text = "Signing out...";
      StatusInfo after = null;
      try { after = await Task.Run(() => { Api.SignOut(); return Api.Status(); }); }
      finally { signInBusy = false; next.Busy = false; }
      if (closed) return;
      // Reset again after the await, so social is empty when the signed-out status is applied.
      social.Reset();
      ApplyStatus(after);
      Show(Account);
    }

    /// <summary>
    /// Scans on a worker thread. The current game is kept if set; otherwise the first install from
    /// the preferred platform is used, falling back to the first found. With Steam and Epic copies
    /// and platform set to Epic, the Epic copy is checked.
    /// </summary>
    async void BuildFind() {
      Head("Find your NBA 2K21", "Looks in your Epic and Steam libraries, then checks it's a complete, unmodified retail copy.", "", "");
      next.Text = "Use this install";
      next.Enabled = false;
      content.Children.Add(Ui.Row("dot", "Looking for NBA 2K21", "working", null));
      var mine = token;
      var chosen = game;
      var want = platform;
      var done = await Task.Run(() => {
        var installs = GameFinder.FindAll();
        if (chosen == null) chosen = installs.FirstOrDefault(x => x.Store == want) ?? installs.FirstOrDefault();
        bool ok = false;
        var lines = chosen == null ? new List<Line>() : InstallCheck.Run(chosen, out ok);
        return Tuple.Create(chosen, lines, ok, installs);
      });
      // The page was left or rebuilt during the scan, so these results are dropped.
      if (mine != token) return;
      game = done.Item1;
      checkOk = done.Item3;

      content.Children.Clear();
      if (game == null) content.Children.Add(Ui.Row("fail", "NBA 2K21 wasn't found in your Epic or Steam library. Choose its folder below", "not found", null));
      else { content.Children.Add(Ui.Row("ok", game.StoreName + ": " + game.Dir, "found", null)); foreach (var l in done.Item2) content.Children.Add(Ui.Row(l.State, l.Text, l.Note, null)); }
      // Offers every other found copy. Folders are compared case-insensitively and ignoring a
      // trailing backslash, so "C:\Games\NBA 2K21\" matches "c:\games\nba 2k21".
      foreach (var other in done.Item4) if (game == null || !string.Equals(other.Dir.TrimEnd('\\'), game.Dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
        var pick = other;
        var use = new Btn("Use the " + other.StoreName + " copy instead", false) { HorizontalAlignment = HorizontalAlignment.Left, Margin = Ui.Th(0, 2, 0, 0) };
        // checkOk is reset so Continue stays disabled until Show(Find) re-checks the newly chosen
        // copy.
        use.Click = () => { game = pick; checkOk = false; Show(Find); };
        content.Children.Add(use);
      }

      var browse = new Btn("Choose the game folder", false) { HorizontalAlignment = HorizontalAlignment.Left, Margin = Ui.Th(0, 2, 0, 0) };
      browse.Click = () => BrowseForGame();
      content.Children.Add(browse);
      GroupRows();
      next.Enabled = game != null && checkOk;
      // A found but failing copy explains why Continue is disabled.
      if (game != null && !checkOk) Say("FENDANIX only works with a clean retail copy from Epic or Steam. Use Verify files in the store, then come back.", false);
    }

    void BrowseForGame() {
      using (var d = new Forms.OpenFileDialog()) {
        d.Title = "Open your NBA 2K21 folder and pick NBA2K21.exe";
        d.Filter = "NBA 2K21 (NBA2K21.exe)|NBA2K21.exe";
        d.CheckFileExists = true;
        var guesses = new[] { game != null ? game.Dir : null, @"C:\Program Files\Epic Games", @"C:\Program Files (x86)\Steam\steamapps\common" };
        // The first guess that exists becomes the dialog's starting folder.
        foreach (var g in guesses) if (!string.IsNullOrEmpty(g) && Directory.Exists(g)) { d.InitialDirectory = g; break; }
        if (d.ShowDialog() != Forms.DialogResult.OK) return;
        // FromFolder gets the chosen exe path; null means it wasn't accepted as the game.
        var picked = GameFinder.FromFolder(d.FileName);
        if (picked == null) { Say("That isn't NBA2K21.exe. Open the NBA 2K21 folder and pick NBA2K21.exe.", false); return; }
        game = picked;
        checkOk = false;
        Show(Find);
      }
    }

    /// <summary>
    /// Turns an Installer file status into a row note; any status not listed, including a missing
    /// file, reads "will be added".
    /// </summary>
    static string FileNote(string status) {
      switch (status) {
        case "current": return "installed";
        case "old": return "will be updated";
        case "foreign": return "another mod's file";
        default: return "will be added";
      }
    }

    void BuildInstall() {
      Head("Install FENDANIX files", "Four files are added to the game folder. No game file is changed. You can remove them any time from Settings.", "", "");
      if (game == null) { Show(Find); return; }

      // names and notes are parallel arrays matched by index.
      var names = new[] { "winmm.dll", "xinput1_3.dll", "tbcdn.bin", "fendanix.ini" };
      var notes = new[] { "FENDANIX redirect", "controller support", "FENDANIX pictures and player icons", "server address and certificate pin" };
      for (int i = 0; i < names.Length; i++) {
        var st = Installer.FileStatus(game.Dir, names[i]);
        // Row icon: "current" is ok, "foreign" fails, anything else is a pending dot.
        content.Children.Add(Ui.Row(st == "current" ? "ok" : st == "foreign" ? "fail" : "dot", names[i] + " (" + notes[i] + ")", FileNote(st), null));
      }
      foreach (var pack in Installer.OldPacks) if (File.Exists(System.IO.Path.Combine(game.Dir, pack)))
        content.Children.Add(Ui.Row("dot", pack + " (older FENDANIX pictures, now in tbcdn.bin)", "will be removed", null));

      var overall = Installer.Overall(game.Dir);
      next.Text = overall == "current" ? "Continue" : overall == "old" ? "Update" : "Install";

      // PayloadProblem is asked only when the payload exists. The checks below go in order
      // (missing payload, mismatched bundle file, foreign file, already current), and each stops
      // the page.
      var bundle = Installer.PayloadPresent() ? Installer.PayloadProblem(Paths.Payload) : null;
      if (!Installer.PayloadPresent()) { next.Enabled = false; Say("The launcher's payload folder is missing. Download the launcher again.", false); return; }
      if (bundle != null) { next.Enabled = false; Say(bundle + " in the launcher's payload folder is not the file this launcher was built with, so nothing will be installed. Download the launcher again from the FENDANIX Discord.", false); return; }
      if (overall == "foreign") { next.Enabled = false; Say("Another mod's file is in the game folder. FENDANIX won't overwrite it. Remove it yourself if you're sure, then reopen this step.", false); return; }
      if (overall == "current") {
        var ok = Ui.T("All four files are already in " + game.Dir + " and match this launcher.", 12, Ui.Mut, false);
        ok.Margin = Ui.Th(2, 0, 0, 8);
        content.Children.Add(ok);
        var again = new Btn("Install again", false) { HorizontalAlignment = HorizontalAlignment.Left };
        again.Click = () => RunInstall(true);
        content.Children.Add(again);
        return;
      }
      // A running game only warns here; RunInstall checks again before copying.
      if (Game.Running()) Say("NBA 2K21 is running. Close it before installing.", false);
    }

    void DoInstall() {
      if (game == null) { Show(Find); return; }
      // Files already current skip straight to the test.
      if (Installer.Overall(game.Dir) == "current") { Show(Test); return; }
      RunInstall(false);
    }

    /// <summary>
    /// Re-checks the lock, game and running state, installs, then reads the folder back through
    /// Overall to verify. Show(Install) runs before Say so the message lands on the rebuilt page
    /// rather than being cleared by it.
    /// </summary>
    void RunInstall(bool again) {
      if (Locked() != null) { Show(Account); return; }
      if (game == null) { Show(Find); return; }
      if (Game.Running()) { Say("NBA 2K21 is running. Close it before installing.", false); return; }
      var error = Installer.Install(game.Dir);
      var verified = error == null && Installer.Overall(game.Dir) == "current";
      Show(Install);
      if (error != null) { Say(error, false); return; }
      if (!verified) { Say("The files were copied but don't match when read back. Try again, or check your antivirus didn't remove them.", false); return; }
      // "h:mm tt" prints a time like "3:07 PM".
      Say((again ? "Installed again" : "Installed") + " and checked at " + DateTime.Now.ToString("h:mm tt") + ": all four files are in the game folder. No game file was changed.", true);
    }

    async void RemoveHub() {
      if (!await Ask("Remove TB Hub from this PC?",
          "FENDANIX's files come out of your game folder, you are signed out, and TB Hub's shortcuts, settings and logs are deleted. Your game and saves are not touched. Afterwards, delete TB Hub.exe yourself to finish.",
          "Remove TB Hub", "Cancel")) return;
      // A failure to remove the game files stops everything before sign-out.
      if (game != null) {
        var error = Installer.Remove(game.Dir);
        if (error != null) { Say(error, false); return; }
      }
      // Sign-out and shortcut failures are swallowed so the rest of the removal still runs.
      try { await Task.Run(() => { Api.SignOut(); }); } catch {}
      try { LauncherShortcuts.RemoveAll(Assembly.GetExecutingAssembly().Location); } catch {}
      // Settings and logs go once this process has closed, or Windows keeps the files.
      var data = Paths.DataDir;
      // The folder path is copied to a local before the Exit handler is registered, and delete
      // errors there are ignored.
      Application.Current.Exit += delegate { try { if (Directory.Exists(data)) Directory.Delete(data, true); } catch {} };
      await ShowCard("TB Hub is removed", "The FENDANIX files, your sign-in and TB Hub's shortcuts are gone, and its settings go when it closes. Delete TB Hub.exe (where you saved it) to finish.", Ui.Green, "Close TB Hub", true, null, false);
      Application.Current.Shutdown();
    }

    async void RemoveFiles() {
      if (game == null) { Say("No game folder is selected yet.", false); return; }
      if (!await Ask("Remove FENDANIX files?",
          "FENDANIX's files come out of " + game.Dir + ". The game goes back to exactly how it was; your saves are not touched.",
          "Remove files", "Cancel")) return;
      var error = Installer.Remove(game.Dir);
      // Marks setup as not done and pulls maxReached back to Install even when Remove reported an
      // error, so the rail no longer treats later steps as reached.
      Config.Set("done", "0");
      if (maxReached > Install) maxReached = Install;
      Show(Install);
      if (error != null) Say(error, false); else Say("Removed. The game is exactly as before.", true);
    }

    /// <summary>
    /// Tests using the ini that is active in the game folder. A null public status gives SelfTest
    /// an empty server list.
    /// </summary>
    async void BuildTest() {
      Head("Connection test", "Checks that this PC can reach the FENDANIX server.", "", "");
      content.Children.Add(Ui.Row("dot", "Testing the connection", "working", null));
      next.Enabled = false; next.Busy = true; next.Text = "Testing...";
      var mine = token;
      var ini = Installer.ActiveIniText(game == null ? "" : game.Dir);
      var lines = await Task.Run(() => { Api.Configure(ini); var s = Api.PublicStatus(); return SelfTest.Run(ini, s == null ? new List<ParkInfo>() : s.Servers); });
      if (mine != token) return;
      next.Busy = false; next.Enabled = true; next.Text = "Continue";
      // Stored in fields so Copy report uses the last completed test, not one still running.
      testLines = lines; testIni = ini;

      content.Children.Clear();
      foreach (var l in lines) content.Children.Add(Ui.Row(l.State, l.Text, l.Note, null));
      GroupRows();
      var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = Ui.Th(0, 2, 0, 0) };
      var retest = new Btn("Run again", false) { Margin = Ui.Th(0, 0, 8, 0) };
      // Run again shows Test, which rebuilds it and runs a fresh test.
      retest.Click = () => Show(Test);
      var copy = new Btn("Copy report", false);
      copy.Click = () => { try { System.Windows.Clipboard.SetText(SelfTest.Report(testIni, testLines)); Say("Report copied. Paste it to whoever runs your server.", true); } catch { Say("Couldn't copy the report. Try again.", false); } };
      actions.Children.Add(retest);
      actions.Children.Add(copy);
      content.Children.Add(actions);
      // Failures only warn; Continue stays enabled.
      if (lines.Any(l => l.State == "fail")) Say("Something failed. You can still continue, but the game may not connect.", false);
    }
  }
}
#pragma warning restore 4014
