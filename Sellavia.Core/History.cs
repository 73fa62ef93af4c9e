using System.Text.Json;

namespace Sellavia.Core;

/// <summary>One search that ended in a pick: an app's entity id, or "path:" and a file or folder.</summary>
public sealed record HistoryEntry(string Query, string? AppId, string Name, DateTime When);

/// <summary>Recent searches, newest first, kept as history.json in the data folder.</summary>
public sealed class History
{
    private const int Kept = 200;
    private readonly string _file;
    private readonly List<HistoryEntry> _entries;
    private readonly Lock _gate = new();

    public History(string dataDir)
    {
        _file = Path.Combine(dataDir, "history.json");
        _entries = File.Exists(_file) ? JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(_file)) ?? [] : [];
    }

    /// <summary>A query picked again with the same result moves to the top instead of repeating.</summary>
    public void Add(string query, string? id, string name)
    {
        lock (_gate)
        {
            _entries.RemoveAll(e => e.AppId == id && string.Equals(e.Query, query, StringComparison.OrdinalIgnoreCase));
            _entries.Insert(0, new HistoryEntry(query, id, name, DateTime.UtcNow));
            if (_entries.Count > Kept) _entries.RemoveRange(Kept, _entries.Count - Kept);
            Save();
        }
    }

    public List<HistoryEntry> Recent(int n)
    {
        lock (_gate) return _entries.Take(n).ToList();
    }

    public void Clear()
    {
        lock (_gate) { _entries.Clear(); Save(); }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(_entries));
    }
}
