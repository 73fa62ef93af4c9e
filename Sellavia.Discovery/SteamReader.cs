using Microsoft.Win32;

namespace Sellavia.Discovery;

/// <summary>Steam games: every library in libraryfolders.vdf, each app's appmanifest_*.acf.</summary>
internal static class SteamReader
{
    /// <summary>The Steam folder this user's client records, or null when Steam is not installed.</summary>
    public static string? DefaultRoot() => OperatingSystem.IsWindows()
        ? (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string)?.Replace('/', '\\')
        : null;

    public static IEnumerable<RawApp> Read(string root)
    {
        var libraries = new List<string> { root };
        var folders = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        if (File.Exists(folders) && Vdf.Parse(File.ReadAllText(folders)).Child("libraryfolders") is { } list)
        {
            // current files give each library a block with a "path"; older ones give the path as the value
            libraries.AddRange(list.Children.Values.Select(c => c.Get("path")).OfType<string>());
            libraries.AddRange(list.Values.Where(v => int.TryParse(v.Key, out _)).Select(v => v.Value));
        }

        foreach (var library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(library, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var manifest in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                var state = Vdf.Parse(File.ReadAllText(manifest)).Child("AppState");
                if (state?.Get("appid") is not { } id || state.Get("name") is not { } name) continue;
                yield return new RawApp
                {
                    Source = "steam",
                    Name = name,
                    SourceId = id,
                    InstallDir = state.Get("installdir") is { } dir ? Path.Combine(apps, "common", dir) : null,
                    LaunchUri = $"steam://rungameid/{id}",
                };
            }
        }
    }
}
