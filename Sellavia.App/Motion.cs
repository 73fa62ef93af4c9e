using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Sellavia.App;

/// <summary>
/// Shared motion: an enter and an exit duration and one easing, asked for by name, so the
/// whole shell moves with a single voice.
/// </summary>
internal static class Motion
{
    public static readonly Duration Enter = TimeSpan.FromMilliseconds(160);
    public static readonly Duration Exit = TimeSpan.FromMilliseconds(110);
    public static readonly IEasingFunction EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };

    /// <summary>
    /// The element lands: fades in while settling from a small rise and a slight scale bloom, both
    /// reaching rest, so the element ends exactly where layout says it should rather than merely
    /// close to it.
    /// </summary>
    public static void In(FrameworkElement element, double rise = 6, double scale = 0.985)
    {
        var (move, grow) = Transforms(element);
        // Every animation is From-To, so calling In again restarts from hidden instead of
        // continuing from the current value.
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, Enter) { EasingFunction = EaseOut });
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(rise, 0, Enter) { EasingFunction = EaseOut });
        grow.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(scale, 1, Enter) { EasingFunction = EaseOut });
        grow.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(scale, 1, Enter) { EasingFunction = EaseOut });
    }

    /// <summary>
    /// The element leaves: shrinks slightly and fades over `Exit`, then tells us it is done so the
    /// caller can actually put the replacement in.
    /// </summary>
    public static void Out(FrameworkElement element, Action done, double scale = 0.985)
    {
        // Only the scale moves on exit; any rise left from In stays where it is.
        var grow = Transforms(element).Grow;
        // Fades from the current opacity, so an element leaving mid-enter does not jump to full
        // first.
        var fade = new DoubleAnimation(element.Opacity, 0, Exit) { EasingFunction = EaseOut };
        // done runs only if the fade completes; a later opacity animation on the element replaces
        // it and done is never called.
        fade.Completed += (_, _) => done();
        element.BeginAnimation(UIElement.OpacityProperty, fade);
        // Starts from the current scale toward the target, with no From, so it carries on smoothly
        // from whatever scale is in effect.
        grow.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scale, Exit));
        grow.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scale, Exit));
    }

    /// <summary>A bare fade with no movement, for state that must never shift layout under the cursor.</summary>
    public static void Fade(UIElement element, double to, double ms = 120) =>
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = EaseOut });

    /// <summary>
    /// The element's own transform pair, created once: a `TranslateTransform` for the rise and a
    /// `ScaleTransform` for the bloom, in that order, about the centre. Kept on the element rather
    /// than rebuilt per motion.
    /// </summary>
    private static (TranslateTransform Move, ScaleTransform Grow) Transforms(FrameworkElement element)
    {
        // Reuses the pair only if it has exactly this shape; any other RenderTransform, including
        // one set elsewhere, is replaced.
        if (element.RenderTransform is TransformGroup { Children.Count: 2 } group
            && group.Children[0] is TranslateTransform move
            && group.Children[1] is ScaleTransform grow)
            return (move, grow);

        var moved = new TranslateTransform();
        var grew = new ScaleTransform(1, 1);
        // Centre origin makes the bloom and shrink scale about the middle rather than the top-left
        // corner.
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        element.RenderTransform = new TransformGroup { Children = { moved, grew } };
        return (moved, grew);
    }
}
