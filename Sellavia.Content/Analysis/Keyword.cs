namespace Sellavia.Content.Analysis
{
    /// <summary>
    /// Represents a keyword extracted from the file along with how many times it occurs.
    /// </summary>
    /// <param name="Term">The keyword extracted.</param>
    /// <param name="Count">How many times the keyword occurs.</param>
    public sealed record Keyword(string Term, int Count);
}
