using Sellavia.Discovery;

namespace Sellavia.Core.Search;

/// <summary>An app the engine holds, with its names normalised once.</summary>
public sealed class IndexedApp(Entity entity)
{
    public Entity Entity { get; } = entity;
    internal string[] Keys { get; } = [.. entity.Names.Prepend(entity.Name).Select(LocalMatcher.Normalize).Distinct()];
}

public sealed record SearchResult(IndexedApp App, double Score);

/// <summary>The installed apps the discovery entry found, and local search over them.</summary>
public sealed partial class SearchEngine(Settings settings)
{
    /// <summary>A description match is worth less than a name match, so it never counts as good.</summary>
    private const double DescriptionWeight = 0.8;

    private volatile IReadOnlyList<IndexedApp> _apps = [];

    public IReadOnlyList<IndexedApp> Apps => _apps;

    public void Load(IEnumerable<Entity> entities) => _apps = [.. entities.Select(e => new IndexedApp(e))];

    public IndexedApp? Find(string id) => _apps.FirstOrDefault(a => a.Entity.Id == id);

    /// <summary>Apps whose name, other names or Smart-search description match, best first.</summary>
    public List<SearchResult> Local(string query)
    {
        var q = LocalMatcher.Normalize(query);
        return _apps
            .Select(a => new SearchResult(a, Math.Max(a.Keys.Max(k => LocalMatcher.ScoreNormalized(q, k)), Described(q, a.Entity))))
            .Where(r => r.Score > 0)
            .OrderByDescending(r => r.Score).ThenBy(r => r.App.Entity.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The share of the query's words that start a word of the description, when it is at least half.</summary>
    private static double Described(string q, Entity e)
    {
        if (e.Enrichment?.Description is not { } description || q.Length == 0) return 0;
        var words = LocalMatcher.Normalize(description).Split(' ');
        var query = q.Split(' ');
        var share = query.Count(w => words.Any(d => d.StartsWith(w, StringComparison.Ordinal))) / (double)query.Length;
        return share >= 0.5 ? DescriptionWeight * share : 0;
    }
}
