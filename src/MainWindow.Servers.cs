/*
 * Builds and refreshes the launcher window's server area: a "Skip the line" promo card, four
 * shortcut tiles, the live event slot, the park status box and the server-select page with region
 * tiles and a ping legend. ShowServerBox and DrawRegions both read the shared fields live,
 * downtime, queued, queueServer, selectedServer and parkSelectionExplicit, and each works out the
 * same "auto" state from them. ChooseAuto clears the explicit pick, and region tiles change
 * shownRegion; both then redraw the picker. BuildServers moves the shared regionTiles and
 * parkScroll elements into content, and PlayArrive staggers entrance animations off one start
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace FENDANIX;

internal partial class MainWindow : Window
{
    /// <summary>
    /// Three columns: overlapping shirt icons (Auto width), the text (takes the remaining width, so
    /// the body wraps there) and the button (Auto width).
    /// </summary>
    private Border SkipCard()
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icons = new StackPanel { Orientation = Orientation.Horizontal, Margin = Ui.Th(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        // Every image after the first gets a -14 left margin, so the 36-wide icons overlap. The
        // first gets 0 because icons.Children.Count is still 0 when it is built.
        foreach (string shirt in new[] { "ui-pn1.png", "ui-pn2.png", "ui-pn3.png" })
        {
            var img = new Image
            {
                Source = Ui.Res(shirt, 108),
                Width = 36,
                Height = 36,
                Margin = Ui.Th(icons.Children.Count == 0 ? 0 : -14, 0, 0, 0)
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            icons.Children.Add(img);
        }
        g.Children.Add(icons);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        TextBlock title = Ui.H("Skip the line", 15, Ui.White);
        title.FontWeight = FontWeights.Bold;
        TextBlock body = Ui.T("Purchase PlayNow and help us fund our servers.", 12, Ui.B("#E6D9C7"), false);
        body.TextWrapping = TextWrapping.Wrap;
        text.Children.Add(title);
        text.Children.Add(body);
        Grid.SetColumn(text, 1);
        g.Children.Add(text);

        // The button gets two gradient fills. Both open Membership, the same page as the "Skip the
        // line" tile in Tiles.
        var link = new Btn("Get PlayNow", false) { Margin = Ui.Th(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Height = 36 };
        link.Look("soft");
        link.Fill(new LinearGradientBrush(Color.FromRgb(255, 208, 106), Color.FromRgb(242, 179, 61), 90),
            new LinearGradientBrush(Color.FromRgb(255, 218, 133), Color.FromRgb(245, 189, 82), 90));
        link.Label.Foreground = Ui.B("#2A1A04");
        link.Label.FontWeight = FontWeights.Bold;
        // Membership is also what the "Skip the line" tile opens.
        link.Click = () => Show(Membership);
        Grid.SetColumn(link, 2);
        g.Children.Add(link);

        return new Border
        {
            Child = g,
            Padding = Ui.Th(14, 12, 12, 12),
            CornerRadius = new CornerRadius(14),
            BorderBrush = Ui.B("#5CF2B33D"),
            BorderThickness = new Thickness(1),
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, .33),
                EndPoint = new Point(1, .67),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0x33, 0xF2, 0xB3, 0x3D), 0),
                    new GradientStop(Color.FromArgb(0x24, 0xE4, 0x22, 0x1B), .7)
                }
            }
        };
    }

    /// <summary>
    /// A non-null queueCard takes the slot outright. Passing null restores the live event card, or
    /// clears the slot when there is no event.
    /// </summary>
    private void ShowEvent(UIElement queueCard)
    {
        if (queueCard != null)
        {
            eventSlot.Child = queueCard; // never show a stale prompt while the queue owns this
            // Clearing eventShown makes the next null call see "not same", so the event card is
            // rebuilt in place of the queue card.
            eventShown = null;
            return;
        }

        // No event is shown during downtime or while there is no live data.
        LiveEvent e = live != null && downtime == null ? live.Event : null;
        // The event is compared field by field against the one last shown, so an unchanged event
        // keeps its existing card instead of getting a new EventCard.
        bool same = e != null && eventShown != null && e.Title == eventShown.Title &&
                    e.Line == eventShown.Line && e.Note == eventShown.Note &&
                    e.NoteLabel == eventShown.NoteLabel && e.EndsAt == eventShown.EndsAt;
        // A rebuild also happens when the slot is empty, even if the event is unchanged. A null
        // event clears the slot.
        if (!same || eventSlot.Child == null) eventSlot.Child = e == null ? null : EventCard(e);
        eventShown = e;
    }

    // Plays once, the first time the Play card is real.
    private void PlayArrive(double at)
    {
        // Every delay is an offset in milliseconds from at, so callers shift the whole entrance by
        // changing that one value.
        Motion.In(liveChip, at, 620, 16);
        // The two headline lines slide up from 64 px below, starting 80 and 170 ms after at.
        foreach (var p in new[] { Tuple.Create(headLine1, 80.0), Tuple.Create(headLine2, 170.0) })
        {
            // The cast assumes both headline holders are Borders. Their inner child moves, not the
            // holder.
            UIElement line = ((Border)p.Item1).Child;
            // Without motion, the headline slide is skipped entirely and not just shortened.
            if (!Motion.On) continue;
            Motion.Shift(line).BeginAnimation(TranslateTransform.YProperty,
                Motion.From(64, at + p.Item2, 850, Motion.Out));
        }
        Motion.In(leadLine, at + 110, 620, 16);
        Motion.In(changePark, at + 165, 620, 16);
        Motion.Pop(playHost, at + 340, 0.86, 750, Motion.Spring);
        Motion.In(playNotes, at + 220, 620, 16);
        Motion.In(eventSlot, at + 275, 620, 16);
        // Arm the live event's sweep now, so the entrance gets exactly one sweep.
        if (Motion.On && eventSlot.Child is Border c && c.Tag is TranslateTransform z)
            z.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-200, +700, TimeSpan.FromMilliseconds(1300))
            {
                BeginTime = TimeSpan.FromMilliseconds(at + 950),
                EasingFunction = Motion.InOut
            });
        // The art's fade and zoom only run when motion is on. The other Motion helpers decide that
        // themselves.
        if (Motion.On)
        {
            // backdrop art: a faint cross-fade, then its slow zoom
            artCard.BeginAnimation(OpacityProperty, Motion.From(0, at + 60, 900, Motion.Out));
            artZoom.BeginAnimation(ScaleTransform.ScaleXProperty, Motion.From(1.07, at + 60, 1400, Motion.Out));
            artZoom.BeginAnimation(ScaleTransform.ScaleYProperty, Motion.From(1.07, at + 60, 1400, Motion.Out));
        }
        Motion.Fade(statusPanel, at + 110, 500);
        // Status rows enter 45 ms apart. For example, row 0 starts at at+160 and row 2 at at+250.
        for (int i = 0; i < statusRows.Count; i++)
            Motion.In(statusRows[i], at + 160 + 45 * i, 500, 12);
        foreach (Border pill in new[] { parkPill, rolePill, friendsPill })
            Motion.Pop(pill, at + 380, 0.6, 400, Motion.Spring);
        // The signal bars grow one after another, 40 ms apart, but only when parkSignal holds a
        // Panel.
        if (parkSignal.Child is Panel bars)
            for (int i = 0; i < bars.Children.Count; i++)
                Motion.Grow(bars.Children[i], at + 260 + 40 * i, false, 500);
        Motion.Grow(repBar, at + 320, true, 900);
        // When the footer is a Panel, its children enter one by one. Otherwise the whole footer
        // enters as one.
        if (homeFoot.Child is Panel foot)
            for (int i = 0; i < foot.Children.Count; i++)
                Motion.In(foot.Children[i], at + 400 + 45 * i, 500, 16);
        else Motion.In(homeFoot, at + 400, 500, 16);
    }

    /// <summary>
    /// Each Shortcut has a 5 px side margin, and the grid's -5 margin cancels it so the outer tiles
    /// line up with the content edges.
    /// </summary>
    private UIElement Tiles()
    {
        return new UniformGrid
        {
            Columns = 4,
            Margin = Ui.Th(-5, 0, -5, 0),
            Children =
            {
                Shortcut(IcChat, Ui.B("#8C96FF"), Ui.B("#295865F2"),
                    "Discord", "News and runs", OpenDiscord),
                Shortcut(IcBolt, Ui.Gold, Ui.GoldWash, "Skip the line", "PlayNow, TB+",
                    () => Show(Membership)),
                Shortcut(Ui.IcFriends,
                    Ui.B("#2EC4B6"), Ui.B("#242EC4B6"),
                    "Play together", social.Unread > 0 ? social.Unread + " waiting" : "Friends, invites",
                    () => Show(Friends)),
                Shortcut(IcShirt, Ui.AccentLit, Ui.RedWash, "Shirts", "Design yours", () =>
                {
                    // When the browser can't be opened, the URL is put in the message so the user
                    // can still reach the page.
                    if (!Ui.Open(ShirtsUrl)) Say("Couldn't open your browser. The page is " + ShirtsUrl, false);
                })
            }
        };
    }

    /// <summary>
    /// A focusable card with an icon well and two trimmed text lines. click runs on mouse release,
    /// or on Return/Space while the card has keyboard focus.
    /// </summary>
    private Border Shortcut(string icon, Brush tint, Brush wash, string name, string note,
        Action click)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        FrameworkElement symbol = Ui.Icon(icon, 18, tint);
        symbol.HorizontalAlignment = HorizontalAlignment.Center;
        symbol.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(9),
            Background = wash,
            Child = symbol
        });
        var text = new StackPanel { Margin = Ui.Th(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        TextBlock title = Ui.H(name, 13.5, Ui.White);
        title.FontWeight = FontWeights.Medium;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(title);
        TextBlock sub = Ui.T(note, 11.5, Ui.Sub, false);
        sub.TextWrapping = TextWrapping.NoWrap;
        sub.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(sub);
        Grid.SetColumn(text, 1);
        g.Children.Add(text);
        var b = new Border
        {
            Child = g,
            Margin = Ui.Th(5, 0, 5, 0),
            Padding = Ui.Th(12, 11, 12, 11),
            Background = Ui.Glass,
                BorderBrush = Ui.GlassEdge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Cursor = Cursors.Hand,
            // The WPF focus rectangle is disabled because the card draws its own focus border.
            Focusable = true,
            FocusVisualStyle = null
        };
        // The visible title is also the accessible name, so screen readers announce the card the
        // same way.
        AutomationProperties.SetName(b, name);
        // The lift and the press-down sit in one transform group so neither
        // overwrites the other.
        var lift = new TranslateTransform();
        var press = new ScaleTransform(1, 1);
        var motion = new TransformGroup();
        // The scale comes before the translate in the group, so the press shrinks the card about
        // its centre and the lift then moves it.
        motion.Children.Add(press);
        motion.Children.Add(lift);
        b.RenderTransform = motion;
        b.RenderTransformOrigin = new Point(.5, .5);
        b.MouseEnter += (_, _) =>
        {
            b.Background = ShortcutHover;
            Motion.To(lift, TranslateTransform.YProperty, -2, 220);
        };
        b.MouseLeave += (_, _) =>
        {
            b.Background = Ui.Glass;
            Motion.To(lift, TranslateTransform.YProperty, 0, 220);
            // Leaving also resets the press scale, so a card never stays shrunk when the button is
            // released outside it.
            press.ScaleX = press.ScaleY = 1;
        };
        // The press-down only shows when motion is on, but release always resets the scale.
        b.MouseLeftButtonDown += (_, _) => { if (Motion.On) press.ScaleX = press.ScaleY = 0.98; };
        b.MouseLeftButtonUp += (_, _) => { press.ScaleX = press.ScaleY = 1; click(); };
        b.GotKeyboardFocus += (_, _) => b.BorderBrush = Ui.White;
        b.LostKeyboardFocus += (_, _) => b.BorderBrush = Ui.GlassEdge;
        // Space/Enter activate the focused card; key repeats are ignored.
        b.KeyDown += (_, e) =>
        {
            if ((e.Key != Key.Return && e.Key != Key.Space) || e.IsRepeat) return;
            e.Handled = true;
            click();
        };
        return b;
    }

    /// <summary>
    /// Refreshes the park box on the home page. The no-list branch shows generic status; otherwise
    /// the shown park is resolved and the title, subtitle, pill, signal, auto row and next-button
    /// subtitle are set from it.
    /// </summary>
    private void ShowServerBox()
    {
        bool have = live != null && live.Servers != null;
        // Picking is blocked while a queue or play request is in progress, and dimmed to 0.45
        // opacity.
        canPick = have && !queueBusy && !playBusy;
        if (changePark != null)
        {
            changePark.Visibility = have && step == Play ? Visibility.Visible : Visibility.Collapsed;
            changePark.Opacity = canPick ? 1 : .45;
            changePark.Cursor = canPick ? Cursors.Hand : Cursors.Arrow;
        }
        pillDot.Fill = downtime != null ? Ui.Amber : live == null ? Ui.Mut : Ui.Green; // live vs refreshing
        if (!have)
        {
            serverTitle.Text = queued ? "In line" : "Auto";
            // With live data this appends the totals, for example " · 120 / 200". Without it, only
            // the label shows.
            serverSub.Text = "FENDANIX servers" + (live == null ? "" : " · " + live.Online + " / " + live.Cap);
            if (step == Play) next.Sub = queued ? "Your place is lost if you leave" : "";
            if (downtime != null) serverSub.Text = downtime.Title;
            // Only the "Online" state is green (warn 0). "Down" and "Checking" use amber.
            SetParkPill(downtime != null ? "Down" : live == null ? "Checking" : "Online",
                downtime == null && live != null ? 0 : 1);
            parkSignal.Child = Ui.Signal(-1);
            LeadSentence(null, false);
            return;
        }
        // While queued, the box follows the queued server rather than the local selection.
        ParkInfo ps = live.Servers.Find(s => s.Id == (queued && queueServer != null ? queueServer : selectedServer));
        bool auto = !parkSelectionExplicit && !queued;
        // "missing" means the user explicitly picked a park that is absent from the current list.
        bool missing = ps == null && !auto && !queued;
        serverTitle.Text = missing ? "Not listed" : ps == null ? "No server" : auto ? "Auto" : ps.Name;
        // A negative ShownPing means the ping is unknown, so no ms text is shown.
        var pingText = ps != null && ShownPing(ps) >= 0 ? " · " + ShownPing(ps) + " ms" : "";
        // Example: auto on a park with 35 ms and 40 of 50 players gives "Alpha · 35 ms · 40 / 50".
        // An explicit pick shows "Your park · 35 ms · 40 / 50" instead.
        serverSub.Text = missing
            ? "Your server is not listed right now. Pick another or Auto."
            : ps == null ? "No park is online right now"
            : (auto ? ps.Name + pingText + " · " : "Your park" + pingText + " · ")
            + ps.Players + " / " + ps.Max + (ps.Full ? " · full" : "");
        // In auto the row describes the park actually selected. Otherwise it previews what Auto
        // would pick: BestOpen, or else the first online park.
        ParkInfo bo = auto ? ps : BestOpen() ?? live.Servers.Find(s => s.Online);
        string autoPick = bo == null ? "No park is online right now"
            : bo.Name + (bo.Full ? " · joins the line" : " · best server with room");
        // The leading dot marks Auto as the active choice.
        autoRow.Text = (auto ? "● " : "") + "Auto  ·  " + autoPick;
        autoRow.Enabled = !queued && !queueBusy && !playBusy;
        autoRow.ToolTip = autoPick;
        pillDot.Fill = ps == null || downtime != null ? Ui.Amber : Ui.Green;
        // The order sets priority: Down, then None, Offline, Full, and Online last. Only Online is
        // green.
        SetParkPill(downtime != null ? "Down" : ps == null ? "None" : !ps.Online ? "Offline" : ps.Full ? "Full" : "Online",
            downtime == null && ps != null && ps.Online && !ps.Full ? 0 : 1);
        parkSignal.Child = Ui.Signal(ps == null ? -1 : ShownPing(ps));
        // Downtime overrides the subtitle built above.
        if (downtime != null) serverSub.Text = downtime.Title;
        string chosen = ps == null ? "" : (auto ? "Auto · " : "") + ps.Name + pingText;
        // Priority: downtime (when not queued) clears the subtitle, being queued warns about
        // losing the place, and a full park notes that it joins the line.
        next.Sub = downtime != null && !queued ? "" : queued ? "Your place is lost if you leave"
            : ps == null ? "" : ps.Full ? chosen + " · joins the line" : chosen;
        LeadSentence(ps, auto);
    }

    /// <summary>
    /// A warn of 0 gives the green look; any other value gives amber.
    /// </summary>
    private void SetParkPill(string text, int warn)
    {
        parkPillText.Text = text;
        parkPillText.Foreground = warn == 0 ? Ui.Green : Ui.Amber;
        parkPill.Background = warn == 0 ? Ui.GreenWash : Ui.GoldWash;
    }

    private void ChooseAuto()
    {
        // Switching to Auto is ignored while queued, busy or closed, matching the guards on
        // autoRow.Enabled.
        if (queued || queueBusy || playBusy || closed) return;
        parkSelectionExplicit = false;
        selectedServer = null;
        // The stored park setting is emptied along with the in-memory selection.
        Config.Set("park", "");
        ChooseDefaultPark();
        // From the server page, choosing Auto returns to Play. Elsewhere the picker is redrawn in
        // place.
        if (step == Servers) Show(Play); else RefreshParkPicker();
    }

    /// The named regions, fastest first; empty when there is no server list.
    private List<string> Regions()
    {
        // Blank regions are skipped. Each region is ranked by its lowest known ping, and regions
        // with no known ping sort last via int.MaxValue: a region with pings 30 and 90 ranks as
        // 30.
        return live == null || live.Servers == null ? new List<string>()
            : live.Servers.Where(p => p.Region != "")
                .GroupBy(p => p.Region)
                .OrderBy(g => g.Any(p => ShownPing(p) >= 0) ? g.Where(p => ShownPing(p) >= 0).Min(p => ShownPing(p)) : int.MaxValue)
                .Select(g => g.Key).ToList();
    }

    /// <summary>
    /// This expects live.Servers to be non-null; callers check that first. It returns -1 when no
    /// park in the region has a known ping.
    /// </summary>
    private int RegionMs(string region)
    {
        var times = live.Servers.Where(p => p.Region == region && ShownPing(p) >= 0)
            .Select(ShownPing).ToList();
        return times.Count > 0 ? times.Min() : -1;
    }

    private void BuildServers()
    {
        Head("Pick your ", "Auto picks the fullest park with room on your fastest server.",
            "Server select", "park.");
        // Without a server list there is nothing to pick, so the page falls back to Play.
        if (live == null || live.Servers == null) { Show(Play); return; }
        RefreshParkPicker();
        // A WPF element can have only one logical parent, so regionTiles and parkScroll must be
        // detached before they are added to content, or Add throws.
        Unhook(regionTiles);
        regionTiles.Margin = Ui.Th(-3, 0, -3, 0);
        content.Children.Add(regionTiles);
        Unhook(parkScroll);
        parkScroll.MaxHeight = 330;
        var list = new Border
        {
            Child = parkScroll,
            Margin = Ui.Th(0, 14, 0, 0),
            CornerRadius = new CornerRadius(16),
            Background = Ui.Glass,
                BorderBrush = Ui.GlassEdge,
            BorderThickness = new Thickness(1),
            Padding = Ui.Th(0, 0, 0, 4)
        };
        content.Children.Add(list);
        var legend = new StackPanel { Orientation = Orientation.Horizontal, Margin = Ui.Th(4, 12, 0, 0) };
        string[] bands = { "Great 0-40", "Good 41-80", "Okay 81-120", "Laggy 121+ ms" };
        for (int i = 0; i < bands.Length; i++)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = Ui.Th(0, 0, 18, 0) };
            // The legend bars use a sample ping for each band. The last band uses 121, the first ping
            // in "Laggy".
            sp.Children.Add(Ui.Signal(i == 3 ? 121 : 40 * (i + 1)));
            TextBlock t = Ui.T(bands[i], 11.5, Ui.Mut, false);
            t.Margin = Ui.Th(7, 0, 0, 0);
            sp.Children.Add(t);
            legend.Children.Add(sp);
        }
        content.Children.Add(legend);
    }

    /// Detaches an element from whichever kind of parent holds it.
    private static void Unhook(FrameworkElement e)
    {
        // The parent types are checked in order. A null or other parent leaves the element
        // attached.
        if (e.Parent is Border b) b.Child = null;
        else if (e.Parent is Panel p) p.Children.Remove(e);
        else if (e.Parent is ContentControl c) c.Content = null;
    }

    private void DrawRegions()
    {
        // The region tiles are rebuilt from scratch on every call. autoRow is reused, while region
        // buttons are created new.
        regionTiles.Children.Clear();
        if (live == null || live.Servers == null) return;
        List<string> regions = Regions();
        bool auto = !parkSelectionExplicit && !queued;
        // The same auto/preview rule as ShowServerBox, except that auto reads SelectedPark().
        ParkInfo shown = auto ? SelectedPark() : BestOpen() ?? live.Servers.Find(s => s.Online);
        int autoMs = shown == null ? -1 : ShownPing(shown);
        // The Auto outline is solid green when Auto is active and faint green otherwise.
        autoRow.Custom(RegionFace("Auto", autoMs, true), auto ? Ui.Green : Ui.B("#665FD38D"));
        autoRow.Fill(auto ? Ui.B("#245FD38D") : Ui.Glass, Ui.B("#2E5FD38D"));
        autoRow.CornerRadius = new CornerRadius(12);
        autoRow.Padding = Ui.Th(10, 7, 10, 7);
        autoRow.Margin = Ui.Th(3, 0, 3, 0);
        autoRow.Click = ChooseAuto;
        // Clear only detaches autoRow from regionTiles, so any other parent is removed here before
        // it is re-added.
        Unhook(autoRow);
        regionTiles.Children.Add(autoRow);
        // At most five regions get tiles, the fastest five by Regions' ordering.
        foreach (string region in regions.Take(5))
        {
            // A region is highlighted only when there are at least two to choose between.
            bool cur = region == shownRegion && regions.Count >= 2;
            var r = new Btn(region, false) { Margin = Ui.Th(3, 0, 3, 0), Padding = Ui.Th(10, 7, 10, 7) };
            r.Custom(RegionFace(region, RegionMs(region), false), cur ? Ui.Red : Ui.GlassEdge);
            r.Fill(cur ? Ui.RedWash : Ui.Glass,
                    cur ? Ui.RedWash : Ui.SelectedGlass);
            r.CornerRadius = new CornerRadius(12);
            r.Click = () =>
            {
                // Clicking the region already shown does nothing, which avoids replaying the row
                // entrance.
                if (shownRegion == region) return;
                shownRegion = region;
                RefreshParkPicker();
                ArriveRows();
            };
            regionTiles.Children.Add(r);
        }
        // There are at most six children (Auto plus five regions), so this is always 6. With fewer
        // tiles the spare cells stay empty, and each tile keeps one sixth of the width.
        regionTiles.Columns = Math.Max(6, regionTiles.Children.Count);
    }

    /// A region tile: a ping-coloured dot, the name, and the best ping under it.
    /// Auto's dot is always green.
    private static UIElement RegionFace(string name, int ms, bool auto)
    {
        // Two columns: the dot sits left of the name, and the second row holds the ping text under
        // the name.
        var face = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() },
            RowDefinitions = { new RowDefinition(), new RowDefinition() }
        };
        // An unknown ping counts as tier 2, so it gets an amber dot unless this is the Auto tile.
        int tier = ms < 0 ? 2 : Ui.PingTier(ms);
        face.Children.Add(new Ellipse { Width = 7, Height = 7, Margin = Ui.Th(0, 1, 7, 0), VerticalAlignment = VerticalAlignment.Center,
            Fill = auto || tier < 2 ? Ui.Green : tier == 2 ? Ui.Amber : Ui.Bad });
        TextBlock title = Ui.H(name, 13, Ui.White);
        title.FontWeight = FontWeights.SemiBold;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(title, 1);
        face.Children.Add(title);
        // An unknown ping shows a dash instead of a number.
        TextBlock secondLine = Ui.T(ms >= 0 ? ms + " ms" : "–", 11.5, Ui.Mut, false);
        Ui.Figures(secondLine);
        secondLine.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(secondLine, 1);
        Grid.SetRow(secondLine, 1);
        face.Children.Add(secondLine);
        return face;
    }

    private void ArriveRows()
    {
        // Starts at index 1, so the picker's first child doesn't animate. Row 1 enters at 80 ms,
        // row 2 at 140 ms.
        for (int i = 1; i < parkPicker.Children.Count; i++)
            Motion.In(parkPicker.Children[i], 80 + 60 * (i - 1), 500, 16);
    }

    /// Stable row order: online parks with a known ping first, then by ping.
    /// Health changes do not move rows while the server page is shown.
    private List<ParkInfo> ParksInOrder()
    {
                // The order is recomputed except on the server page once one exists, so rows stay
                // put while the user looks at them. Keys: online with a known ping 0, online with
                // an unknown ping 1, offline 2, then by ping with unknown counted as 0.
                if (step != Servers || parkOrder.Count == 0)
                        parkOrder = live.Servers.OrderBy(p => p.Online ? (ShownPing(p) < 0 ? 1 : 0) : 2)
                .ThenBy(p => Math.Max(ShownPing(p), 0)).Select(p => p.Id).ToList();
        // Parks missing from the saved order (new ones) go to the end. OrderBy is stable, so they
        // keep their list order among themselves.
        return live.Servers.OrderBy(p => {
            int r = parkOrder.IndexOf(p.Id);
            return r < 0 ? int.MaxValue : r;
        }).ToList();
    }

}
