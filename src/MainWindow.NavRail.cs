/*
 * Builds the window's chrome and its collapsible left navigation in WPF: glyph window buttons, a
 * "Back to Play" link, the sliding rail holding the brand row, games bar, tab bar and account
 * chip, and a glass card for the setup steps. The rail collapses by moving railSlide left 152 px
 * while railBack moves the content right 152 px, so the icons stay in place and only a narrow
 * strip is left showing. RailOpen runs those animations and fades every element in railLabels.
 * railLabels is shared by several methods: AccountChip appends the account label, NavRail puts the
 * welcome column at index 0, and Tab inserts each tab label. DrawRail removes the old tab labels
 * before it rebuilds the tabs and steps. RailState re-derives the short server status whenever the
 * status dot's fill or the status text changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace FENDANIX
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a top-right horizontal strip with Minimize and Close; only Close passes danger,
        /// so only it turns red on hover.
        /// </summary>
        FrameworkElement WindowButtons()
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Children =
                {
                    Glyph("\uE921", "Minimize", () => WindowState = WindowState.Minimized, false),
                    Glyph("\uE8BB", "Close", Close, true),
                }
            };
        }

        /// <summary>
        /// Makes a 42×34 hit area around one Segoe MDL2 Assets character. The character is dimmed
        /// to 0.75 opacity and brightens to 1 on hover. Hover fills the area with Ui.Red for
        /// dangerous actions and with a faint translucent white for the rest.
        /// </summary>
        Border Glyph(string glyph, string tip, Action click, bool danger)
        {
            var t = new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10,
                Foreground = Ui.White, Opacity = 0.75,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            var b = new Border
            {
                Width = 42, Height = 34, Background = Brushes.Transparent, Child = t, ToolTip = tip,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The glyph text is an icon character, so the tooltip text is also set as the
            // automation name that assistive tools announce.
            System.Windows.Automation.AutomationProperties.SetName(b, tip);
            b.MouseEnter += (s, e) => { b.Background = danger ? Ui.Red : Ui.B("#14FFFFFF"); t.Opacity = 1; };
            b.MouseLeave += (s, e) => { b.Background = Brushes.Transparent; t.Opacity = 0.75; };
            // Marking the press as handled stops parents further up the tree from also acting on
            // it.
            b.MouseLeftButtonDown += (s, e) => e.Handled = true;
            // The action fires on release and only while the pointer is still over the button, so
            // a press that is dragged off the button cancels it.
            b.MouseLeftButtonUp += (s, e) => { if (b.IsMouseOver) click(); };
            return b;
        }

        /// <summary>
        /// Builds a pill-shaped link that starts Collapsed, so it takes no space and is not shown
        /// until its Visibility is changed. Mouse release, Return or Space all call Show(Play).
        /// </summary>
        FrameworkElement BackLink()
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var chev = Ui.Icon(IcChev, 14, Ui.Sub);
            // The chevron is rotated 180 degrees about its own centre, so it flips in place and
            // points the other way without shifting out of the row.
            chev.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            chev.RenderTransform = new RotateTransform(180);
            row.Children.Add(chev);
            var t = Ui.H("Play", 13, Ui.Sub);
            t.Margin = Ui.Th(4, 0, 0, 0);
            row.Children.Add(t);
            var b = new Border
            {
                Child = row, Height = 30, Padding = Ui.Th(6, 0, 12, 0), CornerRadius = new System.Windows.CornerRadius(15),
                Margin = Ui.Th(24, 14, 0, 0), Cursor = System.Windows.Input.Cursors.Hand, Focusable = true, FocusVisualStyle = null,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new System.Windows.Thickness(2),
                Visibility = Visibility.Collapsed
            };
            System.Windows.Automation.AutomationProperties.SetName(b, "Back to Play");
            b.MouseEnter += (s, e) => { t.Foreground = Ui.White; IconStroke(chev, Ui.White); };
            b.MouseLeave += (s, e) => { t.Foreground = Ui.Sub; IconStroke(chev, Ui.Sub); };
            // FocusVisualStyle is null, so this white border is the only keyboard focus cue. The 2
            // px transparent border reserves that space, so the link does not shift when focused.
            b.GotKeyboardFocus += (s, e) => { b.BorderBrush = Ui.White; };
            b.LostKeyboardFocus += (s, e) => { b.BorderBrush = Brushes.Transparent; };
            b.MouseLeftButtonDown += (s, e) => e.Handled = true;
            b.MouseLeftButtonUp += (s, e) => Show(Play);
            // Repeat key presses are ignored, so holding Return or Space navigates only once.
            b.KeyDown += (s, e) => { if ((e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space) && !e.IsRepeat) { e.Handled = true; Show(Play); } };
            return b;
        }

        /// <summary>
        /// Recolours an icon only when it is a Viewbox whose child is a Canvas, and sets Stroke on
        /// each direct Shape child. Any other element shape, and nested or non-Shape children, are
        /// left alone with no error. Fills are never touched.
        /// </summary>
        static void IconStroke(FrameworkElement icon, Brush stroke)
        {
            var v = icon as Viewbox;
            var c = v?.Child as System.Windows.Controls.Canvas;
            if (c != null) foreach (UIElement ch in c.Children) if (ch is Shape s) s.Stroke = stroke;
        }

        /// <summary>
        /// The host is 252 px wide: a 212 px clipped panel plus a 40 px shadow strip at x = 212.
        /// The column inside has three rows: an Auto top block, a star row that takes the leftover
        /// height, and an Auto footer in row 2.
        /// </summary>
        UIElement NavRail()
        {
            railHost = new Grid { Width = 252, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, RenderTransform = railSlide };
            railPanel = new Grid { Width = 212, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, ClipToBounds = true };
            railPanel.Children.Add(new Border { Background = RailFill, BorderBrush = Ui.B("#12FFFFFF"), BorderThickness = Ui.Th(0, 0, 1, 0) });

            // railBack moves this column right by the same 152 px that railSlide moves the host
            // left. The column therefore stays put on screen, while the panel's ClipToBounds shows
            // only its left 60 px (212 − 152) when the rail is closed.
            var col = new Grid { Margin = Ui.Th(10, 12, 10, 12), RenderTransform = railBack };
            col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            col.RowDefinitions.Add(new RowDefinition());
            col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var top = new StackPanel();
            var brand = new Grid { Height = 48, Margin = Ui.Th(0, 0, 0, 6) };
            var logo = new Image { Source = Ui.Res("ui-tb.png", 128), Width = 32, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = Ui.Th(4, 0, 0, 0), Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 2, Direction = 270, Opacity = 0.45 } };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            brand.Children.Add(logo);
            var welcomeCol = new StackPanel { Margin = Ui.Th(48, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            welcomeLine.TextWrapping = TextWrapping.NoWrap;
            // The name is capped at 140 px and trimmed with an ellipsis, so a long name cannot
            // widen the brand row past the rail.
            welcomeName.MaxWidth = 140; welcomeName.TextTrimming = TextTrimming.CharacterEllipsis; welcomeName.Margin = Ui.Th(0, 2, 0, 0);
            welcomeCol.Children.Add(welcomeLine);
            welcomeCol.Children.Add(welcomeName);
            brand.Children.Add(welcomeCol);
            railMarkRow = brand;
            top.Children.Add(brand);
            top.Children.Add(gamesBar);
            top.Children.Add(new Border { Height = 1, Background = Ui.B("#0FFFFFFF"), Margin = Ui.Th(0, 2, 0, 8) });
            top.Children.Add(tabBar);
            col.Children.Add(top);

            var foot = new StackPanel();
            System.Windows.Controls.Grid.SetRow(foot, 2);
            foot.Children.Add(new Border { Height = 1, Background = Ui.B("#0FFFFFFF"), Margin = Ui.Th(0, 0, 0, 6) });
            foot.Children.Add(AccountChip());
            railFoot = foot;
            col.Children.Add(foot);

            railPanel.Children.Add(col);
            railHost.Children.Add(railPanel);
            // The gradient runs at angle 0, from black at alpha 140 to fully transparent, giving a
            // shadow that fades rightward off the panel edge. It stays invisible until RailOpen
            // fades it in, and it ignores hits so clicks pass through to what lies beneath.
            var shade = new Rectangle
            {
                Width = 40, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = Ui.Th(212, 0, 0, 0), Opacity = 0, IsHitTestVisible = false,
                Fill = new LinearGradientBrush(Color.FromArgb(140, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), 0)
            };
            railShade = shade;
            railHost.Children.Add(shade);

            // The welcome column goes in as entry 0, ahead of the account label AccountChip added.
            railLabels.Insert(0, welcomeCol);
            // Every label starts fully transparent. Only RailOpen(true) fades them in, so the rail
            // first shows its icons alone.
            foreach (var w in railLabels) w.Opacity = 0;
            railPanel.MouseEnter += (s, e) => RailOpen(true);
            // Leaving with the mouse does not close the rail while keyboard focus is inside it or
            // the account menu is open, so tabbing through it or using the menu keeps it expanded.
            railPanel.MouseLeave += (s, e) => { if (!railPanel.IsKeyboardFocusWithin && !accountOpen) RailOpen(false); };
            // On any focus change the open state is recomputed from focus, hover and the account
            // menu. RailOpen ignores a value that matches the current state, so this does not
            // restart the animations.
            railPanel.IsKeyboardFocusWithinChanged += (s, e) => RailOpen(railPanel.IsKeyboardFocusWithin || railPanel.IsMouseOver || accountOpen);
            return railHost;
        }

        /// <summary>
        /// Builds the 34 px round avatar with the server dot on its corner, the name, badge and
        /// status rows, and the focusable chip border that opens the account menu.
        /// </summary>
        FrameworkElement AccountChip()
        {
            avatar = new Border
            {
                Width = 34, Height = 34, CornerRadius = new System.Windows.CornerRadius(17),
                Background = AvatarBlank, Child = chipInitial
            };
            chipInitial.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            chipInitial.Foreground = Brushes.White;
            chipInitial.FontSize = 14;
            Ui.Tight(chipInitial);
            srvDot.Width = srvDot.Height = 12;
            srvDot.Stroke = Ui.Navy;
            srvDot.StrokeThickness = 2.5;
            // The negative right and bottom margins push the 12 px dot 2 px past the avatar's
            // corner. Its 2.5 px navy stroke separates it from the avatar.
            srvDot.Margin = Ui.Th(0, 0, -2, -2);
            srvDot.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            srvDot.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            var av = new Grid { Width = 34, Height = 34, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = Ui.Th(2, 0, 0, 0) };
            av.Children.Add(avatar);
            av.Children.Add(srvDot);

            var row = new Grid { Height = 42 };
            row.Children.Add(av);
            // The 49 px left margin puts the text clear of the avatar (2 px margin + 34 px width).
            // Adding this column to railLabels makes it fade with the other labels.
            var lbl = new StackPanel { Margin = Ui.Th(49, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var nameRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            chipName.FontFamily = Ui.Display; chipName.FontWeight = FontWeights.SemiBold; chipName.FontSize = 13;
            Ui.Tight(chipName);
            chipName.TextWrapping = TextWrapping.NoWrap; chipName.MaxWidth = 110; chipName.TextTrimming = TextTrimming.CharacterEllipsis;
            chipBadge.Height = 13; chipBadge.Margin = Ui.Th(6, 0, 0, 0);
            RenderOptions.SetBitmapScalingMode(chipBadge, BitmapScalingMode.HighQuality);
            nameRow.Children.Add(chipName);
            nameRow.Children.Add(chipBadge);
            chipRole.TextWrapping = TextWrapping.NoWrap; chipRole.TextTrimming = TextTrimming.CharacterEllipsis; chipRole.MaxWidth = 130;
            var stRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = Ui.Th(0, 1, 0, 0) };
            railState.TextWrapping = TextWrapping.NoWrap; railState.FontWeight = FontWeights.Medium;
            railCount.TextWrapping = TextWrapping.NoWrap; Ui.Figures(railCount);
            stRow.Children.Add(railState);
            stRow.Children.Add(railCount);
            lbl.Children.Add(nameRow);
            lbl.Children.Add(stRow);
            row.Children.Add(lbl);
            railLabels.Add(lbl);

            // These two value-changed hooks rerun RailState whenever srvDot's Fill or srvText's
            // Text changes. The direct call afterward fills the labels once from the current
            // values.
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.Shapes.Shape.FillProperty, typeof(System.Windows.Shapes.Ellipse))
                .AddValueChanged(srvDot, (s, e) => RailState());
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.TextBlock.TextProperty, typeof(System.Windows.Controls.TextBlock))
                .AddValueChanged(srvText, (s, e) => RailState());
            RailState();

            chip = new Border
            {
                Child = row, Padding = Ui.Th(0, 2, 0, 2), CornerRadius = new System.Windows.CornerRadius(10),
                Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new System.Windows.Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand, Focusable = true, FocusVisualStyle = null
            };
            System.Windows.Automation.AutomationProperties.SetName(chip, "Account");
            chip.MouseEnter += (s, e) => { chip.Background = Ui.Raised; };
            // While the account menu is open, leaving with the mouse or losing focus keeps the
            // highlight and border, so the chip stays marked as the menu's source.
            chip.MouseLeave += (s, e) => { if (!accountOpen) chip.Background = Brushes.Transparent; };
            chip.GotKeyboardFocus += (s, e) => { chip.BorderBrush = Ui.White; };
            chip.LostKeyboardFocus += (s, e) => { if (!accountOpen) chip.BorderBrush = Brushes.Transparent; };
            chip.MouseLeftButtonDown += (s, e) => e.Handled = true;
            chip.MouseLeftButtonUp += (s, e) => OpenAccountMenu();
            chip.KeyDown += (s, e) => { if ((e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space) && !e.IsRepeat) { e.Handled = true; OpenAccountMenu(); } };
            return chip;
        }

        /// <summary>
        /// Copies the status into the rail. railState gets the short word and is coloured with the
        /// dot's own fill brush, and the dot's tooltip keeps the full raw text. For example, text
        /// ending in " online" shows "Online".
        /// </summary>
        void RailState()
        {
            var raw = srvText.Text ?? "";
            // The raw status text is reduced to a short word. "FENDANIX is " is 12 characters long, so
            // raw[12] is the first character after that prefix. For example, "FENDANIX is down" becomes
            // "Down". The Length > 12 check keeps raw[12] in range when nothing follows the prefix.
            // Any text that matches no rule is shown unchanged.
            var wordDot = raw.EndsWith(" online") ? "Online" : raw.EndsWith(" offline") ? "Offline"
                : raw == "Checking server" ? "Checking"
                : raw.StartsWith("FENDANIX is ") && raw.Length > 12 ? char.ToUpperInvariant(raw[12]) + raw.Substring(13)
                : raw;
            railState.Text = wordDot;
            railState.Foreground = srvDot.Fill;
            // The player count appears only when the dot's fill is the very Ui.Green brush object,
            // since this is a reference comparison, and only when live is set and downtime is
            // null. For example, with live.Online at 7 the row reads "Online · 7 playing"; in any
            // other case the count text is emptied.
            railCount.Text = ReferenceEquals(srvDot.Fill, Ui.Green) && live != null && downtime == null
                ? " · " + live.Online + " playing" : "";
            srvDot.ToolTip = raw;
        }

        void RailOpen(bool open)
        {
            // Returning early on an unchanged state keeps repeated calls from restarting running
            // animations.
            if (open == railOpen) return;
            railOpen = open;
            // Opening moves both transforms to 0 over 320 ms. Closing sends the host to −152 and
            // the column to +152, which leave the visible content in the same place.
            Motion.To(railSlide, TranslateTransform.XProperty, open ? 0 : -152, 320, null);
            Motion.To(railBack, TranslateTransform.XProperty, open ? 0 : 152, 320, null);
            Motion.To(scrim, UIElement.OpacityProperty, open ? 1 : 0, 200, Motion.InOut);
            Motion.To(railShade, UIElement.OpacityProperty, open ? 1 : 0, 260, Motion.InOut);
            for (int i = 0; i < railLabels.Count; i++)
            {
                var w = railLabels[i];
                // On opening, each label fades in after 40 ms plus 28 ms per list index. The
                // label at index 2, for example, starts at 96 ms. On closing, every
                // label fades out in 140 ms with no delay.
                Motion.To(w, UIElement.OpacityProperty, open ? 1 : 0, open ? 200 : 140, Motion.InOut, open ? 40 + 28 * i : 0);
                // Each label also slides from −6 px to 0 over 300 ms, using the same staggered
                // delay as its fade.
                Motion.To(Motion.Shift(w), TranslateTransform.XProperty, open ? 0 : -6, 300, Motion.Out, open ? 40 + 28 * i : 0);
            }
        }

        /// <summary>
        /// Rebuilds the tab bar, and with it the games bar, through DrawGames, then rebuilds the
        /// setup-step card. Call it after step, maxReached or the unread counts change so that the
        /// highlights and badges match.
        /// </summary>
        void DrawRail()
        {
            // Before clearing, every child of each tab's row grid is taken out of railLabels. This
            // includes the text label Tab inserted, so stale labels from earlier tabs are not
            // animated again.
            foreach (UIElement el in tabBar.Children)
            {
                var slotGrid = (el as Border)?.Child as Grid;
                if (slotGrid != null)
                    foreach (UIElement slot in slotGrid.Children)
                        railLabels.Remove(slot as FrameworkElement);
            }
            tabBar.Children.Clear();
            var onFriends = step == Friends;
            var onClans = step == Clans;
            var onMembership = step == Membership;
            // The Support step also highlights Settings. Play is highlighted only when no other
            // tab matches and the step is not a TB22 one.
            var onSettings = step == Settings || step == Support;
            DrawGames();
            tabBar.Children.Add(Tab("Play", Ui.IcPlay, -1, !onFriends && !onClans && !onMembership && !onSettings && !OnTb22(step), 0));
            // On TB22 steps the Friends tab points at Tb22Friends with the TB22 unread count. Its
            // custom click opens that page only when alphaUnlock.Live is set; otherwise it shows a
            // message.
            if (OnTb22(step))
            {
                tabBar.Children.Add(Tab("Friends", Ui.IcFriends, Tb22Friends, step == Tb22Friends, Tb22Unread, () =>
                {
                    if (alphaUnlock.Live) OpenTb22Friends();
                    else Say("Unlock the private alpha first, then add your TB22 friends.", false);
                }));
            }
            else
            {
                tabBar.Children.Add(Tab("Friends", Ui.IcFriends, Friends, onFriends, social.Unread));
            }
            tabBar.Children.Add(Tab("Clans", IcClans, Clans, onClans, 0));
            tabBar.Children.Add(Tab("Membership", IcMember, Membership, onMembership, 0));
            tabBar.Children.Add(Tab("Settings", IcSettings, Settings, onSettings, 0));
            DrawSteps();
            railSteps.Children.Clear();
            var head = Ui.Label("First-time setup");
            head.Margin = Ui.Th(4, 0, 0, 10);
            railSteps.Children.Add(head);
            // Five items are always drawn, so StepNames and StepIcons need at least five entries.
            // With maxReached 3 and step 1, the first flag holds for items 0 and 2 and the second
            // for items 0 to 3.
            for (var i = 0; i < 5; i++)
                railSteps.Children.Add(RailItem(i, StepNames[i], StepIcons[i], i < maxReached && i != step, i <= maxReached));
            var note = Ui.T("Runs once. Redo any step later from Settings.", 12, Ui.Mut, false);
            note.Margin = Ui.Th(4, 8, 4, 0);
            railSteps.Children.Add(note);
        }

        /// <summary>
        /// Builds one 38 px tab row with an active indicator, icon, fading label and optional count
        /// badge. Clicking or pressing Return or Space runs click when one is given, otherwise
        /// Show(target).
        /// </summary>
        Border Tab(string name, string icon, int target, bool on, int count, Action click = null)
        {
            var row = new Grid { Height = 38 };
            // The −12 left margin cancels the column's 10 px margin plus the tab's 2 px border, so
            // the red bar sits flush against the panel's left edge.
            var indicator = new Border
            {
                Width = 3, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = Ui.Th(-12, 9, 0, 9),
                CornerRadius = new System.Windows.CornerRadius(0, 3, 3, 0),
                Background = Ui.Red,
                Visibility = on ? Visibility.Visible : Visibility.Collapsed,
                Effect = new DropShadowEffect { Color = Ui.Now("#FF3B2F", "#4CC0FF"), BlurRadius = 12, ShadowDepth = 0, Opacity = 0.8 }
            };
            row.Children.Add(indicator);
            var ic = Ui.Icon(icon, 20, on ? Ui.Red : Ui.Sub);
            ic.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ic.Margin = Ui.Th(8, 0, 0, 0);
            row.Children.Add(ic);
            var t = Ui.H(name, 14, on ? Ui.White : Ui.Sub);
            t.FontWeight = FontWeights.Medium;
            t.Margin = Ui.Th(42, 0, 0, 0);
            // A label made while the rail is closed starts at the same opacity 0 and −6 px offset
            // that RailOpen uses when closing, so the next open animates it in like the others.
            t.Opacity = railOpen ? 1 : 0; if (!railOpen) Motion.Shift(t).X = -6;
            row.Children.Add(t);
            // tabBar.Children.Count still excludes this tab, so the index puts labels in tab order
            // after the welcome column and before the account label. The third tab, for instance,
            // goes to index 3. Math.Min keeps the index valid when the list is shorter.
            railLabels.Insert(System.Math.Min(railLabels.Count, 1 + tabBar.Children.Count), t);
            if (count > 0)
            {
                // Counts above 99 are capped in the badge, so 150 shows "99+". The automation name
                // below still carries the exact number.
                var b = Ui.T(count > 99 ? "99+" : count.ToString(), 10, Brushes.White, true);
                b.FontWeight = FontWeights.Bold;
                b.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                b.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                b.TextAlignment = TextAlignment.Center;
                b.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                b.LineHeight = 12;
                Ui.Figures(b);
                // The badge overlaps the top-right of the icon and ignores hits, so clicking it
                // still reaches the tab.
                row.Children.Add(new Border
                {
                    Child = b, MinWidth = 18, Height = 18, Padding = Ui.Th(3, 0, 3, 0),
                    CornerRadius = new System.Windows.CornerRadius(9), Background = Ui.Red,
                    BorderBrush = Ui.B("#170A09"), BorderThickness = new System.Windows.Thickness(2),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = Ui.Th(21, 3, 0, 0), IsHitTestVisible = false
                });
            }
            var box = new Border
            {
                Child = row,
                CornerRadius = new System.Windows.CornerRadius(9),
                Margin = Ui.Th(0, 0, 0, 4),
                Background = on ? NavOn : Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = true,
                FocusVisualStyle = null
            };
            System.Windows.Automation.AutomationProperties.SetName(box, name + (count > 0 ? " (" + count + ")" : ""));
            // Hover styling applies only to inactive tabs. The active tab keeps its NavOn
            // background, red icon and white text.
            box.MouseEnter += (s, e) => { if (!on) { box.Background = Ui.Raised; t.Foreground = Ui.White; IconStroke(ic, Ui.White); } };
            box.MouseLeave += (s, e) => { if (!on) { box.Background = Brushes.Transparent; t.Foreground = Ui.Sub; IconStroke(ic, Ui.Sub); } };
            box.MouseLeftButtonDown += (s, e) => e.Handled = true;
            box.MouseLeftButtonUp += (s, e) => { if (click != null) click(); else Show(target); };
            box.GotKeyboardFocus += (s, e) => { box.BorderBrush = Ui.White; };
            box.LostKeyboardFocus += (s, e) => { box.BorderBrush = Brushes.Transparent; };
            box.KeyDown += (s, e) => { if ((e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space) && !e.IsRepeat) { e.Handled = true; if (click != null) click(); else Show(target); } };
            return box;
        }

        /// <summary>
        /// Wraps railSteps, which DrawRail fills, in a 216 px glass card with 14 px rounded
        /// corners.
        /// </summary>
        UIElement Rail()
        {
            railBox = new Border
            {
                Width = 216, Margin = Ui.Th(26, 30, 0, 22),
                Padding = Ui.Th(12, 14, 12, 12),
                Background = Ui.Glass,
                BorderBrush = Ui.GlassEdge, BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(14),
                Child = railSteps
            };
            return railBox;
        }
    }
}
