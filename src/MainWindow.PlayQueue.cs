/*
 * Builds the launcher's controller-test and Play steps and runs the server queue that ends in
 * starting the game. BuildPad creates the button chips and stick dots once, and UpdatePad repaints
 * them from Pads.Read on each padTimer tick. BuildPlay shows status rows and picks a default park
 * from the live roster: it keeps parks within 15 ms of the best ping, then takes the one with the
 * most players or the shortest line. DoPlay sets the queue fields and starts PollQueue, which asks
 * Api.PreparePlay for a slot and passes an admitted result to StartPreparedGame. queueEpoch rises
 * on every join and leave, so awaited results from an older attempt are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace FENDANIX {
internal partial class MainWindow : Window { 
    /// <summary>
    /// Builds the controller step. The three status text blocks are taken from the row's grid by
    /// child index 0, 1 and 2, so they depend on the child order that Ui.Row produces. The step
    /// ends by painting once and starting padTimer, whose ticks call UpdatePad.
    /// </summary>
    void BuildPad()
    {
        Head("Controller test", "Press buttons and move the sticks to check your controller. Playing on keyboard? Continue.", "", "");
        var row = Ui.Row("dot", "No controller found", "plug one in and press a button", null);
        var rp = (Grid)row.Child;
        padIcon = (TextBlock)rp.Children[0];
        padName = (TextBlock)rp.Children[1];
        padNote = (TextBlock)rp.Children[2];
        content.Children.Add(row);
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 8, Margin = Ui.Th(-3, 0, -3, 6) };
        // Chip i pairs with s.Buttons[i] and s.Labels[i] in UpdatePad, so both arrays hold exactly
        // 16 entries.
        padChips = new Border[16];
        padChipText = new TextBlock[16];
        for (int i = 0; i < 16; i++)
        {
            padChipText[i] = Ui.T(Pads.XboxLabels[i], 12, Ui.Sub, false);
            padChipText[i].HorizontalAlignment = HorizontalAlignment.Center;
            padChipText[i].TextWrapping = TextWrapping.NoWrap;
            padChips[i] = new Border
            {
                Child = padChipText[i],
                Margin = new Thickness(3),
                Padding = Ui.Th(0, 6, 0, 6),
                CornerRadius = new CornerRadius(6),
                Background = Ui.Glass,
                BorderBrush = Ui.GlassEdge,
                BorderThickness = new Thickness(1)
            };
            grid.Children.Add(padChips[i]);
        }
        content.Children.Add(grid);
        // Sticks side by side: a live dot in two circles.
        var row2 = new DockPanel { Margin = Ui.Th(0, 0, 0, 10) };
        // Stick hands back each dot's transform, kept in stickL and stickR so UpdatePad can move
        // the dot without searching the tree.
        var left = Stick(out stickL);
        var right = Stick(out stickR);
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(right, Dock.Left);
        row2.Children.Add(left);
        row2.Children.Add(right);
        var says = Ui.T("PlayStation controller: plug it in by USB or Bluetooth. Close DS4Windows if you use it.", 12, Ui.Sub, false);
        says.TextWrapping = TextWrapping.Wrap;
        row2.Children.Add(says);
        content.Children.Add(row2);
        // The four families we built a profile for.
        string[] names = { "Xbox One, Series X|S, 360", "PS5 DualSense", "PS4 DualShock 4", "Switch Pro and others" };
        var sup = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = Ui.Th(-3, 0, -3, 0) };
        padSup = new Border[4];
        for (int i = 0; i < 4; i++)
        {
            var c = new StackPanel();
            var n = Ui.T(names[i], 12, Ui.White, false);
            n.TextWrapping = TextWrapping.NoWrap;
            n.TextTrimming = TextTrimming.CharacterEllipsis;
            c.Children.Add(n);
            // The first three cards (i < 3) read "supported" in green, and the last reads "not
            // tested".
            var s = Ui.T(i < 3 ? "supported" : "not tested", 11.5, i < 3 ? Ui.Green : Ui.Mut, false);
            c.Children.Add(s);
            padSup[i] = new Border
            {
                Child = c,
                Margin = new Thickness(3),
                Padding = Ui.Th(10, 7, 10, 7),
                CornerRadius = new CornerRadius(6),
                Background = Ui.SoftGlass,
                BorderBrush = Ui.GlassEdge,
                BorderThickness = new Thickness(1)
            };
            sup.Children.Add(padSup[i]);
        }
        content.Children.Add(sup);
        // Paints straight away so the step does not show placeholder values until the first timer
        // tick.
        UpdatePad();
        padTimer.Start();
    }
    /// <summary>
    /// Builds a 56 px ring with a 14 px dot centred in it. An axis value of 1 times the factor of
    /// 18 used in UpdatePad moves the dot 18 px, which keeps it inside the ring (28 − 7 = 21 px of
    /// room).
    /// </summary>
    static UIElement Stick(out System.Windows.Media.TranslateTransform move)
    {
        move = new System.Windows.Media.TranslateTransform();
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 14,
            Height = 14,
            Fill = Ui.White,
            RenderTransform = move
        };
        return new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28),
            Margin = Ui.Th(0, 0, 12, 0),
            Background = Ui.SoftGlass,
            BorderBrush = Ui.Control,
            BorderThickness = new Thickness(1),
            Child = dot
        };
    }
    void UpdatePad()
    {
        // Only redraws while the controller step (Pad) is shown and its chips exist. Otherwise timer
        // ticks do nothing.
        if (step != Pad || padChips == null)
        {
            return;
        }
        var s = Pads.Read();
        Ui.Mark(padIcon, s.Connected ? "ok" : "dot");
        padName.Text = s.Connected ? s.Name : "No controller found";
        // There are three notes: not connected, connected and supported, or connected but not
        // tested.
        padNote.Text = !s.Connected ? "plug one in and press a button" : s.Supported ? "connected, supported" : "connected, not tested";
        for (int i = 0; i < 16; i++)
        {
            // A chip lights only when a pad is connected and its button is down. The label follows
            // s.Labels, so the chips show names for the connected kind of pad.
            bool on = s.Connected && s.Buttons[i];
            padChipText[i].Text = s.Labels[i];
            padChipText[i].Foreground = on ? Ui.Ink : Ui.Sub;
            padChips[i].Background = on ? Ui.White : Ui.Glass;
            padChips[i].BorderBrush = on ? Ui.White : Ui.GlassEdge;
        }
        // Each axis is scaled by 18 px and moves the dot away from the ring's centre.
        stickL.X = s.LX * 18;
        stickL.Y = s.LY * 18;
        stickR.X = s.RX * 18;
        stickR.Y = s.RY * 18;
        for (int i = 0; i < 4; i++)
        {
            // Outlines the family card that matches the connected pad, and only while one is
            // connected.
            bool mine = s.Connected && SupKinds[i] == s.Kind;
            padSup[i].BorderBrush = mine ? Ui.White : Ui.GlassEdge;
            padSup[i].Background = mine ? Ui.SelectedGlass : Ui.SoftGlass;
        }
    }
    /// <summary>
    /// Rebuilds the Play step. With no game folder, it disables Play, shows the folder row and
    /// returns before the park picker or queue view is touched. Otherwise it adds status notes,
    /// decides whether a link code is needed, refreshes the picker and switches between the idle
    /// look and the queued look.
    /// </summary>
    void BuildPlay()
    {
        Head("Ready to play", "Play joins the server queue. The game opens automatically after a slot is confirmed.", "", "");
        next.Text = "Play";
        content.Children.Add(hero);
        playNotes.Children.Clear();
        homeFoot.Child = Tiles();
        if (game == null)
        {
            next.Enabled = false;
            playNotes.Children.Add(NoGameRow());
            ShowEvent(null);
            ShowServerBox();
            return;
        }
        // Installer.Overall returns "current", "none" or some other state, and any other state is
        // shown as "need an update".
        string state = Installer.Overall(game.Dir);
        // FENDANIX's monthly pause takes precedence over an ordinary update note.
        if (downtime != null)
        {
            playNotes.Children.Add(DowntimeRow());
        }
        else if (state != "current")
        {
            playNotes.Children.Add(HomeRow("warn", "FENDANIX files", state == "none" ? "not installed" : "need an update"));
        }
        // needLink is set only when there is no downtime and a roster exists, and then only if
        // there is no account or the account's platform differs from the store. In that case it is
        // true if some account is present or the store is steam. For example, signed out with an
        // Epic install gives false, and a Steam account with an Epic install gives true, which
        // shows the code box.
        bool needLink = false;
        if (downtime == null && live != null && (live.Account == null || live.Platform != game.Store))
        {
            needLink = live.Account != null || game.Store == "steam";
        }
        // A Steam install that needs a link gets a sign-in note instead of the code box.
        if (needLink && game.Store == "steam")
        {
            playNotes.Children.Add(HomeRow("dot", "FENDANIX account", "sign in from the account menu"));
        }
        // The code box is the only thing left in Play for store accounts.
        linkPart.Visibility = needLink && game.Store != "steam" ? Visibility.Visible : Visibility.Collapsed;
        RefreshParkPicker();
        // The queued headline replaces the one set at the top of this method.
        if (queued)
        {
            Head("Waiting to play", "Keep the launcher open. The game will start automatically when your slot is ready.", "", "");
            next.Text = "Leave queue";
            next.Look("leave");
            RefreshQueueText();
            QueueLook(true);
            ShowEvent(SkipCard());
        }
        else
        {
            QueueLook(false);
            ShowEvent(null);
        }
        // Recorded on every Play build, so "done" is 1 only while the files are current.
        Config.Set("done", state == "current" ? "1" : "0");
    }
    /// <summary>
    /// The window text is computed from the clock at build time and stays the same until the step
    /// is rebuilt.
    /// </summary>
    Border DowntimeRow()
    {
        // Title row from the normal state builder, with the exact monthly
        // window added as a second line. No separate alert chrome.
        var row = HomeRow("warn", downtime.Title, "");
        var child = row.Child;
        // The row's content is detached first because a WPF element can have only one parent, and
        // it could not be added to the stack while still inside the row.
        row.Child = null;
        var window = Ui.T(downtime.Note(DateTime.UtcNow), 12, Ui.Mut, false);
        window.TextWrapping = TextWrapping.Wrap;
        window.Margin = Ui.Th(24, 3, 0, 0);
        var stack = new StackPanel();
        stack.Children.Add(child);
        stack.Children.Add(window);
        row.Child = stack;
        return row;
    }
    /// <summary>
    /// Narrows the standard Ui.Row into a left-aligned note at most 350 px wide.
    /// </summary>
    static Border HomeRow(string state, string text, string note)
    {
        var b = Ui.Row(state, text, note, null);
        b.MaxWidth = 350;
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.Padding = Ui.Th(12, 6, 12, 7);
        b.Margin = Ui.Th(0, 10, 0, 0);
        b.CornerRadius = new CornerRadius(10);
        return b;
    }
    /// <summary>
    /// The folder button goes into column 2 of the row's grid. Clicking it clears the game and
    /// checkOk before going to Find.
    /// </summary>
    Border NoGameRow()
    {
        var b = HomeRow("fail", "No game folder yet", "");
        var grid = (Grid)b.Child;
        foreach (var tx in grid.Children.OfType<TextBlock>())
        {
            tx.TextWrapping = TextWrapping.NoWrap;
            tx.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        var choose = new Btn("Choose game folder", false) { Padding = Ui.Th(11, 3, 11, 3), Margin = Ui.Th(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        choose.Click = delegate
        {
            game = null;
            checkOk = false;
            // Choosing a new folder lowers the furthest reached step to Find, so the steps after it
            // must be passed again.
            if (maxReached > Find)
            {
                maxReached = Find;
            }
            Show(Find);
        };
        Grid.SetColumn(choose, 2);
        grid.Children.Add(choose);
        b.Padding = Ui.Th(12, 4, 4, 4);
        return b;
    }
    /// <summary>
    /// Removes e only when its parent is a Panel. Elements held by a Border or a content control
    /// are left where they are.
    /// </summary>
    static void Detach(FrameworkElement e)
    {
        var p = e.Parent as Panel;
        if (p != null)
        {
            p.Children.Remove(e);
        }
    }
    /// <summary>
    /// Returns null when there is no roster or no park has the selected id.
    /// </summary>
    ParkInfo SelectedPark()
    {
        return live == null || live.Servers == null ? null : live.Servers.Find(delegate(ParkInfo s) { return s.Id == selectedServer; });
    }
    /// <summary>
    /// Parks on the same host share that host's lowest measured ping (compared ignoring case). For
    /// example, two parks on one host with pings 40 and −1 both report 40. With no host, a park
    /// reports its own ping, and −1 means not measured.
    /// </summary>
    int HostPing(ParkInfo p)
    {
        if (p.Host == "")
        {
            return p.Ping;
        }
        var pings = live.Servers.Where(s => s.Ping >= 0 && string.Equals(s.Host, p.Host, StringComparison.OrdinalIgnoreCase)).Select(s => s.Ping).ToList();
        return pings.Count > 0 ? pings.Min() : -1;
    }

    /// <summary>
    /// Looks only at online parks that are not full. If any have a measured ping, only those within
    /// 15 ms of the best are kept: pings 30, 44 and 50 keep 30 and 44. From those it picks the park
    /// with the most players. With no measured ping at all, every open park competes.
    /// </summary>
    ParkInfo BestOpen()
    {
        var open = live.Servers.Where(s => s.Online && !s.Full).ToList();
        var measured = open.Where(s => HostPing(s) >= 0).ToList();
        if (measured.Count > 0)
        {
            int best = measured.Min(s => HostPing(s));
            open = measured.Where(s => HostPing(s) <= best + 15).ToList();
        }
        return open.OrderByDescending(s => s.Players).FirstOrDefault();
    }
    /// <summary>
    /// Uses the same 15 ms cut but also allows full parks and picks the shortest waiting line. It
    /// is only reached when no open park exists.
    /// </summary>
    ParkInfo BestLine()
    {
        var online = live.Servers.Where(s => s.Online).ToList();
        var measured = online.Where(s => HostPing(s) >= 0).ToList();
        if (measured.Count > 0)
        {
            int best = measured.Min(s => HostPing(s));
            online = measured.Where(s => HostPing(s) <= best + 15).ToList();
        }
        return online.OrderBy(s => s.Waiting).FirstOrDefault();
    }
    // "As fast" is the same test everywhere: created by the same operator,
    // or within 15 ms on this same connection.
    bool AsFast(ParkInfo a, ParkInfo than)
    {
        return (a.Host != "" && string.Equals(a.Host, than.Host, StringComparison.OrdinalIgnoreCase))
            || (HostPing(a) >= 0 && HostPing(than) >= 0 && HostPing(a) <= HostPing(than) + 15);
    }
    /// <summary>
    /// Chooses selectedServer in this order: the saved or explicit choice, the server-marked Chosen
    /// park, BestOpen, then BestLine. A missing roster clears the choice, and a queue that is
    /// already fixed to a server is left alone.
    /// </summary>
    void ChooseDefaultPark()
    {
        if (live == null)
        {
            return;
        }
        if (live.Servers == null)
        {
            selectedServer = null;
            parkSelectionExplicit = false;
            return;
        }
        if (queued && queueServer != null)
        {
            // Switching servers goes through SelectPark.
            return;
        }
        // The saved park is used only if it appears in the current roster, and it then counts as
        // the player's explicit choice.
        if (!parkSelectionExplicit && Config.Get("park", "") is string saved && saved != "" && live.Servers.Exists(s => s.Id == saved))
        {
            // Remember the player's own open choice across launcher updates and
            // refreshes. The first time this Windows account uses FENDANIX, no
            // choice is saved and Auto Fill recommends normally.
            selectedServer = saved;
            parkSelectionExplicit = true;
        }
        if (parkSelectionExplicit)
        {
            if (SelectedPark() != null)
            {
                // Verified: the id exists in a successful roster fetch.
                pickMisses = 0;
                pickSeen = live;
                return;
            }
            // Misses are counted once for each new roster object, so repeated calls on the same
            // fetch do not add up. After PickGoneAfter fetches in a row without the id, the choice
            // is dropped and an automatic pick follows.
            if (pickSeen != live)
            {
                pickSeen = live;
                pickMisses++;
            }
            if (pickMisses < PickGoneAfter)
            {
                return; // not verified missing yet; keep the player's choice
            }
            pickMisses = 0;
            parkSelectionExplicit = false;
            selectedServer = null;
        }
        var current = SelectedPark();
        // While a play request is running and the server marks no Chosen park, an existing pick is
        // kept rather than changed mid-request.
        if (current != null && live.Servers.Find(s => s.Chosen) == null && playBusy)
        {
            return;
        }
        // The result is null only when the roster has no online park.
        var best = live.Servers.Find(s => s.Chosen) ?? BestOpen() ?? BestLine();
        selectedServer = best == null ? null : best.Id;
    }

    /// <summary>
    /// Offline parks show no ping, even if their host was measured through another park.
    /// </summary>
    int ShownPing(ParkInfo p)
    {
        return p.Online ? HostPing(p) : -1;
    }

    /// <summary>
    /// Returns a warning only when the friend's region is clearly worse. That means the overall
    /// fastest park is elsewhere and the region's best ping is at least FarMs or more than
    /// FarExtraMs above the overall best. It returns null with no region, no roster or no measured
    /// park in that region.
    /// </summary>
    string FarRegionNote(string region)
    {
        if (string.IsNullOrEmpty(region) || live == null || live.Servers == null)
        {
            return null;
        }
        var measured = live.Servers.Where(p => ShownPing(p) >= 0).ToList();
        var there = measured.Where(p => p.Region == region).ToList();
        if (measured.Count == 0 || there.Count == 0)
        {
            return null;
        }
        var away = measured.OrderBy(ShownPing).First();
        var fastestThere = there.OrderBy(ShownPing).First();

        int thereMs = ShownPing(fastestThere), awayMs = ShownPing(away);
        if (away.Region == region || (thereMs < FarMs && thereMs <= awayMs + FarExtraMs))
        {
            return null;
        }
        return "Your friend is on " + fastestThere.Name + ": about " + thereMs + " ms from you (your fastest, "
            + away.Name + ", is " + awayMs + " ms). A high ping makes the game lag for you and everyone in it.";
    }

    /// <summary>
    /// Handles a park click. When queued, it asks for confirmation with queueTimer paused, so no
    /// poll runs while the dialog is open. The timer restarts only if the same attempt is still
    /// queued. It then leaves the line, saves the choice under "park" and rejoins at once.
    /// </summary>
    async void SelectPark(string id)
    {
        // Clicking the park that is already the explicit choice does nothing. An automatic pick
        // can still be clicked to make it explicit and save it.
        if (queueBusy || playBusy || closed || id == selectedServer && parkSelectionExplicit)
        {
            return;
        }
        var target = live == null || live.Servers == null ? null : live.Servers.Find(s => s.Id == id);
        if (target == null || !target.Online)
        {
            return;
        }
        bool wasQueued = queued;
        if (wasQueued)
        {
            int epoch = queueEpoch;
            queueTimer.Stop();
            bool ok;
            try
            {
                // confirmParkSwitch is used when it is set, and otherwise the ParkSwitchAsk prompt
                // is used.
                ok = await (confirmParkSwitch ?? new Func<string, Task<bool>>(ParkSwitchAsk))("Switch to " + target.Name + "? Your place in the current park's line will be lost.");
            }
            finally
            {
                if (queued && !closed && epoch == queueEpoch)
                {
                    queueTimer.Start();
                }
            }
            // A decline, a close, or a queue change made elsewhere during the prompt ends the
            // switch without leaving the line.
            if (!ok || closed || !queued || epoch != queueEpoch)
            {
                return;
            }
        }
        if (wasQueued)
        {
            LeaveQueue();
        }
        selectedServer = id;
        parkSelectionExplicit = true;
        Config.Set("park", id);
        Show(Play);
        if (wasQueued)
        {
            // The one in-step path: join the new park's line right away,
            // exactly where Play puts someone from this step.
            DoPlay();
        }
    }
    /// <summary>
    /// Marks a park as chosen without confirming, saving to Config, rebuilding the view or
    /// rejoining. It leaves the queue only when queued for a different park.
    /// </summary>
    void JoinPark(string id)
    {
        if (string.IsNullOrEmpty(id) || queueBusy || playBusy || closed || live == null || live.Servers == null)
        {
            return;
        }
        var target = live.Servers.Find(s => s.Id == id);
        if (target == null || !target.Online)
        {
            return;
        }
        if (queued && queueServer != id)
        {
            LeaveQueue();
        }
        selectedServer = id;
        parkSelectionExplicit = true;
    }
    /// <summary>
    /// Starts a queue attempt after checking, in order: busy flags, already queued, account lock,
    /// game folder, park, installed files and a running game. Each failed check redirects or
    /// explains and then returns.
    /// </summary>
    async void DoPlay()
    {
        if (playBusy || queueBusy || closed)
        {
            return;
        }
        if (queued)
        {
            Show(Play);
            return;
        }
        if (Locked() != null)
        {
            Show(Account);
            return;
        }
        if (game == null)
        {
            Show(Find);
            return;
        }
        ChooseDefaultPark();
        // With no roster yet, the park check is skipped and queueServer may stay null. PollQueue
        // fills it once a roster arrives.
        if (live != null && live.Servers != null && (SelectedPark() == null || !SelectedPark().Online))
        {
            Say("Select an online park before pressing Play.", false);
            return;
        }
        if (Installer.Overall(game.Dir) != "current")
        {
            Show(Install);
            Say("Install or update the FENDANIX files first.", false);
            return;
        }
        if (gameRunning())
        {
            Say("Close NBA 2K21 first, then press Play to join the queue. The game will open when your slot is ready.", true);
            return;
        }
        var targetGame = game;
        // Leave the wrong account before joining the queue.
        bool switchAccount = live != null && live.SignedIn && live.Platform != "discord"
            && targetGame.Store != "unknown" && live.Platform != targetGame.Store;
        if (switchAccount)
        {
            friendsView.Reset();
            social.Reset();
        }
        queueQuiet = false;
        // Milliseconds since the Unix epoch.
        lastPlayMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        queued = true;
        queueGame = targetGame;
        queueServer = selectedServer;
        queuePosition = 0;
        queueWaiting = -1;
        // The new epoch marks this attempt. Any await from an earlier attempt that finishes later
        // sees a different number and stops.
        queueEpoch += 1;
        var epoch = queueEpoch;
        fastTimer.Stop();
        queueTimer.Start();
        Show(Play);
        if (switchAccount)
        {
            // playBusy holds off PollQueue and other actions during sign-out, and the epoch check
            // afterwards drops this attempt if the queue was left meanwhile.
            playBusy = true;
            statusEpoch += 1;
            try
            {
                await Task.Run(delegate { Api.SignOut(); });
            }
            finally
            {
                playBusy = false;
            }
            if (!queued || closed || epoch != queueEpoch)
            {
                return;
            }
        }
        // Polls once right away instead of waiting for the first queueTimer tick.
        PollQueue();
    }
    /// <summary>
    /// Starts the game for an admitted result. It checks again for admission, current files and no
    /// running game, because time may have passed since the queue check. It prepares video
    /// settings, brings the window forward when coming from the queue, and starts fastTimer for six
    /// minutes unless the result kind is "none".
    /// </summary>
    void StartPreparedGame(GameInstall g, PlayResult result, bool fromQueue)
    {
        if (!result.Admitted)
        {
            Show(Play);
            Say("Waiting for the server to confirm your slot.", true);
            return;
        }
        string state = Installer.Overall(g.Dir);
        if (state != "current")
        {
            Show(Install);
            Say("Install or update the FENDANIX files first.", false);
            return;
        }
        if (gameRunning())
        {
            Show(Play);
            Say("NBA 2K21 is already running. Close it before starting again.", false);
            return;
        }
        // Prepare returns an extra message to append, or null when there is nothing to add.
        string heldBack = GameVideoSettings.Prepare(GameVideoSettings.PathForLaunch());
        if (fromQueue)
        {
            queueBalloon = true;
            if (tray != null)
            {
                tray.ShowBalloonTip(10000, "FENDANIX: your slot is ready", "Your game is starting. You have 5 minutes to join the server.", System.Windows.Forms.ToolTipIcon.Info);
            }
            Show();
            WindowState = WindowState.Normal;
            Activate();
            // Raising Topmost and restoring it at once brings the window to the front without
            // leaving it pinned above others.
            bool onTop = Topmost;
            Topmost = true;
            Topmost = onTop;
            Show(Play);
        }
        // Start the game only from the admitted result of this attempt.
        string error = startGame(g);
        if (error == null)
        {
            startingMs = DiscordPresence.NowMs();
        }
        Say(
            error ?? "Starting NBA 2K21 through " + g.StoreName + ". This can take a moment." + (fromQueue ? " Your slot is held for 5 minutes." : "") + (heldBack == null ? "" : " " + heldBack),
            error == null || g.LaunchUri == ""
        );
        if (result.Kind != "none")
        {
            fastUntil = DateTime.UtcNow.AddMinutes(6);
            fastTimer.Start();
        }
    }
    // Numbers and a two-tone progress line from the same queue main loop.
    void RefreshQueueText()
    {
        // If position is 0 or less, it shows "Checking...". For example, position 3 on park Alpha
        // with 7 waiting gives "You are #3 in line for Alpha (7 waiting)". An unknown waiting
        // count (−1) ends the line with ". Refreshing queue...". A park missing from the roster
        // gives the "Server full" wording.
        var s = live == null || live.Servers == null ? null : live.Servers.Find(p => p.Id == queueServer);
        queueText.Text = queuePosition <= 0
            ? "Checking your queue position..."
            : (s == null ? "Server full: you are #" : "You are #") + queuePosition + " in line"
                + (s == null ? "" : " for " + s.Name)
                + (queueWaiting >= 0 ? " (" + queueWaiting + " waiting)" : ". Refreshing queue...");
        // Shows an ellipsis character until a position is known.
        queueBig.Text = queuePosition > 0 ? "#" + queuePosition : "\u2026";
        DrawLine();
    }
    /// <summary>
    /// Does nothing unless queued or a play request is busy. Raising both epochs makes any pending
    /// poll or status fetch discard its result. The method does not rebuild the view, so callers
    /// follow it with Show. queueQuiet stays set for 3 minutes 15 seconds.
    /// </summary>
    void LeaveQueue()
    {
        if (!queued && !playBusy)
        {
            return;
        }
        queued = false;
        queueEpoch += 1;
        statusEpoch += 1;
        queueTimer.Stop();
        queueGame = null;
        queueServer = null;
        queuePosition = 0;
        queueWaiting = -1;
        queueQuiet = true;
        queueQuietUntil = DateTime.UtcNow.AddMinutes(3).AddSeconds(15);
    }

    /// <summary>
    /// A status-only refresh, skipped while another queue request holds queueBusy. Its result is
    /// dropped if the attempt changed during the fetch. The picker refreshes in finally even on
    /// early returns.
    /// </summary>
    async Task RefreshQueueStatus(int epoch)
    {
        if (!queued || queueBusy || closed)
        {
            return;
        }
        queueBusy = true;
        try
        {
            var fetched = await Task.Run(delegate { return Api.Status(); });
            if (!queued || closed || epoch != queueEpoch)
            {
                return;
            }
            if (fetched != null)
            {
                ApplyStatus(fetched);
            }
        }
        finally
        {
            queueBusy = false;
            RefreshParkPicker();
        }
    }

    /// <summary>
    /// One queue round. It fetches status, checks that the target park still exists, may move to an
    /// as-fast park, checks the game and files again, then asks PreparePlay. The result is handled
    /// in order: still queued, retry later, error (empty kind, which leaves the queue), or
    /// admitted, which starts the game. Exceptions keep the queue and only post a message.
    /// </summary>
    async void PollQueue()
    {
        if (!queued || closed || queueBusy || playBusy || roleBusy || signInBusy)
        {
            return;
        }
        // The epoch and game are captured here. After every await the attempt is checked again,
        // because the player may leave or rejoin while a request is in flight.
        int epoch = queueEpoch;
        GameInstall g = queueGame;
        queueBusy = true;
        statusEpoch += 1;
        try
        {
            StatusInfo fresh = await Task.Run(delegate { return Api.Status(); });
            if (!queued || closed || epoch != queueEpoch)
            {
                return;
            }
            if (fresh != null)
            {
                ApplyStatus(fresh);
            }
            if (!queued || closed || epoch != queueEpoch)
            {
                return;
            }
            if (fresh != null && fresh.Servers != null)
            {
                // Null when DoPlay ran before any roster was known.
                if (queueServer == null)
                {
                    ChooseDefaultPark();
                    queueServer = selectedServer;
                }
                var target = fresh.Servers.Find(s => s.Id == queueServer);
                if (target == null || !target.Online)
                {
                    LeaveQueue();
                    Show(Play);
                    Say(target == null ? "This park is no longer available. Select another park." : target.Name + " is offline. Select another park.", false);
                    return;
                }
                // Waited and still on the default? Check once more for a line
                // that is just as fast to play on, and move there on your own.
                var better = parkSelectionExplicit || target.Position <= 0 ? null : BestOpen();
                if (better != null && better.Id != queueServer && AsFast(better, target))
                {
                    queueServer = selectedServer = better.Id;
                    queuePosition = 0;
                    queueWaiting = -1;
                }
            }
            if (gameRunning())
            {
                LeaveQueue();
                Show(Play);
                Say("NBA 2K21 is already running. Close it and press Play again to wait for a server slot.", true);
                return;
            }
            if (Installer.Overall(g.Dir) != "current")
            {
                LeaveQueue();
                Show(Install);
                Say("Install or update the FENDANIX files first.", false);
                return;
            }
            // The request runs on the ticket of the platform it was queued for.
            var server = queueServer;
            // The server id is copied before the await so a later change to queueServer cannot
            // alter this request. The predicate lets PreparePlay stop once this attempt is gone.
            var result = await Task.Run(() => Api.PreparePlay(g.Dir, () => !queued || closed || epoch != queueEpoch, server));
            if (!queued || closed || epoch != queueEpoch)
            {
                return;
            }
            if (result.Status != null)
            {
                ApplyStatus(result.Status);
            }
            if (!queued || closed || epoch != queueEpoch)
            {
                return;
            }
            if (result.Queued)
            {
                queuePosition = result.Position;
                if (result.Waiting >= 0)
                {
                    queueWaiting = result.Waiting;
                }
                RefreshQueueText();
                if (step == Play)
                {
                    // Passes the server's error text to QueueWords only when a specific park was
                    // requested.
                    Say(QueueWords(server == null ? "" : result.Error), true);
                }
                return;
            }
            if (!result.Admitted && result.Retry)
            {
                Say("Waiting for your slot. Keeping your queue open and checking again in 15 seconds.", true);
                return;
            }
            if (result.Kind == "")
            {
                LeaveQueue();
                Show(Play);
                Say(result.Error, false);
                return;
            }
            // Clears the queue directly instead of calling LeaveQueue, so admission does not raise
            // statusEpoch or set queueQuiet.
            queued = false;
            queueEpoch += 1;
            queueTimer.Stop();
            queueGame = null;
            queueServer = null;
            StartPreparedGame(g, result, true);
        }
        catch
        {
            // Errors from an attempt that was already left or replaced are dropped silently.
            if (queued && !closed && epoch == queueEpoch)
            {
                Say("Connection interrupted. Retrying in 15 seconds.", true);
            }
        }
        finally
        {
            queueBusy = false;
            RefreshParkPicker();
        }
    }
    /// <summary>
    /// When the browser cannot be opened, the invite is shown in the message so it can be copied.
    /// </summary>
    void OpenDiscord()
    {
        string invite = DiscordInvite();
        if (!Ui.Open(invite))
        {
            Say("Couldn't open your browser. The invite is " + invite, false);
        }
    }
    /// <summary>
    /// Copying to the clipboard can throw, and that is treated as not copied. The invite opens
    /// either way, and the message changes with both outcomes.
    /// </summary>
    void ReportProblem()
    {
        bool copied = false;
        try
        {
            Clipboard.SetText(LauncherLog.Report(game == null ? "" : game.StoreName));
            copied = true;
        }
        catch
        {
        }
        string invite = DiscordInvite();
        bool opened = Ui.Open(invite);
        Say(copied
            ? "Report copied. Paste it in the FENDANIX Discord support channel" + (opened ? "." : ": " + invite)
            : "Couldn't copy the report. Send the launcher.log file from Logs instead.",
            copied);
    }
    /// <summary>
    /// Uses the discord value from the active INI only if it starts with one of the two Discord
    /// prefixes (ignoring case). Otherwise it uses the built-in invite. With no game, an empty
    /// folder is passed.
    /// </summary>
    string DiscordInvite()
    {
        string link = Ini.Get(Installer.ActiveIniText(game == null ? "" : game.Dir), "discord");
        return link.StartsWith("https://discord.gg/", StringComparison.OrdinalIgnoreCase)
            || link.StartsWith("https://discord.com/", StringComparison.OrdinalIgnoreCase)
            ? link : "https://discord.gg/fendanix";
    }
    // The roles the server says this person holds: the one running the game
    // (tier) and the memberships.
    static string Plain(string name)
    {
        // Lowercases and keeps only letters, digits and '+'. For example, "Play Now 1" becomes
        // "playnow1" and "TB+" becomes "tb+".
        return new string((name ?? "").ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == '+').ToArray());
    }
    /// <summary>
    /// Compares the normalized name against the tier and every membership, so spacing and case
    /// differences still match. It returns false when there is no live status.
    /// </summary>
    bool Holds(string role)
    {
        if (live == null)
        {
            return false;
        }
        string want = Plain(role);
        return Plain(live.DiscordTier) == want || live.Memberships.Exists(m => Plain(m) == want);
    }
    /// <summary>
    /// Maps normalized role names to image files, so "TB+" and "TB Plus" both give the same image.
    /// Unknown roles give null.
    /// </summary>
    static string Emblem(string role)
    {
        switch (Plain(role))
        {
            case "playnow1": return "ui-pn1.png";
            case "playnow2": return "ui-pn2.png";
            case "playnow3": return "ui-pn3.png";
            case "tb+":
            case "tbplus": return "ui-tbplus.png";
            default: return null;
        }
    }
    /// <summary>
    /// Rewrites privacy.txt in the data folder on each call, then opens it in the system folder's
    /// Notepad by full path. Any failure is only logged.
    /// </summary>
    void ShowPrivacy()
    {
        try
        {
            Directory.CreateDirectory(Paths.DataDir);
            string path = Path.Combine(Paths.DataDir, "privacy.txt");
            File.WriteAllText(path, PrivacyText, Encoding.UTF8);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "notepad.exe"), "\"" + path + "\"") { UseShellExecute = false });
        }
        catch (Exception e)
        {
            LauncherLog.Error("privacy note", e);
        }
    }
}
}
