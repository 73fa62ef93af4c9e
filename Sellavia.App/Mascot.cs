using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Sellavia.App;

/// <summary>
/// The Sellavia mascot: a dark teardrop body with two eyes and a small mouth.
///
/// The body sits inside a breathing group; the face sits inside a looking group and the pupils
/// follow the cursor; one eyeball colour, two different rhythms.
/// </summary>
public sealed class Mascot : Viewbox
{
    // The teardrop body, in its own 0 0 100 100 units.
    private const string BodyPath =
        "M57.90 8.08 C54.94 8.19 51.98 9.04 49.03 10.46 C46.07 11.89 43.11 14.27 40.16 16.63 " +
        "C37.20 18.99 34.24 22.47 31.29 24.63 C28.33 26.80 25.28 27.48 22.42 29.61 C19.55 31.74 16.16 34.62 14.09 37.40 " +
        "C12.01 40.17 10.90 43.31 9.98 46.27 C9.06 49.22 9.31 52.18 8.57 55.14 C7.83 58.09 6.34 61.05 5.54 64.01 " +
        "C4.75 66.96 3.11 70.08 3.81 72.88 C4.51 75.67 7.29 78.95 9.76 80.77 C12.23 82.59 15.67 82.36 18.63 83.80 " +
        "C21.59 85.25 24.54 88.11 27.50 89.43 C30.46 90.74 33.41 91.36 36.37 91.70 C39.33 92.04 42.28 91.66 45.24 91.48 " +
        "C48.20 91.30 51.15 90.76 54.11 90.62 C57.07 90.47 60.02 90.78 62.98 90.62 C65.94 90.46 68.89 90.35 71.85 89.64 " +
        "C74.81 88.94 77.78 88.11 80.72 86.40 C83.66 84.69 87.17 82.02 89.48 79.37 C91.79 76.72 93.43 73.45 94.57 70.50 " +
        "C95.70 67.54 96.21 64.58 96.30 61.63 C96.39 58.67 95.97 55.71 95.11 52.76 C94.24 49.80 92.91 46.85 91.10 43.89 " +
        "C89.30 40.93 86.40 37.98 84.29 35.02 C82.18 32.06 80.07 29.11 78.45 26.15 C76.83 23.19 76.50 20.00 74.55 17.28 " +
        "C72.61 14.56 69.54 11.35 66.77 9.82 C63.99 8.28 60.85 7.98 57.90 8.08 Z";

    /// <summary>
    /// Ink and Paper are shared by the pupils, sclera, glints and mouth so the face stays two-tone.
    /// </summary>
    private static readonly Color Ink = Color.FromRgb(11, 11, 12);
    private static readonly Color Paper = Color.FromRgb(244, 242, 238);
    /// <summary>
    /// One shared Random for every instance; all calls come from UI-thread timer and event
    /// handlers.
    /// </summary>
    private static readonly Random Rng = new();

    public static readonly DependencyProperty AnimatedProperty = DependencyProperty.Register(
        nameof(Animated), typeof(bool), typeof(Mascot), new PropertyMetadata(true, (d, _) => ((Mascot)d).Sync()));

    public static readonly DependencyProperty FollowCursorProperty = DependencyProperty.Register(
        nameof(FollowCursor), typeof(bool), typeof(Mascot), new PropertyMetadata(false, (d, _) => ((Mascot)d).Sync()));

    public bool Animated { get => (bool)GetValue(AnimatedProperty); set => SetValue(AnimatedProperty, value); }
    public bool FollowCursor { get => (bool)GetValue(FollowCursorProperty); set => SetValue(FollowCursorProperty, value); }

    /// <summary>
    /// Centre (50, 91) is near the lowest point of the body path, so breathing and hops stretch
    /// upward and the base stays put.
    /// </summary>
    private readonly ScaleTransform _breath = new(1, 1, 50, 91); // scale about the soles, not the middle
    private readonly ScaleTransform _blink = new(1, 1);
    private readonly TranslateTransform _look = new();
    private readonly TranslateTransform _pupils = new();
    /// <summary>
    /// About 60 ticks a second, so pupil easing in Follow looks continuous.
    /// </summary>
    private readonly DispatcherTimer _followTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly DispatcherTimer _blinkTimer = new();

    public Mascot()
    {
        Stretch = Stretch.Uniform;

        // Blink squashes the eyes toward y = 55, between the two eye centres, so both lids close
        // on the same line.
        _blink.CenterY = 55;

        // One breath: the body lifts and settles every ~3.6s. Barely — 2.5% — enough to read as
        // alive, far too little to affect the Fitts-law target size around it.
        var breath = new Canvas
        {
            Width = 100,
            Height = 100,
            RenderTransform = _breath,
            Children =
            {
                new Path
                {
                    Data = Geometry.Parse(BodyPath),
                    // A radial fill so the dark body reads as depth rather than as a flat object.
                    Fill = new RadialGradientBrush
                    {
                        Center = new Point(0.38, 0.30),
                        GradientOrigin = new Point(0.38, 0.30),
                        RadiusX = 0.8,
                        RadiusY = 0.8,
                        GradientStops =
                        {
                            new GradientStop(Color.FromRgb(43, 43, 47), 0),
                            new GradientStop(Color.FromRgb(20, 20, 22), 0.55),
                            new GradientStop(Color.FromRgb(7, 7, 8), 1),
                        },
                    },
                    Stroke = new LinearGradientBrush(
                        Color.FromArgb(110, 255, 255, 255), Color.FromArgb(18, 255, 255, 255), 90),
                    StrokeThickness = 0.9,
                },
                new Canvas
                {
                    RenderTransform = _look,
                    Children =
                    {
                        // One group blinks both eyes at once.
                        new Canvas
                        {
                            // The blink scale applies after the cursor and look offsets inside
                            // this group, so a blink always closes around the current eye
                            // position.
                            RenderTransform = _blink,
                            Children =
                            {
                                Eye(39.65, 56.85, 6.72, 7.03,  42.32, 56.62, 4.93, _pupils),
                                Eye(69.78, 52.96, 6.45, 6.84,  67.49, 53.40, 5.03, _pupils),
                            },
                        },
                        new Path
                        {
                            Data = Geometry.Parse("M51.41 60.87 Q55.52 63.53 59.63 60.65"),
                            Stroke = new SolidColorBrush(Paper),
                            StrokeThickness = 1.57,
                            StrokeStartLineCap = PenLineCap.Round,
                            StrokeEndLineCap = PenLineCap.Round,
                        },
                    },
                },
            },
        };

        // The face lives inside the breathing group, so it lifts with the body.
        Child = new Canvas
        {
            Width = 100,
            Height = 100,
            Children = { breath },
        };

        _blinkTimer.Tick += (_, _) => Blink();
        _followTimer.Tick += (_, _) => Follow();
        // Loaded, visibility and both properties all route through Sync, so the timers follow
        // whichever changed last.
        Loaded += (_, _) => Sync();
        Unloaded += (_, _) => Stop();
        IsVisibleChanged += (_, _) => Sync();
    }

    /// <summary>
    /// One eye, clipped to its own ellipse: a paper sclera with an ink pupil. The pupil rides
    /// inside `pupils`, which the cursor drags.
    /// Coordinates are viewBox units: eye centre, eye radii, pupil resting point, pupil radius.
    /// </summary>
    private static Canvas Eye(double cx, double cy, double rx, double ry,
                              double px, double py, double pr, Transform pupils)
    {
        // The glint scales with the pupil: a 4.93 pupil gets a 1.38 radius glint.
        double glint = pr * 0.28;
        return new Canvas
        {
            Clip = new EllipseGeometry(new Point(cx, cy), rx, ry),
            Children =
            {
                Place(new Ellipse { Width = rx * 2, Height = ry * 2, Fill = new SolidColorBrush(Paper) }, cx - rx, cy - ry),
                new Canvas
                {
                    RenderTransform = pupils,
                    Children =
                    {
                        Place(new Ellipse { Width = pr * 2, Height = pr * 2, Fill = new SolidColorBrush(Ink) },
                              px - pr, py - pr),
                        // A small paper glint, inside the pupil so it always reads as alive.
                        Place(new Ellipse { Width = glint * 2, Height = glint * 2, Fill = new SolidColorBrush(Paper) },
                              px + pr * 0.35 - glint, py - pr * 0.4 - glint),
                    },
                },
            },
        };
    }

    private void Follow()
    {
        // Bails out when the control has no window yet, since PointToScreen would throw there.
        if (PresentationSource.FromVisual(this) == null || !GetCursorPos(out var cursor)) return;
        // Measured from the lower head, not the viewbox centre: the visual weight of the
        // mascot sits low.
        var anchor = PointToScreen(new Point(ActualWidth / 2, ActualHeight * 0.55));
        var dx = cursor.X - anchor.X;
        var dy = cursor.Y - anchor.Y;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        // Offset grows linearly up to 400 screen px away, then caps at 2.4 units; a cursor 200 px
        // off gives 1.2.
        var reach = Math.Min(1d, dist / 400d) * 2.4; // px of the 100-unit viewBox
        // Under one pixel the direction is undefined, so the pupils head back to rest instead of
        // dividing by zero.
        var vertical = dist < 1d ? 0d : dy / dist;
        var tx = dist < 1d ? 0d : dx / dist * reach;
        // Vertical travel is 80% of horizontal, fitting eyes that are wider than tall.
        var ty = dist < 1d ? 0d : vertical * reach * 0.80;
        // Each tick closes 20% of the remaining gap, an exponential ease that never overshoots.
        _pupils.X += (tx - _pupils.X) * 0.20;
        _pupils.Y += (ty - _pupils.Y) * 0.20;
    }

    [StructLayout(LayoutKind.Sequential)] private struct CursorPoint { public int X, Y; }
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out CursorPoint point);

    private static UIElement Place(UIElement e, double x, double y)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        return e;
    }

    /// <summary>
    /// The face turns toward a window point (normalised -1..1 in each axis), eased over 260 ms.
    /// </summary>
    public void LookAt(double x, double y)
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        _look.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(Math.Clamp(x, -1, 1) * 2.2, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        _look.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(Math.Clamp(y, -1, 1) * 1.6, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
    }

    /// <summary>
    /// A single reaction: squash, stretch, then settle, and go back to breathing afterwards.
    /// </summary>
    public void Hop()
    {
        // A new ScaleY animation replaces the running breath; ScaleX is replaced too and restarts
        // from 1.06.
        var hop = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(420),
            KeyFrames =
            {
                new EasingDoubleKeyFrame(0.9, KeyTime.FromPercent(0.18)),
                new EasingDoubleKeyFrame(1.08, KeyTime.FromPercent(0.5),
                    new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(1.0, KeyTime.FromPercent(1.0),
                    new ElasticEase { Springiness = 4, Oscillations = 1 }),
            },
        };
        // Breathing comes back once the hop has played out, so the whole reaction shows.
        hop.Completed += (_, _) => { if (Animated && IsVisible) Breathe(); };
        _breath.BeginAnimation(ScaleTransform.ScaleYProperty, hop);
        _breath.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(420)) { From = 1.06 });
    }

    /// <summary>Animates only when on glass: a mascot nobody can see costs nothing.</summary>
    private void Sync()
    {
        // When the system turns client-area animation off, the mascot stays still even though it
        // is visible.
        if (Animated && IsLoaded && IsVisible && !SystemParameters.ClientAreaAnimation) { Stop(); return; }
        if (Animated && IsLoaded && IsVisible) Start(); else Stop();
    }

    private void Start()
    {
        if (FollowCursor) _followTimer.Start(); else _followTimer.Stop();
        Breathe();
        // The first blink comes sooner, 1.2 to 3.2 s after start; later ones use the longer range
        // set in Blink.
        _blinkTimer.Interval = TimeSpan.FromMilliseconds(Rng.Next(1200, 3200));
        _blinkTimer.Start();
    }

    private void Stop()
    {
        _blinkTimer.Stop();
        _followTimer.Stop();
        // Passing null removes the animations so the scale returns to its base value of 1.
        _breath.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _breath.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }

    private void Breathe()
    {
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        // Y rises 2.5% while X narrows 1%, so the body grows taller and slimmer instead of simply
        // larger.
        _breath.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(1, 1.025, TimeSpan.FromSeconds(1.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
        _breath.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(1, 0.99, TimeSpan.FromSeconds(1.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
    }

    private void Blink()
    {
        // Mostly a single blink, one time in four a double one, at an irregular interval.
        var doubleBlink = Rng.Next(4) == 0;
        var blink = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(doubleBlink ? 520 : 190),
            KeyFrames =
            {
                new EasingDoubleKeyFrame(0.08, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))),
                new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(190))),
            },
        };
        // A double blink closes the eyes a second time.
        if (doubleBlink)
        {
            // The second closure repeats the first at 330 and 520 ms, so a double blink runs 520 ms
            // against 190 ms for a single blink.
            blink.KeyFrames.Add(new EasingDoubleKeyFrame(0.08, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(330))));
            blink.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520))));
        }
        _blink.BeginAnimation(ScaleTransform.ScaleYProperty, blink);
        // Changing Interval on a running DispatcherTimer restarts its count, so the next blink is
        // measured from now.
        _blinkTimer.Interval = TimeSpan.FromMilliseconds(Rng.Next(2500, 6000));
    }
}
