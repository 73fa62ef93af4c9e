using Windows.Media.Ocr;

namespace Sellavia.Content.Extract;

/// <summary>
/// Text in pictures, through the language packs Windows already ships. Serbian arrives as either Cyrillic or
/// Latin script, so both recognizers run and the reading that looks like language wins; and because a
/// recognizer's confidence in its own reading says nothing about whether the text is real, OCR returns nothing
/// where no reading looks like language, and otherwise keeps whichever reading reads the
/// most like words.
/// </summary>
public static class Ocr
{
    /// <summary>Stop looking once a reading reads like language.</summary>
    private const double GoodEnough = 0.6;

    /// <summary>Below this a picture of scenery prints "words" that are not; better silence than noise.</summary>
    private const double Keep = 0.45;

    /// <summary>
    /// Lowercase Latin and Cyrillic vowels; callers lowercase each character before checking
    /// against this list.
    /// </summary>
    private const string Vowels = "aeiouyáéíóúàèìòùâêîôûäëïöüаеиоуэюяєії";

    private static readonly Lazy<List<OcrEngine>> Engines = new(() =>
    {
        var engines = new List<OcrEngine>();
        // The user's own language goes first, so any Cyrillic or Latin group it already covers is
        // skipped below.
        var user = OcrEngine.TryCreateFromUserProfileLanguages();
        if (user != null) engines.Add(user);
        string[][] scripts =
        {
            new[] { "sr-Cyrl-RS", "ru-RU", "uk-UA", "bg-BG" },
            new[] { "sr-Latn-RS", "hr-HR", "bs-Latn-BA", "en-US" },
        };
        foreach (var group in scripts)
        {
            // At most three recognizers, since each one re-reads the whole image.
            if (engines.Count >= 3) break;
            if (engines.Any(e => group.Contains(e.RecognizerLanguage.LanguageTag))) continue;
            // Tags in preference order; the first supported, creatable one stands for the whole
            // script.
            foreach (var tag in group)
            {
                var language = new Windows.Globalization.Language(tag);
                if (!OcrEngine.IsLanguageSupported(language)) continue;
                var engine = OcrEngine.TryCreateFromLanguage(language);
                if (engine == null) continue;
                engines.Add(engine);
                break;
            }
        }
        return engines;
    });

    public static bool Available => Engines.Value.Count > 0;

    /// <summary>Reads the text in the image, or nothing when OCR is of no use.</summary>
    public static async Task<string> ReadAsync(byte[] image)
    {
        if (!Available) return "";
        // The image is shrunk to the recognizer's size limit before any engine sees it.
        using var bitmap = await Imaging.DecodeAsync(image, OcrEngine.MaxImageDimension);
        var best = "";
        var score = 0.0;
        foreach (var engine in Engines.Value)
        {
            var result = await engine.RecognizeAsync(bitmap);
            var text = string.Join('\n', result.Lines.Select(l => l.Text));
            var quality = Quality(text);
            // Strictly greater, so on a tie the earlier engine's reading stays.
            if (quality > score) (best, score) = (text, quality);
            // Once one script reads well enough, later engines are skipped.
            if (score >= GoodEnough) break;
        }
        // A best score between 0.45 and 0.6 is still kept; below 0.45 the result is empty.
        return score >= Keep ? best : "";
    }

    /// <summary>How much of the text is language: a picture's caption is mostly made out of it,
    /// scenery's captions are mostly not. The result is the share of the tokens that are words with a
    /// vowel, plus half the share that are figures.</summary>
    internal static double Quality(string text)
    {
        var tokens = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim('.', ',', ':', ';', '!', '?', '(', ')', '"', '\'', '-')).Where(t => t.Length > 0).ToList();
        // Fewer than three tokens scores 0, so short scraps of text are never kept.
        if (tokens.Count < 3) return 0;
        var words = tokens.Count(t => t.Length >= 2 && t.All(char.IsLetter) && t.Any(c => Vowels.Contains(char.ToLowerInvariant(c))));
        var numbers = tokens.Count(t => t.All(c => char.IsDigit(c) || c is '.' or ',' or '-' or '/' or ':'));
        // Example: ten tokens with six words and two figures score (6 + 1) / 10 = 0.7.
        return (words + 0.5 * numbers) / tokens.Count;
    }
}
