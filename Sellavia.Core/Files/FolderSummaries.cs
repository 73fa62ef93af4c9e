namespace Sellavia.Core.Files;

/// <summary>A folder as Smart search sees it: its name, path and a few names inside.</summary>
public sealed record FolderSummary(string Name, string Path, IReadOnlyList<string> Inside);

public static class FolderSummaries
{
    private const int NamesInside = 5;

    /// <summary>One row a path: the local folders first, then the smart ones not already there.</summary>
    public static List<FileHit> Merge(List<FileHit> local, List<FileHit> smart)
    {
        var seen = local.Select(h => h.Entry.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return [.. local, .. smart.Where(h => seen.Add(h.Entry.Path))];
    }

    /// <summary>The most recently changed folders, each with a few of the names inside it.</summary>
    public static List<FolderSummary> Build(IReadOnlyList<FileEntry> entries, int max)
    {
        var inside = entries.ToLookup(e => System.IO.Path.GetDirectoryName(e.Path) ?? "", StringComparer.OrdinalIgnoreCase);
        return entries.Where(e => e.IsFolder)
            .OrderByDescending(e => e.Modified)
            .Take(max)
            .Select(f => new FolderSummary(f.Name, f.Path, [.. inside[f.Path].Take(NamesInside).Select(e => e.Name)]))
            .ToList();
    }
}
