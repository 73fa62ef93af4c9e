/*
 * Shows and edits the settings on two pages. Sync copies the current state from App.Instance into
 * the controls; it runs when the window is built and on each StateChanged until the window closes.
 * Edits go through App's setters, which save and raise StateChanged, so Sync runs again and the
 * controls show what was actually stored, for example the old shortcut after a refused one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Sellavia.App;

/// <summary>Settings, two pages: general (key, Smart search, shortcut, theme) and Ultra Search (folders, scan).</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// True only while Sync runs, so Checked events it causes on the theme buttons are not written
    /// back as user choices.
    /// </summary>
    private bool _syncing;

    public SettingsWindow()
    {
        InitializeComponent();
        Sync();
        App.Instance.StateChanged += Sync;
        // Removing the handler on close stops the App's event from keeping a closed window alive
        // and updating it.
        Closed += (_, _) => App.Instance.StateChanged -= Sync;
    }

    /// <summary>
    /// Any page name other than "ultra" opens the general page; checking a tab raises Tab_Checked,
    /// which swaps the pages.
    /// </summary>
    public void ShowPage(string page) => (page == "ultra" ? UltraTab : GeneralTab).IsChecked = true;

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // the first tab is checked while the XAML still loads, before the pages exist
        if (GeneralPage is null || UltraPage is null) return;
        GeneralPage.Visibility = GeneralTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        UltraPage.Visibility = UltraTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Shows what the settings hold now; the switches set here do not write back while it runs.</summary>
    private void Sync()
    {
        var app = App.Instance;
        _syncing = true;
        // With no key saved the switch is disabled, and it reads off even if SmartSearch is stored
        // on, since it follows JevOn.
        SmartToggle.IsEnabled = app.Settings.GatewayKey.Length > 0;
        SmartToggle.IsChecked = app.JevOn;
        HotkeyBox.Text = string.Join(" + ", App.Keys(app.Settings.Hotkey));
        (app.Settings.Theme switch { Theme.Light => ThemeLight, Theme.Dark => ThemeDark, _ => ThemeSystem }).IsChecked = true;
        // the list is only replaced when the folders changed, so a selection survives the scan's updates
        if (FoldersList.ItemsSource is not List<string> shown || !shown.SequenceEqual(app.Settings.UltraFolders))
            FoldersList.ItemsSource = app.Settings.UltraFolders.ToList();
        var status = app.Ultra.Status;
        // For example, 1200 of 5000 files done while scanning reads "Reading 1,200 of 5,000 files"
        // under an English culture.
        UltraStatusText.Text = status.Scanning ? $"Reading {status.Done:N0} of {status.Total:N0} files"
            : app.Settings.UltraFolders.Count == 0 ? "No folders yet" : $"{status.Total:N0} files read";
        _syncing = false;
    }

    private void SmartToggle_Click(object sender, RoutedEventArgs e) => App.Instance.SetSmartSearch(SmartToggle.IsChecked == true);

    private void Theme_Checked(object sender, RoutedEventArgs e)
    {
        // IsLoaded skips Checked events fired while the XAML loads.
        if (_syncing || !IsLoaded) return;
        App.Instance.SetTheme(sender == ThemeLight ? Theme.Light : sender == ThemeDark ? Theme.Dark : Theme.System);
    }

    /// <summary>A key pressed with at least one modifier becomes the new shortcut.</summary>
    private void HotkeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled so no keystroke is typed into the box.
        e.Handled = true;
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier pressed alone waits for the main key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        var names = new List<string>();
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) names.Add("Ctrl");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) names.Add("Alt");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) names.Add("Shift");
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) names.Add("Win");
        if (names.Count == 0) { HotkeyError.Text = "Hold Ctrl, Alt, Shift or Win with the key"; return; }
        // For example, Ctrl+Shift+F gives "Ctrl+Shift+F", which App.Keys splits back into names
        // for RegisterHotkey.
        names.Add(key.ToString());
        HotkeyError.Text = App.Instance.SetHotkey(string.Join("+", names)) ? "" : "Another program already uses that shortcut";
        // Sync rewrites the box from Settings, so a refused shortcut is replaced by the one still
        // saved.
        Sync();
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "A folder for Ultra Search to read" };
        // The case-insensitive check keeps the same folder from being added twice with different
        // letter case.
        if (dialog.ShowDialog(this) == true && !App.Instance.Settings.UltraFolders.Contains(dialog.FolderName, StringComparer.OrdinalIgnoreCase))
            App.Instance.SetUltraFolders([.. App.Instance.Settings.UltraFolders, dialog.FolderName]);
    }

    private void RemoveFolder_Click(object sender, RoutedEventArgs e)
    {
        // Removes every entry equal to the selected string by exact, case-sensitive comparison.
        if (FoldersList.SelectedItem is string folder)
            App.Instance.SetUltraFolders(App.Instance.Settings.UltraFolders.Where(f => f != folder));
    }
}
