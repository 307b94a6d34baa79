/*
 * Builds the play side of the main window: divider-separated status rows, the server and account
 * readouts, the friends line, the sentence under the headline, the home event card and the queue
 * display. ShowStats reads the shared live, downtime and account state, repaints every readout,
 * then calls ShowIdentity and ShowFriends. LeadSentence rebuilds leadLine's runs from the same
 * state plus the queued flag. EventCard tries the Now → Later strip from NowAndRelease and falls
 * back to a medallion layout, then lays a glint over either. QueueLook switches the head between
 * headline and queue view, keeps queuedSince and queueClock in step, and ends in DrawLine, which
 * ends in ShowWaited.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using static System.Math;

namespace FENDANIX {
internal partial class MainWindow : Window {

    /// <summary>
    /// Lays out a 24-wide icon column, a stretching text column and an auto-width pill column, and
    /// registers the row in statusRows.
    /// </summary>
    Border StatusRow(UIElement icon, TextBlock main, FrameworkElement sub, FrameworkElement pill, Action click) {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var ico = new Border { Child = icon, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        g.Children.Add(ico);
        var mid = new StackPanel { Margin = Ui.Th(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        main.TextWrapping = TextWrapping.NoWrap; main.TextTrimming = TextTrimming.CharacterEllipsis;
        mid.Children.Add(main); mid.Children.Add(sub);
        Grid.SetColumn(mid, 1); g.Children.Add(mid);
        if (pill != null) { Grid.SetColumn(pill, 2); g.Children.Add(pill); }
        // The top divider is drawn only when statusRows already holds a row, so the first row
        // created has none; this works only because the row is added to statusRows after this
        // check.
        var r = new Border {
            Child = g, Padding = Ui.Th(0, 8, 0, 8),
            BorderBrush = Ui.B("#12FFFFFF"), BorderThickness = Ui.Th(0, statusRows.Count > 0 ? 1 : 0, 0, 0),
            Background = Brushes.Transparent
        };
        if (click != null) {
            // A clickable row gets its accessible name from the main text, and the value-changed
            // hook keeps that name in step whenever the text is replaced later.
            Pressable(r, main.Text, click);
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock))
                .AddValueChanged(main, (s, _) => AutomationProperties.SetName(r, main.Text));
        }
        statusRows.Add(r); return r;
    }
    void ShowStats() {
        var a = live?.Account;
        //Amber wins once the server turns play away
        stDot.Fill = downtime != null ? Ui.Amber : live == null ? Ui.Mut : live.Cap > 0 && live.Online >= live.Cap ? Ui.Amber : Ui.Green;
        stPlayers.Text = live == null || downtime != null ? "–" : live.Online + " / " + live.Cap;
        RailState();
        //Everyone waiting, summed over the parks' lines
        int waiting = live == null ? 0 : live.Servers != null ? live.Servers.Sum(s => Max(0, s.Waiting)) : live.Queue != null ? live.Queue.Waiting : 0;
        stQueue.Text = waiting > 0 ? waiting + " in queue" : "";
        // The separator shares the queue text's visibility, so it disappears whenever the queue
        // text is empty.
        stQueue.Visibility = stSep.Visibility = stQueue.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        //The rep bar reads the server's own thresholds. A negative NextAt means the top level and a full bar
        double done = 0;
        // Progress inside the current level, clamped to 0..1: LevelAt 100, NextAt 300, Rep 150
        // gives 50/200 = 0.25. If NextAt equals LevelAt and is not negative, done stays 0.
        if (a != null && a.NextAt > a.LevelAt) done = Max(0d, Min(1d, (double)(a.Rep - a.LevelAt) / (a.NextAt - a.LevelAt)));
        else if (a != null && a.NextAt < 0) done = 1; //top level
        stVc.Text = a == null ? "–" : a.Vc.ToString("N0") + " VC";
        //The badge in the VC line is only rebuilt when the level changes
        if (repBadgeBox != null && (a == null || a.Level != repBadgeLevel)) {
            repBadgeLevel = a?.Level;
            repBadgeBox.Child = a == null ? null : RepBadge(a.Level, 20);
        }
        // done 0.25 reads "· 25% to next"; top level skips the percentage.
        stRep.Text = a == null ? "–" : a.Level + (a.NextAt < 0 ? " · top level" : " · " + Math.Round(done * 100) + "% to next");
        // The two star columns split the bar: done 0.25 gives 0.25* filled and 0.75* empty, and at
        // done 1 the empty part has zero weight.
        stDone.Width = new GridLength(done, GridUnitType.Star);
        stLeft.Width = new GridLength(1 - done, GridUnitType.Star);
        ShowIdentity();
        //No account yet: a hint line instead of the VC line
        vcRow.Visibility = a == null && live != null ? Visibility.Collapsed : Visibility.Visible;
        hintRow.Visibility = live != null && a == null ? Visibility.Visible : Visibility.Collapsed;
        stHint.Text = "Show after your first Play";
        vcRow.ToolTip = a == null ? null : a.Name + " · " + a.Vc.ToString("N0") + " VC · " + a.Level;
        ShowFriends();
    }
    void ShowFriends() {
        // Called from ShowStats even before the friends row is built; nothing is done until it
        // exists.
        if (friendsRow == null) return;
        var fr = SocialHub.Rows(social.Snapshot, "friends");
        // A friend counts as on when the status is neither "offline" nor empty.
        int on = fr.Count(f => SocialHub.Str(f, "status") != "offline" && SocialHub.Str(f, "status") != "");
        int req = social.Unread;
        // The title stays "Friends" until a social snapshot has arrived.
        friendsTitle.Text = social.Snapshot == null ? "Friends" : on == 1 ? "1 friend on" : on + " friends on";
        // Pending requests and invites take priority over the friend count; with neither, a fixed
        // description of the row is shown.
        friendsSub.Text = req > 0 ? req + (req == 1 ? " request or invite waiting" : " requests and invites waiting")
            : fr.Count > 0 ? fr.Count + (fr.Count == 1 ? " friend" : " friends") : "Requests, invites, who's on";
        // The pill text is refreshed every time but the pill shows only while req is above 0.
        friendsPillText.Text = req + " new";
        friendsPill.Visibility = req > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    //The sentence under the headline: downtime, your place in line, or who's on and where Play takes you
    void LeadSentence(ParkInfo park, bool auto) {
        leadLine.Inlines.Clear();
        // plain and strong append runs in call order, so the sentence is built left to right by
        // the order of calls below.
        Action<string> plain = t => leadLine.Inlines.Add(new Run(t) { });
        Action<string> strong = t => leadLine.Inlines.Add(new Run(t) { FontWeight = FontWeights.SemiBold, Foreground = Ui.White });
        if (downtime != null) {
            strong(downtime.Title + ".");
            // The first character of the When text is upper-cased so the phrase can start its own
            // sentence.
            plain(" " + char.ToUpperInvariant(downtime.When(DateTime.UtcNow)[0]) + downtime.When(DateTime.UtcNow).Substring(1) + ".");
            return;
        }
        if (live == null) { plain("Checking the FENDANIX servers."); return; }
        // While queued, the player count and park choice are replaced by the line warning.
        if (queued) {
            plain("You're in line" + (park == null ? "" : " for "));
            if (park != null) strong(park.Name);
            plain(". Your place is lost if you leave.");
            return;
        }
        strong(live.Online.ToString("N0"));
        plain(live.Online == 1 ? " player is on right now." : " players are on right now.");
        // Without a Servers list the sentence ends after the player count.
        if (live.Servers == null) return;
        if (park == null) { plain(" No park is online right now."); return; }
        // A negative value from ShownPing leaves the ping clause out.
        int shown = ShownPing(park);
        plain(auto ? " Auto picks " : " You're going to ");
        strong(park.Name);
        // Park "North", shown 42, full: "You're going to North, 42 ms from you, and Play joins its
        // line."
        plain((shown >= 0 ? ", " + shown + " ms from you" : "") + (park.Full ? ", and Play joins its line." : "."));
    }
    //=== Home event card ===
    //A "2X ..." title splits into its multiplier and what it multiplies
    static bool SplitTimes(string s, out string times, out string what) {
        times = what = "";
        // Optional spaces, a number with optional decimals, x or X, at least one space, then the
        // rest trimmed. "1.5x Rep " gives "1.5X" and "Rep"; "2X" alone fails, and null is matched
        // as empty and fails.
        var m = Regex.Match(s ?? "", @"^\s*(\d+(?:\.\d+)?)\s*[xX]\s+(.+?)\s*$");
        if (!m.Success) return false;
        times = m.Groups[1].Value + "X"; what = m.Groups[2].Value;
        return true;
    }

    //The home page's small gold type, as one helper so "Now" and the later label match
    static TextBlock Kicker(string text) {
        // Text is upper-cased and drawn at 9.5 in the same light gold the fallback card uses for
        // its note label.
        var k = Ui.H(text.ToUpperInvariant(), 9.5, Ui.B("#FFC79A"));
        k.FontWeight = FontWeights.SemiBold;
        return k;
    }

    //A multiplier title whose note lists later multipliers becomes a Now → Later strip
    //Returns null for anything that isn't that shape
    Grid NowAndRelease(LiveEvent ev) {
        string now, first;
        // Both a non-empty note and a parseable title are required, or the caller falls back to
        // the plain card.
        if (ev.Note == "" || !SplitTimes(ev.Title, out now, out first)) return null;
        var pairs = new List<Tuple<string, string>>();
        // Every '·'-separated piece of the note must parse; one bad piece rejects the whole strip.
        // Note "3X xp · 2X TB+" gives ("3X", "Xp") and ("2X", "TB+").
        foreach (var kv in ev.Note.Split('·')) {
            string t, r;
            if (!SplitTimes(kv, out t, out r)) return null;
            // Only the first character is upper-cased; the regex guarantees r is not empty.
            r = char.ToUpperInvariant(r[0]) + r.Substring(1);
            pairs.Add(Tuple.Create(t, r));
        }
        // Only one to three later multipliers fit the strip.
        if (pairs.Count == 0 || pairs.Count > 3) return null;

        // Columns: Now on the left, the chevron, then the Later panel, with the outer columns
        // sharing leftover width equally.
        var strip = new Grid();
        strip.ColumnDefinitions.Add(new ColumnDefinition());
        strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        strip.ColumnDefinitions.Add(new ColumnDefinition());

        //NOW: the multiplier at the left edge
        var nowWrap = new StackPanel { Orientation = Orientation.Horizontal, Margin = Ui.Th(12, 8, 4, 8), VerticalAlignment = VerticalAlignment.Center };
        var g = new LinearGradientBrush { StartPoint = new Point(.5, 0), EndPoint = new Point(.5, 1), GradientStops = {
            new GradientStop(Color.FromRgb(255, 242, 196), 0), new GradientStop(Color.FromRgb(242, 179, 61), .55),
            new GradientStop(Color.FromRgb(185, 122, 18), 1) } };
        var nowMag = Ui.Headline(now, 38, g);
        nowMag.Margin = Ui.Th(0, 0, 8, 0);
        nowWrap.Children.Add(nowMag);
        var nowKind = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        nowKind.Children.Add(Kicker("Now"));
        // " and " becomes " & " before upper-casing to keep the Now text short.
        var nowWhat = Ui.H(first.Replace(" and ", " & ").ToUpperInvariant(), 12.5, Ui.White);
        nowWhat.FontWeight = FontWeights.SemiBold;
        nowKind.Children.Add(nowWhat);
        if (ev.Line != "") {
            var at = Ui.H(ev.Line, 10.5, Ui.Sub);
            at.FontWeight = FontWeights.Medium; at.TextTrimming = TextTrimming.CharacterEllipsis;
            nowKind.Children.Add(at);
        }
        nowWrap.Children.Add(nowKind);
        strip.Children.Add(nowWrap);

        var arrow = Ui.Icon(IcChev, 14, Ui.B("#8CFFD38A"));
        arrow.VerticalAlignment = VerticalAlignment.Center; arrow.Margin = Ui.Th(0, 0, 2, 0);
        Grid.SetColumn(arrow, 1); strip.Children.Add(arrow);

        //What comes later, each one smaller than "Now"
        var relWrap = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // NoteLabel replaces the default "Later" kicker when it is set.
        relWrap.Children.Add(Kicker(ev.NoteLabel != "" ? ev.NoteLabel : "Later"));
        var multis = new StackPanel { Orientation = Orientation.Horizontal, Margin = Ui.Th(0, 3, 0, 0) };
        foreach (var p in pairs) {
            // A thin divider goes before every multiplier except the first.
            if (multis.Children.Count > 0) multis.Children.Add(new Border { Width = 1, Height = 16, Background = Ui.B("#26FFFFFF"), Margin = Ui.Th(9, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center });
            multis.Children.Add(Ui.Headline(p.Item1, 22, Ui.White));
            // Only an exact "TB+" gets the gold text; every other label uses the sub color.
            var wt = Ui.H(p.Item2, 11.5, p.Item2 == "TB+" ? Ui.B("#FFD36B") : Ui.Sub); wt.FontWeight = FontWeights.SemiBold;
            wt.Margin = Ui.Th(5, 0, 0, 0); wt.VerticalAlignment = VerticalAlignment.Center; multis.Children.Add(wt);
        }
        relWrap.Children.Add(multis);
        // Only the right corners are rounded, and a left border line separates it from the arrow.
        var releaseStrip = new Border {
            Child = relWrap, Padding = Ui.Th(12, 8, 12, 8),
            Background = Ui.B("#47000000"), BorderBrush = Ui.B("#2EF2B33D"), BorderThickness = new Thickness(1, 0, 0, 0),
            CornerRadius = new CornerRadius(0, 13, 13, 0)
        };
        Grid.SetColumn(releaseStrip, 2); strip.Children.Add(releaseStrip);
        return strip;
    }

    Border EventCard(LiveEvent ev) {
        var banner = NowAndRelease(ev);
        //Otherwise: medallion, title and line, then the note or the end time
        var stack = banner ?? new Grid();
        if (banner == null) {

        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stack.ColumnDefinitions.Add(new ColumnDefinition());
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        //The gold medallion with a bolt
        var medal = new RadialGradientBrush { Center = new Point(.35, .3), GradientOrigin = new Point(.35, .3), RadiusX = .7, RadiusY = .7 };
        medal.GradientStops.Add(new GradientStop(Color.FromRgb(255, 224, 138), 0));
        medal.GradientStops.Add(new GradientStop(Color.FromRgb(226, 169, 47), .6));
        medal.GradientStops.Add(new GradientStop(Color.FromRgb(168, 116, 28), 1));
        var spec = new Grid { Width = 32, Height = 32, Margin = Ui.Th(0, 0, 10, 0) };
        spec.Children.Add(new Ellipse { Fill = medal });
        var bolt = Ui.Icon(IcBolt, 16, Ui.B("#3B2706"));
        spec.Children.Add(bolt);
        bolt.HorizontalAlignment = HorizontalAlignment.Center; bolt.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(spec);

        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var titleT = Ui.H(ev.Title, 15, Ui.White);
        titleT.FontWeight = FontWeights.Bold;
        titleT.TextTrimming = TextTrimming.CharacterEllipsis;
        mid.Children.Add(titleT);
        if (ev.Line != "") {
            var lineT = Ui.T(ev.Line, 12, Ui.B("#EFE3D2"), true);
            lineT.FontWeight = FontWeights.SemiBold;
            lineT.Margin = Ui.Th(0, 1, 0, 0);
            lineT.TextWrapping = TextWrapping.NoWrap;
            lineT.TextTrimming = TextTrimming.CharacterEllipsis;
            lineT.ToolTip = ev.Line;
            mid.Children.Add(lineT);
        }
        Grid.SetColumn(mid, 1);
        stack.Children.Add(mid);

        if (ev.Note != "") {
            //The note shouted in italics, its small label above it
            var noteP = new StackPanel();
            if (ev.NoteLabel != "") {
                var nl = Ui.H(ev.NoteLabel.ToUpperInvariant(), 9.5, Ui.B("#FFC79A"));
                nl.FontWeight = FontWeights.SemiBold; nl.HorizontalAlignment = HorizontalAlignment.Center;
                nl.Margin = Ui.Th(0, 0, 0, 1);
                noteP.Children.Add(nl);
            }
            var noteT = Ui.H(ev.Note.ToUpperInvariant(), 15, Ui.White);
            noteT.FontWeight = FontWeights.ExtraBold; noteT.FontStyle = FontStyles.Italic;
            noteT.HorizontalAlignment = HorizontalAlignment.Center;
            noteT.TextWrapping = TextWrapping.NoWrap;
            noteP.Children.Add(noteT);
            var chip = new Border {
                Child = noteP, Padding = Ui.Th(10, 6, 10, 5), CornerRadius = new CornerRadius(10),
                Background = Ui.B("#40000000"), BorderBrush = Ui.B("#33FFD38A"), BorderThickness = new Thickness(1),
                Margin = Ui.Th(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(chip, 2);
            stack.Children.Add(chip);
        } else if (ev.EndsAt > 0) { //no note: when it ends, in local time
            var until = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ev.EndsAt).ToLocalTime();
            var pill = Ui.T("Ends " + until.ToString("ddd") + " " + until.ToString("t"), 11.5, Ui.Gold, true);
            pill.TextWrapping = TextWrapping.NoWrap;
            var endsBox = new Border {
                Child = pill, Padding = Ui.Th(9, 3, 9, 4), CornerRadius = new CornerRadius(12),
                Background = Ui.B("#59000000"), Margin = Ui.Th(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(endsBox, 2);
            stack.Children.Add(endsBox);
        }
        }

        //A glint across the whole card; the card's Tag holds its translate
        var sweepHost = new Canvas { IsHitTestVisible = false, ClipToBounds = true, Margin = banner != null ? new Thickness(0) : Ui.Th(-14, -12, -14, -12) };
        var sweep = new Rectangle {
            Fill = new LinearGradientBrush {
                StartPoint = new Point(0, .5), EndPoint = new Point(1, .5), GradientStops = {
                    new GradientStop(Color.FromArgb(0, 255, 236, 190), 0), new GradientStop(Color.FromArgb(56, 255, 236, 190), .5),
                    new GradientStop(Color.FromArgb(0, 255, 236, 190), 1) }
            }
        };
        var tg = new TransformGroup();
        tg.Children.Add(new SkewTransform(-18, 0));
        // The translate starts at -400, left of the card, so the glint is out of view until the
        // translate is moved.
        var tr = new TranslateTransform(-400, 0);
        tg.Children.Add(tr);
        sweep.RenderTransform = tg;
        sweepHost.Children.Add(sweep);
        // The glint is 45% of the host's width and its full height, resized with the host.
        sweepHost.SizeChanged += (s, e) => { sweep.Width = sweepHost.ActualWidth * .45; sweep.Height = sweepHost.ActualHeight; };
        // Spanning all three columns keeps the glint over the whole card in either layout.
        Grid.SetColumnSpan(sweepHost, 3);
        stack.Children.Add(sweepHost);

        var card = new Border {
            Child = stack, Padding = banner != null ? new Thickness(0) : Ui.Th(14, 12, 14, 12), CornerRadius = new CornerRadius(14), ClipToBounds = false,
            Background = new LinearGradientBrush {
                //warm gold top-left easing into red low-right
                StartPoint = new Point(0, .33), EndPoint = new Point(1, .67), GradientStops = {
                    new GradientStop(Color.FromArgb(46, 242, 179, 61), 0), new GradientStop(Color.FromArgb(36, 228, 34, 27), .7) }
            },
            BorderBrush = Ui.B("#52F2B33D"), BorderThickness = new Thickness(1), Tag = tr
        };
        // The clip uses radius 13 against the card's 14 so the glint stays inside the rounded
        // corners; a zero-width layout pass is skipped.
        card.SizeChanged += (s, e) => { if (card.ActualWidth > 0) sweepHost.Clip = new RectangleGeometry(new Rect(0, 0, card.ActualWidth, card.ActualHeight), 13, 13); };
        return card;
    }
    //The two faces of the head: the headline and sentence, or the queue head while you're in line
    void QueueLook(bool on) {
        headLine1.Visibility = headLine2.Visibility = leadLine.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        queueHead.Visibility = queueWords.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // queuedSince is set only on the first switch on, so repeated calls keep the original
        // start time.
        if (on && queuedSince == DateTime.MinValue) queuedSince = DateTime.UtcNow;
        // Leaving the queue clears the start time and stops the clock.
        if (!on) { queuedSince = DateTime.MinValue; queueClock.Stop(); }
        else if (!queueClock.IsEnabled && !Motion.Still) queueClock.Start();
        // Redrawn on each switch so the pips and the waited text match the new state.
        DrawLine();
    }

    //The place you hold in the line. Light squares for what's ahead, the red one is you.
    //Up to 8 ahead and as many behind as fit in 14 squares; the red square is taller with a strong glow so it's unmistakably yours
    void DrawLine() {
        linePips.Children.Clear();
        if (queuePosition <= 0) { ShowWaited(); return; } //just told "in queue" before the server has placed you
        int ahead = queuePosition - 1;
        // Max guards against a waiting count below your position, keeping behind at 0 or more.
        int behind = Max(queueWaiting, queuePosition) - queuePosition; //how many are behind you
        int shownAhead = Min(ahead, 8);
        // Position 12, waiting 20: ahead 11, behind 8, shownAhead 8, shownBehind min(8, 13-8) = 5,
        // so 8 + 1 + 5 = 14 squares, the most there can be.
        for (int k = 0, shownBehind = Min(Max(0, behind), 13 - shownAhead); k < shownAhead + 1 + shownBehind; k++) {
            // Your square sits right after the shown ahead squares; those before it are light and
            // those after use Raised2.
            bool you = k == shownAhead;
            linePips.Children.Add(new Border {
                Width = you ? 22 : 14, Height = you ? 22 : 14, CornerRadius = new CornerRadius(you ? 7 : 4),
                Margin = Ui.Th(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                Background = you ? Ui.Red : k < shownAhead ? Ui.B("#99F5F1EC") : Ui.Raised2,
                Effect = you ? new DropShadowEffect { Color = Ui.Now("#FF3B2F", "#4CC0FF"), BlurRadius = 16, ShadowDepth = 0, Opacity = .65 } : null
            });
        }
        // The accessible name gives the full ahead count, not the capped number of squares.
        AutomationProperties.SetName(linePips, ahead + " ahead of you");
        ShowWaited();
    }

    //How many are ahead of you and how long you've waited, so it has to be a clock too
    void ShowWaited() {
        lineAhead.Inlines.Clear();
        // Position 1 gives ahead 0, shown as "You're next".
        int ahead = queuePosition - 1;
        if (queuePosition > 0) lineAhead.Inlines.Add(new Run(ahead == 0 ? "You're next" : ahead + " ahead of you") { Foreground = Ui.White, FontWeight = FontWeights.SemiBold });
        if (queuedSince != DateTime.MinValue) {
            var w = DateTime.UtcNow - queuedSince;
            // Minutes are total minutes, not capped at 60, with two-digit seconds: 75 seconds
            // shows "waiting 1:15". The dot separator appears only after an ahead text.
            lineAhead.Inlines.Add(new Run((queuePosition > 0 ? " · " : "") + "waiting " + (int)w.TotalMinutes + ":" + w.Seconds.ToString("00")));
        }
    }
}
}
