namespace Sellavia.Core.Ultra;

/// <summary>A file found by what is inside it; <see cref="Why"/> says in a few words what matched.
/// A file with sensitive signals is marked, so Smart search sends its name only.</summary>
public sealed record ContentHit(string Path, bool IsFolder, string Why)
{
    public bool Sensitive { get; init; }
}
