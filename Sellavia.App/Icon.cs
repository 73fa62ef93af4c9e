using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Sellavia.App;

/// <summary>
/// A stroked line icon: a Geometry rendered inside a 24-unit canvas, stroked with
/// <see cref="ForegroundProperty"/> — which inherits text color like any text
/// element, so a plain <c>&lt;local:Icon/&gt;</c> picks up its surrounding color.
/// Sizing by <see cref="SizeProperty"/> rather than an outer Viewbox keeps it inside
/// layout grids and StackPanels; the art itself still scales as a viewbox, so the
/// stroke keeps its proportional weight at any size.
/// </summary>
public sealed class Icon : FrameworkElement
{
    public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
        nameof(Data), typeof(Geometry), typeof(Icon), new PropertyMetadata(null));

    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size), typeof(double), typeof(Icon),
        new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(Icon),
        new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.Inherits));

    public Geometry? Data
    {
        get => (Geometry?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>
    /// Turns the icon continuously while true. The spin runs on a single
    /// RotateTransform that the viewbox keeps for the icon's whole lifetime.
    /// </summary>
    public static readonly DependencyProperty SpinProperty = DependencyProperty.Register(
        nameof(Spin), typeof(bool), typeof(Icon), new PropertyMetadata(false, OnSpinChanged));

    public bool Spin
    {
        get => (bool)GetValue(SpinProperty);
        set => SetValue(SpinProperty, value);
    }

    /// <summary>
    /// Smooth whether it turns on or off, rather than snapping: starting fresh ramps
    /// 0 to 360 over a full second on a loop; stopping takes whatever fraction of a
    /// turn is currently in progress and glides to the next whole 360, landing
    /// upright rather than snapping back to 0.
    /// </summary>
    private static void OnSpinChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var icon = (Icon)d;
        if ((bool)e.NewValue)
        {
            // BeginAnimation replaces whatever runs on Angle, including a stop glide, and always
            // restarts from 0.
            icon._rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            });
            return;
        }

        // Angle reads the live animated value; % 360 folds it into one turn. At 270° the stop
        // glides the last 90° in (360 - 270) / 360 * 1000 = 250 ms, so the speed matches the spin.
        var current = icon._rotation.Angle % 360;
        icon._rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(current, 360, TimeSpan.FromMilliseconds((360 - current) / 360 * 1000))
        {
            // Stop drops the animation at the end and Angle returns to its base 0, which looks the
            // same as 360, so there is no visible jump.
            FillBehavior = FillBehavior.Stop,
        });
    }

    private readonly Viewbox _box;
    private readonly RotateTransform _rotation = new();

    public Icon()
    {
        var path = new System.Windows.Shapes.Path
        {
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        // Binding to this keeps the path following the icon's own Data and inherited Foreground
        // without relying on any DataContext.
        path.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding(nameof(Foreground))
        {
            Source = this,
        });
        path.SetBinding(System.Windows.Shapes.Path.DataProperty, new System.Windows.Data.Binding(nameof(Data))
        {
            Source = this,
        });

        // The 24×24 canvas is the coordinate space Data is drawn in. The Viewbox scales it: at
        // Size 16 the scale is 16/24, so the 2-unit stroke draws about 1.33 px.
        var surface = new Canvas
        {
            Width = 24,
            Height = 24,
            Children = { path },
        };

        // A render transform does not change layout, so spinning never re-measures. The 0.5, 0.5
        // origin makes it turn about the centre.
        _box = new Viewbox
        {
            Child = surface,
            Stretch = Stretch.Uniform,
            RenderTransform = _rotation,
            RenderTransformOrigin = new Point(0.5, 0.5),
        };

        // The box is added to both trees: visual for rendering and hit-testing, logical for walks
        // and lookups over the logical tree.
        AddVisualChild(_box);
        AddLogicalChild(_box);
    }

    protected override int VisualChildrenCount => 1;

    /// <summary>
    /// There is exactly one child, so the index is not checked.
    /// </summary>
    protected override Visual GetVisualChild(int index) => _box;

    protected override Size MeasureOverride(Size constraint)
    {
        // The constraint is ignored: the icon always asks for Size × Size, even when offered less.
        _box.Measure(new Size(Size, Size));
        return new Size(Size, Size);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _box.Arrange(new Rect(0, 0, Size, Size));
        return new Size(Size, Size);
    }
}
