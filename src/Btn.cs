/*
 * A custom WPF button built on a Border: it shows a label with an optional spinner, play icon and
 * sub-caption pill, and calls a plain Action when the mouse is released over it or Return/Space is
 * pressed. The constructor builds the visual tree and wires input. Look, Fill and Custom restyle
 * it later by replacing the shared brush fields normal, hover, edge and focusEdge, which the mouse
 * and focus handlers read. Enabled and Busy both gate clicks and together decide opacity and
 * cursor. Sweep animates a skewed highlight across the button, but only in the play look.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace FENDANIX {
    internal class Btn : Border {
        public Btn(string text, bool primary = false) {
            // Kept so that Look can still give a primary button its cream styling when no special
            // look applies.
            wasPrimary = primary;
            normal = primary ? Ui.White : Ui.Glass;
            hover = primary ? Ui.CreamHover : Ui.SelectedGlass;
            focusEdge = primary ? Ui.Ink : Ui.White;
            this.text = text;
            label = Ui.T(text, 14, primary ? Ui.Ink : Ui.White, true);
            label.TextWrapping = TextWrapping.NoWrap;
            // The spin transform is a field initializer, so it already exists when this body runs.
            spinner = new Path { Data = Geometry.Parse("M 8,1 A 7,7 0 1 1 1,8"), Width = 16, Height = 16,
              Stroke = Ui.White, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round,
              StrokeEndLineCap = PenLineCap.Round, Margin = Ui.Th(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center,
              RenderTransform = spin, RenderTransformOrigin = new Point(0.5, 0.5), Visibility = Visibility.Collapsed };
            // The stroke is set to the label colour so the spinner matches the text. Look repeats
            // this after it changes the foreground.
            spinner.Stroke = label.Foreground;
            label.FontFamily = Ui.Display;
            Ui.Tight(label);
            sub.TextWrapping = TextWrapping.NoWrap;
            var subRow = new StackPanel { Orientation = Orientation.Horizontal };
            subRow.Children.Add(subDot);
            subRow.Children.Add(sub);
            subPill.Child = subRow;
            // Children appear left to right as spinner, play icon, label. Badge appends its count
            // after the label.
            body.Children.Add(spinner);
            body.Children.Add(playIcon);
            body.Children.Add(label);
            stack.Children.Add(body);
            stack.Children.Add(subPill);

            // Fully transparent at both ends with a partly opaque white peak in the middle, giving
            // a soft glint.
            shine.Fill = new LinearGradientBrush {
                StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5),
                GradientStops = {
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0),
                    new GradientStop(Color.FromArgb(89, 255, 255, 255), 0.5),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1) } };
            // The shine is skewed first and then translated. Only shineAt is animated, by Sweep.
            var tg = new TransformGroup();
            tg.Children.Add(new SkewTransform(-18, 0));
            tg.Children.Add(shineAt);
            shine.RenderTransform = tg;
            shineHost.Children.Add(shine);
            // The shine tracks the host size. A 200-wide host gets a 120-wide shine, and the clip
            // uses rounded corners of radius 12.
            shineHost.SizeChanged += (s, e) => {
                shine.Width = shineHost.ActualWidth * 0.6;
                shine.Height = shineHost.ActualHeight;
                shineHost.Clip = new RectangleGeometry(new Rect(0, 0, shineHost.ActualWidth, shineHost.ActualHeight), 12, 12);
            };
            // shineHost is added first, so it renders behind the content stack.
            var surface = new Grid();
            surface.Children.Add(shineHost);
            surface.Children.Add(stack);
            Child = surface;
            Background = normal;
            edge = primary ? Brushes.Transparent : Ui.Control;
            BorderBrush = edge;
            BorderThickness = new Thickness(2);
            CornerRadius = new CornerRadius(9);
            Padding = primary ? Ui.Th(23, 8, 23, 8) : Ui.Th(15, 8, 15, 8);
            Cursor = Cursors.Hand;
            Focusable = true;
            // The default focus rectangle is removed. Focus is shown instead by swapping
            // BorderBrush to focusEdge.
            FocusVisualStyle = null;
            KeyboardNavigation.SetIsTabStop(this, true);
            AutomationProperties.SetName(this, text);
            RenderTransform = press;
            RenderTransformOrigin = new Point(0.5, 0.5);
            GotKeyboardFocus += delegate { BorderBrush = focusEdge; };
            LostKeyboardFocus += delegate { BorderBrush = edge; };
            MouseEnter += delegate { if (enabled) Background = hover; };
            // Leaving the button restores the resting brush and scale even if the button is still
            // held.
            MouseLeave += delegate { Background = normal; Pressed(false); };
            MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e) {
                // Capturing the mouse sends the matching button-up here even if the pointer moved
                // away. Busy or disabled buttons ignore the press entirely.
                if (enabled && !busy) { pressed = true; Pressed(true); Focus(); CaptureMouse(); e.Handled = true; }
            };
            MouseLeftButtonUp += delegate (object s, MouseButtonEventArgs e) {
                // Computed before pressed is reset. A click needs both a press that started here
                // and a release over the button.
                bool fire = pressed && IsMouseOver;
                pressed = false; Pressed(false); ReleaseMouseCapture();
                // Enabled and busy are checked again because either may have changed during the
                // press.
                if (fire && enabled && !busy && Click != null) Click();
                e.Handled = true;
            };
            KeyDown += delegate (object s, KeyEventArgs e) {
                // Key repeats are ignored, so holding Space or Return fires Click once.
                if ((e.Key == Key.Return || e.Key == Key.Space) && !e.IsRepeat && enabled && !busy) {
                    e.Handled = true; if (Click != null) Click();
                }
            };
        }
        public TextBlock Label { get { return label; } }
        /// <summary>
        /// Replaces the whole surface, including label, spinner and shine, with the given content.
        /// A null border falls back to Ui.Control. The keyboard-focus edge is left alone while the
        /// button has focus.
        /// </summary>
        public void Custom(UIElement content, Brush border) {
            Child = content;
            edge = border ?? Ui.Control;
            if (!IsKeyboardFocused) BorderBrush = edge;
        }
        /// <summary>
        /// Applies the hover brush immediately only if the pointer is over an enabled button. A
        /// later Look call overwrites both brushes.
        /// </summary>
        public void Fill(Brush fill, Brush over) {
            normal = fill; hover = over;
            Background = IsMouseOver && enabled ? hover : normal;
        }
        static readonly Brush PlayFill = Ui.Two("#F2392F", "#29A6EE", "#D81D16", "#0F6FC4", 90);
        static readonly Brush PlayHover = Ui.Two("#F7473D", "#4CC0FF", "#E3271F", "#1A7FD6", 90);
        public bool IsPlayLook { get { return playLook; } }
        public void Sweep() {
            // Needs a laid-out host (ActualWidth above zero) and Motion.On, otherwise nothing
            // animates.
            if (!playLook || !Motion.On || shineHost.ActualWidth <= 0) return;
            double w = shineHost.ActualWidth;
            // For a 200-wide host the shine moves from -160 to 340. Being 120 wide, it starts
            // fully left of the button and ends fully right of it.
            shineAt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-0.8 * w, 1.7 * w, TimeSpan.FromMilliseconds(750)) {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });
        }
        static readonly Brush Soft = Ui.B("#14FFFFFF");
        static readonly Brush SoftHover = Ui.B("#24FFFFFF");
        void Pressed(bool down) {
            // The button shrinks to 97% while pressed, and only when Motion.On is set.
            double s = down && Motion.On ? 0.97 : 1.0;
            press.ScaleX = s; press.ScaleY = s;
        }
        public string Text {
            get { return text; }
            set {
                text = value;
                // Big looks display uppercase, while the stored text and the automation name keep
                // the original casing.
                label.Text = big ? value.ToUpperInvariant() : value;
                AutomationProperties.SetName(this, value);
            }
        }
        readonly TextBlock sub = Ui.T("", 12, Brushes.White, true);
        readonly StackPanel body = new StackPanel { Orientation = Orientation.Horizontal };
        readonly StackPanel stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        readonly Path playIcon = new Path { Data = Geometry.Parse("M0,0 L13,8 L0,16 Z"), Fill = Brushes.White,
            Width = 13, Height = 16, Margin = Ui.Th(0, 1, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed };
        readonly Border subPill = new Border { Margin = Ui.Th(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed };
        readonly Ellipse subDot = new Ellipse { Width = 6, Height = 6, Fill = Ui.B("#9DF0B0"), Margin = Ui.Th(0, 1, 6, 0),
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        Brush focusEdge = Ui.White;
        public string Sub {
            get { return sub.Text; }
            // Null becomes an empty string, and an empty sub-caption hides the pill. The same text
            // is exposed as automation help text.
            set { sub.Text = value ?? ""; subPill.Visibility = sub.Text == "" ? Visibility.Collapsed : Visibility.Visible; AutomationProperties.SetHelpText(this, sub.Text); }
        }
        readonly Canvas shineHost = new Canvas { IsHitTestVisible = false, ClipToBounds = true, Visibility = Visibility.Collapsed };
        readonly Rectangle shine = new Rectangle();
        /// <summary>
        /// Starts far to the left, so the shine stays out of view until a sweep runs.
        /// </summary>
        readonly TranslateTransform shineAt = new TranslateTransform(-400, 0);
        bool playLook;
        /// <summary>
        /// Unrecognised look names fall through to the default glass style, or to cream if the
        /// button was built as primary. "leave" is big like "play" but gets the glass colours and
        /// no icon or shine.
        /// </summary>
        public void Look(string look) {
            big = look == "play" || look == "leave";
            bool play = look == "play";
            playLook = play;
            bool row = look == "row";
            bool park = look == "park";
            bool soft = look == "soft";
            bool segOn = look == "segOn", seg = segOn || look == "seg";
            // Cream applies only to a primary button whose look is none of the named variants.
            bool cream = !big && !row && !seg && !park && !soft && wasPrimary;
            normal = play ? PlayFill : segOn ? Ui.Raised2 : row || seg || park ? Brushes.Transparent : soft ? Soft : cream ? Ui.White : Ui.Glass;
            hover = play ? PlayHover : segOn ? Ui.Raised2 : row || seg ? Ui.SelectedGlass : park ? Ui.B("#0AFFFFFF") : soft ? SoftHover : cream ? Ui.CreamHover : Ui.SelectedGlass;
            edge = row || seg || play || cream || park || soft ? Brushes.Transparent : Ui.Control;
            focusEdge = play ? Brushes.White : cream ? Ui.Ink : Ui.White;
            Background = normal;
            BorderBrush = edge;
            MinWidth = 0; MinHeight = big ? 58 : 0;
            CornerRadius = new CornerRadius(big ? 14 : park ? 0 : seg ? 7 : 9);
            // Padding changes only for the listed looks. Others keep the constructor's padding or
            // the padding from an earlier Look call.
            if (big) Padding = play ? Ui.Th(22, 0, 28, 0) : Ui.Th(24, 0, 24, 0);
            if (row) Padding = Ui.Th(11, 6, 11, 6);
            if (seg) Padding = Ui.Th(12, 3, 12, 3);
            if (park) Padding = Ui.Th(20, 11, 16, 11);
            if (soft) Padding = Ui.Th(14, 6, 14, 6);
            shineHost.Visibility = play ? Visibility.Visible : Visibility.Collapsed;
            // The negative margin cancels the padding so the shine covers the whole button face.
            shineHost.Margin = new Thickness(-Padding.Left, -Padding.Top, -Padding.Right, -Padding.Bottom);
            label.Foreground = play ? Brushes.White : segOn ? Ui.White : seg ? Ui.Mut : cream ? Ui.Ink : Ui.White;
            playIcon.Fill = Brushes.White;
            subDot.Visibility = play ? Visibility.Visible : Visibility.Collapsed;
            playIcon.Visibility = play ? Visibility.Visible : Visibility.Collapsed;
            playIcon.Margin = Ui.Th(0, 1, 13, 0);
            Effect = null;
            // Font sizes are 26 for play, 19 for leave, 13 for seg, segOn and soft, and 14
            // otherwise.
            label.FontSize = play ? 26 : big ? 19 : seg || soft ? 13 : 14;
            label.FontStyle = big ? FontStyles.Italic : FontStyles.Normal;
            Ui.Tight(label);
            label.FontWeight = big ? FontWeights.ExtraBold : FontWeights.Medium;
            body.HorizontalAlignment = big ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            // Rebuilt from the stored text, so switching between big and normal looks restores the
            // original casing.
            label.Text = big ? text.ToUpperInvariant() : text;
            spinner.Stroke = label.Foreground;
            // Reassigning Sub re-evaluates the pill's visibility and the help text.
            Sub = sub.Text;
        }
        /// <summary>
        /// Each call appends another count element. Zero or negative counts add nothing.
        /// </summary>
        public void Badge(int count) {
            if (count <= 0) return;
            body.Children.Add(Ui.Count(count));
        }
        bool busy;
        public bool Busy {
            get { return busy; }
            set {
                busy = value;
                spinner.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                // Assigning a null animation stops the rotation when busy ends.
                spin.BeginAnimation(RotateTransform.AngleProperty, value ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.8)) { RepeatBehavior = RepeatBehavior.Forever } : null);
                // A busy button stays fully opaque even when disabled, so the spinner remains
                // visible.
                Opacity = value || enabled ? 1 : 0.45;
                Cursor = value ? Cursors.Wait : enabled ? Cursors.Hand : Cursors.Arrow;
            }
        }
        bool enabled = true;
        public bool Enabled {
            get { return enabled; }
            set {
                // Setting IsEnabled false also stops WPF from routing mouse and keyboard input to
                // the button.
                enabled = value; IsEnabled = value;
                Opacity = value || busy ? 1 : 0.45;
                Cursor = busy ? Cursors.Wait : value ? Cursors.Hand : Cursors.Arrow;
                // Only the play look changes background when disabled. Other looks show the
                // disabled state through opacity alone.
                if (playLook) Background = value || busy ? (IsMouseOver ? hover : normal) : Ui.Raised2;
            }
        }
        bool pressed;
        /// <summary>
        /// Public delegate field. When it is null, presses and key activations do nothing.
        /// </summary>
        public Action Click;
        readonly TextBlock label;
        string text;
        bool big;
        bool wasPrimary;
        Brush normal;
        Brush hover;
        Brush edge;
        readonly Path spinner;
        readonly RotateTransform spin = new RotateTransform();
        readonly ScaleTransform press = new ScaleTransform(1, 1);
    }
}
