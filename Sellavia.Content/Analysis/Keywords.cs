/*
 * Ranks the most frequent meaningful words in a text. Top extracts words with the Word pattern,
 * lowercases them, drops any found in Stop, counts each distinct word, and returns up to max
 * entries ordered by count and then by length. The class holds no mutable state, so calls are
 * independent.
 */
using System.Text.RegularExpressions;
namespace Sellavia.Content.Analysis;

/// <summary>Most frequent significant terms. Deterministic, explainable, no ML.</summary>
public static partial class Keywords
{
    /// <summary>
    /// Entries must be lowercase because lookups use ordinal comparison on already lowercased
    /// words. Nothing removes diacritics, so Serbian words are listed both with and without them,
    /// as in "što" and "sto".
    /// </summary>
    private static readonly HashSet<string> Stop = new(StringComparer.Ordinal)
    {
        // English
        "the", "and", "for", "are", "but", "not", "you", "all", "any", "can", "had", "her",
        "was", "one", "our", "out", "has", "have", "his", "how", "its", "may", "new", "now", "see",
        "two", "who", "did", "get", "him", "let", "put", "say", "she", "too", "use", "that", "with",
        "this", "from", "they", "will", "would", "there", "their", "what", "about", "which", "when",
        "your", "were", "been", "more", "into", "than", "then", "them", "these", "some", "such",
        "also", "only", "other", "each", "where", "while", "very", "just", "over", "after", "before",
        "should", "could", "those", "because", "between", "being", "does", "here",
        // Serbian (Latin and Cyrillic)
        "koji", "koja", "koje", "ili", "ako", "kao", "što", "sto", "jer", "ali", "već", "vec",
        "biti", "bio", "bila", "bilo", "sam", "smo", "ste", "su", "nije", "nisu", "ima", "iz", "za",
        "na", "od", "do", "po", "se", "je", "da", "ne", "to", "taj", "ova", "ovo", "ovaj", "tog",
        "toga", "tome", "kada", "kad", "gde", "gdje", "sve", "svi", "još", "jos", "može", "moze",
        "mogu", "treba", "samo", "tako", "onda", "prema", "preko", "između", "izmedju", "nakon", "pre",
        "posle", "dok", "čiji", "koju", "kojoj", "kojim", "kojih", "njih", "njegov", "njena", "njegova", "neki",
        "neka", "neko", "nešto", "svoj", "svoje", "svoja",
        "који", "која", "које", "или", "ако", "као", "што", "јер", "али", "већ", "бити", "био",
        "била", "било", "сам", "смо", "сте", "нису", "није", "има", "из", "за", "на", "од", "до",
        "по", "се", "је", "да", "не", "то", "тај", "ова", "ово", "овај", "тога", "када", "кад",
        "где", "све", "сви", "још", "може", "могу", "треба", "само", "тако", "онда", "према",
        "преко", "између", "након", "пре", "после", "док", "чији", "коју", "којој", "којим", "којих",
        "њих", "његов", "нека", "неки", "нешто", "свој", "своје",
    };

    /// <summary>
    /// GroupBy yields groups in order of first appearance and LINQ ordering is stable, so words
    /// with equal count and length stay in text order. For "apple banana apple kiwi", apple gets
    /// count 2 and leads. Banana (6 letters) then comes before kiwi (4 letters), although both have
    /// count 1. A max of zero returns an empty list.
    /// </summary>
    public static List<Keyword> Top(string text, int max = 40) =>
        Word().Matches(text)
              .Select(m => m.Value.ToLowerInvariant())
              .Where(w => !Stop.Contains(w))
              .GroupBy(w => w)
              .Select(g => new Keyword(g.Key, g.Count()))
              .OrderByDescending(k => k.Count)
              .ThenByDescending(k => k.Term.Length)
              .Take(max)
              .ToList();

    /// <summary>
    /// A word is one letter followed by at least two letters or nonspacing marks, so every word has
    /// at least three characters. Combining accents stay inside the word, while digits and
    /// punctuation split words.
    /// </summary>
    [GeneratedRegex(@"\p{L}[\p{L}\p{Mn}]{2,}")]
    private static partial Regex Word();
}
