namespace Sellavia.Core.Files;

public sealed class FileEntry
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public bool IsFolder { get; init; }
    public DateTime Modified { get; init; }
    /// <summary>Lower case, without the dot; empty for folders.</summary>
    public string Extension { get; init; } = "";
    /// <summary><see cref="Search.LocalMatcher.Normalize"/> of the name without its extension.</summary>
    public string Key { get; init; } = "";
}

public sealed record FileHit(FileEntry Entry, double Score);
