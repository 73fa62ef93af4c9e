using System.Globalization;
using System.Text;

namespace Sellavia.Core.Search;

/// <summary>The one scoring rule both app and file search use, on normalised text.</summary>
public static class LocalMatcher
{
    /// <summary>0.9 and above: the user typed this name, or the start of its words.</summary>
    public const double Good = 0.9;

    /// <summary>Lower case, accents folded (č -> c, đ -> dj), anything not a letter or digit one space.</summary>
    public static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text.ToLowerInvariant().Replace("đ", "dj").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// How well the query names the text, strongest first: the whole name 1, the start of the name
    /// 0.95, the start of its words 0.9, its initials 0.8, anywhere inside 0.6, else 0.
    /// </summary>
    public static double Score(string query, string text) => ScoreNormalized(Normalize(query), Normalize(text));

    internal static double ScoreNormalized(string q, string n)
    {
        if (q.Length == 0 || n.Length == 0) return 0;
        if (n == q) return 1;
        if (n.StartsWith(q, StringComparison.Ordinal)) return 0.95;
        var words = n.Split(' ');
        if (WordStarts(q.Split(' '), words)) return Good;
        var initials = string.Concat(words.Select(w => w[0]));
        if (q.Length >= 2 && !q.Contains(' ') && initials.StartsWith(q, StringComparison.Ordinal)) return 0.8;
        return n.Contains(q, StringComparison.Ordinal) ? 0.6 : 0;
    }

    /// <summary>Every query word starts a word of the text, in order.</summary>
    internal static bool WordStarts(string[] query, string[] words)
    {
        var at = 0;
        foreach (var q in query)
        {
            while (at < words.Length && !words[at].StartsWith(q, StringComparison.Ordinal)) at++;
            if (at++ >= words.Length) return false;
        }
        return true;
    }
}
