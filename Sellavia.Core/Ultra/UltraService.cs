using System.Text.Json;
using Sellavia.Content.Models;
using Sellavia.Content.Worker;
using Sellavia.Core.Search;

namespace Sellavia.Core.Ultra;

/// <summary>How far the scan of the Ultra folders is.</summary>
public sealed record UltraStatus(bool Scanning, int Total, int Done);

/// <summary>A file as the index keeps it: what it was when read, and what the worker found.</summary>
public sealed record IndexedFile(long Size, DateTime Modified, ContentResult Result);

/// <summary>
/// Ultra Search: reads the files of the folders the user chose through the worker, on a background
/// thread, keeps what it found in one JSON index in the data folder, and searches inside them.
/// </summary>
public sealed class UltraService(Settings settings, string dataDir, string workerPath) : IDisposable
{
    /// <summary>Cosine floors for a vector match: e5 passages, and CLIP text against photos.</summary>
    private const double TextFloor = 0.82, PhotoFloor = 0.25;

    private readonly string _indexFile = Path.Combine(dataDir, "ultra-index.json");
    private readonly string _models = DataFolder.Models(dataDir);
    private readonly Lock _gate = new();
    private Dictionary<string, IndexedFile>? _index;
    private Task _scan = Task.CompletedTask;
    private Task? _next;
    private TextEmbedder? _text;
    private ClipText? _clip;
    private bool _modelsTried;

    public UltraStatus Status { get; private set; } = new(false, 0, 0);

    /// <summary>Raised, on the scan's thread, as the scan starts, moves on and ends.</summary>
    public event Action? Changed;

    private Dictionary<string, IndexedFile> Index
    {
        get
        {
            lock (_gate)
                return _index ??= File.Exists(_indexFile)
                    ? JsonSerializer.Deserialize<Dictionary<string, IndexedFile>>(File.ReadAllText(_indexFile)) ?? []
                    : [];
        }
    }

    /// <summary>Starts a scan of the Ultra folders; asked while one runs, one more follows it, of the
    /// folders as they are then. Returns the scan that ends last.</summary>
    public Task Scan()
    {
        lock (_gate)
        {
            if (_scan.IsCompleted) return _scan = Task.Run(ScanFolders);
            return _next ??= _scan = _scan.ContinueWith(_ =>
            {
                lock (_gate) _next = null;
                ScanFolders();
            }, TaskScheduler.Default);
        }
    }

    private void ScanFolders()
    {
        var files = settings.UltraFolders.Where(Directory.Exists)
            .SelectMany(f => Directory.EnumerateFiles(f, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            .Where(f => WorkerHost.OpFor(Path.GetExtension(f).TrimStart('.').ToLowerInvariant()) is not null)
            .ToList();
        var index = Index;
        Report(new UltraStatus(true, files.Count, 0));
        using var host = new WorkerHost(workerPath, _models);
        for (var i = 0; i < files.Count; i++)
        {
            var info = new FileInfo(files[i]);
            try
            {
                // unchanged since the last scan: what was read then still holds
                if (!(index.TryGetValue(info.FullName, out var held) && held.Size == info.Length && held.Modified == info.LastWriteTimeUtc))
                {
                    var result = host.Analyze(info.FullName);
                    lock (_gate)
                        if (result.Kind != "failed") index[info.FullName] = new IndexedFile(info.Length, info.LastWriteTimeUtc, result);
                        else index.Remove(info.FullName);
                }
            }
            // a file that is gone or the worker can't read, or a worker that can't start, is skipped and the scan goes on
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
            Report(new UltraStatus(true, files.Count, i + 1));
        }
        lock (_gate)
        {
            // files that are gone, or no longer in a chosen folder, leave the index
            foreach (var gone in index.Keys.Except(files.Select(Path.GetFullPath)).ToList()) index.Remove(gone);
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(_indexFile, JsonSerializer.Serialize(index));
        }
        Report(new UltraStatus(false, files.Count, files.Count));
    }

    private void Report(UltraStatus status)
    {
        Status = status;
        Changed?.Invoke();
    }

    /// <summary>Files whose title, keywords, tags, references, chunk text or name hold every word of the
    /// query; with the text and CLIP models in the models folder, also those whose chunks or photo lie close
    /// to it. Best first, each with what matched.</summary>
    public List<ContentHit> Search(string query)
    {
        var words = LocalMatcher.Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return [];
        LoadModels();
        float[]? text = _text?.EmbedQuery(query), photo = _clip?.Embed(query);
        List<KeyValuePair<string, IndexedFile>> files;
        lock (_gate) files = [.. Index];

        var hits = new List<(ContentHit Hit, double Score, DateTime Modified)>();
        foreach (var (path, file) in files)
        {
            var r = file.Result;
            var why = Lexical(words, path, r);
            var score = why is null ? 0 : 1.0;
            if (why is null && text is not null)
            {
                var best = r.Chunks.Where(c => c.Vector is not null)
                    .Select(c => (c.Text, Sim: (double)Vectors.Dot(text, Vectors.Dequantize(c.Vector!)))).DefaultIfEmpty().MaxBy(c => c.Sim);
                if (best.Sim >= TextFloor) (why, score) = (best.Text, best.Sim);
            }
            if (why is null && photo is not null && r.PhotoVector is not null)
            {
                var sim = Vectors.Dot(photo, Vectors.Dequantize(r.PhotoVector));
                if (sim >= PhotoFloor) (why, score) = (r.Tags.Count > 0 ? "a photo showing " + string.Join(", ", r.Tags.Select(t => t.Label)) : "a photo like that", sim);
            }
            if (why is not null) hits.Add((new ContentHit(path, false, why) { Sensitive = r.Sensitive.Count > 0 }, score, file.Modified));
        }
        return [.. hits.OrderByDescending(h => h.Score).ThenByDescending(h => h.Modified).Select(h => h.Hit)];
    }

    /// <summary>What holds the query's words, in a few words, when every word is found in the file.</summary>
    private static string? Lexical(string[] words, string path, ContentResult r)
    {
        var places = new List<(string Text, string Why)>();
        places.AddRange(r.Chunks.Select(c => (c.Text, c.Text)));
        places.AddRange(r.Tags.Select(t => (t.Label, "a photo showing " + t.Label)));
        places.AddRange(r.Keywords.Select(k => (k.Term, "mentions " + k.Term)));
        if (!string.IsNullOrEmpty(r.Title)) places.Add((r.Title, "titled " + r.Title));
        places.AddRange(r.References.Select(n => (n, "refers to " + n)));
        places.Add((Path.GetFileName(path), Path.GetFileName(path)));

        var normalized = places.Select(p => (Words: LocalMatcher.Normalize(p.Text).Split(' '), p.Why)).ToList();
        bool Holds(string[] inside, string w) => inside.Any(i => i.StartsWith(w, StringComparison.Ordinal));
        if (!words.All(w => normalized.Any(p => Holds(p.Words, w)))) return null;
        // the place that holds the most of the words says why; the earlier place wins a tie
        return normalized.MaxBy(p => words.Count(w => Holds(p.Words, w))).Why;
    }

    /// <summary>The query encoders, from the models folder, tried once.</summary>
    private void LoadModels()
    {
        lock (_gate)
        {
            if (_modelsTried) return;
            _modelsTried = true;
            byte[]? Read(string name) => File.Exists(Path.Combine(_models, name)) ? File.ReadAllBytes(Path.Combine(_models, name)) : null;
            if (Read(UltraModels.E5) is { } e5 && Read(UltraModels.E5Tokenizer) is { } tok) _text = new TextEmbedder(e5, tok);
            if (Read(UltraModels.ClipText) is { } clip && Read(UltraModels.ClipTokenizer) is { } clipTok) _clip = new ClipText(clip, clipTok);
        }
    }

    public void Dispose()
    {
        _text?.Dispose();
        _clip?.Dispose();
    }
}
