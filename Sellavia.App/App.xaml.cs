/*
 * Keeps the program's single App object, which wires settings, indexes, hotkey and tray together.
 * At startup it loads settings and history, applies the theme, builds the search engine, file
 * index and Ultra service, then registers the hotkey and tray icon and starts app discovery, file
 * indexing and the Ultra scan without awaiting them. Background results reach the UI through
 * RaiseStateChanged, which posts StateChanged to the dispatcher. Each setter saves Settings and
 * then raises StateChanged, so open windows redraw from the saved values. A message-only window
 * receives WM_HOTKEY and toggles the search window, as a left click on the tray icon does.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Sellavia.Core;
using Sellavia.Core.Files;
using Sellavia.Core.Remote;
using Sellavia.Core.Search;
using Sellavia.Core.Ultra;
using Sellavia.Discovery;
using Forms = System.Windows.Forms;

namespace Sellavia.App;

/// <summary>
/// The program's one instance: the settings and history from the data folder, the theme, the global
/// hotkey, the tray icon, and the app, file and content indexes the search window reads.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Set in OnStartup before any window is built, so windows such as SettingsWindow reach
    /// settings and services through it.
    /// </summary>
    public static App Instance { get; private set; } = null!;

    public Settings Settings { get; private set; } = null!;
    public History History { get; private set; } = null!;
    public SearchEngine Engine { get; private set; } = null!;
    public FileIndex Files { get; private set; } = null!;
    public UltraService Ultra { get; private set; } = null!;
    /// <summary>
    /// It starts as running with the apps message, so the status line shows progress before
    /// DiscoverApps ends; DiscoverApps then clears Progress or replaces it with an error text.
    /// </summary>
    public IndexStatus Status { get; } = new() { Running = true, Progress = "Finding your apps..." };
    public SearchWindow Search { get; private set; } = null!;

    /// <summary>Something the status line or a switch shows has changed; always raised on the UI thread.</summary>
    public event Action? StateChanged;
    public event Action? HotkeyPressed;

    /// <summary>Smart search: a key saved and the switch on.</summary>
    public bool JevOn => Settings.GatewayKey.Length > 0 && Settings.SmartSearch;
    /// <summary>
    /// Folder refinement also waits for the file index; Files.Built raises StateChanged, so the
    /// switch updates once Ready turns true.
    /// </summary>
    public bool SmartFoldersOn => JevOn && Files.Ready;
    public bool UltraRefineOn => JevOn && Settings.UltraFolders.Count > 0;

    /// <summary>
    /// 0x0312 is WM_HOTKEY; HotkeyId is the id given to RegisterHotKey and UnregisterHotKey and
    /// matched against wParam in HotkeyHook.
    /// </summary>
    private const int HotkeyId = 1, WmHotkey = 0x0312;
    private HwndSource? _hotkeyWindow;
    private Forms.NotifyIcon? _tray;
    private SettingsWindow? _settings;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Instance = this;
        var data = DataFolder.Default;
        Settings = Settings.Load(data);
        History = new History(data);
        // The theme goes into the application resources before the first window is created, with
        // no animation.
        Theme.Apply(Resources, Settings.Theme, animate: false);
        Theme.FollowSystem(Resources);

        Engine = new SearchEngine(Settings);
        Files = new FileIndex(FileIndex.UserRoots());
        Files.Built += RaiseStateChanged;
        Ultra = new UltraService(Settings, data, Path.Combine(AppContext.BaseDirectory, "Sellavia.Worker.exe"));
        Ultra.Changed += RaiseStateChanged;
        Search = new SearchWindow();

        RegisterHotkey();
        ShowTray();
        // The three jobs run unobserved; DiscoverApps runs on a thread-pool thread, which is why
        // its status change goes through RaiseStateChanged.
        _ = Task.Run(DiscoverApps);
        _ = Files.Start();
        _ = Ultra.Scan();
        if (!Settings.TourDone) new TourWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        Ultra.Dispose();
        base.OnExit(e);
    }

    private void DiscoverApps()
    {
        try
        {
            var found = AppDiscovery.Run();
            Engine.Load(found.Apps.Entities);
            Status.Apps = found.Count;
            Status.Progress = null;
        }
        catch (Exception)
        {
            // Any failure leaves Status.Apps unchanged and shows this text; Running still turns
            // false below.
            Status.Progress = "Could not list the installed apps";
        }
        Status.Running = false;
        RaiseStateChanged();
    }

    /// <summary>
    /// BeginInvoke queues the event and returns, so worker threads never wait on the UI, and
    /// handlers may touch controls.
    /// </summary>
    private void RaiseStateChanged() => Dispatcher.BeginInvoke(() => StateChanged?.Invoke());

    public Task<List<FileHit>> RefineFoldersAsync(string query, CancellationToken ct) =>
        SmartRefine.FoldersAsync(Settings, Files.Entries, query, ct);

    public Task<List<ContentHit>> RefineContentAsync(string query, List<ContentHit> hits, CancellationToken ct) =>
        SmartRefine.ContentAsync(Settings, query, hits, ct);

    public void ClearHistory() => History.Clear();

    /// <summary>
    /// Each move is written to the settings file at once.
    /// </summary>
    public void RememberSearchPosition(double left, double top)
    {
        (Settings.SearchLeft, Settings.SearchTop) = (left, top);
        Settings.Save();
    }

    /// <summary>Checks the saved key; a key that works clears the search window's key notice.</summary>
    public async Task<(JevClient.KeyState State, decimal? Credits)> CheckKeyAsync()
    {
        var result = await JevClient.CheckKeyAsync(Settings.GatewayKey);
        if (result.State == JevClient.KeyState.Ok) SearchWindow.ClearKeyProblem();
        return result;
    }

    public void SetGatewayKey(string key)
    {
        Settings.GatewayKey = key;
        Settings.Save();
        if (key.Length > 0) SearchWindow.ClearKeyProblem();
        StateChanged?.Invoke();
    }

    public void SetSmartSearch(bool on)
    {
        Settings.SmartSearch = on;
        Settings.Save();
        StateChanged?.Invoke();
    }

    public void SetTheme(string mode)
    {
        Settings.Theme = mode;
        Settings.Save();
        Theme.Apply(Resources, mode);
    }

    /// <summary>Saves a new shortcut once it registers; false when another program holds it.</summary>
    public bool SetHotkey(string hotkey)
    {
        var old = Settings.Hotkey;
        Settings.Hotkey = hotkey;
        // RegisterHotkey has already dropped the old shortcut, so on failure the old value is put
        // back and registered again; nothing is saved, so the file keeps the old shortcut.
        if (!RegisterHotkey())
        {
            Settings.Hotkey = old;
            RegisterHotkey();
            return false;
        }
        Settings.Save();
        StateChanged?.Invoke();
        return true;
    }

    public void SetUltraFolders(IEnumerable<string> folders)
    {
        // A new list is built from the folders before saving, then the Ultra scan restarts over
        // it.
        Settings.UltraFolders = [.. folders];
        Settings.Save();
        _ = Ultra.Scan();
        StateChanged?.Invoke();
    }

    public void ShowSettings(string page)
    {
        if (_settings is null)
        {
            _settings = new SettingsWindow();
            // Closed clears the field so the next call builds a new window rather than showing a
            // closed one, which WPF does not allow.
            _settings.Closed += (_, _) => _settings = null;
        }
        _settings.ShowPage(page);
        _settings.Show();
        _settings.Activate();
    }

    /// <summary>"Ctrl+Alt+K" as its key names: ["Ctrl", "Alt", "K"].</summary>
    public static string[] Keys(string hotkey) =>
        hotkey.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hwnd, int id);

    /// <summary>Registers the saved shortcut with Windows, on a message-only window that hears it anywhere.</summary>
    private bool RegisterHotkey()
    {
        if (_hotkeyWindow is null)
        {
            // HWND_MESSAGE (-3) as parent: a window that only receives messages
            _hotkeyWindow = new HwndSource(new HwndSourceParameters("Sellavia hotkey") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
            _hotkeyWindow.AddHook(HotkeyHook);
        }
        // Unregistering first lets the same id carry a changed shortcut; it also runs when nothing
        // is registered yet.
        UnregisterHotKey(_hotkeyWindow.Handle, HotkeyId);
        uint modifiers = 0x4000, key = 0; // MOD_NOREPEAT: holding the keys toggles once
        foreach (var name in Keys(Settings.Hotkey))
        {
            switch (name.ToLowerInvariant())
            {
                // Flags for RegisterHotKey: alt 0x1, control 0x2, shift 0x4, win 0x8. For
                // "Ctrl+Alt+K", modifiers becomes 0x4000 | 0x2 | 0x1 = 0x4003 and key the virtual
                // key of Key.K.
                case "alt": modifiers |= 0x1; break;
                case "ctrl" or "control": modifiers |= 0x2; break;
                case "shift": modifiers |= 0x4; break;
                case "win": modifiers |= 0x8; break;
                default:
                    // A name that is not a Key member is skipped; if several names parse, the last
                    // one wins.
                    if (Enum.TryParse<Key>(name, ignoreCase: true, out var k)) key = (uint)KeyInterop.VirtualKeyFromKey(k);
                    break;
            }
        }
        // A shortcut with no main key, such as "Ctrl+Alt", registers nothing and returns false.
        return key != 0 && RegisterHotKey(_hotkeyWindow.Handle, HotkeyId, modifiers, key);
    }

    private IntPtr HotkeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages, and hotkeys with another id, pass through unhandled.
        if (msg != WmHotkey || wParam.ToInt32() != HotkeyId) return IntPtr.Zero;
        handled = true;
        HotkeyPressed?.Invoke();
        ToggleSearch();
        return IntPtr.Zero;
    }

    private void ToggleSearch()
    {
        if (Search.IsVisible) Search.HideSearch();
        else Search.ShowSearch();
    }

    private void ShowTray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Search", null, (_, _) => Search.ShowSearch());
        menu.Items.Add("Settings", null, (_, _) => ShowSettings("general"));
        menu.Items.Add("Quit", null, (_, _) => Shutdown());
        // The icon colour is picked once here from the taskbar's brightness.
        _tray = new Forms.NotifyIcon { Icon = TrayIcon(Theme.TaskbarLight()), Text = "Sellavia", ContextMenuStrip = menu, Visible = true };
        _tray.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) ToggleSearch(); };
    }

    /// <summary>A placeholder mark until the app has its icon art: a plain dot, dark on a light
    /// taskbar and light on a dark one.</summary>
    private static System.Drawing.Icon TrayIcon(bool lightTaskbar)
    {
        using var bitmap = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new System.Drawing.SolidBrush(lightTaskbar ? System.Drawing.Color.FromArgb(24, 24, 27) : System.Drawing.Color.FromArgb(250, 250, 250));
            g.FillEllipse(brush, 4, 4, 24, 24);
        }
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }
}
