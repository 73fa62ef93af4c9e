namespace Sellavia.Content.Worker;

/// <summary>One request to the worker; its blobs travel in the message's payload.</summary>
public sealed class WorkerRequest
{
    /// <summary>init | document | photo | benchmark | exit</summary>
    public required string Op { get; init; }
    /// <summary>For init: each model part's name and byte count, in payload order.</summary>
    public Dictionary<string, int>? Parts { get; init; }
    /// <summary>The file's extension without the dot, which picks the reader.</summary>
    public string? Extension { get; init; }
    /// <summary>The file's name, which counts as text of the document.</summary>
    public string? Name { get; init; }
}
