namespace Sellavia.Core;

/// <summary>How the app scan is going: while running the progress text, when idle a notice or null.</summary>
public sealed class IndexStatus
{
    public bool Running { get; set; }
    public string? Progress { get; set; }
    public int Apps { get; set; }
}
