using Sellavia.Content.Analysis;
using Sellavia.Content.Models;

namespace Sellavia.Content.Worker;

/// <summary>What the worker found in one file, or its answer to init ("ready") or a failure.</summary>
public sealed record ContentResult
{
    /// <summary>document | photo | ready | failed</summary>
    public string Kind { get; set; } = "";
    public string? Error { get; set; }
    public string? Title { get; set; }
    public int Pages { get; set; }
    public bool UsedOcr { get; set; }
    public int TextLength { get; set; }
    public List<Keyword> Keywords { get; set; } = [];
    public List<Chunk> Chunks { get; set; } = [];
    /// <summary>Categories only (<see cref="SensitiveSignals"/>), never the matched text.</summary>
    public List<string> Sensitive { get; set; } = [];
    public List<string> References { get; set; } = [];
    public List<PhotoTag> Tags { get; set; } = [];
    /// <summary>The photo's CLIP embedding, one byte a dimension (<see cref="Vectors.Quantize"/>).</summary>
    public byte[]? PhotoVector { get; set; }
    public DateTime? TakenAt { get; set; }
}

/// <summary>A stretch of text kept for search, with its quantized embedding when a text model is loaded.</summary>
public sealed record Chunk(string Text, byte[]? Vector);

/// <summary>Average milliseconds a call of each model, and which models were loaded.</summary>
public sealed record BenchmarkResult(double PassageMs, double PhotoMs, bool Text, bool Photos, string? Error);
