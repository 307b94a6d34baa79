/*
 * Builds the launcher's hero area: a three-column grid with a left gameplay column (live chip,
 * headline, queued headline, lead text, queue details, action dock, event slot) and a right column
 * holding an art card above a status panel. BuildHero fills controls held in fields of the partial
 * class and stores references to the containers it creates (liveChip, headLine1, headLine2,
 * queueHead, queueWords, acts, sideCol, artCard, statusPanel) in fields as well. The queue-only
 * parts start collapsed, and queueClock's tick handler calls ShowWaited only while queued and not
 * closed. StatusPanel builds its rows through StatusRow, using Pill for the small labels and
 * CoinImage for the shared coin bitmap, which is loaded once and cached in a static field.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
namespace FENDANIX
{
    internal partial class MainWindow : Window
    {
        // ----- Hero -----
        private void BuildHero()
        {
            // The first column takes whatever width is left, the second is a fixed 26 px gap, and
            // the third is the 286 px status column that the right grid is placed in further down.
            hero.Height = 520;
            hero.ColumnDefinitions.Add(new ColumnDefinition());
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(286) });

            // The left grid has three rows: an auto row for the live chip, a star row that gets
            // the remaining height for the lead, and an auto row for the event slot at the bottom.
            Grid left = new Grid();
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            left.RowDefinitions.Add(new RowDefinition());
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackPanel lp = new StackPanel { Orientation = Orientation.Horizontal };
            stDot.Width = 8; stDot.Height = 8; stDot.StrokeThickness = 0;
            stDot.Margin = Ui.Th(0, 1, 8, 0);
            stPlayers.FontFamily = Ui.Display; stPlayers.FontSize = 13;
            stPlayers.FontWeight = FontWeights.SemiBold; Ui.Tight(stPlayers);
            stQueue.FontSize = 12.5; stQueue.Foreground = Ui.Sub;
            // stVc is given its figure styling here even though it is placed in the status panel;
            // StatusPanel runs later in this method and adds its own font size and wrapping.
            Ui.Figures(stPlayers); Ui.Figures(stQueue); Ui.Figures(stVc);
            stSep.Background = Ui.Control; stSep.Height = 11;
            stSep.Margin = Ui.Th(9, 1, 9, 0);
            lp.Children.Add(stDot);
            lp.Children.Add(stPlayers);
            lp.Children.Add(Ui.T(" online", 12.5, Ui.Sub, false));
            lp.Children.Add(stSep);
            lp.Children.Add(stQueue);
            // With left alignment the chip is only as wide as its content instead of stretching
            // across the column. The corner radius of 20 rounds its ends.
            liveChip = new Border { Child = lp,
                HorizontalAlignment = HorizontalAlignment.Left, Padding = Ui.Th(12, 6, 12, 6),
                CornerRadius = new CornerRadius(20), Background = Ui.Glass,
                BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1) };
            left.Children.Add(liveChip);

            // ---- The lead sits in the gameplay column, with the action ----
            StackPanel lead = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Row 1 is the star row, so the lead is centred vertically in the space between the
            // chip and the event slot.
            Grid.SetRow(lead, 1);

            TextBlock a1 = Ui.Headline("Dominate", 58, Ui.White);
            // The second line starts with empty text and gets two Runs, so only "COURT." takes
            // HeadRed and "THE " keeps the block's own foreground.
            TextBlock a2 = Ui.Headline("", 58, Ui.White);
            a2.Inlines.Add(new Run("THE ")); a2.Inlines.Add(new Run("COURT.") { Foreground = HeadRed });
            headLine1 = HeadLine(a1);
            headLine2 = HeadLine(a2);
            lead.Children.Add(headLine1);
            lead.Children.Add(headLine2);

            queueBig.FontFamily = Ui.Head;
            queueBig.FontSize = 58; queueBig.FontWeight = FontWeights.ExtraBold;
            queueBig.Foreground = HeadRed;
            queueBig.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            // The line height is Math.Ceiling(58 × 0.94) = Math.Ceiling(54.52) = 55. With
            // BlockLineHeight every line of the large queue number is exactly 55 px tall, whatever
            // the font's own spacing.
            queueBig.LineHeight = Math.Ceiling(58 * 0.94);
            // The 4 px top margin matches the margin that HeadLine gives each headline TextBlock,
            // so the queue row sits level with the other headline lines.
            queueBig.Margin = Ui.Th(0, 4, 0, 0);
            StackPanel queueRow = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock inLine = Ui.Headline(" in line.", 58, Ui.White);
            inLine.Margin = Ui.Th(0, 4, 0, 0);
            queueRow.Children.Add(queueBig);
            queueRow.Children.Add(inLine);
            // The queued headline ("You're" / number / " in line.") starts collapsed and is stored
            // in queueHead. The number goes in queueBig. The border around queueRow copies what
            // HeadLine does (clip plus 2 px bottom padding). It is built inline because HeadLine
            // accepts only a TextBlock and queueRow is a StackPanel.
            StackPanel queuedHead = new StackPanel { Visibility = Visibility.Collapsed };
            queuedHead.Children.Add(HeadLine(Ui.Headline("You're", 58, Ui.White)));
            queuedHead.Children.Add(new Border { Child = queueRow, ClipToBounds = true,
                Padding = Ui.Th(0, 0, 0, 2) });
            queueHead = queuedHead;
            lead.Children.Add(queuedHead);

            // leadLine is capped at 340 px wide and has a fixed 21 px line height, so wrapped
            // lines keep even spacing.
            leadLine.Margin = Ui.Th(0, 14, 0, 0);
            leadLine.MaxWidth = 340;
            leadLine.HorizontalAlignment = HorizontalAlignment.Left;
            leadLine.LineHeight = 21;
            leadLine.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            lead.Children.Add(leadLine);

            // Shown only while queued: where you stand and what it is worth.
            StackPanel queueInfo = new StackPanel { Margin = Ui.Th(0, 14, 0, 0),
                MaxWidth = 340, HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = Visibility.Collapsed };
            // The block stays collapsed until the window is queued. It is kept in queueWords, and
            // it holds the queue text, the note, the pips and the ahead-count.
            queueText.FontSize = 14; queueText.FontWeight = FontWeights.Normal;
            queueText.Foreground = Ui.B("#D9CFC8");
            queueText.TextWrapping = TextWrapping.Wrap;
            queueNote.Margin = Ui.Th(0, 4, 0, 0);
            queueNote.TextWrapping = TextWrapping.Wrap;
            queueInfo.Children.Add(queueText);
            queueInfo.Children.Add(queueNote);
            linePips.Margin = Ui.Th(0, 14, 0, 0);
            queueInfo.Children.Add(linePips);
            lineAhead.Margin = Ui.Th(0, 8, 0, 0);
            Ui.Figures(lineAhead);
            queueInfo.Children.Add(lineAhead);
            queueWords = queueInfo;
            lead.Children.Add(queueInfo);

            // When the tick finds the window no longer queued or already closed, the timer stops
            // itself, so a clock left running after leaving the queue ends at its next tick.
            queueClock.Tick += delegate { if (queued && !closed) ShowWaited(); else queueClock.Stop(); };

            // ---- Action dock: play cluster + change park ----
            StackPanel actDock = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = Ui.Th(0, 20, 0, 0) };

            // Two glow layers are stacked in playHost. The resting glow is always visible. The
            // hover glow starts at opacity 0, reaches 6 px past the host through its negative
            // margin, and has a deeper, wider and stronger shadow; PlayHover fades it in and out.
            playGlow = Glow(10, 28, 0.38, new Thickness(0));
            playGlowHover = Glow(14, 36, 0.6, new Thickness(-6));
            playGlowHover.Opacity = 0;
            playHost.Children.Add(playGlow);
            playHost.Children.Add(playGlowHover);
            playHost.MouseEnter += delegate { PlayHover(true); };
            playHost.MouseLeave += delegate { PlayHover(false); };
            actDock.Children.Add(playHost);

            // The change-park button sits to the right of the play host in the same horizontal
            // dock. The dock's 20 px top margin separates it from the lead text.
            changePark = ChangePark();
            actDock.Children.Add(changePark);

            acts = actDock;
            lead.Children.Add(actDock);
            playNotes.Margin = Ui.Th(0, 6, 0, 0);
            lead.Children.Add(playNotes);
            left.Children.Add(lead);

            // ---- Launcher's event slot ----
            Grid.SetRow(eventSlot, 2);
            // Row 2 is an auto row, so the event slot takes height only when it has content. Its
            // 12 px top margin keeps it clear of the lead.
            eventSlot.Margin = Ui.Th(0, 12, 0, 0);
            left.Children.Add(eventSlot);
            hero.Children.Add(left);

            // ---- Status column: the art card above the status panel ----
            Grid right = new Grid();
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            right.RowDefinitions.Add(new RowDefinition());
            // The right grid has three rows: an auto row for the art card, a fixed 12 px spacer,
            // and a star row in which the status panel (row 2) takes the rest.
            Grid.SetColumn(right, 2);
            sideCol = right;

            // On a brush's RelativeTransform, a centre of (0.5, 0.5) is the middle of the image,
            // so any later change of scale grows or shrinks the art from its centre. Both scales
            // start at 1.
            artZoom = new ScaleTransform { CenterX = 0.5, CenterY = 0.5 };
            ImageBrush artBrush = new ImageBrush(Ui.Res("ui-banner.jpg")) {
                Stretch = Stretch.UniformToFill, RelativeTransform = artZoom };
            Grid art = new Grid { Height = 161 };
            // The art card is two stacked borders with the same 14 px rounding. The first is a
            // non-hit-testable Navy backing, cached as a bitmap, that casts the downward drop
            // shadow. The second draws the banner image with a thin edge on top of it.
            art.Children.Add(new Border { CornerRadius = new CornerRadius(14), Background = Ui.Navy,
                IsHitTestVisible = false, CacheMode = new BitmapCache(),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black,
                    Direction = 270, ShadowDepth = 14, BlurRadius = 34, Opacity = 0.45 } });
            art.Children.Add(new Border { CornerRadius = new CornerRadius(14), Background = artBrush,
                BorderBrush = Ui.B("#1AFFFFFF"), BorderThickness = new Thickness(1) });
            // The card shows only an image, so it is given an automation name for assistive tools.
            System.Windows.Automation.AutomationProperties.SetName(art, "FENDANIX, Dominate the Court");
            artCard = new Border { Child = art };
            right.Children.Add(artCard);

            statusPanel = StatusPanel();
            Grid.SetRow(statusPanel, 2);
            right.Children.Add(statusPanel);
            hero.Children.Add(right);
            // ShowStats runs only after every hero element above has been built and attached.
            ShowStats();
        }

        // Each headline line sits in a clipping box.
        private static FrameworkElement HeadLine(TextBlock t)
        {
            // This changes the caller's TextBlock by setting a 4 px top margin. ClipToBounds cuts
            // off anything that moves outside the box, and the 2 px bottom padding leaves room for
            // descenders.
            t.Margin = Ui.Th(0, 4, 0, 0);
            return new Border { Child = t, ClipToBounds = true, Padding = Ui.Th(0, 0, 0, 2) };
        }

        /// <summary>
        /// Returns a red rounded layer that ignores hit testing. Its shadow points straight down
        /// (direction 270), and its depth, blur and opacity come from the arguments, as in the two
        /// calls in BuildHero (10/28/0.38 and 14/36/0.6).
        /// </summary>
        private static FrameworkElement Glow(double depth, double blur, double opacity, Thickness margin)
        {
            return new Border { CornerRadius = new CornerRadius(14), Margin = margin,
                Background = Ui.Red, IsHitTestVisible = false, CacheMode = new BitmapCache(),
                Effect = Ui.Follow(new System.Windows.Media.Effects.DropShadowEffect { Direction = 270,
                    ShadowDepth = depth, BlurRadius = blur, Opacity = opacity },
                    System.Windows.Media.Effects.DropShadowEffect.ColorProperty,
                    "#FF3B2F", "#4CC0FF") };
        }

        private void PlayHover(bool on)
        {
            // Hover effects apply only when next both looks like the play action and is enabled.
            // Any other call, including on = true while disabled, brings the host back to Y 0 over
            // 220 ms and fades the hover glow to 0 over 250 ms.
            bool g = next.IsPlayLook && next.Enabled;
            Motion.To(Motion.Shift(playHost), TranslateTransform.YProperty, (on && g) ? -2 : 0, 220, null, 0);
            Motion.To(playGlowHover, UIElement.OpacityProperty, (on && g) ? 1 : 0, 250, Motion.InOut, 0);
            // The sweep starts only when the pointer enters and the effects are active, not when
            // it leaves.
            if (on && g) next.Sweep();
        }

        private Border ChangePark()
        {
            // Builds a transparent, 58 px tall, focusable button with a chevron and the label
            // "Change park". It opens the Servers view only while canPick is true.
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            ChangeParkIcon = Ui.Icon(IcChev, 16, Ui.AccentText);
            sp.Children.Add(ChangeParkIcon);
            TextBlock t = Ui.H("Change park", 14, Ui.White);
            t.FontWeight = FontWeights.SemiBold;
            t.Margin = Ui.Th(6, 0, 0, 0);
            sp.Children.Add(t);
            Border b = new Border { Child = sp, Height = 58, Padding = Ui.Th(16, 0, 18, 0),
                Margin = Ui.Th(8, 0, 0, 0), CornerRadius = new CornerRadius(14),
                Background = Brushes.Transparent, Cursor = Cursors.Hand,
                Focusable = true, FocusVisualStyle = null,
                BorderThickness = new Thickness(2), BorderBrush = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Automation.AutomationProperties.SetName(b, "Change park");
            // canPick is read when the button is used rather than when it is built, so the button
            // follows later changes to the flag.
            Action go = delegate { if (canPick) Show(Servers); };
            // The hover tint and 3 px chevron nudge appear only while canPick is true. Leaving
            // always resets both, so a hover that began while picking was allowed is cleared even
            // if canPick has changed since.
            b.MouseEnter += delegate { if (!canPick) return;
                b.Background = Ui.B("#0FFFFFFF");
                Motion.To(Motion.Shift(ChangeParkIcon), TranslateTransform.XProperty, 3, 220, null, 0); };
            b.MouseLeave += delegate { b.Background = Brushes.Transparent;
                Motion.To(Motion.Shift(ChangeParkIcon), TranslateTransform.XProperty, 0, 220, null, 0); };
            // The 2 px border is transparent at rest and turns white on keyboard focus. It
            // replaces the default focus visual, which FocusVisualStyle = null turns off.
            b.GotKeyboardFocus += delegate { b.BorderBrush = Ui.White; };
            b.LostKeyboardFocus += delegate { b.BorderBrush = Brushes.Transparent; };
            // The press is marked handled so it does not bubble to ancestors. The action itself
            // runs on button up.
            b.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };
            b.MouseLeftButtonUp += delegate { go(); };
            // Return or Space activates the button, and auto-repeat is ignored, so holding the key
            // fires go once.
            b.KeyDown += delegate(object s, KeyEventArgs e) { if ((e.Key == Key.Return || e.Key == Key.Space) && !e.IsRepeat) { e.Handled = true; go(); } };
            return b;
        }

        private Border StatusPanel()
        {
            StackPanel sp = new StackPanel();
            TextBlock heading = Ui.H("Status", 15, Ui.White);
            heading.FontWeight = FontWeights.SemiBold;
            heading.Margin = Ui.Th(0, 0, 0, 4);
            sp.Children.Add(heading);
            // statusRows is emptied before any row is built, so the list starts empty for this
            // build of the panel.
            statusRows.Clear();

            // Which park.
            parkPill = Pill(parkPillText, Ui.GreenWash);
            Ellipse pd = pillDot; pd.Width = 6; pd.Height = 6; pd.Margin = Ui.Th(0, 0, 5, 0);
            ((StackPanel)parkPill.Child).Children.Insert(0, pd);
            // The server title and subtitle each stay on one line and end with an ellipsis when
            // too long. An infinite MaxWidth removes any width cap on the subtitle.
            serverTitle.FontSize = 13;
            serverTitle.TextWrapping = TextWrapping.NoWrap;
            serverTitle.TextTrimming = TextTrimming.CharacterEllipsis;
            serverSub.FontSize = 11.5; serverSub.Foreground = Ui.Sub;
            serverSub.TextWrapping = TextWrapping.NoWrap;
            serverSub.TextTrimming = TextTrimming.CharacterEllipsis;
            serverSub.Margin = new Thickness(0);
            serverSub.MaxWidth = Double.PositiveInfinity;
            Ui.Figures(serverSub);
            // The last argument to StatusRow is a click delegate for the role and friends rows,
            // and null for this row and the other plain rows.
            serverBox = StatusRow(parkSignal, serverTitle, serverSub, parkPill, null);
            sp.Children.Add(serverBox);

            // VC balance plus your REP, in one row.
            Image vcIcon = new Image { Source = CoinImage(), Width = 24, Height = 24,
                Effect = new System.Windows.Media.Effects.DropShadowEffect {
                    Color = Color.FromRgb(242, 179, 61), BlurRadius = 8, ShadowDepth = 2,
                    Direction = 270, Opacity = 0.35 } };
            // The coin bitmap is decoded 72 px wide and drawn at 24 px, a 3:1 reduction, so
            // high-quality scaling is set for the downscale.
            RenderOptions.SetBitmapScalingMode(vcIcon, BitmapScalingMode.HighQuality);
            stVc.FontSize = 13; stVc.TextWrapping = TextWrapping.NoWrap;
            stRep.FontSize = 11.5; stRep.Foreground = Ui.Sub;
            stRep.FontWeight = FontWeights.Normal;
            stRep.TextWrapping = TextWrapping.NoWrap;
            stRep.TextTrimming = TextTrimming.CharacterEllipsis;
            StackPanel vcStack = new StackPanel();
            // The badge gets an auto column and stRep gets the star column, so REP text is trimmed
            // with an ellipsis only within the width left after the badge.
            Grid repLine = new Grid();
            repLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            repLine.ColumnDefinitions.Add(new ColumnDefinition());
            // The REP badge sits before the REP text.
            repBadgeBox = new Border { Margin = Ui.Th(-2, -2, 4, -2), VerticalAlignment = VerticalAlignment.Center };
            repLine.Children.Add(repBadgeBox);
            Grid.SetColumn(stRep, 1);
            repLine.Children.Add(stRep);
            vcStack.Children.Add(repLine);

            // The REP bar is a 4 px grid whose two column definitions are the fields stDone and
            // stLeft. The track spans both columns, but the fill sits in column 0 only, so its
            // width follows stDone. For example, star widths of 3 and 1 make the fill cover 75 %
            // of the bar.
            Grid rb = new Grid { Height = 4, Margin = Ui.Th(0, 5, 0, 1) };
            rb.ColumnDefinitions.Add(stDone);
            rb.ColumnDefinitions.Add(stLeft);
            Border track = new Border { CornerRadius = new CornerRadius(2), Background = Ui.Raised2 };
            Grid.SetColumnSpan(track, 2);
            rb.Children.Add(track);
            Border fill = new Border { CornerRadius = new CornerRadius(2),
                Background = Ui.Two("#7A1210", "#0B4F8A", "#E4221B", "#22A6EE") };
            rb.Children.Add(fill);
            repBar = fill;
            vcStack.Children.Add(rb);

            // The link marker for a FENDANIX account, hidden until it is shown.
            TextBlock ext = new TextBlock { Text = "\uE71B", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13, Foreground = Ui.Mut, VerticalAlignment = VerticalAlignment.Center };
            // The link marker stays collapsed until it is made visible. Its tooltip explains when
            // the account links.
            linkPart = new Border { Child = ext, Background = Brushes.Transparent,
                Padding = Ui.Th(6, 2, 0, 2), VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                ToolTip = "FENDANIX account: links when the game logs in" };
            vcRow = StatusRow(vcIcon, stVc, vcStack, linkPart, null);
            // The VC balance and REP share one row, so vcPill and repPill both refer to vcRow.
            vcPill = vcRow; repPill = vcRow;
            sp.Children.Add(vcRow);

            // Where the coins come from.
            Image hintIcon = new Image { Source = CoinImage(), Width = 24, Height = 24, Opacity = 0.5 };
            stHint.FontSize = 11.5; stHint.Foreground = Ui.Sub;
            stHint.TextWrapping = TextWrapping.NoWrap;
            stHint.TextTrimming = TextTrimming.CharacterEllipsis;
            hintRow = StatusRow(hintIcon, Ui.T("VC and REP", 13, Ui.White, true), stHint, null, null);
            hintPill = hintRow;
            sp.Children.Add(hintRow);

            // In the tier icon, tierImg is added after the member star in the same Grid cell, so
            // once it shows an image it covers the star.
            Border tierIconBox = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(6), Background = Ui.GoldWash };
            Grid tierInner = new Grid();
            tierInner.Children.Add(Ui.Icon(IcMember, 15, Ui.Gold));
            // The tier image lies over the member star.
            tierImg.Width = 24; tierImg.Height = 24; tierImg.Margin = new Thickness(0);
            tierInner.Children.Add(tierImg);
            tierIconBox.Child = tierInner;
            // tierName takes the window's own FontFamily instead of a font set here.
            tierName.FontFamily = FontFamily;
            tierName.FontSize = 13; tierName.FontWeight = FontWeights.SemiBold;
            tierName.TextWrapping = TextWrapping.NoWrap;
            rolePill = Pill(rolePillText, Ui.GoldWash);
            roleRow = StatusRow(tierIconBox,
                tierName,
                Ui.T("Your queue role", 11.5, Ui.Sub, false),
                rolePill,
                delegate { Show(Membership); });
            tierPill = roleRow;
            sp.Children.Add(roleRow);

            // Friends.
            friendsTitle.TextWrapping = TextWrapping.NoWrap;
            friendsSub.TextWrapping = TextWrapping.NoWrap;
            friendsSub.TextTrimming = TextTrimming.CharacterEllipsis;
            friendsPill = Pill(friendsPillText, Ui.RedWash);
            friendsRow = StatusRow(Ui.Icon(Ui.IcFriends, 18, Ui.Sub),
                friendsTitle, friendsSub, friendsPill, delegate { Show(Friends); });
            sp.Children.Add(friendsRow);

            gameText.FontSize = 11.5; gameText.Foreground = Ui.Sub;
            gameText.Margin = new Thickness(0);
            gameText.TextWrapping = TextWrapping.NoWrap;
            gameText.TextTrimming = TextTrimming.CharacterEllipsis;
            // The launcher row's title is built from Program.Version, and gameText sits underneath
            // it as a single trimmed line.
            sp.Children.Add(StatusRow(Ui.Icon(IcLauncher, 18, Ui.Sub), Ui.T("Launcher " + Program.Version, 13, Ui.White, true), gameText, null, null));
            // Builds: the row starts collapsed.
            buildIcon = Ui.T("", 12, Ui.Green, false);
            Ui.Mark(buildIcon, "ok");
            buildIcon.HorizontalAlignment = HorizontalAlignment.Center;
            stBuilds.FontSize = 11.5; stBuilds.Foreground = Ui.Sub;
            stBuilds.TextWrapping = TextWrapping.NoWrap;
            stBuilds.TextTrimming = TextTrimming.CharacterEllipsis;
            Ui.Figures(stBuilds);
            buildLine = StatusRow(buildIcon, Ui.T("Builds", 13, Ui.White, true), stBuilds, null, null);
            buildLine.Visibility = Visibility.Collapsed;
            sp.Children.Add(buildLine);
            return new Border { Child = sp, CornerRadius = new CornerRadius(14), Padding = Ui.Th(16, 13, 16, 6),
                Background = Ui.Glass, BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top };
        }
        /// <summary>
        /// The first successful call decodes the embedded coin image and stores it in the static
        /// coin field; later calls return the stored object. OnLoad reads the whole stream during
        /// EndInit, so the using block can dispose the stream afterwards. Freeze makes the bitmap
        /// immutable so it can be shared. Any exception is swallowed, leaving coin null, so the
        /// call returns null and the next call tries again.
        /// </summary>
        private static ImageSource CoinImage()
        {
            if (coin != null) return coin;
            try
            {
                using (var s = typeof(MainWindow).Assembly.GetManifestResourceStream("ui-vc.png"))
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = s;
                    bi.DecodePixelWidth = 72;
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    bi.Freeze();
                    coin = bi;
                }
            }
            catch { }
            return coin;
        }
        /// <summary>
        /// This sets the caller's TextBlock to one line at size 11. The text is wrapped in a
        /// horizontal StackPanel so callers can insert extra parts, as StatusPanel does with the
        /// park dot. The 8 px left margin spaces the pill from the row's content.
        /// </summary>
        private static Border Pill(TextBlock t, Brush fill)
        {
            t.TextWrapping = TextWrapping.NoWrap;
            t.FontSize = 11;
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(t);
            return new Border { Child = sp, Padding = Ui.Th(8, 2, 8, 3),
                CornerRadius = new CornerRadius(10), Background = fill,
                VerticalAlignment = VerticalAlignment.Center, Margin = Ui.Th(8, 0, 0, 0) };
        }
        /// <summary>
        /// The border's brush, thickness and corner radius are captured when this runs, and losing
        /// focus puts those values back after the white 1.5 px, radius-8 focus ring. Style the
        /// border fully before calling this, or later style changes are overwritten when focus
        /// leaves. Return or Space triggers click once, ignoring key repeats, and so does a
        /// left-button release.
        /// </summary>
        private static void Pressable(Border b, string name, Action click)
        {
            b.Cursor = Cursors.Hand;
            b.Focusable = true;
            b.FocusVisualStyle = null;
            System.Windows.Automation.AutomationProperties.SetName(b, name);
            Brush edge = b.BorderBrush;
            Thickness thick = b.BorderThickness;
            CornerRadius round = b.CornerRadius;
            b.MouseLeftButtonUp += delegate { click(); };
            b.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if ((e.Key == Key.Return || e.Key == Key.Space) && !e.IsRepeat) { e.Handled = true; click(); }
            };
            b.GotKeyboardFocus += delegate { b.BorderBrush = Ui.White; b.BorderThickness = new Thickness(1.5); b.CornerRadius = new CornerRadius(8); };
            b.LostKeyboardFocus += delegate { b.BorderBrush = edge; b.BorderThickness = thick; b.CornerRadius = round; };
        }
    }
}
