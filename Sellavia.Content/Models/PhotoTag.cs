namespace Sellavia.Content.Models;

/// <summary>
/// A single descriptive tag applied to an image, with a confidence score.
/// </summary>
public sealed record PhotoTag(string Label, float Score, bool Sensitive);
