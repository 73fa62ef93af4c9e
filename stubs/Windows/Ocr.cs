// Stand-in for Windows.Media.Ocr as Sellavia.Content calls it; built only off Windows. The reading
// is handed on to the tesseract command (Debian's tesseract-ocr); an engine exists only for a
// language whose tesseract data is installed.
using System.Diagnostics;
using System.Globalization;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

public sealed class OcrLine(string text)
{
    public string Text { get; } = text;
}

public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
{
    public IReadOnlyList<OcrLine> Lines { get; } = lines;
}

public sealed class OcrEngine
{
    /// <summary>BCP-47 language (and script) to tesseract's data name.</summary>
    private static readonly Dictionary<string, string> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sr-Cyrl"] = "srp", ["sr-Latn"] = "srp_latn", ["sr"] = "srp", ["ru"] = "rus", ["uk"] = "ukr",
        ["bg"] = "bul", ["hr"] = "hrv", ["bs"] = "bos", ["en"] = "eng",
    };

    private static readonly Lazy<HashSet<string>> Installed = new(() =>
    {
        try
        {
            var output = Run("--list-langs");
            // the first line is a heading, the rest one language a line
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Skip(1).ToHashSet();
        }
        catch (System.ComponentModel.Win32Exception) { return []; } // tesseract is not installed
    });

    private readonly string _code;

    private OcrEngine(Language language, string code) => (RecognizerLanguage, _code) = (language, code);

    public static uint MaxImageDimension => 2600;

    public Language RecognizerLanguage { get; }

    private static string? Code(string tag)
    {
        var parts = tag.Split('-');
        string? code = parts.Length > 1 && Codes.TryGetValue(parts[0] + "-" + parts[1], out var c) ? c
            : Codes.GetValueOrDefault(parts[0]);
        return code is not null && Installed.Value.Contains(code) ? code : null;
    }

    public static bool IsLanguageSupported(Language language) => Code(language.LanguageTag) is not null;

    public static OcrEngine? TryCreateFromLanguage(Language language) =>
        Code(language.LanguageTag) is { } code ? new OcrEngine(language, code) : null;

    /// <summary>
    /// This stub tries only the current UI culture, whereas Windows goes through the user profile's
    /// language list and takes the first language it supports.
    /// </summary>
    public static OcrEngine? TryCreateFromUserProfileLanguages()
    {
        var tag = CultureInfo.CurrentUICulture.Name;
        return tag.Length == 0 ? null : TryCreateFromLanguage(new Language(tag));
    }

    public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
    {
        var image = Path.Combine(Path.GetTempPath(), $"sellavia-ocr-{Guid.NewGuid():N}.png");
        try
        {
            await File.WriteAllBytesAsync(image, BitmapEncoder.Encode(bitmap.Bitmap, BitmapEncoder.PngEncoderId));
            var text = Run(image, "stdout", "-l", _code);
            // Lines here carry only trimmed text, without the words, bounding boxes or text angle
            // that Windows reports, and blank lines are dropped.
            return new OcrResult([.. text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => new OcrLine(l))]);
        }
        finally { File.Delete(image); }
    }

    private static string Run(params string[] args)
    {
        var start = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        _ = error.Result;
        return output;
    }
}
