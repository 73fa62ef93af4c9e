/*
 * Runs a seven-page first-run tour whose pages are Step records built in the constructor. Go is
 * the one routine that shows a page: it swaps panels, rewrites the title, text, buttons and dots,
 * and decides whether the clip or the timer-driven mock animation runs. A 90 ms timer calls
 * Animate, which acts on page 3 or page 4 depending on _index. Keys, buttons, GoTo and the app
 * hotkey all navigate, and every deliberate exit goes through CloseAnimated. The Closed handler
 * unhooks the app events and calls Finish, which records completion and may open settings.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Sellavia.Core;

namespace Sellavia.App;

/// <summary>First-run tour: a borderless window that walks through the features page by page.
/// On the last page, pressing the hotkey finishes the tour.</summary>
public partial class TourWindow : Window
{
    /// <summary>
    /// A property, so it is re-read on each use; page texts that embed it show the current hotkey
    /// whenever Go displays them.
    /// </summary>
    private static string Keys => string.Join(" + ", App.Keys(App.Instance.Settings.Hotkey));

    private static readonly string ExplainerPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Tour", "explainer.mp4");

    /// <summary>
    /// Animate counts in ticks of this interval, so its 90-tick phrase cycle lasts about 8.1 s and
    /// its 14-tick scope step about 1.26 s.
    /// </summary>
    private readonly DispatcherTimer _anim = new() { Interval = TimeSpan.FromMilliseconds(90) };

    private readonly Step[] _steps;
    private int _index, _tick;
    /// <summary>
    /// _closing stops a second close animation, _openUltra asks Finish to open settings, and
    /// _videoFailed stays set after a playback error so later visits use the mock.
    /// </summary>
    private bool _closing, _openUltra, _videoFailed;
    public TourWindow()
    {
        InitializeComponent();
        _steps = new[]
        {
            new Step(Step1, "Welcome to Sellavia", () => "Find any app, folder or file on this PC, by its name or by what it does.", "Show me"),
            new Step(Step2, "Open it from anywhere", () => $"Press {Keys} in any app to search. Esc closes it again. You can change the shortcut in Settings."),
            new Step(Step3, "Type a name, or what you need", () => "\"steam\" finds Steam. \"edit a video\" finds your video editors, even if you forgot their names."),
            new Step(Step4, "Narrow it down", () => "Results are grouped into apps, folders and files. Use the keyboard to move fast."),
            new Step(Step5, "Smart search", () => "Optional: paste a free Vercel AI Gateway key and Sellavia understands what you mean. It uses your own account; Sellavia has no server and never sees your files. Skip it and everything else still works."),
            new Step(Step6, "Ultra Search", () => "Optional: search inside documents, scans and photos in folders you choose. They are read on this PC.", "Later", "Set up now"),
            new Step(Step7, "Try it now", () => $"Press {Keys}. That's all there is to it.", "Open search"),
        };
        Keys2.Content = Keys7.Content = App.Keys(App.Instance.Settings.Hotkey);
        SyncSmart();
        // Both app subscriptions are removed again in the Closed handler.
        App.Instance.StateChanged += SyncSmart;

        _anim.Tick += (_, _) => Animate();
        App.Instance.HotkeyPressed += OnHotkey;
        Closed += (_, _) =>
        {
            _anim.Stop();
            Explainer.Close();
            App.Instance.HotkeyPressed -= OnHotkey;
            App.Instance.StateChanged -= SyncSmart;
            // Runs however the window closes, so the tour is marked done even when skipped.
            Finish();
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { CloseAnimated(); return; }
            // On the last page Enter and Right do nothing, so finishing takes the hotkey, the
            // button or Escape.
            if (e.Key is Key.Enter or Key.Right && _index < _steps.Length - 1) Go(_index + 1);
            else if (e.Key == Key.Left && _index > 0) Go(_index - 1);
        };
        Loaded += (_, _) => Motion.In(Surface, 6, 0.985);
        Go(0);
    }

    /// <summary>Jump straight to a page (1-based).</summary>
    public void GoTo(int step) => Go(Math.Clamp(step - 1, 0, _steps.Length - 1));

    private void Go(int index)
    {
        _index = index;
        var step = _steps[index];
        foreach (var s in _steps) s.Panel.Visibility = s == step ? Visibility.Visible : Visibility.Collapsed;
        if (IsLoaded) Motion.Fade(step.Panel, 1, 120);
        StepTitle.Text = step.Title;
        StepText.Text = step.Text();
        NextText.Text = step.Next;
        // The arrow is hidden on the last page and on pages with a second button, such as page 6
        // with "Later" and "Set up now".
        NextIcon.Visibility = index < _steps.Length - 1 && step.Secondary == null ? Visibility.Visible : Visibility.Collapsed;
        SecondaryButton.Visibility = step.Secondary == null ? Visibility.Collapsed : Visibility.Visible;
        SecondaryText.Text = step.Secondary ?? "";
        // Hidden rather than Collapsed keeps the button's space, so the layout does not shift
        // between pages.
        BackButton.Visibility = index == 0 ? Visibility.Hidden : Visibility.Visible;
        SkipButton.Visibility = index == _steps.Length - 1 ? Visibility.Hidden : Visibility.Visible;

        var on = (Brush)FindResource("Foreground");
        var off = (Brush)FindResource("Border");
        // The current dot is 20 wide and the rest 6, so page 3 gives widths 6, 6, 20, 6, 6, 6, 6.
        Dots.ItemsSource = _steps.Select((_, i) => new Dot(i == index ? 20 : 6, i == index ? on : off)).ToList();

        // Resetting the counter restarts both animations from their beginning on every page
        // change.
        _tick = 0;
        // The third page plays the looping clip; the live mock stands in for a clip that cannot play.
        var playing = step.Panel == Step3 && PlayExplainer();
        if (step.Panel != Step3) Explainer.Stop();
        if (step.Panel == Step3 && !playing || step.Panel == Step4) _anim.Start();
        else _anim.Stop();
    }

    private bool PlayExplainer()
    {
        if (_videoFailed || !File.Exists(ExplainerPath)) return false;
        // The source is set once; later visits only rewind and replay.
        Explainer.Source ??= new Uri(ExplainerPath);
        VideoFrame.Visibility = Visibility.Visible;
        MockSearch.Visibility = Visibility.Collapsed;
        Explainer.Position = TimeSpan.Zero;
        Explainer.Play();
        return true;
    }

    private void Explainer_MediaEnded(object sender, RoutedEventArgs e)
    {
        Explainer.Position = TimeSpan.Zero; // MediaElement does not loop on its own.
        Explainer.Play();
    }

    private void Explainer_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        _videoFailed = true;
        VideoFrame.Visibility = Visibility.Collapsed;
        MockSearch.Visibility = Visibility.Visible;
        // If the error arrives while page 3 is showing, the mock starts at once; otherwise the
        // next Go starts it because PlayExplainer now returns false.
        if (_steps[_index].Panel == Step3) _anim.Start();
    }

    /// <summary>Round the clip's corners.</summary>
    private void VideoFrame_SizeChanged(object sender, SizeChangedEventArgs e) =>
        VideoClip.Clip = new RectangleGeometry(new Rect(e.NewSize), 10, 10);

    private void Animate()
    {
        _tick++;
        if (_steps[_index].Panel == Step3)
        {
            // Type a phrase, hold it while it searches, delete it, start the next one.
            string[] phrases = ["edit a video", "steam"];
            // Nothing shows for cycles 0 to 8, then one letter every two ticks, so "steam" is
            // complete at cycle 18 and "edit a video" at 32; the text holds until the cycle wraps
            // and the phrases alternate every 90 ticks.
            var cycle = _tick % 90;
            var p = phrases[(_tick / 90) % phrases.Length];
            MockQuery.Text = p[..Math.Min(p.Length, Math.Max(0, cycle - 8) / 2)];
            Caret.Opacity = _tick / 5 % 2 == 0 ? 1 : 0;
        }
        else if (_tick % 14 == 0)
        {
            RadioButton[] scopes = [MockAll, MockApps, MockFolders, MockFiles];
            // Ticks 14, 28, 42 and 56 select Apps, Folders, Files and All, then repeat.
            scopes[(_tick / 14) % scopes.Length].IsChecked = true;
        }
    }

    private void TourSmart_Click(object sender, RoutedEventArgs e)
    {
        // Re-syncing afterwards makes the checkbox show the state the app actually kept.
        App.Instance.SetSmartSearch(TourSmart.IsChecked == true);
        SyncSmart();
    }

    private void SyncSmart()
    {
        var app = App.Instance;
        // The option is enabled only when a gateway key is stored; without one the row is dimmed
        // to half opacity.
        var hasKey = app.Settings.GatewayKey.Length > 0;
        TourSmart.IsEnabled = hasKey;
        TourSmart.IsChecked = app.JevOn;
        TourSmartRow.Opacity = hasKey ? 1 : 0.5;
    }

    private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Shell execution hands the address to the system's default handler, and Handled stops the
        // hyperlink's own navigation.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_index < _steps.Length - 1) { Go(_index + 1); return; }
        // On the last page Next closes the tour and opens search only after the window has closed.
        CloseAnimated(() => App.Instance.Search.ShowSearch());
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        // Only page 6 has a second button, so this flags settings to open after the tour and moves
        // to page 7.
        _openUltra = true;
        Go(_index + 1);
    }

    private void Back_Click(object sender, RoutedEventArgs e) { if (_index > 0) Go(_index - 1); }
    private void Skip_Click(object sender, RoutedEventArgs e) => CloseAnimated();

    /// <summary>On the last page, the hotkey finishes the tour.</summary>
    private void OnHotkey()
    {
        if (_index != _steps.Length - 1) return;
        WaitingText.Text = "That's it.";
        CloseAnimated();
    }

    private void Finish()
    {
        var s = App.Instance.Settings;
        // Settings are saved only the first time the tour finishes.
        if (!s.TourDone) { s.TourDone = true; s.Save(); }
        // Queued at idle priority so the settings window opens after the close has completed.
        if (_openUltra) Dispatcher.BeginInvoke(() => App.Instance.ShowSettings("ultra"), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void CloseAnimated(Action? then = null)
    {
        if (_closing) return;
        _closing = true;
        // The window closes when the fade-out finishes, and the optional follow-up runs after
        // that.
        Motion.Out(Surface, () => { Close(); then?.Invoke(); }, 0.985);
    }

    private void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Lets the borderless window be dragged by its surface.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Text is a function so Go evaluates it each time a page is shown.
    /// </summary>
    private sealed record Step(
        FrameworkElement Panel,
        string Title,
        Func<string> Text,
        string Next = "Next",
        string? Secondary = null);

    /// <summary>
    /// Width and brush for one page dot; Go rebuilds the list on every page change.
    /// </summary>
    public sealed record Dot(double Width, Brush Brush);
}
