/*
 * Builds the WPF element trees for the clan page from ClanInfo and ClanWar data: a clan header,
 * the current or next war card with both lineups, a two-column member list and an ELO ranking
 * list. Each builder creates fresh elements on every call and returns them for the caller to
 * place. They share the static brushes, geometries and grade colours declared here, plus helpers
 * such as TagPill, Stat and ClanText. The war card's buttons read the instance field clanBusy when
 * they are built and hand their presses to PressClan, so a rebuild is what refreshes their enabled
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO.Compression;
using Microsoft.Win32;

namespace FENDANIX
{
    partial class MainWindow : Window
    {
        /// <summary>
        /// Six labels in the same order as the six icons in StepIcons, so one index picks a
        /// matching label and icon.
        /// </summary>
        static readonly string[] StepNames = new[]
        {
            "Your account", "Find game", "Install FENDANIX", "Connection test", "Controller test", "Play"
        };

        /// <summary>
        /// One icon per entry of StepNames, kept in the same order.
        /// </summary>
        static readonly string[] StepIcons = new[]
        {
            Ui.IcSignIn,
            Ui.IcSearch,
            Ui.IcDownload,
            Ui.IcPulse,
            Ui.IcPad,
            Ui.IcPlay
        };

        // No photo: neutral silhouette.
        static readonly Brush AvatarBlank = Ui.B("#2A231D");

        // Support surface kinds.
        static readonly string[] SupKinds = new[] { "xbox", "ps5", "ps4", "other" };

        // Reputation grades: name and two colours. Rookie is the unmarked
        // grade, Legend the summit.
        static readonly string[][] RepColours = new[] {
            new[]{"Rookie","#8FB4D4","#3A5A78"}, new[]{"Pro","#E09A5F","#83431C"}, new[]{"All-Star","#EEF2F7","#7E8895"},
            new[]{"Superstar","#F5CB5C","#A56E12"}, new[]{"Elite","#B996FF","#5228B0"}, new[]{"Legend","#FF5A4E","#8E0F12"}};

        /// <summary>
        /// All three paths are drawn in a 24 by 24 unit space, matching the Canvas in RepBadge. The
        /// shield outline is filled with a gradient, and its top point sits at x = 12.
        /// </summary>
        static readonly System.Windows.Media.Geometry RepShield = System.Windows.Media.Geometry.Parse("M12,1 L21.5,4.2 L21.5,11 C21.5,16.8 17.4,20.9 12,23 C6.6,20.9 2.5,16.8 2.5,11 L2.5,4.2 Z");
        /// <summary>
        /// A smaller copy of the shield, inset about three units. It is stroked, not filled, so it
        /// shows as an inner rim.
        /// </summary>
        static readonly System.Windows.Media.Geometry RepRim = System.Windows.Media.Geometry.Parse("M12,3.9 L18.8,6.2 L18.8,11 C18.8,15.3 15.9,18.4 12,20 C8.1,18.4 5.2,15.3 5.2,11 L5.2,6.2 Z");
        /// <summary>
        /// A five-pointed star centred on x = 12, drawn only for grades above the first.
        /// </summary>
        static readonly System.Windows.Media.Geometry RepStar = System.Windows.Media.Geometry.Parse("M12,7.5 L13.18,10.68 L16.57,10.82 L13.9,12.92 L14.82,16.18 L12,14.3 L9.18,16.18 L10.1,12.92 L7.43,10.82 L10.82,10.68 Z");

        // The grade's shield in its two colours, starred above Rookie; null for a level RepArt doesn't know.
        static UIElement RepBadge(string level, double size)
        {
            // RepArt.Index gives a cell number, and every three consecutive cells share one grade
            // row of RepColours. For example, cell 4 gives 4 / 3 = 1, which is Pro, and since 4 >=
            // 3 it gets the star. Cells 0 to 2 are Rookie and have no star.
            int cell = RepArt.Index(level);
            if (cell < 0) return null;
            // grade[0] is the display name and is not used here; grade[1] is the light colour and
            // grade[2] is the dark one.
            string[] grade = RepColours[cell / 3];
            var shield = new Canvas { Width = 24, Height = 24 };
            // The 90 degree angle runs the gradient top to bottom, from the light colour down to
            // the dark one.
            shield.Children.Add(new System.Windows.Shapes.Path { Data = RepShield,
                Fill = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(grade[1]), (Color)ColorConverter.ConvertFromString(grade[2]), 90) });
            shield.Children.Add(new System.Windows.Shapes.Path { Data = RepRim, Stroke = Ui.B(grade[1]), StrokeThickness = 1 });
            if (cell >= 3) shield.Children.Add(new System.Windows.Shapes.Path { Data = RepStar, Fill = Ui.B(grade[1]) });
            // The Viewbox scales the fixed 24 unit canvas to the requested size, so one set of
            // geometry serves every badge size.
            return new Viewbox { Width = size, Height = size, Child = shield };
        }


        static readonly Brush RailFill = Ui.Two(
            "#F7180A09", "#F7091626", "#F70B0707", "#F7050A10", 90);
        static readonly Brush NavOn = Ui.Two(
            "#38E4221B", "#3822A6EE", "#0AE4221B", "#0A22A6EE", 0);
        static readonly Brush HeadRed = Ui.Two("#FF4A3D", "#5CC4FF");
        static readonly Brush ShortcutHover = Ui.B("#B0251917");
        static readonly Brush PickedFill = Ui.B("#145FD38D");
        static readonly Brush RowHover = Ui.B("#0AFFFFFF");

        /// <summary>
        /// Lays out tag pill, name block and ELO block in one row, with a wrapping line of stats
        /// under them. The middle column is star-sized, so a long name is the part that gets
        /// trimmed and the pill and rating stay whole.
        /// </summary>
        Border ClanHeader(ClanInfo c)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var pill = TagPill(c.Tag, c.Color, 22);
            pill.Margin = Ui.Th(0, 0, 16, 0);
            // Explicit height, not Padding: a pill's padding is subtracted
            // from the character block it sizes around, which squeezes a
            // three-letter tag vertically.
            pill.Height = 58;
            pill.MinWidth = 74;
            pill.CornerRadius = new CornerRadius(14);
            // Padding here is horizontal only, so it widens the pill without taking any of the
            // fixed 58 unit height.
            pill.Padding = Ui.Th(10, 0, 10, 0);
            ((TextBlock)pill.Child).VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(pill);

            var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nameText = Ui.Headline(c.Name, 40, Ui.White);
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            mid.Children.Add(nameText);
            // The motto line is added only for a non-empty motto, so a clan without one has no
            // blank gap under its name.
            if (c.Motto != "")
            {
                var motto = Ui.T(c.Motto, 13, Ui.Sub);
                motto.FontStyle = System.Windows.FontStyles.Italic;
                motto.Margin = Ui.Th(0, 2, 0, 0);
                mid.Children.Add(motto);
            }
            var role = ClanText.Role(c.Role);
            // The region prefix is left out when it is "-" or empty, and the role suffix is left
            // out when ClanText.Role returns "". For example, region EU, 8 of 20, 3 online and
            // role Leader gives "EU  ·  8 / 20 players  ·  3 on now  ·  you are leader".
            var sub = Ui.T((c.Region != "-" && c.Region != "" ? c.Region + "  ·  " : "")
                + c.Size + " / " + c.Max + " players  ·  " + c.Online + " on now"
                + (role != "" ? "  ·  you are " + role.ToLowerInvariant() : ""), 12, Ui.Mut);
            sub.Margin = Ui.Th(0, 4, 0, 0);
            mid.Children.Add(sub);
            Grid.SetColumn(mid, 1);
            row.Children.Add(mid);

            var rating = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = Ui.Th(12, 0, 0, 0) };
            var ratingLabel = Ui.T("ELO", 11, Ui.Mut);
            ratingLabel.HorizontalAlignment = HorizontalAlignment.Right;
            rating.Children.Add(ratingLabel);
            // "N0" uses the current culture's group separator with no decimals, so 1532 shows as
            // "1,532" under an English culture.
            var eloText = Ui.Headline(c.Elo.ToString("N0"), 48, Ui.White);
            eloText.HorizontalAlignment = HorizontalAlignment.Right;
            // Ui.Figures is applied to the large number here and to the rating in RankRow.
            Ui.Figures(eloText);
            rating.Children.Add(eloText);
            // A rank of zero or less reads "Not ranked" instead of a position.
            var rank = Ui.T(c.Rank > 0 ? "Rank #" + c.Rank + " of " + c.Clans : "Not ranked", 12, Ui.Sub);
            rank.HorizontalAlignment = HorizontalAlignment.Right;
            rank.Margin = Ui.Th(0, 4, 0, 0);
            rating.Children.Add(rank);
            Grid.SetColumn(rating, 2);
            row.Children.Add(rating);

            var stats = new WrapPanel { Margin = Ui.Th(0, 14, 0, 0) };
            stats.Children.Add(Stat("Clan wars", ClanText.Wl(c.WarsW, c.WarsL)));
            stats.Children.Add(Stat("War games", ClanText.Wl(c.GamesW, c.GamesL)));
            stats.Children.Add(Stat("All games", ClanText.Wl(c.RecW, c.RecL)));
            // A streak is shown only from two wins in a row upward; a single win adds no stat.
            if (c.WinsInRow > 1) stats.Children.Add(Stat("Streak", c.WinsInRow + " wins"));

            var col = new StackPanel();
            col.Children.Add(row);
            col.Children.Add(stats);
            return new Border { Child = col, Margin = Ui.Th(0, 0, 0, 6) };
        }

        /// <summary>
        /// Builds the war card as a stack: a heading line, then own clan, score and opponent, then
        /// the status line and its note, then the meta stats, the lineups, the action buttons and
        /// the forfeit rule. The ClanText.Tone value computed partway down also picks the border
        /// and background colours at the end.
        /// </summary>
        Border WarCard(ClanInfo c, ClanWar w)
        {
            var col = new StackPanel();
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition());
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.Children.Add(Ui.T(w.Phase == "live" ? "Clan war on now" : "Your next clan war", 12, Ui.Mut));
            // You are "vs X", so X is the heading whichever hand the clan holds.
            var title = Ui.H(ClanText.Title(w), 14, Ui.White);
            title.FontWeight = FontWeights.SemiBold;
            title.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(title, 1);
            top.Children.Add(title);
            col.Children.Add(top);

            var body = new Grid { Margin = Ui.Th(0, 12, 0, 0) };
            body.ColumnDefinitions.Add(new ColumnDefinition());
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            // The opponent clan draws as its tag pill (its colour, like the
            // rankings list) beside the name in white.
            var own = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            own.Children.Add(TagPill(c.Tag, c.Color, 15));
            var ownName = Ui.H(c.Name, 17, Ui.White); ownName.FontWeight = FontWeights.Bold;
            ownName.Margin = Ui.Th(10, 0, 0, 0);
            ownName.TextTrimming = TextTrimming.CharacterEllipsis;
            own.Children.Add(ownName);
            body.Children.Add(own);
            // A war counts as scored once it is "ready" or either side has a point. For example,
            // 0–0 while "staking" shows a muted "VS", but 0–0 in "ready" shows "0 – 0".
            var scored = w.State == "ready" || w.Us + w.Them > 0;
            var score = new StackPanel { Margin = Ui.Th(14, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center, };
            var scoreText = Ui.Headline(scored ? w.Us + " – " + w.Them : "VS", 40,
                scored ? Ui.White : Ui.Mut);
            scoreText.HorizontalAlignment = HorizontalAlignment.Center;
            Ui.Figures(scoreText);
            score.Children.Add(scoreText);
            // Below the score, not in the title line.
            if (scored && w.BestOf > 1)
            {
                var needed = Ui.T("first to " + w.WinsNeeded, 11, Ui.Mut);
                needed.HorizontalAlignment = HorizontalAlignment.Center;
                score.Children.Add(needed);
            }
            // Screen readers get a plain hyphenated score or "Not started", not the visible en
            // dash or "VS".
            System.Windows.Automation.AutomationProperties.SetName(score,
                scored ? "Score " + w.Us + "-" + w.Them : "Not started");
            Grid.SetColumn(score, 1);
            body.Children.Add(score);
            var theirs = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // With no opponent yet, the right side names the open board instead of a pill and
            // name.
            if (w.HasOpponent)
            {
                var theirName = Ui.H(w.OppName, 17, Ui.White);
                theirName.FontWeight = FontWeights.Bold;
                theirName.Margin = Ui.Th(0, 0, 10, 0);
                theirName.TextTrimming = TextTrimming.CharacterEllipsis;
                theirs.Children.Add(theirName);
                theirs.Children.Add(TagPill(w.OppTag, w.OppColor, 15));
            }
            else
            {
                theirs.Children.Add(Ui.T("any clan (open board)", 13, Ui.Sub, true));
            }
            Grid.SetColumn(theirs, 2);
            body.Children.Add(theirs);
            col.Children.Add(body);

            var tone = ClanText.Tone(w);
            // Any tone other than good, wait or bad falls back to the neutral Sub brush. The dot
            // and the count line share this brush.
            var toneBrush = tone == "good" ? Ui.Green : tone == "wait" ? Ui.Amber
                : tone == "bad" ? Ui.Bad : Ui.Sub;
            var fact = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = Ui.Th(0, 14, 0, 0) };
            fact.Children.Add(new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = toneBrush,
                Margin = Ui.Th(0, 1, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            var factText = Ui.H(ClanText.CountLine(w, c.Now), 16, toneBrush);
            factText.FontWeight = FontWeights.SemiBold;
            factText.TextWrapping = TextWrapping.Wrap;
            System.Windows.Automation.AutomationProperties.SetName(factText, "Count line");
            fact.Children.Add(factText);
            col.Children.Add(fact);
            // A continuation of the line, not a detail with its own footnote
            // tone: set off by the same indent as other continuation text.
            var note = Ui.T(ClanText.CountNote(w, c.Now), 12.5, Ui.Sub);
            note.Margin = Ui.Th(20, 4, 0, 0);
            col.Children.Add(note);

            var meta = new WrapPanel { Margin = Ui.Th(0, 12, 0, 0) };
            // A ScheduledAt above zero means a booked time, shown through ClanText.Clock against
            // the clan's Now. Zero or less shows the war as "play now".
            meta.Children.Add(w.ScheduledAt > 0 ? Stat("Booked", ClanText.Clock(w.ScheduledAt, c.Now)) : Stat("Type", "play now"));
            // With a stake, both figures use "N0". For example, Stake 500 and Pot 5000 give "500
            // VC each · pot 5,000". A stake of zero or less reads "none".
            meta.Children.Add(Stat("Wager", w.Stake > 0 ? w.Stake.ToString("N0") + " VC each · pot " + w.Pot.ToString("N0"): "none"));
            if (w.Region != "") meta.Children.Add(Stat("Region", w.Region));
            col.Children.Add(meta);

            // The lineup block appears once either side lists anyone. A side that is still empty
            // then shows Lineup's placeholder, not a bare heading.
            if (w.UsLineup.Count > 0 || w.ThemLineup.Count > 0)
            {
                var lineups = new Grid { Margin = Ui.Th(0, 12, 0, 0) };
                lineups.ColumnDefinitions.Add(new ColumnDefinition());
                lineups.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                lineups.ColumnDefinitions.Add(new ColumnDefinition());
                lineups.Children.Add(Lineup("Your lineup [" + c.Tag + "]", w.UsLineup, w));
                var right = Lineup(w.HasOpponent ? "[" + w.OppTag + "] lineup" : "Their lineup", w.ThemLineup, w);
                Grid.SetColumn(right, 2);
                lineups.Children.Add(right);
                col.Children.Add(lineups);
            }

            var actions = new WrapPanel { Margin = Ui.Th(0, 14, 0, 0) };
            var any = false;
            // The check-in button also appears after a completed check-in on a booked, ready war,
            // as a disabled "Checked in" marker. It is enabled only while check-in is open, not
            // yet done, and clanBusy is false.
            if (w.CanCheckIn || (w.InLineup && w.CheckedIn && w.State == "ready" && w.ScheduledAt > 0))
            {
                var checkIn = new Btn(w.CheckedIn ? "Checked in" : "Check in", !w.CheckedIn)
                { Margin = Ui.Th(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                if (w.CheckedIn) checkIn.Look("soft");
                checkIn.Enabled = w.CanCheckIn && !w.CheckedIn && !clanBusy;
                // The lambda captures this war's Id and the button itself. PressClan receives the
                // button so it can act on the control that was pressed.
                checkIn.Click = () => PressClan("checkin", w.Id, checkIn);
                actions.Children.Add(checkIn);
                any = true;
            }
            if (w.HasStartNow)
            {
                var start = new Btn(w.UsPressed ? "Start now pressed" : "Start now", false)
                { Margin = Ui.Th(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
                start.Look("soft");
                // "Start now" is disabled once our side has pressed it, when pressing is not
                // allowed, or while another clan action is in progress.
                start.Enabled = w.CanPress && !w.UsPressed && !clanBusy;
                start.Click = () => PressClan("start", w.Id, start);
                actions.Children.Add(start);
                any = true;
                var remote = ClanText.StartNowNote(w);
                if (remote != "")
                {
                    var note2 = Ui.T(remote, 12,
                        w.ThemPressed && !w.UsPressed ? Ui.Amber : Ui.Sub);
                    note2.VerticalAlignment = VerticalAlignment.Center;
                    note2.MaxWidth = 380;
                    actions.Children.Add(note2);
                }
            }
            // The action row is added only if it got a button, so a card with no actions has no
            // empty 14 unit gap.
            if (any) col.Children.Add(actions);
            // The forfeit rule directly under the button that triggers it,
            // not just in Rules. Only while a check-in would still matter.
            if (w.CanCheckIn && !w.CheckedIn)
            {
                var rule = Ui.T("Check in before the start time: a lineup that is not there (checked in or online) loses by forfeit.", 11.5, Ui.Mut);
                rule.Margin = Ui.Th(0, 8, 0, 0);
                col.Children.Add(rule);
            }

            // Only a "good" tone gets the green border and tint; every other tone, wait and bad
            // included, gets the amber pair. The gradient fades the tint into a dark fill by 55%
            // of the way along.
            return new Border
            {
                Child = col, Padding = Ui.Th(18, 16, 18, 16),
                Margin = Ui.Th(0, 0, 0, 12),
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1),
                BorderBrush = tone == "good" ? Ui.B("#805FD38D") : Ui.B("#52F2B33D"),
                Background = new System.Windows.Media.LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(0.6, 1),
                    GradientStops =
                    {
                        new System.Windows.Media.GradientStop(tone == "good"
                            ? System.Windows.Media.Color.FromArgb(0x1F, 0x5F, 0xD3, 0x8D)
                            : System.Windows.Media.Color.FromArgb(0x1F, 0xF2, 0xB3, 0x3D), 0),
                        new System.Windows.Media.GradientStop(
                            System.Windows.Media.Color.FromArgb(0xBF, 0x18, 0x0E, 0x0D), 0.55)
                    }
                }
            };
        }

        /// <summary>
        /// Static: it depends only on its arguments. The war is passed so each player row can carry
        /// the tag that fits the war's state.
        /// </summary>
        static UIElement Lineup(string heading, List<ClanPlayer> players, ClanWar w)
        {
            var col = new StackPanel();
            var label = Ui.Label(heading);
            label.Margin = Ui.Th(0, 0, 0, 6);
            col.Children.Add(label);
            // Not listed until the challenge is accepted:
            // otherwise it reads as an empty lineup rather than a hidden one.
            if (players.Count == 0)
            {
                var soon = Ui.T("named when the challenge is accepted", 12.5, Ui.Mut);
                soon.FontStyle = System.Windows.FontStyles.Italic;
                col.Children.Add(soon);
            }
            // Each player gets one row. The online dot is drawn only when ShowsOnline is set, so a
            // hidden status shows no dot at all rather than an offline one.
            foreach (var p in players)
            {
                var r = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = Ui.Th(0, 0, 0, 4) };
                if (p.ShowsOnline)
                    r.Children.Add(new System.Windows.Shapes.Ellipse
                    {
                        Width = 7, Height = 7, Fill = p.Online ? Ui.Green : Ui.B("#40F3EAD8"),
                        Margin = Ui.Th(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = p.Online ? "On now" : "Offline"
                    });
                var nameText = Ui.T(p.Name, 13, Ui.White, bold: p.You);
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                nameText.TextWrapping = TextWrapping.NoWrap;
                r.Children.Add(nameText);
                if (p.You) r.Children.Add(Ui.Tag("you", Ui.Sub, Ui.SoftGlass));
                // While staking, every player carries a stake tag, either in or not yet. On a
                // booked, ready war only players who checked in get a tag, and the rest get none.
                if (w.State == "staking")
                    r.Children.Add(p.Staked ? Ui.Tag("stake in", Ui.Green, Ui.B("#1F7FCF8A"))
                        : Ui.Tag("no stake yet", Ui.Amber, Ui.B("#1FE8B25A")));
                else if (w.State == "ready" && w.ScheduledAt > 0 && p.CheckedIn)
                    r.Children.Add(Ui.Tag("checked in", Ui.Green, Ui.B("#1F7FCF8A")));
                col.Children.Add(r);
            }
            return col;
        }

        /// <summary>
        /// Lists every member in a two-column uniform grid, each with a status dot, a name and any
        /// role, then adds a key to the dot colours under the grid.
        /// </summary>
        Border MembersCard(ClanInfo c)
        {
            var col = new StackPanel();
            var head = Ui.Label("Members " + c.Size + " / " + c.Max + "  ·  " + c.Online + " on now");
            head.Margin = Ui.Th(0, 0, 0, 8);
            col.Children.Add(head);
            // Two columns: a single list ran past the card's bottom edge once
            // a clan carried its full member cap.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            foreach (var m in c.Members)
            {
                var cell = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = Ui.Th(0, 0, 8, 6) };
                // Green in the game, amber in a launcher, dim when offline.
                var dot = m.Online == "game" ? Ui.Green : m.Online == "launcher" ? Ui.Amber : Ui.B("#40F3EAD8");
                cell.Children.Add(new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = dot,
                    Margin = Ui.Th(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = m.Online == "game" ? "In game" : m.Online == "launcher" ? "In the launcher" : "Offline" });
                // The name is white for any non-empty Online value and muted only for an empty
                // one.
                var name = Ui.T(m.Name, 13, m.Online != "" ? Ui.White : Ui.Mut, m.You);
                name.TextWrapping = TextWrapping.NoWrap;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                // A fixed 92 unit cap with ellipsis keeps a long name from pushing the role text
                // out of its half of the grid.
                name.MaxWidth = 92;
                cell.Children.Add(name);
                var role = ClanText.Role(m.Role);
                if (role != "")
                {
                    var r = Ui.T(role, 11, Ui.Gold, bold: false);
                    r.Margin = Ui.Th(6, 0, 0, 0);
                    r.TextWrapping = TextWrapping.NoWrap;
                    cell.Children.Add(r);
                }
                grid.Children.Add(cell);
            }
            col.Children.Add(grid);
            // Key to the dot colours.
            var key = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = Ui.Th(0, 4, 0, 0) };
            // The key reuses the same three fills and words as the member dots, so the two stay
            // matched.
            foreach (var kv in new[] { Tuple.Create(Ui.Green, "in game"), Tuple.Create(Ui.Amber, "launcher"), Tuple.Create((Brush)Ui.B("#40F3EAD8"), "offline") })
            {
                key.Children.Add(new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = kv.Item1,
                    Margin = Ui.Th(0, 1, 6, 0), VerticalAlignment = VerticalAlignment.Center });
                var l = Ui.T(kv.Item2, 11, Ui.Mut); l.Margin = Ui.Th(0, 0, 12, 0);
                key.Children.Add(l);
            }
            col.Children.Add(key);
            var card = Ui.Card(col, Ui.Th(14, 12, 14, 12));
            card.CornerRadius = new System.Windows.CornerRadius(14);
            card.VerticalAlignment = VerticalAlignment.Top;
            return card;
        }

        /// <summary>
        /// Shows the top list from c.Top and then, if c.Own is set, the viewer's clan after an
        /// ellipsis row. The heading caps its count at 10: with 4 clans it reads "top 4 of 4", and
        /// with 0 clans there is no suffix.
        /// </summary>
        Border RankingCard(ClanInfo c)
        {
            var col = new StackPanel();
            var head = Ui.Label("Clan ranking by ELO"
                + (c.Clans > 0 ? "  ·  top " + Math.Min(10, c.Clans) + " of " + c.Clans : ""));
            head.Margin = Ui.Th(0, 0, 0, 8);
            col.Children.Add(head);
            // An empty top list shows a line of text in place of an empty card body.
            if (c.Top.Count == 0) col.Children.Add(Ui.T("No clans yet.", 12.5, Ui.Mut));
            foreach (var r in c.Top) col.Children.Add(RankRow(r));
            if (c.Own != null)
            {
                // Your own clan's row, set apart from the top list above it.
                var gap = Ui.T("…", 13, Ui.Mut);
                gap.Margin = Ui.Th(12, 0, 0, 2);
                col.Children.Add(gap);
                col.Children.Add(RankRow(c.Own));
            }
            var card = Ui.Card(col, Ui.Th(10, 12, 10, 10));
            card.CornerRadius = new System.Windows.CornerRadius(14);
            card.VerticalAlignment = VerticalAlignment.Top;
            return card;
        }

        /// <summary>
        /// One ranking row: a fixed 34 unit rank column, the tag pill, the name and record in a
        /// star column, and the rating right-aligned. The top three rank numbers are white and the
        /// rest muted.
        /// </summary>
        static Border RankRow(ClanRow r)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var num = Ui.H("#" + r.Rank, 13, r.Rank <= 3 ? Ui.White : Ui.Mut);
            row.Children.Add(num);
            var pill = TagPill(r.Tag, r.Color, 10.5);
            pill.HorizontalAlignment = HorizontalAlignment.Left;
            pill.Margin = Ui.Th(0, 0, 10, 0);
            Grid.SetColumn(pill, 1);
            row.Children.Add(pill);
            var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nm = Ui.T(r.Name, 13, Ui.White, r.You);
            nm.TextWrapping = TextWrapping.NoWrap;
            // Two long names side by side would otherwise force the columns past the card.
            nm.TextTrimming = TextTrimming.CharacterEllipsis;
            mid.Children.Add(nm);
            var sub = Ui.T("wars " + ClanText.Wl(r.WarsW, r.WarsL) + "  ·  " + r.Members
                + (r.Members == 1 ? " player" : " players"), 11, Ui.Mut);
            sub.TextWrapping = TextWrapping.NoWrap;
            mid.Children.Add(sub);
            Grid.SetColumn(mid, 2);
            row.Children.Add(mid);
            var rating = Ui.H(r.Elo.ToString("N0") + " ELO", 13, Ui.Sub);
            rating.HorizontalAlignment = HorizontalAlignment.Right;
            rating.Margin = Ui.Th(8, 0, 0, 0);
            // Even figure widths keep a ranked column from reading ragged.
            Ui.Figures(rating);
            Grid.SetColumn(rating, 3);
            row.Children.Add(rating);
            // Non-own rows keep a transparent one unit border, so both kinds of row measure the
            // same and the columns stay aligned.
            var box = new Border
            {
                Child = row, Padding = Ui.Th(6, 4, 6, 4),
                CornerRadius = new CornerRadius(8), Margin = Ui.Th(0, 0, 0, 2),
                Background = r.You ? Ui.RedWash : System.Windows.Media.Brushes.Transparent,
                BorderBrush = r.You ? Ui.B("#66E4221B") : System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(1)
            };
            // The accessible name restates rank, tag and name in one string, and adds "(your
            // clan)" for the highlighted row.
            System.Windows.Automation.AutomationProperties.SetName(
                box, "#" + r.Rank + " [" + r.Tag + "] " + r.Name + (r.You ? " (your clan)" : ""));
            return box;
        }
    }
}
