namespace FENDANIX;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

/// Shared animation helpers: content fades and slides in, pops on a spring or unfolds along an
/// axis. Everything runs on a transform and the opacity, and the whole thing is switched by one
/// setting, read when a screen is built.
internal static class Motion
{
    /// <summary>
    /// Turns off every entrance animation no matter what the setting is, for example while a screen
    /// is first being built.
    /// </summary>
    public static bool Still;

    /// <summary>The stored animation setting; anything unknown counts as "on".</summary>
    public static string Mode
    {
        get
        {
            var mode = Config.Get("animations", "on");
            // A value that has been removed or is misspelled in the config falls back to "on"
            // rather than failing.
            return Values.Contains(mode) ? mode : "on";
        }
    }

    /// <summary>"Follow Windows" reads the system's client-area animation setting.</summary>
    public static bool On =>
        !Still && (Mode == "on" || Mode == "follow" && SystemParameters.ClientAreaAnimation);

    /// <summary>
    /// Kept in the same order as Labels, so the same index gives both the stored value and its
    /// label.
    /// </summary>
    public static readonly string[] Values = { "on", "follow", "off" };

    public static readonly string[] Labels = { "On", "Follow Windows", "Off" };

    /// <summary>
    /// Frozen so one shared instance can be used by many animations, including across threads.
    /// </summary>
    public static readonly IEasingFunction Out = Frozen(new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 6 });
    public static readonly IEasingFunction Spring = Frozen(new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .4 });
    public static readonly IEasingFunction InOut = Frozen(new SineEase { EasingMode = EasingMode.EaseInOut });
    public static readonly IEasingFunction Away = Frozen(new CubicEase { EasingMode = EasingMode.EaseIn });

    private static IEasingFunction Frozen(EasingFunctionBase e) { e.Freeze(); return e; }

    /// <summary>
    /// Holds the value until a fraction of the journey, then rides the shape over what is left.
    /// The fraction lives inside the function rather than as a begin time, so the animation
    /// shows its starting value from the first frame.
    /// </summary>
    private sealed class Late : IEasingFunction
    {
        private readonly double wait;
        private readonly IEasingFunction then;
        public Late(double wait, IEasingFunction then) { this.wait = wait; this.then = then; }
        /// <summary>
        /// For example, with wait = 0.25, t = 0.5 maps to then.Ease(1/3); up to 0.25 the output
        /// holds at 0, which is the From value.
        /// </summary>
        public double Ease(double t) => t <= wait ? 0 : then.Ease((t - wait) / (1 - wait));
    }

    private static IEasingFunction After(double delay, double ms, IEasingFunction ease) =>
        delay <= 0 ? ease : new Late(delay / (delay + ms), ease);

    public static DoubleAnimation From(double from, double delay, double ms, IEasingFunction ease) => new()
    { From = from, Duration = TimeSpan.FromMilliseconds(delay + ms), FillBehavior = FillBehavior.Stop,
      EasingFunction = After(delay, ms, ease) };

    /// <summary>
    /// Animates a property to a new value and holds it there. With animations off the value is
    /// set at once, after clearing any animation that would otherwise override it.
    /// </summary>
    public static void To(IAnimatable target, DependencyProperty p, double value, double ms,
                          IEasingFunction? ease = null, double delay = 0)
    {
        if (target is null) return;
        if (!On)
        {
            // Any running animation has to be removed first, because while it holds the property a
            // value set with SetValue would not show.
            target.BeginAnimation(p, null);
            ((DependencyObject)target).SetValue(p, value);
            return;
        }
        target.BeginAnimation(p, new DoubleAnimation
        {
            To = value,
            Duration = TimeSpan.FromMilliseconds(delay + ms),
            EasingFunction = After(delay, ms, ease ?? Out)
        });
    }

    /// <summary>Fades an element in while it slides into place from an offset.</summary>
    public static void In(UIElement e, double delay, double ms = 620, double dy = 16, double dx = 0)
    {
        if (!On || e is null) return;
        e.BeginAnimation(UIElement.OpacityProperty, From(0, delay, ms, Out));
        if (dy == 0 && dx == 0) return;
        var shift = Shift(e);
        if (dy != 0) shift.BeginAnimation(TranslateTransform.YProperty, From(dy, delay, ms, Out));
        if (dx != 0) shift.BeginAnimation(TranslateTransform.XProperty, From(dx, delay, ms, Out));
    }

    /// <summary>A fade with no movement, for what is only a shade.</summary>
    public static void Fade(UIElement e, double delay, double ms = 500)
    {
        if (!On || e is null) return;
        e.BeginAnimation(UIElement.OpacityProperty, From(0, delay, ms, Out));
    }

    /// <summary>
    /// Arrives small and grows to full size with the given easing, fading in over the first half.
    /// </summary>
    public static void Pop(UIElement e, double delay, double from, double ms, IEasingFunction ease)
    {
        if (!On || e is null) return;
        var grow = Size(e);
        // Opacity uses half the duration, so the element is fully visible before the scale has
        // settled.
        e.BeginAnimation(UIElement.OpacityProperty, From(0, delay, ms * .5, Out));
        grow.BeginAnimation(ScaleTransform.ScaleXProperty, From(from, delay, ms, ease));
        grow.BeginAnimation(ScaleTransform.ScaleYProperty, From(from, delay, ms, ease));
    }

    /// <summary>
    /// Unfolds from nothing along one axis: across from the left edge, or upward from the bottom.
    /// </summary>
    public static void Grow(UIElement e, double delay, bool across, double ms = 900)
    {
        if (!On || e is null) return;
        e.RenderTransformOrigin = across ? new Point(0, .5) : new Point(.5, 1);
        var grow = Size(e);
        grow.BeginAnimation(across ? ScaleTransform.ScaleXProperty : ScaleTransform.ScaleYProperty,
            From(0, delay, ms, Out));
    }

    /// <summary>
    /// The element's own translate, added beside any transform it already has.
    /// </summary>
    public static TranslateTransform Shift(UIElement e) =>
        Part<TranslateTransform>(e);

    public static ScaleTransform Size(UIElement e)
    {
        var grow = Part<ScaleTransform>(e);
        // Compared against (0, 0), the default; an origin that was set on purpose to anything else
        // is kept.
        if (e.RenderTransformOrigin == default) e.RenderTransformOrigin = new Point(.5, .5);
        return grow;
    }

    /// <summary>
    /// Finds or adds a transform of the given kind, reusing an unfrozen one where there is one
    /// and never throwing away a transform that was already there.
    /// </summary>
    private static T Part<T>(UIElement e) where T : Transform, new()
    {
        // Frozen transforms cannot be animated, so they are skipped and a new transform is added
        // next to them instead.
        if (e.RenderTransform is T own && !own.IsFrozen) return own;
        if (e.RenderTransform is TransformGroup group && !group.IsFrozen)
        {
            // Reuse an unfrozen child we already have before appending a new one, so a second
            // animation runs on the same instance as the first.
            foreach (var child in group.Children)
                if (child is T && !child.IsFrozen) return (T)child;
            var fresh = new T();
            group.Children.Add(fresh);
            return fresh;
        }

        // Keep whatever transform was already there.
        var added = new T();
        if (e.RenderTransform is null || e.RenderTransform == Transform.Identity) e.RenderTransform = added;
        else e.RenderTransform = new TransformGroup { Children = { e.RenderTransform, added } };
        return added;
    }
}
