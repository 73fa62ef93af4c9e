using System.Diagnostics;

namespace Sellavia.Discovery;

/// <summary>One installed app after merging every source that saw it.</summary>
public sealed class Entity
{
    /// <summary>Stable across scans while the group's anchor stays the same.</summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? Publisher { get; init; }
    public string? Exe { get; init; }
    public string? Args { get; init; }
    public string? Aumid { get; init; }
    public string? InstallDir { get; init; }
    public string? LaunchUri { get; init; }
    public string? IconPath { get; init; }
    /// <summary>The exe's version resource, when it has one.</summary>
    public FileVersionInfo? Version { get; init; }
    public List<string> Sources { get; } = [];
    /// <summary>Every name the sources gave, so search matches any of them.</summary>
    public List<string> Names { get; } = [];
    /// <summary>Source -> that source's own id.</summary>
    public Dictionary<string, string> SourceIds { get; } = [];
    /// <summary>What Smart search said the app is for; set once the model has described it.</summary>
    public Enrichment? Enrichment { get; set; }
}

/// <summary>A short description of what an app does, from Smart search.</summary>
public sealed record Enrichment(string Description);
