using Sellavia.Core.Files;
using Sellavia.Core.Ultra;

namespace Sellavia.Core.Remote;

/// <summary>Smart search for folders and for what Ultra Search found inside files.</summary>
public static class SmartRefine
{
    /// <summary>How many folder summaries one call hands the model.</summary>
    private const int MaxFolders = 80;

    /// <summary>The folders the model picks from the summaries of the index's folders, best first.</summary>
    public static async Task<List<FileHit>> FoldersAsync(Settings settings, IReadOnlyList<FileEntry> entries, string query, CancellationToken ct)
    {
        var summaries = FolderSummaries.Build(entries, MaxFolders);
        if (summaries.Count == 0) return [];
        var picks = await new JevClient(settings.GatewayKey).ChooseAsync(query,
            [.. summaries.Select(s => s.Inside.Count > 0 ? $"{s.Name} ({s.Path}), holds {string.Join(", ", s.Inside)}" : $"{s.Name} ({s.Path})")], "folders", ct);
        return [.. picks.Select(p => entries.First(e => e.IsFolder && e.Path == summaries[p.Index].Path))
            .Select((e, rank) => new FileHit(e, 1.0 - rank * 0.001))];
    }

    /// <summary>The hits the model picks, in its order, then the others in their own. A hit flagged
    /// sensitive goes by its file name alone: what was read inside it never leaves this PC.</summary>
    public static async Task<List<ContentHit>> ContentAsync(Settings settings, string query, List<ContentHit> hits, CancellationToken ct)
    {
        if (hits.Count == 0) return hits;
        var picks = await new JevClient(settings.GatewayKey).ChooseAsync(query,
            [.. hits.Select(h => h.Sensitive ? Path.GetFileName(h.Path) : $"{Path.GetFileName(h.Path)}: {h.Why}")], "files", ct);
        var chosen = picks.Select(p => hits[p.Index]).ToList();
        return [.. chosen, .. hits.Where(h => !chosen.Contains(h))];
    }
}
