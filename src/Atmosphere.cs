namespace FENDANIX;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

/// The backdrop behind the launcher: two rooms, one red and one blue, each a vertical gradient,
/// a corner glow, three drifting lights and a band of slanted lines. Everything is drawn once
/// into bitmaps and then only moved, scaled and faded, so the motion is a cheap composite.
internal sealed class Atmosphere : Canvas
{
    /// <summary>
    /// The rendering tier sits in the high word of RenderCapability.Tier, so shifting by 16 gives
    /// 0, 1 or 2; only tier 2 counts as smooth.
    /// </summary>
    public static bool Smooth =>
        RenderCapability.Tier >> 16 >= 2;

    /// <summary>
    /// Caps the shared timeline's frame rate, since the backdrop only drifts slowly and does not
    /// need the display's full rate.
    /// </summary>
    private const int Fps = 30;

    // Every animation hangs off one timeline, so all lights run on the same clock.
    private readonly ParallelTimeline loop = new();
    private ClockGroup? clock;
    /// <summary>
    /// Kept in the same order as loop.Children, because Run pairs each target with the child clock
    /// at the same index.
    /// </summary>
    private readonly List<Tuple<IAnimatable, DependencyProperty>> targets = new();
    private bool running;

    private readonly Canvas redRoom = new() { Width = 780, Height = 648 };
    private readonly Canvas blueRoom = new() { Width = 780, Height = 648, Opacity = 0, Visibility = Visibility.Collapsed };
    /// <summary>
    /// The room most recently asked for; a fade that finishes after a later switch checks this and
    /// leaves the rooms alone.
    /// </summary>
    private bool wantBlue;

    public Atmosphere()
    {
        // The backdrop never takes clicks, so controls drawn over it get all input.
        IsHitTestVisible = false;
        ClipToBounds = true;
        // Shows behind the rooms while the canvas is bigger than the 780 by 648 rooms.
        Background = new SolidColorBrush(Color(0xFF, 0x0A, 0x07, 0x07));

        // Stop colours for the red room, each given as alpha then red, green, blue.
        Room(redRoom,
             Color(0xFF, 0x17, 0x09, 0x08), Color(0xFF, 0x0A, 0x07, 0x07),
             Color(0x59, 0x78, 0x0E, 0x0A),
             new[] { Color(0xB3, 0xDE, 0x1E, 0x16), Color(0x47, 0x96, 0x10, 0x0C),
                     Color(0x8C, 0xBE, 0x14, 0x0E), Color(0x33, 0x6E, 0x0A, 0x08),
                     Color(0x29, 0xFF, 0x46, 0x32), Color(0x14, 0xFF, 0x46, 0x32) },
             Color(0x0E, 0xFF, 0x5A, 0x46));

        Room(blueRoom,
             Color(0xFF, 0x06, 0x15, 0x2A), Color(0xFF, 0x05, 0x07, 0x0C),
             Color(0x59, 0x08, 0x40, 0x6E),
             new[] { Color(0xB3, 0x0F, 0x7F, 0xD0), Color(0x47, 0x0A, 0x3F, 0x80),
                     Color(0x8C, 0x0E, 0x6A, 0xB8), Color(0x33, 0x06, 0x26, 0x4F),
                     Color(0x29, 0x4C, 0xC0, 0xFF), Color(0x14, 0x4C, 0xC0, 0xFF) },
             Color(0x0E, 0x6C, 0xCC, 0xFF));

        // Added red then blue, so with equal z-index the blue room would draw on top; Game sets
        // z-index explicitly for that reason.
        Children.Add(redRoom);
        Children.Add(blueRoom);
        Timeline.SetDesiredFrameRate(loop, Fps);
    }

    /// <summary>Builds one room's glow, lights and slash lines from one set of colours.</summary>
    private void Room(Canvas room, Color top, Color bottom, Color glowAt,
                      Color[] lights, Color slashOn)
    {
        // An angle of 90 degrees runs the gradient from top to bottom.
        room.Background = new LinearGradientBrush(top, bottom, 90);
        var glow = new RadialGradientBrush
        {
            Center = new Point(0.10, 0.00), GradientOrigin = new Point(0.10, 0.00),
            RadiusX = 0.6, RadiusY = 0.7
        };
        glow.GradientStops.Add(new GradientStop(glowAt, 0.0));
        // Fades to the same hue at zero alpha, not to transparent black, so the glow's edge does
        // not go grey.
        glow.GradientStops.Add(new GradientStop(Color(0x00, glowAt.R, glowAt.G, glowAt.B), 0.7));
        // Drawn at half resolution and stretched back up; a soft glow loses nothing visible at
        // that scale.
        Place(room, Picture(glow, 780, 648, .5), 0, 0);

        // Arguments are size, position, period in seconds, drift in x and y, peak scale, three
        // opacity keyframes, then core colour, mid colour and where the mid stop sits.
        Light(room, 640, 540, -200, -230,  24, 130,  80, 1.14, new[] { .8, 1.0, .75 }, lights[0], lights[1], .55);
        Light(room, 600, 500, 410,  398,  31, -120, -70, 1.16, new[] { .55, .78, 1.0 }, lights[2], lights[3], .6);
        Light(room, 340, 300, 328,  194,  19, -90,   40, 1.25, new[] { .4, .65, .9 },   lights[4], lights[5], .5);

        // The slash lines are one repeating gradient along a slanted axis, drawn once and slid
        // sideways by one period every 36 seconds. 980 wide because the picture starts 200 px left.
        double v = 118 * Math.PI / 180, ax = Math.Sin(v), ay = -Math.Cos(v);
        var axis = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, 0), EndPoint = new Point(170 * ax, 170 * ay),
            SpreadMethod = GradientSpreadMethod.Repeat
        };
        // One hard-edged line, one pixel wide, at 58 of every 170 pixels along the axis.
        var clear = Color(0, slashOn.R, slashOn.G, slashOn.B);
        var mark = slashOn;
        foreach (var stop in new[] {
            Tuple.Create(clear, 0.00), Tuple.Create(clear, 58.0 / 170),
            Tuple.Create(mark, 58.0 / 170), Tuple.Create(mark, 59.0 / 170),
            Tuple.Create(clear, 59.0 / 170), Tuple.Create(clear, 1.00) })
                axis.GradientStops.Add(new GradientStop(stop.Item1, stop.Item2));
        // Drawn at full scale, because a one-pixel line would blur or vanish at half resolution.
        var rule = Picture(axis, 980, 648, 1);
        Place(room, rule, -200, 0);
        var shift = new TranslateTransform();
        rule.RenderTransform = shift;
        // The axis is 170 px long but slanted, so one period measured along x is 170 / sin(118°),
        // about 192.5 px; sliding by that much makes the loop seamless.
        Add(new DoubleAnimation(0, 170 / ax, TimeSpan.FromSeconds(36))
            { RepeatBehavior = RepeatBehavior.Forever }, shift, TranslateTransform.XProperty);
    }

    /// <summary>Show the room for a game, cross-faded when one of them is already up.</summary>
    public void Game(bool blue, bool fade)
    {
        wantBlue = blue;
        var to = blue ? blueRoom : redRoom;
        var hide = blue ? redRoom : blueRoom;
        // Both rooms stay visible during a fade, so the one coming in is drawn over a fully opaque
        // one and the cross-fade never shows the plain background.
        to.Visibility = Visibility.Visible;
        hide.Visibility = Visibility.Visible;
        Panel.SetZIndex(to, 1);
        Panel.SetZIndex(hide, 0);
        // Clears any running fade on the outgoing room, so the local value set next actually takes
        // effect.
        hide.BeginAnimation(OpacityProperty, null);
        hide.Opacity = 1;

        if (!fade)
        {
            to.BeginAnimation(OpacityProperty, null);
            to.Opacity = 1;
            hide.Visibility = Visibility.Collapsed;
            hide.Opacity = 0;
            return;
        }

        var dur = TimeSpan.FromMilliseconds(700);
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        // Resumes from the current opacity if a fade was cut short; a room already fully shown
        // restarts from 0, because the other room now covers it.
        var forward = new DoubleAnimation(to.Opacity >= 1 ? 0 : to.Opacity, 1, dur) { EasingFunction = ease };
        forward.Completed += (_, _) =>
        {
            // A later switch has taken over; its rooms are left as they are.
            if (wantBlue != blue) return;
            hide.Visibility = Visibility.Collapsed;
            hide.Opacity = 0;
        };
        to.BeginAnimation(OpacityProperty, forward);
    }

    private static Color Color(byte a, byte r, byte g, byte b) => global::System.Windows.Media.Color.FromArgb(a, r, g, b);

    private static void Place(Canvas room, UIElement e, double left, double top)
    {
        Canvas.SetLeft(e, left);
        Canvas.SetTop(e, top);
        room.Children.Add(e);
    }

    /// <summary>
    /// Draws a fill into a bitmap once, at the given scale, and shows it stretched to its size.
    /// </summary>
    private static Image Picture(Brush fill, double w, double h, double scale)
    {
        // Rounded up so the bitmap always covers the whole area, for example 780 × 0.5 = 390 and
        // 648 × 0.5 = 324.
        int pw = (int)Math.Ceiling(w * scale), ph = (int)Math.Ceiling(h * scale);
        var art = new DrawingVisual();
        using (var dc = art.RenderOpen())
            dc.DrawRectangle(fill, null, new Rect(0, 0, pw, ph));
        var bmp = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(art);
        bmp.Freeze();
        var image = new Image { Source = bmp, Width = w, Height = h, Stretch = Stretch.Fill };
        // Low-quality scaling is enough for smooth gradients and keeps the stretch cheap on every
        // frame.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.LowQuality);
        return image;
    }

    private void Add(AnimationTimeline t, IAnimatable target, DependencyProperty p)
    {
        // All children are added before the first Run, because the clock group is created once
        // from the timeline at that point.
        loop.Children.Add(t);
        targets.Add(Tuple.Create(target, p));
    }

    /// <summary>
    /// One light: a radial glow that drifts, grows and brightens back and forth about its center.
    /// </summary>
    private void Light(Canvas room, double w, double h, double left, double top, double secs,
                       double mx, double my, double grow, double[] fade, Color core, Color mid, double midAt)
    {
        var art = Picture(new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(core, 0),
                new GradientStop(mid, midAt),
                new GradientStop(Color(0, mid.R, mid.G, mid.B), 1)
            }
        }, w, h, .5);
        art.Opacity = fade[0];
        // Scaling happens about the image's center, so the light grows in place.
        art.RenderTransformOrigin = new Point(0.5, 0.5);
        var drift = new TranslateTransform();
        var size = new ScaleTransform();
        var pose = new TransformGroup();
        // Translate outside scale, as WPF composes them, so growth does not pull the light off
        // its path.
        pose.Children.Add(size);
        pose.Children.Add(drift);
        art.RenderTransform = pose;
        Place(room, art, left, top);

        var lap = TimeSpan.FromSeconds(secs);
        // Each leg plays out over secs and then back again, so one full cycle takes twice secs.
        Func<double, double, DoubleAnimation> leg = (a, b) => new DoubleAnimation(a, b, lap)
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = Motion.InOut
        };
        Add(leg(0, mx), drift, TranslateTransform.XProperty);
        Add(leg(0, my), drift, TranslateTransform.YProperty);
        Add(leg(1, grow), size, ScaleTransform.ScaleXProperty);
        Add(leg(1, grow), size, ScaleTransform.ScaleYProperty);

        var burn = new DoubleAnimationUsingKeyFrames
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };
        burn.KeyFrames.Add(new EasingDoubleKeyFrame(fade[0], KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // The brightness keyframes span the same lap as the drift and reverse with it, so the
        // light stays in step with its movement.
        burn.KeyFrames.Add(new EasingDoubleKeyFrame(fade[1], KeyTime.FromTimeSpan(TimeSpan.FromSeconds(secs / 2)), Motion.InOut));
        burn.KeyFrames.Add(new EasingDoubleKeyFrame(fade[2], KeyTime.FromTimeSpan(lap), Motion.InOut));
        Add(burn, art, OpacityProperty);
    }

    /// <summary>
    /// Starts or pauses every light at once. The clock is made on the first start and kept, so
    /// later calls only resume or pause it.
    /// </summary>
    public void Run(bool run)
    {
        // Repeated calls with the same state do nothing, which keeps Pause and Resume calls
        // balanced.
        if (run == running) return;
        running = run;
        if (run && clock is null)
        {
            clock = loop.CreateClock();
            // Each animated property gets its own child clock of the shared group.
            for (int i = 0; i < targets.Count; i++)
            {
                var t = targets[i];
                // The cast holds because every child added to loop is an AnimationTimeline, so
                // each one creates an AnimationClock.
                t.Item1.ApplyAnimationClock(t.Item2, (AnimationClock)clock.Children[i]);
            }
            return;
        }
        // Pausing leaves every light where it stopped.
        if (run) clock!.Controller.Resume();
        else if (clock is not null) clock.Controller.Pause();
    }
}
