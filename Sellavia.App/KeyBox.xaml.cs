using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace Sellavia.App;

/// <summary>
/// The settings card for the model gateway key. Pasting a key checks it against
/// the service first and only saves it when it was not rejected; saving also turns
/// Smart Search on. The code swaps between the entry state (with inline
/// validation) and the saved state (with a masked peek and a live status).
/// </summary>
public partial class KeyBox
{
    public KeyBox()
    {
        InitializeComponent();
        // Loaded can fire again whenever the card is re-added to the tree, re-running the check.
        // The task is deliberately discarded.
        Loaded += (_, _) => _ = Refresh();
    }

    /// <summary>Shows the saved key (masked) and checks it against the service, or the entry state when no key is saved.</summary>
    public async Task Refresh()
    {
        var key = App.Instance.Settings.GatewayKey;
        EntryPanel.Visibility = key.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SavedPanel.Visibility = key.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (key.Length == 0)
        {
            return;
        }

        // Only keys longer than 10 show their first and last four characters. A 20-character key
        // shows 8 of 20; shorter keys show bullets alone, so most of them stays hidden.
        Masked.Text = key.Length > 10 ? key[..4] + "••••" + key[^4..] : "••••";
        SetStatus("Checking...", "MutedForeground");
        var (state, credits) = await App.Instance.CheckKeyAsync();
        switch (state)
        {
            case Sellavia.Core.Remote.JevClient.KeyState.Ok:
                SetStatus(credits is { } c ? $"Works · ${c:0.00} left" : "Works", "Success");
                break;
            case Sellavia.Core.Remote.JevClient.KeyState.Broke:
                SetStatus("No credits left", "Destructive");
                break;
            case Sellavia.Core.Remote.JevClient.KeyState.Rejected:
                SetStatus("Not accepted", "Destructive");
                break;
            default:
                SetStatus("Can't check (offline?)", "MutedForeground");
                break;
        }
    }

    private void SetStatus(string text, string brush)
    {
        StatusText.Text = text;
        // The value is a resource key name. A resource reference keeps the dot following theme
        // changes.
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brush);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Trimming drops whitespace pasted with the key. Whitespace-only input saves nothing.
        var key = Entry.Password.Trim();
        if (key.Length == 0)
        {
            return;
        }

        SaveButton.IsEnabled = false;
        SaveText.Text = "Checking...";
        EntryError.Visibility = Visibility.Collapsed;
        // This checks the typed key, not the saved one. Only Rejected blocks saving: Broke or
        // unreachable results still save.
        var (state, _) = await Sellavia.Core.Remote.JevClient.CheckKeyAsync(key);
        SaveText.Text = "Save";
        SaveButton.IsEnabled = true;

        if (state == Sellavia.Core.Remote.JevClient.KeyState.Rejected)
        {
            EntryError.Text = "That key was not accepted. Copy it again from Vercel: AI Gateway, API keys.";
            EntryError.Visibility = Visibility.Visible;
            return;
        }

        // The entry is cleared only on success, so a rejected key stays editable.
        Entry.Clear();
        if (!App.Instance.Settings.SmartSearch)
        {
            // The user chose to paste a key, so opt in without them hunting for a
            // second master switch in another settings row.
            App.Instance.Settings.SmartSearch = true;
        }

        App.Instance.SetGatewayKey(key);
        await Refresh();
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        App.Instance.SetGatewayKey("");
        await Refresh();
    }

    private void Entry_PasswordChanged(object sender, RoutedEventArgs e)
    {
        EntryHint.Visibility = Entry.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The hint uses the raw length, so a lone space hides it while Save stays disabled.
        SaveButton.IsEnabled = Entry.Password.Trim().Length > 0;
    }

    private void Entry_KeyDown(object sender, KeyEventArgs e)
    {
        // The IsEnabled check also stops Enter from starting a second check while one is in
        // progress.
        if (e.Key == Key.Enter && SaveButton.IsEnabled)
        {
            Save_Click(sender, e);
        }
    }

    /// <summary>Card-style entries mark focus on the border, not a thick input outline.</summary>
    private void Entry_Focus(object sender, KeyboardFocusChangedEventArgs e)
    {
        EntryBox.SetResourceReference(Border.BorderBrushProperty, Entry.IsKeyboardFocused ? "Ring" : "Input");
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute is needed for a URL to open in the default browser; on .NET it defaults
        // to false.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
