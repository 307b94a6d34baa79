/*
 * Builds the park picker list and the support and membership pages of the main window.
 * RefreshParkPicker rebuilds the picker from the live status on each call. It chooses which region
 * to show, adds a header, and adds one button per park, using ParkRow for the visible row and
 * SelectPark for the click. It then recomputes whether Next is enabled on the Play step and
 * redraws the server box and region tabs. BuildSupport and BuildMembership fill the shared content
 * panel after Head sets the page title, and share the card builders TryCard, StepCard and
 * ActivePill. They read window state such as live, statusKnown, the busy flags, selectedServer and
 * parkSelectionExplicit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using IO = System.IO;
#pragma warning disable 436

namespace FENDANIX
{
    internal partial class MainWindow : Window
    {
        // One row of the park list: name, how full the park is, then the link's ping, then the action.
        static UIElement ParkRow(string name, string tag, string note, int players, int max, int ms, bool dim, bool picked, bool full, bool first, out TextBlock go)
        {
            // The row has four columns: name and note (star), load bar (118), ping (124) and
            // action (84). The load column's 14 right margin leaves exactly the 104 the bar is
            // scaled to.
            var row = new Grid { MinHeight = 46 };
            // A hairline is drawn above every row except the first, so lines appear only between
            // rows. It spans all four columns, and its negative side margins let it reach past the
            // row's own edges.
            if (!first)
            {
                var rule = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top, Margin = Ui.Th(-20, -13, -16, 0), Background = Ui.B("#12FFFFFF") };
                Grid.SetColumnSpan(rule, 4);
                row.Children.Add(rule);
            }
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            // A picked row gets a 3-wide green marker on its left edge, pulled outward by the same
            // negative left margin as the hairline.
            if (picked)
                row.Children.Add(new Border { Width = 3, HorizontalAlignment = HorizontalAlignment.Left, Margin = Ui.Th(-20, 8, 0, 8), CornerRadius = new CornerRadius(0, 3, 3, 0), Background = Ui.Green });

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = Ui.Th(0, 0, 14, 0) };
            var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
            var title = Ui.H(name, 15, dim ? Ui.Mut : Ui.White);
            title.FontWeight = FontWeights.SemiBold;
            titleLine.Children.Add(title);
            // An empty tag adds no chip. The tag "Full" gets amber text on a gold wash, and any
            // other tag such as "Offline" gets neutral colours.
            if (tag != "")
                titleLine.Children.Add(Ui.Tag(tag, tag == "Full" ? Ui.Amber : Ui.Sub, tag == "Full" ? Ui.GoldWash : Ui.Hair));
            text.Children.Add(titleLine);
            // A note always wins. Otherwise, when max is known, the open spots are max minus
            // players, floored at 0: 30 of 32 gives "2 spots open" and 35 of 32 gives "0 spots
            // open". With max of 0 or less there is no subtitle line.
            string sub = note != "" ? note : max > 0 ? Math.Max(0, max - players) + " spots open" : "";
            if (sub != "")
            {
                // The subtitle turns amber for full parks, and it is kept to one line with an
                // ellipsis so long queue notes cannot grow the row.
                var subLine = Ui.T(sub, 12, full ? Ui.Amber : Ui.Sub, false);
                subLine.TextWrapping = TextWrapping.NoWrap;
                subLine.TextTrimming = TextTrimming.CharacterEllipsis;
                subLine.Margin = Ui.Th(0, 1, 0, 0);
                text.Children.Add(subLine);
            }
            row.Children.Add(text);

            var load = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = Ui.Th(0, 0, 14, 0) };
            // The share is clamped to 0..1 so the fill never overflows or goes negative, and a max
            // of 0 leaves it empty. For example, 27 of 32 is 0.84, giving a fill width of 87.75
            // and a white fill because it is at least 0.83. A count of 32 of 32 fills all 104 in
            // amber.
            double share = max > 0 ? Math.Max(0, Math.Min(1, (double)players / max)) : 0;
            var bar = new Grid { Height = 6 };
            bar.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Ui.Raised2 });
            var filled = new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 104 * share, Background = share >= 1 ? Ui.Amber : share >= 0.83 ? Ui.White : Ui.Sub };
            bar.Children.Add(filled);
            load.Children.Add(bar);
            // The count shows the raw numbers, so it can read above max even though the bar is
            // clamped.
            var count = Ui.T(players + "/" + max, 12, Ui.Sub, false);
            Ui.Figures(count);
            count.Margin = Ui.Th(0, 5, 0, 0);
            load.Children.Add(count);
            Grid.SetColumn(load, 1);
            row.Children.Add(load);

            var ping = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // A negative ms means no ping is known. The column is left empty but is still added so
            // the grid keeps its shape.
            if (ms >= 0)
            {
                ping.Children.Add(Ui.Signal(ms));
                var pingText = Ui.T(PingText(ms), 12, Ui.Sub, false);
                pingText.TextWrapping = TextWrapping.NoWrap;
                pingText.Margin = Ui.Th(7, 0, 0, 0);
                Ui.Figures(pingText);
                ping.Children.Add(pingText);
            }
            Grid.SetColumn(ping, 2);
            row.Children.Add(ping);

            // The action panel starts invisible unless the row is picked. RefreshParkPicker fades
            // it in on hover through go.Parent, so go must stay a direct child of this panel.
            var action = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Opacity = picked ? 1 : 0 };
            // Picked and full reads "In line", picked alone reads "Chosen", full alone reads "Join
            // line", and anything else reads "Choose". Picked rows are green.
            go = Ui.H(picked ? (full ? "In line" : "Chosen") : (full ? "Join line" : "Choose"), 13, picked ? Ui.Green : Ui.White);
            go.FontWeight = FontWeights.SemiBold;
            action.Children.Add(go);
            var chevron = Ui.Icon(IcChev, 14, picked ? Ui.Green : Ui.White);
            chevron.Margin = Ui.Th(3, 0, 0, 0);
            action.Children.Add(chevron);
            Grid.SetColumn(action, 3);
            row.Children.Add(action);
            return row;
        }

        static string PingText(int ms)
        {
            // The word comes from Ui.PingWords at the index Ui.PingTier gives for ms, followed by
            // the raw number, e.g. "… · 42 ms".
            return Ui.PingWords[Ui.PingTier(ms)] + " · " + ms + " ms";
        }

        void RefreshParkPicker()
        {
            // Everything is rebuilt on each call, so old buttons and their hover and click
            // handlers are dropped along with the old children.
            parkPicker.Children.Clear();
            // Without live status or a server list no rows are drawn, but the Next check,
            // ShowServerBox and DrawRegions below still run.
            if (live != null && live.Servers != null)
            {
                List<string> regions = Regions();
                // Regions split only when there are two or more. A shown region is kept while it
                // still exists. Otherwise the selected park's region is used if listed, else the
                // first region. For example, with regions [A, B], the selected park in B and
                // shownRegion null, B is shown.
                bool split = regions.Count >= 2;
                if (!split)
                    shownRegion = null;
                else if (shownRegion == null || !regions.Contains(shownRegion))
                {
                    ParkInfo current = SelectedPark();
                    shownRegion = current != null && regions.Contains(current.Region) ? current.Region : regions[0];
                }
                // Split lists head with the region name, others with a generic title. The "fastest
                // first" suffix appears only when at least one park has a known ping.
                var header = Ui.T((split ? shownRegion : "Choose your park") + (live.Servers.Any(s => ShownPing(s) >= 0) ? " · fastest first" : ""), 12, Ui.Mut, false);
                header.Margin = Ui.Th(20, 10, 0, 4);
                parkPicker.Children.Add(header);

                foreach (ParkInfo park in ParksInOrder())
                {
                    if (split && park.Region != shownRegion)
                        continue;
                    string id = park.Id;
                    // Marking a row as picked needs an explicit selection, not just a matching id,
                    // so a default choice shows no marker or "Chosen" label.
                    bool picked = parkSelectionExplicit && id == selectedServer;
                    // An offline park is never treated as full, even if its Full flag is set.
                    bool full = park.Online && park.Full;
                    int ms = ShownPing(park);
                    string load = park.Players + "/" + park.Max;
                    string waiting = park.Waiting > 0 ? park.Waiting + " in line" : "";
                    // The button text is a one-line plain summary of the row (name, load, full,
                    // line, offline, ping); its visible content is replaced through Custom below.
                    var button = new Btn((picked ? "● " : "") + park.Name + "  ·  " + load + (full ? "  ·  Full" : "") + (waiting == "" ? "" : "  ·  " + waiting) + (park.Online ? "" : "  ·  Offline") + (ms >= 0 ? "  ·  " + PingText(ms) : ""), false)
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Enabled = park.Online && !queueBusy && !playBusy
                    };
                    button.Look("park");
                    TextBlock go;
                    // Offline parks get the "Offline" tag. The note becomes "Full", "Full · N in
                    // line" or "N in line", and the row is dimmed when full or offline. The first
                    // flag holds only while the header is the panel's sole child, so rows skipped
                    // for other regions do not affect it.
                    button.Custom(ParkRow(park.Name, !park.Online ? "Offline" : "", full ? (waiting == "" ? "Full" : "Full · " + waiting) : waiting, park.Players, park.Max, ms, full || !park.Online, picked, full, parkPicker.Children.Count == 1, out go), Brushes.Transparent);
                    button.Fill(picked ? PickedFill : Brushes.Transparent, picked ? PickedFill : RowHover);
                    // go's parent is the action panel built in ParkRow, whose opacity the hover
                    // handlers animate.
                    var goRow = (FrameworkElement)go.Parent;
                    // Hover reveals the action only on enabled buttons, and leaving hides it only
                    // for unpicked rows, so a picked row keeps its action visible.
                    button.MouseEnter += (s, e) =>
                    {
                        if (button.Enabled)
                            Motion.To(goRow, UIElement.OpacityProperty, 1, 180, Motion.InOut, 0);
                    };
                    button.MouseLeave += (s, e) =>
                    {
                        if (!picked)
                            Motion.To(goRow, UIElement.OpacityProperty, 0, 180, Motion.InOut, 0);
                    };
                    // The click captures the per-iteration id, so each button selects its own
                    // park.
                    button.Click = () => SelectPark(id);
                    parkPicker.Children.Add(button);
                }
                // When the server list is empty, the header is followed by a message instead of
                // rows.
                if (live.Servers.Count == 0)
                {
                    var none = Ui.T("No parks are available right now.", 13, Ui.Mut, false);
                    none.Margin = Ui.Th(20, 6, 0, 10);
                    parkPicker.Children.Add(none);
                }
            }
            // On Play, continuing is allowed when already queued. Otherwise it needs no downtime
            // and a game, plus either no park data yet or a chosen park that is online.
            if (step == Play)
                next.Enabled = queued || downtime == null && game != null && (live == null || live.Servers == null || SelectedPark() != null && SelectedPark().Online);
            // These run after every refresh, including when there is no park data.
            ShowServerBox();
            DrawRegions();
        }

        /// <summary>
        /// Head sets the page text and the back button is shown. A 1.4:1 star grid with a 12 gap
        /// holds the Discord card on the left and two action cards on the right.
        /// </summary>
        void BuildSupport()
        {
            Head("Need support?", "Ask in the FENDANIX Discord. Staff and players answer there.", "", "");
            back.Visibility = Visibility.Visible;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var card = new StackPanel();
            var bubble = Ui.Icon(IcChat, 24, Brushes.White);
            bubble.HorizontalAlignment = HorizontalAlignment.Center;
            bubble.VerticalAlignment = VerticalAlignment.Center;
            card.Children.Add(new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(14), Background = Ui.B("#5865F2"), Child = bubble, HorizontalAlignment = HorizontalAlignment.Left });
            var title = Ui.H("The FENDANIX Discord", 18, Ui.White);
            title.FontWeight = FontWeights.Bold;
            title.Margin = Ui.Th(0, 12, 0, 4);
            card.Children.Add(title);
            var body = Ui.T("Post your problem in support with what you tried. Add the connection report if the game can't connect.", 13, Ui.Sub, false);
            body.LineHeight = 19;
            body.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            card.Children.Add(body);
            var join = new Btn("Join the FENDANIX Discord", false) { HorizontalAlignment = HorizontalAlignment.Left, Margin = Ui.Th(0, 14, 0, 0), Height = 38 };
            join.Look("soft");
            join.Fill(Ui.B("#5865F2"), Ui.B("#6A76F5"));
            // The join button calls OpenDiscord directly.
            join.Click = OpenDiscord;
            card.Children.Add(join);
            // The card uses a 1-wide border and a top-left to bottom-right gradient fill.
            grid.Children.Add(new Border
            {
                Child = card,
                Padding = Ui.Th(18, 18, 18, 18),
                CornerRadius = new CornerRadius(16),
                BorderBrush = Ui.B("#665865F2"),
                BorderThickness = new Thickness(1),
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(61, 88, 101, 242), 0),
                        new GradientStop(Color.FromArgb(191, 24, 14, 13), 0.65)
                    }
                }
            });

            var tries = new StackPanel();
            // The connection test is reached through the Test step and is not run here.
            tries.Children.Add(TryCard(Ui.IcPulse, "Connection test", "Checks that this PC can reach the FENDANIX server.", "Run", () => Show(Test)));
            // The report card runs ReportProblem when its button is clicked.
            tries.Children.Add(TryCard(IcReport, "Report a problem", "Copies versions, game and last errors to paste in support.", "Report", ReportProblem));
            Grid.SetColumn(tries, 2);
            grid.Children.Add(tries);
            // Unlike BuildMembership, nothing here is added to arriveParts.
            content.Children.Add(grid);
        }

        /// <summary>
        /// Places an icon tile in an auto-width column beside the title, note and a soft button
        /// that runs click. The 12 bottom margin spaces cards stacked in one panel.
        /// </summary>
        Border TryCard(string icon, string name, string note, string button, Action click)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var glyph = Ui.Icon(icon, 18, Ui.Sub);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(10), Background = Ui.Raised2, Child = glyph, VerticalAlignment = VerticalAlignment.Top, Margin = Ui.Th(0, 0, 12, 0) });
            var text = new StackPanel();
            var title = Ui.H(name, 14, Ui.White);
            title.FontWeight = FontWeights.SemiBold;
            text.Children.Add(title);
            text.Children.Add(Ui.T(note, 12, Ui.Sub, false));
            var action = new Btn(button, false) { HorizontalAlignment = HorizontalAlignment.Left, Margin = Ui.Th(0, 8, 0, 0) };
            action.Look("soft");
            action.Click = click;
            text.Children.Add(action);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            return new Border { Child = grid, Padding = Ui.Th(14, 14, 14, 14), Margin = Ui.Th(0, 0, 0, 12), CornerRadius = new CornerRadius(14), Background = Ui.Glass, BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1) };
        }

        void BuildMembership()
        {
            Head("Membership", "Your place in line comes from your FENDANIX Discord roles. In a full park the line goes by role, then by who came first.", "", "");
            // Membership facts are trusted only when status is known, live exists and the server
            // reports Discord, and the later checks use live only when this holds.
            bool known = statusKnown && live != null && live.HasDiscord;
            // Falls back to a generic label when the name is unknown or empty.
            string account = known && live.DiscordName != "" ? live.DiscordName : "Discord account";
            // Cases are checked in order: a running role check wins, then unknown status, then
            // status that cannot be checked. An allowed account then splits on whether a role is
            // required. Otherwise the account is unlinked, has reason "unknown", or finally lacks
            // the role. For example, a linked account that is not allowed, with another reason,
            // reads "Role missing".
            string state = roleBusy ? "Checking your current roles..."
                : !statusKnown ? "Checking"
                : !known ? "Can't be checked right now"
                : live.DiscordAllowed ? (live.DiscordRequired ? "Role verified" : "Not needed on this server")
                : !live.DiscordLinked ? "Not linked"
                : live.DiscordReason == "unknown" ? "Couldn't check the role"
                : "Role missing";

            var account_row = new Grid();
            account_row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            account_row.ColumnDefinitions.Add(new ColumnDefinition());
            account_row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            account_row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The avatar copies the window's account chip: its background and, only when the
            // chip's initial is visible, its initial text.
            var initial = Ui.H(chipInitial.Text, 13, Brushes.White);
            initial.HorizontalAlignment = HorizontalAlignment.Center;
            account_row.Children.Add(new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = avatar.Background, Child = chipInitial.Visibility == Visibility.Visible ? initial : null, Margin = Ui.Th(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
            var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var name = Ui.H(account, 13.5, Ui.White);
            name.FontWeight = FontWeights.SemiBold;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            who.Children.Add(name);
            // The status is green when allowed, muted when known but unlinked, and amber in every
            // other case, including unknown status.
            who.Children.Add(Ui.T(state, 12, known && live.DiscordAllowed ? Ui.Green : known && !live.DiscordLinked ? Ui.Sub : Ui.Amber, false));
            Grid.SetColumn(who, 1);
            account_row.Children.Add(who);
            if (known)
            {
                var role = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = Ui.Th(12, 0, 12, 0) };
                var roleLabel = Ui.T("Your queue role", 11.5, Ui.Mut, false);
                roleLabel.HorizontalAlignment = HorizontalAlignment.Right;
                // An empty tier reads "None yet". Rank 0 reads "front of the line". A positive
                // rank is shown one higher, so rank 2 reads "priority 3", and a negative rank
                // reads just "priority".
                var roleName = Ui.H(live.DiscordTier == "" ? "None yet" : live.DiscordTier + " · " + (live.DiscordRank == 0 ? "front of the line" : live.DiscordRank > 0 ? "priority " + (live.DiscordRank + 1) : "priority"), 13.5, live.DiscordTier == "" ? Ui.Sub : Ui.Gold);
                roleName.FontWeight = FontWeights.SemiBold;
                roleName.HorizontalAlignment = HorizontalAlignment.Right;
                role.Children.Add(roleLabel);
                role.Children.Add(roleName);
                Grid.SetColumn(role, 2);
                account_row.Children.Add(role);
            }
            // The label says "Link Discord" only when the account is known and unlinked. Otherwise
            // it offers a role check.
            var check = new Btn(known && !live.DiscordLinked ? "Link Discord" : "Check again", false) { VerticalAlignment = VerticalAlignment.Center };
            check.Look("soft");
            // The button stays disabled until status is known and while a role check or sign-in
            // runs.
            check.Enabled = statusKnown && !roleBusy && !signInBusy;
            check.Click = () =>
            {
                // Re-checks the same facts as the label when clicked, so a status that changed
                // since the page was built still leads to linking on Account rather than a role
                // check.
                if (statusKnown && live != null && live.HasDiscord && !live.DiscordLinked)
                {
                    // Linking happens on the Account step, so this branch leaves the page instead
                    // of checking roles.
                    Show(Account);
                    return;
                }
                DoCheckRole();
            };
            Grid.SetColumn(check, 3);
            account_row.Children.Add(check);
            var accountCard = new Border { Child = account_row, Padding = Ui.Th(10, 9, 10, 9), CornerRadius = new CornerRadius(14), Background = Ui.Glass, BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1) };
            content.Children.Add(accountCard);

            // There are five columns: star columns 0, 2 and 4 hold the cards, with 12-wide gaps at
            // 1 and 3.
            var tiers = new Grid { Margin = Ui.Th(0, 18, 0, 0) };
            for (int col = 0; col < 5; col++)
                tiers.ColumnDefinitions.Add(new ColumnDefinition { Width = col % 2 == 1 ? new GridLength(12) : new GridLength(1, GridUnitType.Star) });
            // The cards rise in height (164, 188, 212) and are bottom-aligned, so they line up as
            // steps. Each one's held state comes from Holds on its role name.
            var cards = new FrameworkElement[]
            {
                StepCard("ui-pn1.png", "PlayNow 1", "Priority", 164, Color.FromRgb(232, 180, 74), Holds("PlayNow 1")),
                StepCard("ui-pn2.png", "PlayNow 2", "High priority", 188, Color.FromRgb(240, 79, 160), Holds("PlayNow 2")),
                StepCard("ui-pn3.png", "PlayNow 3", "Top priority", 212, Color.FromRgb(63, 199, 240), Holds("PlayNow 3"))
            };
            // Card i goes to column 2*i, so the cards land in columns 0, 2 and 4 and skip the gap
            // columns.
            for (int i = 0; i < 3; i++)
            {
                Grid.SetColumn(cards[i], 2 * i);
                tiers.Children.Add(cards[i]);
            }
            content.Children.Add(tiers);

            var divider = new Grid { Margin = Ui.Th(0, 10, 0, 0) };
            divider.ColumnDefinitions.Add(new ColumnDefinition());
            divider.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            divider.Children.Add(new Border { Height = 1, VerticalAlignment = VerticalAlignment.Center, Margin = Ui.Th(0, 0, 10, 0), Background = new LinearGradientBrush(Color.FromArgb(46, 255, 255, 255), Color.FromArgb(5, 255, 255, 255), 0) });
            var rest = Ui.T("Everyone else waits by who came first", 12, Ui.Mut, false);
            Grid.SetColumn(rest, 1);
            divider.Children.Add(rest);
            content.Children.Add(divider);

            // Membership is read from Holds on this role name and drives the text, the action and
            // the border colour below.
            bool member = Holds("TB+");
            var plus = new Grid();
            plus.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            plus.ColumnDefinitions.Add(new ColumnDefinition());
            plus.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var logo = new Image { Source = Ui.Res("ui-tbplus.png"), Height = 32, Margin = Ui.Th(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            plus.Children.Add(logo);
            var plusText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var plusTitle = Ui.H("TB+ membership", 15, Ui.White);
            plusTitle.FontWeight = FontWeights.SemiBold;
            plusText.Children.Add(plusTitle);
            plusText.Children.Add(Ui.T(member ? "Active, from your Discord role." : "Supports the servers. A role in the FENDANIX Discord.", 12, Ui.Sub, false));
            Grid.SetColumn(plusText, 1);
            plus.Children.Add(plusText);
            // Members see the active pill, and everyone else gets a get button for the role.
            UIElement plusAction = member ? ActivePill() : GetButton("Get TB+");
            Grid.SetColumn(plusAction, 2);
            plus.Children.Add(plusAction);
            var plusCard = new Border { Child = plus, Margin = Ui.Th(0, 14, 0, 0), Padding = Ui.Th(16, 12, 12, 12), CornerRadius = new CornerRadius(14), Background = Ui.Glass, BorderBrush = member ? Ui.B("#8C5FD38D") : Ui.GlassEdge, BorderThickness = new Thickness(1) };
            content.Children.Add(plusCard);

            // The account card, the three tier cards, the divider and the membership card are
            // collected in display order.
            arriveParts.Add(accountCard);
            arriveParts.AddRange(cards);
            arriveParts.Add(divider);
            arriveParts.Add(plusCard);
        }

        /// <summary>
        /// The card is 36 taller than the plinth so the 86-tall badge, pinned to the top, sits
        /// above it and overlaps it by 50. For example, height 164 gives a 200 card with the plinth
        /// from 36 down.
        /// </summary>
        FrameworkElement StepCard(string picture, string name, string rank, double height, Color tint, bool held)
        {
            var card = new Grid { Height = height + 36, VerticalAlignment = VerticalAlignment.Bottom };
            var plinth = new Border
            {
                Height = height,
                VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(16, 16, 8, 8),
                BorderThickness = new Thickness(1),
                BorderBrush = held ? Ui.B("#8C5FD38D") : Ui.GlassEdge,
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0.5, 0),
                    EndPoint = new Point(0.5, 1),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(51, tint.R, tint.G, tint.B), 0),
                        new GradientStop(Color.FromArgb(179, 24, 14, 13), 0.75)
                    }
                }
            };
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = Ui.Th(12, 0, 12, 14) };
            var title = Ui.H(name, 16, Ui.White);
            title.FontWeight = FontWeights.SemiBold;
            title.HorizontalAlignment = HorizontalAlignment.Center;
            var rankText = Ui.T(rank, 12, Ui.Sub, false);
            rankText.HorizontalAlignment = HorizontalAlignment.Center;
            rankText.Margin = Ui.Th(0, 1, 0, 10);
            text.Children.Add(title);
            text.Children.Add(rankText);
            // A held role shows the active pill in place of the stretched get button.
            if (held)
                text.Children.Add(ActivePill());
            else
            {
                var get = GetButton("Get " + name);
                get.HorizontalAlignment = HorizontalAlignment.Stretch;
                text.Children.Add(get);
            }
            plinth.Child = text;
            card.Children.Add(plinth);
            var badge = new Image
            {
                Source = Ui.Res(picture, 252),
                Width = 84,
                Height = 86,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Effect = new DropShadowEffect { Color = Colors.Black, Direction = 270, ShadowDepth = 8, BlurRadius = 16, Opacity = 0.55 }
            };
            RenderOptions.SetBitmapScalingMode(badge, BitmapScalingMode.HighQuality);
            card.Children.Add(badge);
            // The automation name joins name and rank, adding ", active" when held, so the state
            // is also exposed to automation clients.
            AutomationProperties.SetName(card, name + ", " + rank + (held ? ", active" : ""));
            return card;
        }

        /// <summary>
        /// A green dot and an "Active" label on a green wash, 32 high. It is static so it can be
        /// used both on tier cards and on the membership card.
        /// </summary>
        static Border ActivePill()
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            line.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Ui.Green, Margin = Ui.Th(0, 1, 7, 0), VerticalAlignment = VerticalAlignment.Center });
            var label = Ui.H("Active", 13, Ui.Green);
            label.FontWeight = FontWeights.SemiBold;
            line.Children.Add(label);
            return new Border { Child = line, Height = 32, Padding = Ui.Th(14, 0, 14, 0), CornerRadius = new CornerRadius(9), Background = Ui.GreenWash, VerticalAlignment = VerticalAlignment.Center };
        }
    }
}
