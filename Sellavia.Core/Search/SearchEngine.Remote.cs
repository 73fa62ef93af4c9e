using Sellavia.Core.Remote;
using Sellavia.Discovery;

namespace Sellavia.Core.Search;

public sealed partial class SearchEngine
{
    /// <summary>The catalogue handed to the model is capped, to keep the call small and quick.</summary>
    private const int MaxCandidates = 400;

    /// <summary>Smart search is on (a key saved and the switch on) and no local app matches well.</summary>
    public bool NeedsRemote(string query, List<SearchResult> apps) =>
        settings.SmartSearch && settings.GatewayKey.Length > 0 && query.Trim().Length > 0
        && !apps.Any(a => a.Score >= LocalMatcher.Good);

    /// <summary>The apps the model says fit the query, best first, then the local matches it did not name.
    /// What it says an app is for is kept as the app's enrichment, so local search finds it next time.</summary>
    public async Task<List<SearchResult>> RefineAsync(string query, CancellationToken ct)
    {
        var apps = _apps.Take(MaxCandidates).ToList();
        var picks = await new JevClient(settings.GatewayKey).ChooseAsync(query,
            [.. apps.Select(a => a.Entity.Publisher is { } p ? $"{a.Entity.Name} ({p})" : a.Entity.Name)], "apps", ct);
        var chosen = new List<SearchResult>();
        foreach (var (pick, rank) in picks.Select((p, i) => (p, i)))
        {
            var app = apps[pick.Index];
            if (pick.Why.Length > 0) app.Entity.Enrichment = new Enrichment(pick.Why);
            chosen.Add(new SearchResult(app, 1.0 - rank * 0.001));
        }
        var named = chosen.Select(c => c.App).ToHashSet();
        return [.. chosen, .. Local(query).Where(r => !named.Contains(r.App))];
    }
}
