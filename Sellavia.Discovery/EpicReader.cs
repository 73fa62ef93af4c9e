/*
 * Lazily reads each *.item manifest in the given folder and yields one RawApp per manifest, with
 * its install folder, launch exe and launcher URI. Being an iterator, it reads nothing until
 * enumerated, so a missing folder or unparsable JSON throws during enumeration; the discovery loop
 * calls ToList inside its try for that reason.
 */
using System.Text.Json;

namespace Sellavia.Discovery;

/// <summary>Epic games: the launcher's *.item manifests, one JSON file an installed app.</summary>
internal static class EpicReader
{
    public static string DefaultRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");

    public static IEnumerable<RawApp> Read(string manifests)
    {
        foreach (var file in Directory.EnumerateFiles(manifests, "*.item"))
        {
            using var json = JsonDocument.Parse(File.ReadAllBytes(file));
            var m = json.RootElement;
            string? Get(string key) => m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // Get gives null for an absent or non-string property, so a manifest without a string
            // DisplayName or AppName is skipped rather than failing.
            if (Get("DisplayName") is not { } name || Get("AppName") is not { } app) continue;
            var dir = Get("InstallLocation");
            yield return new RawApp
            {
                Source = "epic",
                Name = name,
                SourceId = app,
                InstallDir = dir,
                Exe = dir is not null && Get("LaunchExecutable") is { Length: > 0 } exe ? Path.Combine(dir, exe) : null,
                // the launcher starts an app by namespace, catalog item and app name
                LaunchUri = $"com.epicgames.launcher://apps/{Get("CatalogNamespace")}%3A{Get("CatalogItemId")}%3A{app}?action=launch&silent=true",
            };
        }
    }
}
