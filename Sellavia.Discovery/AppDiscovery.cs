namespace Sellavia.Discovery;

/// <summary>The one entry that finds installed apps: every source, then <see cref="EntityMerger.Merge"/>.</summary>
public static class AppDiscovery
{
    /// <summary>The merged apps, and the sources that could not be read where the scan ran.</summary>
    public sealed record Outcome(EntityMerger.Result Apps, IReadOnlyList<string> Skipped)
    {
        public int Count => Apps.Entities.Count;
    }

    /// <summary>Steam and Epic read from the folders given, or from where their launchers keep them.</summary>
    public static Outcome Run(string? steamRoot = null, string? epicManifests = null)
    {
        var sources = new (string Name, Func<IEnumerable<RawApp>> Read)[]
        {
            ("steam", () => (steamRoot ?? SteamReader.DefaultRoot()) is { } s ? SteamReader.Read(s) : []),
            ("epic", () => EpicReader.Read(epicManifests ?? EpicReader.DefaultRoot())),
            ("appsfolder", AppsFolderReader.Read),
            ("shortcut", ShortcutReader.Read),
            ("uninstall", UninstallReader.Read),
        };
        var raws = new List<RawApp>();
        var skipped = new List<string>();
        foreach (var (name, read) in sources)
        {
            // a source that fails (not installed, not this OS, a broken file) is left out, not fatal
            try { raws.AddRange(read().ToList()); }
            catch (Exception) { skipped.Add(name); }
        }
        return new Outcome(EntityMerger.Merge(raws), skipped);
    }
}
