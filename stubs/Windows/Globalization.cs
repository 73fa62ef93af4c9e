// Stand-in for Windows.Globalization.Language, as Sellavia.Content's OCR names its languages;
// built only off Windows.
namespace Windows.Globalization;

public sealed class Language(string languageTag)
{
    public string LanguageTag { get; } = languageTag;
}
