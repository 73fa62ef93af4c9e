using System.Text.RegularExpressions;
namespace Sellavia.Content.Analysis;

/// <summary>
/// References to other files stated in the text itself: "see invoice 23.pdf",
/// "as shown in logo.png". Deterministic.
/// </summary>
public static partial class References
{
    // Filenames always terminate in a recognized media/document suffix.
    // Unicode letters cover Cyrillic and accented names.
    [GeneratedRegex(@"[\w\-.()]*\w\.(png|jpe?g|gif|svg|webp|heic|tiff?|bmp|pdf|docx?|xlsx?|pptx?|csv|md|txt|mp4|mov)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex FileName();

    /// <summary>
    /// Upper bound on distinct names returned per document.
    /// </summary>
    public const int Max = 60;

    /// <summary>
    /// Names are lowercased before Distinct, so "Logo.PNG" and "logo.png" count once. Matches over
    /// 120 characters are dropped before the cap is applied.
    /// </summary>
    public static List<string> Find(string text) =>
        FileName().Matches(text)
                  .Select(m => m.Value.ToLowerInvariant())
                  .Where(n => n.Length <= 120)
                  .Distinct()
                  .Take(Max)
                  .ToList();
}
