namespace Sellavia.Discovery;

/// <summary>One observation of an installed app from one source — before merging.</summary>
public sealed class RawApp
{
    /// <summary>appsfolder | steam | epic | gog | riot | shortcut | uninstall</summary>
    public required string Source { get; init; }
    /// <summary>
    /// Always present; merging falls back to it for grouping and the stable id.
    /// </summary>
    public required string Name { get; init; }
    /// <summary>The publisher as the source records it. Left empty when the source says nothing,
    /// so the exe's own version resource can fill the gap at merge time.</summary>
    public string? Publisher { get; init; }
    public string? Exe { get; init; }
    public string? Args { get; init; }
    /// <summary>
    /// Lowercased when used as a merge key, so case differences still merge.
    /// </summary>
    public string? Aumid { get; init; }
    /// <summary>
    /// Generic folders such as Program Files are ignored as merge keys.
    /// </summary>
    public string? InstallDir { get; init; }
    public string? IconPath { get; init; }
    public string? LaunchUri { get; init; }
    /// <summary>The source's own identifier — appid, app_name, entitlement name, or the uninstall registry key.</summary>
    public string? SourceId { get; init; }
}
