/*
 * Shows a friends panel built from the snapshot a SocialHub holds: a tab bar, a status pill, a
 * profile side column and a scrolling list that changes with the selected tab. Refresh is the
 * single rebuild path: it runs on load, when the view becomes visible, on the hub's Changed event
 * and after every backend reply, and it defers itself while the popup menu is open, running again
 * once the menu closes. Backend calls go through Run or Search, which set busy, take a new
 * operation number, run the call on a worker thread and drop the reply if Reset or Dispose changed
 * that number first. A timer polls the gamepad and turns each reading into focus moves or clicks,
 * inside the menu or on the page. Avatar pictures load once per URL into a static cache that every
 * instance shares.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FENDANIX
{
    /// <summary>
    /// Holds three things that Dispose releases: the hub's Changed subscription, a
    /// property-descriptor listener on the feedback line and the gamepad timer.
    /// </summary>
    public sealed class SocialView : UserControl, IDisposable
    {
        static readonly Brush AmberWash = Ui.B("#26E8B25A");
        static readonly Brush RowHover = Ui.B("#0AFFFFFF");
        /// <summary>
        /// Picture cache keyed by URL and shared by every instance. A null value records a failed
        /// load, so that URL is never fetched again. Nothing in this class removes entries, and
        /// WithPicture stops starting new fetches once 400 URLs are stored.
        /// </summary>
        static readonly Dictionary<string, ImageSource> pictures = new Dictionary<string, ImageSource>();
        /// <summary>
        /// URLs with a download in flight. When several rows show the same picture, only one
        /// download starts.
        /// </summary>
        static readonly HashSet<string> fetching = new HashSet<string>();
        readonly SocialHub hub;
        readonly StackPanel list = new StackPanel(), tabs = new StackPanel { Orientation = Orientation.Horizontal };
        /// <summary>
        /// subtitle shows the online and friend counts in the top bar. feedback shows the outcome
        /// of the last action, and an empty string collapses it.
        /// </summary>
        readonly TextBlock subtitle = Ui.T("", 12, Ui.Sub), feedback = Ui.T("", 12, Ui.Sub);
        readonly TextBlock connection = Ui.T("", 12, Ui.Mut);
        /// <summary>
        /// Kept in a field so Dispose can remove the same delegate instance that the constructor
        /// registered.
        /// </summary>
        EventHandler feedbackShown;
        /// <summary>
        /// Indeterminate two-pixel bar under the footer, shown while a call is pending or while the
        /// first connection has no profile yet.
        /// </summary>
        readonly ProgressBar progress = new ProgressBar { Height = 2, IsIndeterminate = true, Foreground = Ui.White,
            Background = Ui.Hair, BorderThickness = new Thickness(0), Margin = Ui.Th(0, 8, 0, 0) };
        readonly StackPanel profile = new StackPanel();
        /// <summary>
        /// Polls the gamepad every 80 ms. UpdateInputState and Unloaded start and stop it, so it
        /// runs only while the view is visible and its window is active and not minimised.
        /// </summary>
        readonly DispatcherTimer padTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        /// <summary>
        /// StaysOpen false lets a click outside close the menu. Its rows are replaced each time,
        /// either by OpenMenu or by Ask.
        /// </summary>
        readonly Popup menu = new Popup { StaysOpen = false, Placement = PlacementMode.Bottom, VerticalOffset = 5 };
        readonly StackPanel menuRows = new StackPanel { MinWidth = 180 };
        readonly TextBox search = new TextBox { FontSize = 14, Padding = new Thickness(8, 7, 8, 7), MaxLength = 32,
            Background = Brushes.Transparent, Foreground = Ui.White, CaretBrush = Ui.White, BorderThickness = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center };
        readonly Border searchBox;
        readonly Border statusHost = new Border { VerticalAlignment = VerticalAlignment.Center };
        readonly TextBox nameField = new TextBox { FontSize = 14, Padding = new Thickness(8, 7, 8, 7), MaxLength = 16, Width = 170,
            Background = Brushes.Transparent, Foreground = Ui.White, CaretBrush = Ui.White, BorderThickness = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Name of the selected tab. Any value other than Add, Requests, Invites or Privacy is
        /// drawn by BuildFriends.
        /// </summary>
        string page = "Friends";
        /// <summary>
        /// Last gamepad reading, passed with each new reading to SocialPadNavigation.Action. It is
        /// cleared to null whenever input handling restarts or the view unloads, so the next
        /// reading has no predecessor.
        /// </summary>
        PadState previousPad;
        /// <summary>
        /// Set when Refresh is asked for while the menu is open. The menu's Closed handler checks
        /// it and runs the deferred rebuild.
        /// </summary>
        bool refreshWaiting;
        /// <summary>
        /// Time the popup last closed. OpenMenu uses it to ignore a reopen on the same anchor
        /// within 300 ms.
        /// </summary>
        DateTime menuClosed = DateTime.MinValue;
        /// <summary>
        /// Clipboard write as a delegate. CopyCode wraps it in try/catch and reports failure in the
        /// feedback line.
        /// </summary>
        Action<string> copyText = Clipboard.SetText;
        /// <summary>
        /// busy is true while Run or Search awaits a reply. Every button is built with Enabled =
        /// !busy, so a rebuild follows its value. closed is set by Dispose and stops Refresh and
        /// late replies.
        /// </summary>
        bool busy, closed;
        /// <summary>
        /// Rows from the last successful search. Null means no search yet, so the Add page shows no
        /// results heading. A failed search leaves the previous rows in place.
        /// </summary>
        List<Dictionary<string, object>> results;
        /// <summary>
        /// Generation counter. Run and Search each take a fresh value and compare it after their
        /// await. Reset and Dispose increment it so a reply that is still pending is discarded.
        /// </summary>
        int operation;
        const string JoinOff = "Joining friends is switched off on the server right now.";
        /// <summary>
        /// Created on the first visit to the Privacy name row and reused afterwards, so the field
        /// keeps its text and handlers across rebuilds.
        /// </summary>
        Border nameBox;
        /// <summary>
        /// Server name last copied into nameField. A rebuild overwrites the field only when the
        /// server name differs from this value.
        /// </summary>
        string nameShown;
        /// <summary>
        /// Optional callbacks from the host. Back handles Escape and the pad's back action. Account
        /// adds a button to the not-connected card.
        /// </summary>
        public Action Back;
        public Action Account;

        /// <summary>
        /// Builds the fixed layout once and wires events. Everything that depends on data is
        /// redrawn later by Refresh. The hub reference is kept for the life of the view.
        /// </summary>
        public SocialView(SocialHub hub)
        {
            this.hub = hub;
            Foreground = Ui.White;
            FontFamily = new FontFamily("Segoe UI");

            // The top bar and footer are docked first. The sides grid is added last, so it fills
            // the remaining space.
            var root = new DockPanel();
            Content = root;

            // Three columns: tabs sized to content, subtitle taking the remaining width and
            // aligned right, and the status pill sized to content.
            var topBar = new Grid { Margin = Ui.Th(0, 0, 0, 12) };
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topBar.ColumnDefinitions.Add(new ColumnDefinition());
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topBar.Children.Add(new Border { Child = tabs, Padding = new Thickness(4), CornerRadius = new CornerRadius(12),
                Background = Ui.Glass, BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left });
            subtitle.HorizontalAlignment = HorizontalAlignment.Right;
            subtitle.TextWrapping = TextWrapping.NoWrap;
            subtitle.Margin = Ui.Th(12, 0, 10, 0);
            subtitle.Foreground = Ui.Sub;
            Grid.SetColumn(subtitle, 1);
            topBar.Children.Add(subtitle);
            Grid.SetColumn(statusHost, 2);
            topBar.Children.Add(statusHost);
            DockPanel.SetDock(topBar, Dock.Top);
            root.Children.Add(topBar);

            // Row 0 holds the feedback and connection lines on the left and the controls hint on
            // the right. Row 1 holds the progress bar across both columns.
            var footer = new Grid { Margin = Ui.Th(2, 8, 2, 0) };
            footer.ColumnDefinitions.Add(new ColumnDefinition());
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var status = new StackPanel();
            status.Children.Add(feedback);
            status.Children.Add(connection);
            footer.Children.Add(status);
            var hint = Ui.T("D-pad / stick to move · A / Cross to select · B / Circle to go back", 11, Ui.Mut);
            hint.VerticalAlignment = VerticalAlignment.Bottom;
            hint.TextWrapping = TextWrapping.NoWrap;
            hint.Margin = Ui.Th(12, 0, 0, 1);
            Grid.SetColumn(hint, 1);
            footer.Children.Add(hint);
            Grid.SetRow(progress, 1);
            Grid.SetColumnSpan(progress, 2);
            footer.Children.Add(progress);
            // Starts collapsed because the text is empty and the listener below fires only when
            // the text changes.
            feedback.Visibility = Visibility.Collapsed;
            // Hides the feedback line whenever its text is empty, so every place that clears it
            // also collapses it. Dispose removes the listener, so the descriptor does not keep the view.
            feedbackShown = (s, e) => feedback.Visibility = feedback.Text == "" ? Visibility.Collapsed : Visibility.Visible;
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock)).AddValueChanged(feedback, feedbackShown);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            // Focusable is false so keyboard and pad focus moves into the list's buttons instead
            // of stopping on the scroller itself.
            var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
            // An implicit style keyed by the ScrollBar type applies only inside this scroller. It
            // draws a narrow track with invisible page-up and page-down buttons, so only the
            // rounded thumb shows, with lighter fills on hover and drag.
            scroll.Resources.Add(typeof(ScrollBar), System.Windows.Markup.XamlReader.Parse(
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ScrollBar'>\r\n" +
                "  <Setter Property='Width' Value='8'/><Setter Property='MinWidth' Value='8'/><Setter Property='Background' Value='Transparent'/>\r\n" +
                "  <Setter Property='Template'><Setter.Value>\r\n" +
                "    <ControlTemplate TargetType='ScrollBar'>\r\n" +
                "      <Grid Background='Transparent'>\r\n" +
                "        <Track x:Name='PART_Track' IsDirectionReversed='True'>\r\n" +
                "          <Track.DecreaseRepeatButton><RepeatButton Command='ScrollBar.PageUpCommand' Opacity='0' Focusable='False'/></Track.DecreaseRepeatButton>\r\n" +
                "          <Track.IncreaseRepeatButton><RepeatButton Command='ScrollBar.PageDownCommand' Opacity='0' Focusable='False'/></Track.IncreaseRepeatButton>\r\n" +
                "          <Track.Thumb><Thumb><Thumb.Template>\r\n" +
                "            <ControlTemplate TargetType='Thumb'>\r\n" +
                "              <Border x:Name='bar' CornerRadius='2' Margin='4,2,0,2' Background='#40F3EAD8'/>\r\n" +
                "              <ControlTemplate.Triggers>\r\n" +
                "                <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bar' Property='Background' Value='#80F3EAD8'/></Trigger>\r\n" +
                "                <Trigger Property='IsDragging' Value='True'><Setter TargetName='bar' Property='Background' Value='#A6F3EAD8'/></Trigger>\r\n" +
                "              </ControlTemplate.Triggers>\r\n" +
                "            </ControlTemplate>\r\n" +
                "          </Thumb.Template></Thumb></Track.Thumb>\r\n" +
                "        </Track>\r\n" +
                "      </Grid>\r\n" +
                "    </ControlTemplate>\r\n" +
                "  </Setter.Value></Setter>\r\n" +
                "</Style>"));
            list.Margin = Ui.Th(6, 6, 6, 6);

            // The list card takes the remaining width, and the profile column sits to its right at
            // a fixed 240 px.
            var sides = new Grid();
            sides.ColumnDefinitions.Add(new ColumnDefinition());
            sides.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sides.Children.Add(new Border { Child = scroll, CornerRadius = new CornerRadius(14),
                Background = Ui.Glass, BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top });
            profile.Width = 240;
            profile.Margin = Ui.Th(14, 0, 0, 0);
            Grid.SetColumn(profile, 1);
            sides.Children.Add(profile);
            root.Children.Add(sides);
            // Created once and moved into each new Add page by BuildAdd, so the typed query
            // survives rebuilds.
            searchBox = new Border { Child = search, Padding = Ui.Th(4, 0, 4, 0),
                Background = Ui.SoftGlass, BorderBrush = Ui.Control, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
            // The border turns white while the search box has keyboard focus and goes back to the
            // control brush when focus leaves.
            search.GotKeyboardFocus += (s, e) => searchBox.BorderBrush = Ui.White;
            search.LostKeyboardFocus += (s, e) => searchBox.BorderBrush = Ui.Control;
            // Cycle makes arrow keys and Tab wrap from the last menu row to the first and back.
            KeyboardNavigation.SetDirectionalNavigation(menuRows, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetTabNavigation(menuRows, KeyboardNavigationMode.Cycle);
            menu.Child = Ui.Menu(menuRows, new Thickness(6));
            Ui.Crisp(this);
            Ui.Crisp(menu);
            // Escape inside the menu closes it and marks the key handled.
            menuRows.KeyDown += (s, e) => { if (e.Key == Key.Escape) { menu.IsOpen = false; e.Handled = true; } };
            // Records the close time for OpenMenu's reopen guard. If a Refresh was deferred, it
            // waits 350 ms and rebuilds only if the view is not disposed, the menu has not
            // reopened and nothing else has run the refresh meanwhile, since any Refresh with the
            // menu closed clears refreshWaiting.
            menu.Closed += async (s, e) =>
            {
                menuClosed = DateTime.UtcNow;
                if (!refreshWaiting)
                    return;
                await System.Threading.Tasks.Task.Delay(350);
                if (!closed && !menu.IsOpen && refreshWaiting)
                    Refresh();
            };
            // Removed in Dispose. Until then a hub change rebuilds this view whenever it is
            // visible.
            hub.Changed += OnChanged;
            // Preview events stamp LastInput for every key or mouse press in the view, including
            // presses that a child button handles.
            PreviewKeyDown += Input;
            PreviewMouseDown += Input;
            Loaded += (s, e) => { Refresh(); UpdateInputState(); };
            // UpdateInputState restarts the timer when the view is loaded or shown again.
            Unloaded += (s, e) => { padTimer.Stop(); previousPad = null; };
            // OnChanged skips hidden views, so showing the view rebuilds it to catch up. Hiding
            // closes the menu.
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible)
                    Refresh();
                else
                    menu.IsOpen = false;
                UpdateInputState();
            };
            padTimer.Tick += (s, e) => NavigatePad();
            // Escape closes an open menu first. Only with no menu open does it call Back, and it
            // stays unhandled when there is no Back callback.
            KeyDown += (s, e) =>
            {
                if (e.Key != Key.Escape)
                    return;
                if (menu.IsOpen)
                {
                    menu.IsOpen = false;
                    e.Handled = true;
                }
                else if (Back != null)
                {
                    Back();
                    e.Handled = true;
                }
            };
            // Enter in the search box starts a search unless a call is pending. Search checks busy
            // again on its own.
            search.KeyDown += (s, e) => { if (e.Key == Key.Return && !busy) Search(); };
            // Builds the first content before the view is loaded. Loaded refreshes again.
            Refresh();
        }

        /// <summary>
        /// Hidden views skip the rebuild. The IsVisibleChanged handler refreshes them when they are
        /// shown.
        /// </summary>
        void OnChanged()
        {
            if (IsVisible)
                Refresh();
        }

        /// <summary>
        /// Starts the pad timer only when the view is open and visible in an active, non-minimised
        /// window, and stops it otherwise. Clearing previousPad means the first reading after a
        /// restart is compared against nothing.
        /// </summary>
        public void UpdateInputState()
        {
            previousPad = null;
            var window = Window.GetWindow(this);
            var active = !closed && IsVisible && window != null && window.IsActive && window.WindowState != WindowState.Minimized;
            if (active)
                padTimer.Start();
            else
                padTimer.Stop();
        }

        /// <summary>
        /// Returns to the Friends tab with an empty search and no results. Incrementing operation
        /// makes any reply still awaited return without touching the view, and clearing busy
        /// re-enables buttons at once even though that call is still running.
        /// </summary>
        public void Reset()
        {
            menu.IsOpen = false;
            operation++;
            busy = false;
            results = null;
            search.Text = "";
            page = "Friends";
            feedback.Text = "";
            Refresh();
        }

        /// <summary>
        /// closed is set first so awaited continuations in Run, Search, LoadPicture and the copy
        /// button see it and stop. The descriptor listener is removed with the same delegate that
        /// was added.
        /// </summary>
        public void Dispose()
        {
            closed = true;
            menu.IsOpen = false;
            operation++;
            hub.Changed -= OnChanged;
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock)).RemoveValueChanged(feedback, feedbackShown);
            padTimer.Stop();
        }

        /// <summary>
        /// Shared by the key and mouse preview events.
        /// </summary>
        void Input(object sender, RoutedEventArgs e)
        {
            hub.LastInput = DateTime.UtcNow;
        }

        /// <summary>
        /// Repeats the activity check because a tick can still arrive after the window loses focus.
        /// It reads the pad, asks SocialPadNavigation for a directive and acts on it. The
        /// directives handled here are "" for no action, back, activate, up, down, next and
        /// previous.
        /// </summary>
        void NavigatePad()
        {
            var window = Window.GetWindow(this);
            if (!IsVisible || window == null || !window.IsActive || window.WindowState == WindowState.Minimized)
                return;
            // The reading is stored as previousPad even when the directive is empty, so every tick
            // compares against the one before it.
            var pad = Pads.Read();
            var directive = SocialPadNavigation.Action(pad, previousPad);
            previousPad = pad;
            if (directive == "")
                return;
            hub.LastInput = DateTime.UtcNow;
            // With the menu open, back closes it. If focus is outside the menu, any other
            // directive only focuses the first row. Otherwise activate clicks the focused Btn, up
            // and previous move to the previous element, and the rest move to the next one,
            // wrapping because of the Cycle mode.
            if (menu.IsOpen)
            {
                var current = Keyboard.FocusedElement as UIElement;
                if (directive == "back")
                    menu.IsOpen = false;
                else if (current == null || !menuRows.IsAncestorOf(current))
                    FocusMenu(false);
                else if (directive == "activate")
                {
                    if (current is Btn pressed && pressed.Enabled && pressed.Click != null)
                        pressed.Click();
                }
                else
                    current.MoveFocus(new TraversalRequest(directive == "up" || directive == "previous"
                        ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next));
                // Returning here keeps menu input from also moving focus on the page behind it.
                return;
            }
            // Back leaves the view through the host's callback and does nothing if none is set.
            if (directive == "back")
            {
                if (Back != null)
                    Back();
                return;
            }
            // When focus is outside this view, the first pad press only lands focus on the first
            // tab and performs nothing else.
            var focused = Keyboard.FocusedElement as UIElement;
            if (focused == null || !IsAncestorOf(focused))
            {
                if (tabs.Children.Count > 0)
                    tabs.Children[0].Focus();
                return;
            }
            // Unlike the menu branch, a page button that shows Busy is not clicked.
            if (directive == "activate")
            {
                if (focused is Btn active && active.Enabled && !active.Busy && active.Click != null)
                    active.Click();
                return;
            }
            // Any directive other than next, previous or up maps to Down.
            var navigation = directive == "next" ? FocusNavigationDirection.Next
                : directive == "previous" ? FocusNavigationDirection.Previous
                : directive == "up" ? FocusNavigationDirection.Up : FocusNavigationDirection.Down;
            focused.MoveFocus(new TraversalRequest(navigation));
        }

        /// <summary>
        /// Builds a Btn disabled while busy. Since Refresh runs when busy changes, every button
        /// built here follows it. Callers may replace Click afterwards when the handler needs the
        /// button itself.
        /// </summary>
        Btn Button(string label, Action click, bool primary = false)
        {
            var button = new Btn(label, primary) { VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left, Enabled = !busy };
            // Non-primary buttons take the soft look, and primary ones keep their default style.
            if (!primary)
                button.Look("soft");
            button.Margin = Ui.Th(6, 0, 0, 0);
            button.Padding = Ui.Th(13, 6, 13, 6);
            button.Click = click;
            return button;
        }

        /// <summary>
        /// Ignores a request on the same anchor within 300 ms of a close. The press that dismissed
        /// the menu through StaysOpen therefore does not reopen it, and clicking the anchor of an
        /// open menu works as a toggle.
        /// </summary>
        void OpenMenu(Btn anchor, params Btn[] rows)
        {
            if (menu.PlacementTarget == anchor
                && (DateTime.UtcNow - menuClosed).TotalMilliseconds < 300)
                return;
            menuRows.Children.Clear();
            foreach (var row in rows)
                menuRows.Children.Add(row);
            menu.PlacementTarget = anchor;
            menu.IsOpen = true;
            // Rows get focus only when the keyboard was the last input device, so a menu opened by
            // mouse shows no focused row.
            if (InputManager.Current.MostRecentInputDevice is KeyboardDevice)
                FocusMenu(false);
        }

        /// <summary>
        /// Full-width Btn in the row look. The color marks the label, for example the Bad brush for
        /// blocking.
        /// </summary>
        Btn MenuRow(string label, Brush color, Action click)
        {
            var row = new Btn(label, false) { HorizontalAlignment = HorizontalAlignment.Stretch };
            row.Look("row");
            row.Label.Foreground = color;
            row.Click = click;
            return row;
        }

        /// <summary>
        /// Reuses the popup as a confirmation: the question text, then a Confirm and a Cancel
        /// button. Confirm closes the menu before calling the action, so the Refresh inside Run is
        /// not deferred.
        /// </summary>
        void Ask(Btn anchor, string question, string yes, Action action)
        {
            // Read before Children.Clear, because clearing removes the focused row and
            // IsKeyboardFocusWithin would then be false.
            var keyboard = menuRows.IsKeyboardFocusWithin
                || InputManager.Current.MostRecentInputDevice is KeyboardDevice;
            menuRows.Children.Clear();
            var text = Ui.T(question, 13, Ui.White);
            text.MaxWidth = 250;
            text.HorizontalAlignment = HorizontalAlignment.Left;
            text.Margin = Ui.Th(8, 6, 8, 10);
            menuRows.Children.Add(text);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = Ui.Th(6, 0, 6, 4) };
            var confirm = new Btn(yes, true) { Padding = Ui.Th(14, 7, 14, 7), Margin = Ui.Th(0, 0, 6, 0) };
            confirm.Click = () => { menu.IsOpen = false; action(); };
            var cancel = new Btn("Cancel", false) { Padding = Ui.Th(14, 7, 14, 7) };
            cancel.Click = () => menu.IsOpen = false;
            row.Children.Add(confirm);
            row.Children.Add(cancel);
            menuRows.Children.Add(row);
            menu.PlacementTarget = anchor;
            menu.IsOpen = true;
            // FocusMenu(true) focuses the last Btn found, which is Cancel, so a stray activate
            // press does not confirm.
            if (keyboard)
                FocusMenu(true);
        }

        /// <summary>
        /// Gathers every Btn in the menu depth first, then focuses the first one or, with last set,
        /// the last one. An empty menu leaves focus where it is.
        /// </summary>
        void FocusMenu(bool last)
        {
            var buttons = new List<Btn>();
            Collect(menuRows, buttons);
            if (buttons.Count > 0)
                buttons[last ? buttons.Count - 1 : 0].Focus();
        }

        /// <summary>
        /// Recurses into nested panels, such as the Confirm/Cancel row in Ask, and skips the
        /// question text and any other element that is neither a Btn nor a Panel.
        /// </summary>
        static void Collect(Panel panel, List<Btn> found)
        {
            foreach (var child in panel.Children)
            {
                if (child is Btn) found.Add((Btn)child);
                else if (child is Panel) Collect((Panel)child, found);
            }
        }

        /// <summary>
        /// Throws away and rebuilds every data-driven element from hub.Snapshot, the page name and
        /// the busy state. It returns at once after Dispose.
        /// </summary>
        void Refresh()
        {
            if (closed)
                return;
            // While the menu is open, the rebuild is only flagged. This keeps the open menu's
            // anchor and rows in place, and the menu's Closed handler replays the rebuild.
            if (menu.IsOpen)
            {
                refreshWaiting = true;
                return;
            }
            refreshWaiting = false;
            profile.Children.Clear();
            tabs.Children.Clear();
            // Five fixed tabs. Only Requests and Invites carry a badge count, and the other tabs
            // pass 0.
            foreach (var name in new[] { "Friends", "Add", "Requests", "Invites", "Privacy" })
            {
                var item = name;
                // Requests counts snapshot "incoming" rows and Invites counts "invitations" rows.
                // For example, with 2 incoming rows the badge shows 2 and the accessible name
                // becomes "Requests (2)".
                var count = name == "Requests" ? SocialHub.Rows(hub.Snapshot, "incoming").Count
                    : name == "Invites" ? SocialHub.Rows(hub.Snapshot, "invitations").Count : 0;
                // Switching tabs clears the feedback line before rebuilding.
                var button = Seg(name, page == name, () => { page = item; feedback.Text = ""; Refresh(); });
                button.Badge(count);
                if (count > 0)
                    AutomationProperties.SetName(button, name + " (" + count + ")");
                tabs.Children.Add(button);
            }
            // A missing "me" object means the snapshot has no profile yet. The status pill and
            // profile then stay empty and the list shows a connecting or error card.
            var me = SocialHub.Obj(hub.Snapshot, "me");
            BuildStatus(me);
            BuildProfile(me);
            // The profile column appears only on the Friends tab and only when there is a profile.
            profile.Visibility = page == "Friends" && me != null ? Visibility.Visible : Visibility.Collapsed;
            // Every status except "offline" counts as online, including away, dnd and invisible.
            // For example, statuses online, away and offline give "2 online · 3 friends".
            var online = SocialHub.Rows(hub.Snapshot, "friends").Count(f => SocialHub.Str(f, "status") != "offline");
            subtitle.Text = me != null ? online + " online · " + SocialHub.Rows(hub.Snapshot, "friends").Count + " friends" : "";
            // The first connection attempt is the hub's Error equal to SocialHub.Connecting with
            // no call pending.
            var connecting = hub.Error == SocialHub.Connecting && !busy;
            // Priority: a pending call shows "Working…", then no error shows the connected line,
            // then a first connection with no profile shows nothing because the list card says it
            // instead, and anything else shows the error text.
            connection.Text = busy ? "Working…" : hub.Error == "" ? "● Connected · live updates"
                : connecting && me == null ? "" : hub.Error;
            connection.Foreground = hub.Error == "" && !busy ? Ui.Green : Ui.Mut;
            // The progress bar shows while a call is pending or while the first connection has no
            // profile.
            progress.Visibility = busy || (connecting && me == null) ? Visibility.Visible : Visibility.Collapsed;

            list.Children.Clear();
            // Without a profile, the list holds either a connecting card or a card with the error,
            // a Retry button and, when Account is set, an account button. Nothing else is drawn.
            if (me == null)
            {
                if (connecting)
                    Empty("Connecting to Friends", "Your friends, requests and invitations show here in a moment.");
                else
                {
                    Empty("Let’s get you connected", hub.Error == "" ? "Your friends will appear here." : hub.Error);
                    // Retry requests a fresh snapshot through Run with an empty success text, so
                    // success just clears the feedback line.
                    var retry = Button("Retry", () => Run(() => hub.Backend.Snapshot(), ""), true);
                    retry.Margin = new Thickness(0);
                    var actions = Actions(new[] { retry,
                        Account != null ? Button("Your account", Account) : null });
                    actions.Margin = Ui.Th(0, 2, 0, 0);
                    actions.HorizontalAlignment = HorizontalAlignment.Left;
                    list.Children.Add(actions);
                }
                return;
            }
            // Up to three join entries that are not cancelled appear above every tab's content.
            foreach (var item in SocialHub.Rows(hub.Snapshot, "joins").Where(x => SocialHub.Str(x, "state") != "cancelled").Take(3))
            {
                var state = SocialHub.Str(item, "state");
                var id = SocialHub.Str(item, "id");
                // Only waiting, travelling and walk count as pending, which sends join/cancel.
                // Joined, failed and any other state offer Dismiss, which sends join/dismiss with
                // no success text.
                var pending = state == "waiting" || state == "travelling" || state == "walk";
                // Titles read "Joining Name · place", "Joined Name · place" or, for failures,
                // "Couldn’t join Name" without a place. Failed titles are amber, joined ones green
                // and all others white.
                var text = Texts((state == "joined" ? "Joined " : state == "failed" ? "Couldn’t join " : "Joining ") + SocialHub.Str(item, "name")
                    + (state == "failed" ? "" : "  ·  " + SocialHub.Where(item, "place")), SocialHub.Str(item, "message"), Ui.Sub);
                ((TextBlock)text.Children[0]).Foreground = state == "failed" ? Ui.Amber : state == "joined" ? Ui.Green : Ui.White;
                list.Children.Add(Line(text, Actions(
                    Button(pending ? "Cancel join" : "Dismiss", () => Command(pending ? "join/cancel" : "join/dismiss", id, pending ? "Join cancelled." : ""))
                )));
            }
            // Dispatch on the selected tab. Requests and Invites each draw a received section and
            // a sent section.
            if (page == "Add")
                BuildAdd();
            else if (page == "Requests")
            {
                Section("Incoming requests", "incoming", "Accept", "accept", "Decline", "decline");
                Section("Sent requests", "outgoing", "Cancel", "cancel", null, null);
            }
            else if (page == "Invites")
            {
                Section("Invitations", "invitations", "Accept & join", "invite/accept", "Decline", "invite/decline");
                Section("Sent invitations", "sentInvites", "Cancel", "invite/cancel", null, null);
            }
            else if (page == "Privacy")
                BuildPrivacy(me);
            else
                BuildFriends();
        }

        /// <summary>
        /// Sort key for the friends list: 0 is in game, 1 is online and 2 is offline.
        /// </summary>
        static int Group(Dictionary<string, object> f)
        {
            // Offline is checked first, so an offline friend who still reports a place sorts into
            // group 2.
            if (SocialHub.Str(f, "status") == "offline") return 2;
            if (SocialHub.Flag(f, "inGame") || SocialHub.Str(f, "place") != "") return 0;
            return 1;
        }

        /// <summary>
        /// Two-column list row: content on the left takes the remaining width and optional actions
        /// on the right size to content. The background lightens while the mouse is over the row.
        /// </summary>
        static Border Line(UIElement left, UIElement right)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(left);
            // A null right side leaves the row with text only, as with "Already friends" search
            // results.
            if (right != null)
            {
                Grid.SetColumn(right, 1);
                grid.Children.Add(right);
            }
            var row = new Border { Child = grid, Padding = Ui.Th(10, 9, 8, 9), CornerRadius = new CornerRadius(12),
                Background = Brushes.Transparent };
            // The hover handlers are attached per row and die with it at the next rebuild.
            row.MouseEnter += (s, e) => row.Background = RowHover;
            row.MouseLeave += (s, e) => row.Background = Brushes.Transparent;
            return row;
        }

        /// <summary>
        /// A title that trims with an ellipsis, and an optional second line in a smaller size. The
        /// color defaults to the muted brush.
        /// </summary>
        static StackPanel Texts(string name, string note, Brush noteColor = null)
        {
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var title = Ui.H(name, 14, Ui.White);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(title);
            // An empty note adds no second line, so the title centers on its own.
            if (note != "")
            {
                var sub = Ui.T(note, 11.5, noteColor ?? Ui.Mut);
                sub.Margin = Ui.Th(0, 2, 0, 0);
                stack.Children.Add(sub);
            }
            return stack;
        }

        /// <summary>
        /// Null entries are skipped, so callers can pass buttons that only exist in some cases,
        /// such as Join or Invite.
        /// </summary>
        static StackPanel Actions(params Btn[] buttons)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = Ui.Th(6, 0, 0, 0) };
            foreach (var button in buttons)
                if (button != null)
                    stack.Children.Add(button);
            return stack;
        }

        /// <summary>
        /// Upper-case section label. Its top margin is 6 when it is the first thing in the list and
        /// 14 otherwise.
        /// </summary>
        void Heading(string text)
        {
            var label = Ui.H(text.ToUpperInvariant(), 11, Ui.Mut);
            label.FontWeight = FontWeights.SemiBold;
            label.TextWrapping = TextWrapping.NoWrap;
            // Checks the list count before adding, so only the first heading on a page gets the
            // smaller top gap.
            label.Margin = Ui.Th(12, list.Children.Count == 0 ? 6 : 14, 0, 6);
            list.Children.Add(label);
        }

        void Lone(Btn b)
        {
            b.Margin = Ui.Th(0, 2, 0, 8);
            list.Children.Add(b);
        }

        /// <summary>
        /// Segment button for the tab bar and the privacy choices. The selected segment uses the
        /// segOn look. It is disabled while busy, like Button.
        /// </summary>
        Btn Seg(string label, bool on, Action click)
        {
            var button = new Btn(label, false) { VerticalAlignment = VerticalAlignment.Center, Enabled = !busy };
            button.Look(on ? "segOn" : "seg");
            button.Click = click;
            button.Height = 32;
            button.Padding = Ui.Th(14, 0, 14, 0);
            button.CornerRadius = new CornerRadius(9);
            return button;
        }

        /// <summary>
        /// Sorts friends by Group and then by name, case-insensitively, and inserts a heading each
        /// time the group changes. Each row shows an avatar, the name with server and FULL tags, a
        /// presence line, and Join, Invite and More actions.
        /// </summary>
        void BuildFriends()
        {
            var friends = SocialHub.Rows(hub.Snapshot, "friends")
                .OrderBy(Group).ThenBy(f => SocialHub.Str(f, "name"), StringComparer.OrdinalIgnoreCase).ToList();
            // With no friends, an invitation card links to the Add tab. The loop below then adds
            // nothing, and the footnote is skipped.
            if (friends.Count == 0)
            {
                Empty("Build your crew", "Find a player by name or share your friend code. Once they accept, you’ll see when they’re online.");
                Lone(Button("Add your first friend", () => { page = "Add"; Refresh(); }, true));
            }
            // Joining needs the snapshot's joiningEnabled flag. Inviting needs both that flag and
            // invitesEnabled.
            var serverOn = SocialHub.Flag(hub.Snapshot, "joiningEnabled");
            var canInvite = serverOn && SocialHub.Flag(hub.Snapshot, "invitesEnabled");
            // Starts at -1 so the first friend always gets a heading.
            var heading = -1;
            foreach (var f in friends)
            {
                var source = f;
                var id = SocialHub.Str(source, "id");
                var who = SocialHub.Str(source, "name");
                var status = SocialHub.Str(source, "status");
                var activity = SocialHub.Str(source, "activity");
                var serverName = SocialHub.Str(source, "serverName");
                var reason = SocialHub.Str(source, "joinReason");
                var offline = status == "offline";
                var full = SocialHub.Flag(source, "full");
                // A friend can be joined only when joining is on, the friend is not offline and
                // the friend's own joinable flag is set.
                var joinable = serverOn && !offline && SocialHub.Flag(source, "joinable");
                var group = Group(source);
                // For example, groups 0, 0, 1 and 2 produce the headings "In game · 2", "Online ·
                // 1" and "Offline · 1", each counted over the whole sorted list.
                if (group != heading)
                {
                    heading = group;
                    Heading((group == 0 ? "In game" : group == 1 ? "Online" : "Offline") + "  ·  "
                        + friends.Count(x => Group(x) == group));
                }
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                // The initials avatar is drawn first, and WithPicture swaps in the photo when one
                // is cached.
                row.Children.Add(WithPicture(Avatar(who, status), SocialHub.Str(source, "avatar")));
                var text = new StackPanel { Margin = Ui.Th(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                var title = new NameRow();
                var nameText = Ui.H(who, 14.5, offline ? Ui.Sub : Ui.White);
                nameText.FontWeight = FontWeights.SemiBold;
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                title.Children.Add(nameText);
                if (!offline && serverName != "")
                    title.Children.Add(Ui.Tag(serverName.ToUpperInvariant(), Ui.Sub, Ui.Hair));
                if (!offline && full)
                    title.Children.Add(Ui.Tag("FULL", Ui.Amber, AmberWash));
                text.Children.Add(title);
                var presence = new DockPanel { Margin = Ui.Th(0, 2, 0, 0), LastChildFill = true };
                // The activity text shows only for friends who are not offline, not away and have
                // an activity. Everyone else gets the status label from Presence.
                var presenceText = Ui.T(offline || activity == "" || status == "away"
                    ? Presence(status) : activity, 12, PresenceColor(status));
                presenceText.TextWrapping = TextWrapping.NoWrap;
                presenceText.TextTrimming = TextTrimming.CharacterEllipsis;
                // When a handle exists, the presence text is capped at 170 px and docked left, and
                // the handle takes the rest of the width, trimming if it is long.
                var discord = DiscordName(source);
                if (discord != "")
                {
                    presenceText.MaxWidth = 170;
                    DockPanel.SetDock(presenceText, Dock.Left);
                    presence.Children.Add(presenceText);
                    var handle = Ui.T("  ·  " + discord, 12, Ui.Mut);
                    handle.TextWrapping = TextWrapping.NoWrap;
                    handle.TextTrimming = TextTrimming.CharacterEllipsis;
                    presence.Children.Add(handle);
                }
                else presence.Children.Add(presenceText);
                text.Children.Add(presence);
                // Server joining off with the friend not offline gives the JoinOff text. Joining
                // on but this friend not joinable gives the server's reason when there is one.
                // Otherwise there is no tip. The tip is attached to the text column, not to a
                // button.
                var tip = !serverOn && !offline ? JoinOff
                    : serverOn && !offline && !joinable && reason != "" ? reason : "";
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                Btn join = null;
                var region = SocialHub.Str(source, "region");
                if (joinable)
                {
                    // With a PingNote callback returning a warning for the friend's region, the
                    // join waits for confirmation in the menu. With no callback or a null warning,
                    // it is sent at once. The lambda reads join at click time, when the variable
                    // already holds the button.
                    join = Button("Join", () =>
                    {
                        // region is captured per row so each friend's warning uses that friend's
                        // region.
                        var warning = hub.PingNote == null ? null : hub.PingNote(region);
                        if (warning == null)
                            Command("join", id, "");
                        else
                            Ask(join, warning, "Join anyway", () => Command("join", id, ""));
                    }, true);
                    join.Enabled = !busy;
                    join.Look("soft");
                    join.Fill(Ui.Red, Ui.RedHover);
                    join.Label.Foreground = Brushes.White;
                    join.ToolTip = "Go to " + who + (serverName == "" ? "" : " on " + serverName);
                    AutomationProperties.SetName(join, "Join");
                }
                Btn invite = null;
                // Invite is offered only when invites are allowed and the friend is not offline.
                if (canInvite && !offline)
                {
                    invite = Button("Invite", () => Command("invite", id, "Invitation sent."));
                    invite.Enabled = !busy;
                    invite.ToolTip = "Ask " + who + " to come to where you are";
                }
                // Click is set after creation because the handler anchors the menu to the button
                // itself.
                var more = Button("•••", null);
                more.Padding = Ui.Th(10, 6, 10, 6);
                more.ToolTip = "More";
                AutomationProperties.SetName(more, "More");
                // Both rows lead to Ask on the same anchor, so the menu turns into a confirmation
                // before remove or block is sent.
                more.Click = () => OpenMenu(more,
                    MenuRow("Remove friend", Ui.White, () => Ask(more, "Remove " + who + " from your friends?",
                        "Remove", () => Command("remove", id, "Friend removed."))),
                    MenuRow("Block player", Ui.Bad, () => Ask(more, "Block " + who + "? This removes the friendship and stops invitations.",
                        "Block", () => Command("block", id, "Player blocked.")))
                );
                var card = Line(row, Actions(join, invite, more));
                if (tip != "")
                    text.ToolTip = tip;
                list.Children.Add(card);
            }
            // The footnote explains joining or, when joining is off, says so. It appears only
            // under a non-empty list.
            if (friends.Count > 0)
            {
                var safety = Ui.T(serverOn
                    ? "Join takes you to your friend: their server and their spot (Park, Stage, Cages or MyCOURT). If the game is closed it starts on their server."
                    : "Joining friends is switched off on the server right now. You can still add friends and see who is on.",
                    11.5, Ui.Mut);
                safety.Margin = Ui.Th(10, 6, 10, 4);
                list.Children.Add(safety);
            }
        }

        static string DiscordName(Dictionary<string, object> f)
        {
            // A missing field reads as "" here, which makes the caller show no handle.
            var name = new string(SocialHub.Str(f, "discord").Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (name.Length > 40)
                name = name.Substring(0, 40);
            // The check runs after the 40-character cut, so only the kept part must match.
            if (name != "" && name.All(c => c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_' || c == '.'))
                name = "@" + name;
            return name;
        }

        /// <summary>
        /// Any status not listed here, including "online" and unknown values, reads as "Online".
        /// </summary>
        static string Presence(string status)
        {
            if (status == "dnd") return "Do Not Disturb";
            if (status == "invisible") return "Appear Offline";
            if (status == "away") return "Away";
            if (status == "offline") return "Offline";
            return "Online";
        }

        /// <summary>
        /// Offline and invisible are muted, away and dnd are amber, and everything else is green.
        /// </summary>
        static Brush PresenceColor(string status)
        {
            return status == "offline" || status == "invisible" ? Ui.Mut
                : status == "away" || status == "dnd" ? Ui.Amber : Ui.Green;
        }

        /// <summary>
        /// Round 38 px face with initials and an 11 px presence dot at the bottom right.
        /// </summary>
        static Border Avatar(string name, string status)
        {
            // Takes the first letter of at most two space-separated words. For example "red fox
            // den" gives "RF".
            var initials = new string(name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Take(2).Select(p => p[0]).ToArray()).ToUpperInvariant();
            // An empty or all-space name gives "?".
            if (initials == "")
                initials = "?";
            var face = new Grid();
            face.Children.Add(Ui.T(initials, 15, Ui.White, true));
            ((TextBlock)face.Children[0]).HorizontalAlignment = HorizontalAlignment.Center;
            ((TextBlock)face.Children[0]).VerticalAlignment = VerticalAlignment.Center;
            // The dot is added second so it draws over the initials. WithPicture relies on the
            // initials being child 0.
            face.Children.Add(new Ellipse { Width = 11, Height = 11, Fill = PresenceColor(status), Stroke = Ui.Sheet,
                StrokeThickness = 2, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = Ui.Th(0, 0, -1, -1) });
            return new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(19),
                Background = Ui.B("#2A231D"), BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1),
                Child = face, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// Returns the avatar with a picture background when the URL is allowed and already cached.
        /// Otherwise it keeps the initials and may start a load, and LoadPicture refreshes the view
        /// once the picture arrives.
        /// </summary>
        Border WithPicture(Border avatar, string url)
        {
            // URLs that MainWindow.PictureAllowed rejects never reach the cache or a fetch.
            if (!MainWindow.PictureAllowed(url))
                return avatar;
            // A cached null is a known failure, so the initials stay. A cached picture fills the
            // face and hides the initials text.
            if (pictures.TryGetValue(url, out var picture))
            {
                if (picture == null)
                    return avatar;
                avatar.Background = new ImageBrush(picture) { Stretch = Stretch.UniformToFill };
                ((Grid)avatar.Child).Children[0].Visibility = Visibility.Collapsed;
                return avatar;
            }
            // fetching.Add returns false when the URL is already downloading, which stops
            // duplicate fetches. No new fetch starts once the cache holds 400 entries.
            if (pictures.Count < 400 && fetching.Add(url))
                LoadPicture(url);
            return avatar;
        }

        /// <summary>
        /// Fetches the bytes on a worker thread and decodes them back on the UI thread at 84 px
        /// wide.
        /// </summary>
        async void LoadPicture(string url)
        {
            ImageSource picture = null;
            try
            {
                // Any failure, in the fetch or in decoding, lands in the empty catch, and a null
                // is cached for the URL.
                var bytes = await System.Threading.Tasks.Task.Run(() => MainWindow.FetchPicture(url));
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, and Freeze makes the image
                // shareable between threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 84;
                image.StreamSource = new System.IO.MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                picture = image;
            }
            catch
            {
            }
            // Caching comes before the refresh so the rebuild finds the entry. The URL leaves
            // fetching even on failure.
            pictures[url] = picture;
            fetching.Remove(url);
            // A failed load needs no rebuild because the initials are already showing.
            if (!closed && picture != null && IsVisible)
                Refresh();
        }

        static Border Card(UIElement body)
        {
            return new Border { Child = body, Padding = Ui.Th(10, 8, 10, 10) };
        }

        static Border Side(UIElement body)
        {
            return new Border { Child = body, Padding = Ui.Th(14, 12, 14, 12), Margin = Ui.Th(0, 0, 0, 12),
                CornerRadius = new CornerRadius(14), Background = Ui.Glass, BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1) };
        }

        /// <summary>
        /// Shows the current visibility as a pill with a colored dot and label. Clicking it opens a
        /// menu of three visibilities with the current one highlighted. Without a profile the pill
        /// slot stays empty.
        /// </summary>
        void BuildStatus(Dictionary<string, object> me)
        {
            statusHost.Child = null;
            if (me == null)
                return;
            var state = SocialHub.Str(me, "visibility");
            var pill = new Btn("Your status: " + Presence(state), false);
            pill.Look("soft");
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = PresenceColor(state),
                Margin = Ui.Th(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            var label = Ui.H(Presence(state), 13, Ui.White);
            label.FontWeight = FontWeights.SemiBold;
            content.Children.Add(label);
            content.Children.Add(new TextBlock { Text = "\uE70D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 8,
                Foreground = Ui.Sub, Margin = Ui.Th(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            pill.Custom(content, Brushes.Transparent);
            pill.CornerRadius = new CornerRadius(17);
            pill.Height = 34;
            pill.Padding = Ui.Th(12, 0, 12, 0);
            pill.Enabled = !busy;
            // Only online, dnd and invisible are offered, so "away" cannot be chosen here.
            var values = new[] { "online", "dnd", "invisible" };
            // Choosing a row closes the menu first, so the rebuild inside Run is not deferred, and
            // then sends a settings command for that visibility.
            pill.Click = () => OpenMenu(pill, values.Select(v => MenuRow(Presence(v), v == state ? Ui.White : Ui.Sub, () =>
            {
                menu.IsOpen = false;
                Run(() => hub.Backend.Command("settings", new Dictionary<string, object> { { "visibility", v } }), "Privacy updated.");
            })).ToArray());
            statusHost.Child = pill;
        }

        /// <summary>
        /// Builds the friend-code card and, when present, compact panels for up to four requests
        /// and four invitations. It adds nothing without a profile.
        /// </summary>
        void BuildProfile(Dictionary<string, object> me)
        {
            if (me == null)
                return;
            var panel = new StackPanel();
            panel.Children.Add(Ui.T("Your friend code", 12, Ui.Mut));
            var code = SocialHub.Str(me, "code");
            var copy = Button(code, null);
            copy.ToolTip = "Click to copy your friend code";
            copy.Look("row");
            copy.Margin = Ui.Th(-11, 2, 0, 4);
            copy.HorizontalAlignment = HorizontalAlignment.Left;
            var codeLabel = copy.Label;
            codeLabel.FontFamily = Ui.Head;
            codeLabel.FontSize = 24;
            codeLabel.FontWeight = FontWeights.ExtraBold;
            codeLabel.TextTrimming = TextTrimming.CharacterEllipsis;
            codeLabel.MaxWidth = 196;
            // The async handler shows "Copied!" for 1.6 s. After the delay it restores the code
            // only if the view is not disposed.
            copy.Click = async () =>
            {
                CopyCode(code);
                // Success is read from the feedback text because CopyCode returns nothing. A
                // failed copy leaves the label unchanged.
                if (feedback.Text == "Friend code copied.")
                {
                    copy.Text = "Copied!";
                    await System.Threading.Tasks.Task.Delay(1600);
                    if (!closed) copy.Text = code;
                }
            };
            panel.Children.Add(copy);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var copyButton = Button("Copy", () => CopyCode(code));
            copyButton.Margin = new Thickness(0);
            var change = Button("Change", null);
            // Replacing the code needs confirmation in the menu, then sends the code command with
            // an empty body.
            change.Click = () => Ask(change, "Replace your friend code? Your existing friends will stay linked.", "Replace", () =>
                Run(() => hub.Backend.Command("code", new Dictionary<string, object>()), "Friend code changed."));
            row.Children.Add(copyButton);
            row.Children.Add(change);
            panel.Children.Add(row);
            profile.Children.Add(Side(panel));

            // Requests come from "incoming" and invites from "invitations". Each panel is added
            // only when it has rows.
            var incoming = SocialHub.Rows(hub.Snapshot, "incoming");
            if (incoming.Count > 0)
                profile.Children.Add(Side(Waiting("Requests  ·  " + incoming.Count,
                    incoming, "accept", "decline", false)));
            var invited = SocialHub.Rows(hub.Snapshot, "invitations");
            if (invited.Count > 0)
                profile.Children.Add(Side(Waiting("Invites  ·  " + invited.Count,
                    invited, "invite/accept", "invite/decline", true)));
        }

        /// <summary>
        /// Compact accept/decline list for the side column, capped at four rows. With join set,
        /// rows are invitations: accept is a red Join button, disabled with the JoinOff tip when
        /// joining is off, and it passes an empty success text so Run shows the join message.
        /// Otherwise accept is a green tick that reports "Done.".
        /// </summary>
        UIElement Waiting(string title, List<Dictionary<string, object>> rows, string yes, string no, bool join)
        {
            var panel = new StackPanel();
            var head = Ui.T(title, 12, Ui.Mut, true);
            head.Margin = Ui.Th(0, 0, 0, 4);
            panel.Children.Add(head);
            foreach (var item in rows.Take(4))
            {
                var id = SocialHub.Str(item, "id");
                var name = SocialHub.Str(item, "name");
                var line = new Grid { Margin = Ui.Th(0, 3, 0, 3) };
                line.ColumnDefinitions.Add(new ColumnDefinition());
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var text = Ui.H(name, 13, Ui.White);
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                line.Children.Add(text);
                // yes and no are the command names, for example accept/decline or
                // invite/accept/invite/decline, sent with the row's id through Command.
                var accept = Button(join ? "Join" : "✓", () => Command(yes, id, join ? "" : "Done."));
                if (join)
                {
                    accept.Fill(Ui.Red, Ui.RedHover);
                    accept.Label.Foreground = Brushes.White;
                    // The joiningEnabled flag is read from the snapshot for each row at build
                    // time.
                    if (!SocialHub.Flag(hub.Snapshot, "joiningEnabled"))
                    {
                        accept.Enabled = false;
                        accept.ToolTip = JoinOff;
                    }
                }
                else
                {
                    accept.Fill(Ui.GreenWash, Ui.B("#405FD38D"));
                    accept.Label.Foreground = Ui.Green;
                }
                AutomationProperties.SetName(accept, (join ? "Accept invitation from " : "Accept request from ") + name);
                accept.Padding = Ui.Th(10, 3, 10, 3);
                Grid.SetColumn(accept, 1);
                line.Children.Add(accept);
                var decline = Button("✕", () => Command(no, id, "Done."));
                decline.Padding = Ui.Th(9, 3, 9, 3);
                AutomationProperties.SetName(decline, (join ? "Decline invitation from " : "Decline request from ") + name);
                Grid.SetColumn(decline, 2);
                line.Children.Add(decline);
                panel.Children.Add(line);
            }
            return panel;
        }

        /// <summary>
        /// Clipboard.SetText can throw, for example when another program holds the clipboard, so
        /// failure becomes a feedback message instead of an exception.
        /// </summary>
        void CopyCode(string code)
        {
            try
            {
                copyText(code);
                feedback.Text = "Friend code copied.";
            }
            catch
            {
                feedback.Text = "Couldn’t copy the code. Try again.";
            }
        }

        /// <summary>
        /// Card with a large title and a wrapped message, added to the list.
        /// </summary>
        void Empty(string title, string message)
        {
            var panel = new StackPanel();
            panel.Children.Add(Ui.H(title, 17, Ui.White));
            var text = Ui.T(message, 13, Ui.Sub);
            text.Margin = Ui.Th(0, 6, 0, 0);
            text.LineHeight = 20;
            panel.Children.Add(text);
            list.Children.Add(Card(panel));
        }

        /// <summary>
        /// Draws the search row, a hint and, after a search, the results with an Add friend button
        /// for players who are not already friends.
        /// </summary>
        void BuildAdd()
        {
            Heading("Add a friend");
            // The search box still has the previous rebuild's row as its parent. An element can
            // have only one parent, so it is detached before being added to the new row.
            var holder = searchBox.Parent as Panel;
            if (holder != null)
                holder.Children.Remove(searchBox);
            // The Search button shows the busy state, and its Enabled value already follows busy
            // through Button.
            var action = Button("Search", Search, true);
            action.Busy = busy;
            action.Margin = Ui.Th(8, 0, 0, 0);
            var row = new Grid { Margin = Ui.Th(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(searchBox);
            Grid.SetColumn(action, 1);
            row.Children.Add(action);
            list.Children.Add(row);
            var hint = Ui.T("Type a player's name, or paste the friend code they gave you.", 11.5, Ui.Mut);
            hint.Margin = Ui.Th(2, 0, 0, 8);
            list.Children.Add(hint);
            // With results present, an empty list gives the "No players found" heading.
            if (results != null)
                Heading(results.Count == 0 ? "No players found" : "Players found");
            if (results != null)
                foreach (var result in results)
                {
                    var source = result;
                    var id = SocialHub.Str(source, "id");
                    var already = SocialHub.Flag(source, "friend");
                    // Players flagged as friends get a note and no button. The others get a
                    // primary Add friend button that sends a request with the player's id.
                    list.Children.Add(Line(Texts(SocialHub.Str(source, "name"), already ? "Already friends" : hub.Game + " player"),
                        already ? null : Actions(Button("Add friend", () => Command("request", id, "Friend request sent."), true))));
                }
        }

        /// <summary>
        /// Searches with the trimmed text, following the same busy and operation-number steps as
        /// Run. Results stay until Reset or the next successful search.
        /// </summary>
        async void Search()
        {
            if (busy)
                return;
            var query = search.Text.Trim();
            // Queries shorter than two characters after trimming never reach the backend.
            if (query.Length < 2)
            {
                feedback.Text = "Enter at least two characters.";
                return;
            }
            busy = true;
            // The operation number is taken before the await, so Reset or Dispose during the
            // search discards its result.
            var op = ++operation;
            Refresh();
            ApiResult r;
            try
            {
                r = await System.Threading.Tasks.Task.Run(() => hub.Backend.Search(query));
            }
            catch
            {
                r = new ApiResult { Error = "Couldn’t search right now. Try again." };
            }
            // A discarded reply also leaves busy alone, since Reset or Dispose has already handled
            // it.
            if (closed || op != operation)
                return;
            busy = false;
            // On failure the old results remain and only the error text changes.
            if (r.Ok)
            {
                results = SocialHub.Rows(r.Json, "results");
                feedback.Text = "";
            }
            else
                feedback.Text = r.Error;
            Refresh();
        }

        /// <summary>
        /// Draws a titled list from one snapshot key, each row with a primary action and, when
        /// second is set, another button. An empty key shows "None right now".
        /// </summary>
        void Section(string title, string key, string first, string action, string second, string other)
        {
            Heading(title);
            var rows = SocialHub.Rows(hub.Snapshot, key);
            if (rows.Count == 0)
            {
                var empty = Ui.T("None right now", 12.5, Ui.Mut);
                empty.Margin = Ui.Th(10, 0, 0, 6);
                list.Children.Add(empty);
            }
            foreach (var item in rows)
            {
                var id = SocialHub.Str(item, "id");
                // invitations and sentInvites describe the activity through SocialHub.Where.
                // incoming says the player wants to be a friend. Any other key, such as outgoing,
                // says the answer is pending.
                var detail = key == "invitations" ? "Invites you to " + SocialHub.Where(item, "activity")
                    : key == "sentInvites" ? "Invited to " + SocialHub.Where(item, "activity")
                    : key == "incoming" ? "Wants to be your friend" : "Waiting for their answer";
                // invite/accept passes an empty success text because its reply carries a join
                // message. The button uses the primary style only when a second button exists, so
                // a lone Cancel stays soft.
                var primary = Button(first, () => Command(action, id, action == "invite/accept" ? "" : "Done."), second != null);
                // Accepting an invitation is disabled with the JoinOff tip when server joining is
                // off.
                if (action == "invite/accept" && !SocialHub.Flag(hub.Snapshot, "joiningEnabled"))
                {
                    primary.Enabled = false;
                    primary.ToolTip = JoinOff;
                }
                list.Children.Add(Line(Texts(SocialHub.Str(item, "name"), detail),
                    Actions(primary, second == null ? null : Button(second, () => Command(other, id, "Done.")))));
            }
        }

        /// <summary>
        /// Privacy tab: three setting rows, a name row when the hub offers Rename, the friend code,
        /// and the blocked players with Unblock buttons.
        /// </summary>
        void BuildPrivacy(Dictionary<string, object> me)
        {
            Heading("Privacy");
            Choice("Presence", "Appear Offline also hides where you are.",
                "visibility", new[] { "online", "dnd", "invisible" },
                new[] { "Online", "Do Not Disturb", "Appear Offline" }, me);
            Choice("Friend requests", "Who can send you a friend request.",
                "requests", new[] { "everyone", "nobody" }, new[] { "Allow requests", "No requests" }, me);
            Choice("Who can join you", "Friends: any friend can come to your Park, Stage or MyCOURT. Invite only: just the friends you invite.",
                "joining", new[] { "friends", "invite", "closed" }, new[] { "Friends", "Invite only", "Nobody" }, me);
            // Without a Rename callback the name section is omitted.
            if (hub.Rename != null)
                BuildName(me);
            Heading("Friend code");
            var change = Button("Change friend code", null);
            change.Click = () => Ask(change, "Replace your friend code? Your existing friends will stay linked.", "Replace",
                () => Run(() => hub.Backend.Command("code", new Dictionary<string, object>()), "Friend code changed."));
            list.Children.Add(Line(Texts(SocialHub.Str(me, "code"), "Friends add you with it. Changing it keeps the friends you have."),
                Actions(Button("Copy friend code", () => CopyCode(SocialHub.Str(me, "code"))), change)));
            Heading("Blocked players");
            if (SocialHub.Rows(hub.Snapshot, "blocks").Count == 0)
            {
                var none = Ui.T("No blocked players", 12.5, Ui.Mut);
                none.Margin = Ui.Th(10, 0, 0, 6);
                list.Children.Add(none);
            }
            foreach (var block in SocialHub.Rows(hub.Snapshot, "blocks"))
            {
                var id = SocialHub.Str(block, "id");
                list.Children.Add(Line(Texts(SocialHub.Str(block, "name"), "Blocked"),
                    Actions(Button("Unblock", () => Command("unblock", id, "Player unblocked. Send a new request to become friends again."))))); 
            }
        }

        /// <summary>
        /// Draws the name row. A linked name shows without an editor. Otherwise an editable field
        /// with a Save button appears.
        /// </summary>
        void BuildName(Dictionary<string, object> me)
        {
            Heading("Your name");
            // The border and its handlers are created once, so repeated visits do not stack
            // handlers on nameField.
            if (nameBox == null)
            {
                nameBox = new Border { Child = nameField, Padding = Ui.Th(4, 0, 4, 0),
                    Background = Ui.SoftGlass, BorderBrush = Ui.Control, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                    VerticalAlignment = VerticalAlignment.Center };
                nameField.GotKeyboardFocus += (s, e) => nameBox.BorderBrush = Ui.White;
                nameField.LostKeyboardFocus += (s, e) => nameBox.BorderBrush = Ui.Control;
                nameField.KeyDown += (s, e) => { if (e.Key == Key.Return && !busy) SaveName(); };
            }
            // Detaches the border from the previous rebuild's row before it is added again.
            if (nameBox.Parent is Panel holder) holder.Children.Remove(nameBox);
            var current = SocialHub.Str(me, "name");
            if (SocialHub.Str(me, "fendanix") != "")
            {
                // A linked FENDANIX name cannot be edited here, so the row shows it without a
                // field.
                list.Children.Add(Line(Texts(current, "Your FENDANIX name. Change it on FENDANIX: TB22 takes it the next time you open TB22 Friends."), null));
                return;
            }
            // A field that has focus keeps what the user is typing. Otherwise the server name
            // replaces it only when it changed since it was last shown.
            if (!nameField.IsKeyboardFocusWithin && nameShown != current)
            {
                nameField.Text = current;
                nameShown = current;
            }
            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = Ui.Th(6, 0, 0, 0) };
            row.Children.Add(nameBox);
            row.Children.Add(Button("Save", SaveName, true));
            list.Children.Add(Line(Texts(current, "What your friends see. 3 to 16 letters, numbers or spaces; you can change it once a week."), row));
        }

        /// <summary>
        /// Trims the field and sends it through Run with the success text "Name saved.".
        /// </summary>
        void SaveName()
        {
            var name = nameField.Text.Trim();
            Run(() =>
            {
                // Runs on Run's worker thread. A successful rename fetches a full snapshot so Run
                // applies fresh data. A failed rename result is returned as is, so its error
                // reaches the feedback line.
                var result = hub.Rename(name);
                return result.Ok ? hub.Backend.Snapshot() : result;
            }, "Name saved.");
        }

        /// <summary>
        /// One settings row: a segmented control where the selected segment matches me[key].
        /// Clicking any segment, including the selected one, sends a settings command with that
        /// single key and value.
        /// </summary>
        void Choice(string label, string note, string key, string[] values, string[] labels, Dictionary<string, object> me)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            for (var i = 0; i < values.Length; i++)
            {
                var value = values[i];
                // value is copied per iteration so each segment's lambda sends its own value.
                row.Children.Add(Seg(labels[i], value == SocialHub.Str(me, key), () =>
                    Run(() => hub.Backend.Command("settings", new Dictionary<string, object> { { key, value } }), "Privacy updated.")));
            }
            var pill = new Border { Child = row, Padding = new Thickness(3), CornerRadius = new CornerRadius(8),
                Background = Ui.Pill, BorderBrush = Ui.GlassEdge, BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center, Margin = Ui.Th(10, 0, 0, 0) };
            list.Children.Add(Line(Texts(label, note), pill));
        }

        /// <summary>
        /// Sends a command about one player or entry.
        /// </summary>
        void Command(string action, string id, string success)
        {
            // Names starting with "invite/" or "join/" send the id under "id", and all others use
            // "target". For example "invite/accept" sends id and "remove" sends target. Plain
            // "join" has no slash, so it also sends target.
            Run(() => hub.Backend.Command(action, new Dictionary<string, object>
            { { action.StartsWith("invite/") || action.StartsWith("join/") ? "id" : "target", id } }), success);
        }

        /// <summary>
        /// Runs one backend call at a time. It marks the view busy, shows "Working…", awaits the
        /// call on a worker thread, then applies the reply to the hub and shows the success text or
        /// the error. A join reply gets special handling below.
        /// </summary>
        async void Run(Func<ApiResult> work, string success)
        {
            // A call started while another is pending is dropped, not queued.
            if (busy)
                return;
            busy = true;
            // This operation number must still match after each await, otherwise Reset or Dispose
            // has happened and the reply is ignored.
            var op = ++operation;
            feedback.Text = "Working…";
            Refresh();
            ApiResult r;
            try
            {
                // Any exception becomes a generic error result, so the steps below always have a
                // reply.
                r = await System.Threading.Tasks.Task.Run(work);
            }
            catch
            {
                r = new ApiResult { Error = "Couldn’t reach Friends. Try again." };
            }
            // A discarded reply leaves feedback and busy untouched, since Reset or Dispose already
            // set them.
            if (closed || op != operation)
                return;
            busy = false;
            if (!r.Ok)
                feedback.Text = r.Error;
            else
            {
                // A reply carrying a "join" object shows that object's message instead of the
                // success text.
                var join = SocialHub.Obj(r.Json, "join");
                if (join != null)
                {
                    feedback.Text = SocialHub.Str(join, "message");
                    // A waiting join starts the game on the given server when a Play callback
                    // exists and the game is not running. A missing GameRunning callback counts as
                    // not running.
                    if (SocialHub.Str(join, "state") == "waiting" && hub.Play != null
                        && (hub.GameRunning == null || !hub.GameRunning()))
                        hub.Play(SocialHub.Str(join, "server"));
                    // A join reply only carries the join entry, so a full snapshot is fetched to
                    // show the new join row; the second check covers a Reset or Dispose during
                    // that fetch. A fetch that fails leaves the join's message and the hub's own
                    // poll brings the row.
                    ApiResult fresh;
                    try { fresh = await System.Threading.Tasks.Task.Run(() => hub.Backend.Snapshot()); }
                    catch { fresh = null; }
                    if (closed || op != operation)
                        return;
                    if (fresh != null)
                        hub.Apply(fresh);
                }
                else
                {
                    // Other replies go to the hub as they are. An empty success text clears the
                    // feedback line.
                    hub.Apply(r);
                    feedback.Text = success;
                }
            }
            // The final rebuild shows the new feedback and data and re-enables buttons now that
            // busy is false.
            Refresh();
        }
    }
}
