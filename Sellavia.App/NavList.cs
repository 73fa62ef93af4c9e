/*
 * keeps a rounded accent bar lined up behind the checked tab of a vertical stack. anything added
 * to Items is copied into an inner panel that shares the grid cell with the bar. check events
 * bubbling up from the tabs slide the bar, while load and resize snap it into place. MoveTo is the
 * one place that sets the bar's offset and height.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Sellavia.App;

// navigation column: app-drawn indicator that slides between whichever
// tab is checked. items are RadioButtons sharing a group, so at most one
// is ever checked and there's nothing to sync
[ContentProperty(nameof(Items))]
public sealed class NavList : Grid
{
    public ObservableCollection<UIElement> Items { get; }
    private readonly StackPanel _panel;
    private readonly Border _indicator;
    private readonly TranslateTransform _y;

    private static readonly Duration Slide = TimeSpan.FromMilliseconds(220);

    public NavList()
    {
        _panel = new StackPanel();
        _indicator = new Border { CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Stretch, Opacity = 0 };
        _indicator.SetResourceReference(Border.BackgroundProperty, "Accent");
        _y = new TranslateTransform();
        _indicator.RenderTransform = _y;

        Items = [];
        // each added element is appended to the panel in the order it was added.
        Items.CollectionChanged += (_, e) => { foreach (UIElement i in e.NewItems ?? Array.Empty<UIElement>()) _panel.Children.Add(i); };
        // the indicator goes in first so it draws beneath the panel's buttons.
        Children.Add(_indicator);
        Children.Add(_panel);

        // one handler on the grid catches Checked bubbling up from any tab; the OriginalSource
        // check ignores other toggle buttons.
        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, e) => { if (e.OriginalSource is RadioButton rb) MoveTo(rb, animate: true); }));
        Loaded += (_, _) => MoveTo(Checked(), animate: false);
        // a resize can shift the buttons, so the bar snaps and any slide still running is
        // cancelled.
        SizeChanged += (_, _) => MoveTo(Checked(), animate: false);
    }

    private RadioButton? Checked() => _panel.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true);

    private void MoveTo(RadioButton? item, bool animate)
    {
        // before load or layout the button has no height to match; a later Loaded or SizeChanged
        // places the bar instead.
        if (item is null || !IsLoaded || item.ActualHeight == 0) return;
        // top of the button inside the panel, e.g. the third of three 40px buttons gives y = 80,
        // which becomes the bar's translation.
        double y = item.TransformToAncestor(_panel).Transform(new Point(0, 0)).Y;
        // opacity stays 0 until the first snap below, so the first placement never animates in
        // from the top.
        if (animate && _indicator.Opacity > 0)
        {
            _y.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(y, Slide) { EasingFunction = Motion.EaseOut });
            _indicator.BeginAnimation(HeightProperty, new DoubleAnimation(item.ActualHeight, Slide) { EasingFunction = Motion.EaseOut });
        }
        else
        {
            // passing null removes held animations, otherwise they would keep overriding the local
            // values set next.
            _y.BeginAnimation(TranslateTransform.YProperty, null);
            _indicator.BeginAnimation(HeightProperty, null);
            _y.Y = y;
            _indicator.Height = item.ActualHeight;
            _indicator.Opacity = 1;
        }
    }
}
