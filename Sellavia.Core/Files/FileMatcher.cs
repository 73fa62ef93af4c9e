using Sellavia.Core.Search;

namespace Sellavia.Core.Files;

public static class FileMatcher
{
    /// <summary>A file found by its folder's words ranks under any name match that counts as good.</summary>
    private const double ByFolder = 0.7;

    /// <summary>Folders or files whose name matches the query, best first, newest first on a tie; a
    /// file also matches when every word of the query starts a word of its name or of its folders.</summary>
    public static List<FileHit> Search(IReadOnlyList<FileEntry> entries, string query, bool folders, int max)
    {
        var q = LocalMatcher.Normalize(query);
        if (q.Length == 0) return [];
        var words = q.Split(' ');
        return entries
            .Where(e => e.IsFolder == folders)
            .Select(e => new FileHit(e, Score(e, q, words)))
            .Where(h => h.Score > 0)
            .OrderByDescending(h => h.Score).ThenByDescending(h => h.Entry.Modified)
            .Take(max)
            .ToList();
    }

    private static double Score(FileEntry e, string q, string[] words)
    {
        var byName = LocalMatcher.ScoreNormalized(q, e.Key);
        if (byName > 0 || e.IsFolder) return byName;
        var around = LocalMatcher.Normalize(Path.GetDirectoryName(e.Path) ?? "").Split(' ').Concat(e.Key.Split(' ')).ToArray();
        return words.All(w => around.Any(a => a.StartsWith(w, StringComparison.Ordinal))) ? ByFolder : 0;
    }
}
