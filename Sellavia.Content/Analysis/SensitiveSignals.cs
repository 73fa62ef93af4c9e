/*
 * Reports which categories of sensitive content appear in a text, and never the matched values.
 * Find runs six independent checks in a fixed order and returns a category label at most once
 * each. Several checks pair a regex with a validator: mod 11 for the 13-digit number, Luhn for
 * cards, and ISO 13616 mod 97 for IBANs. This cuts down on random digit runs being counted.
 * Everything is static and stateless.
 */
using System.Numerics;
using System.Text.RegularExpressions;
namespace Sellavia.Content.Analysis;

/// <summary>
/// Deterministic signals that a file is sensitive. Categories, never values:
/// the matched text is discarded, only that a category appeared is kept.
/// Phones and e-mail addresses are deliberately NOT here.
/// </summary>
public static partial class SensitiveSignals
{
    /// <summary>
    /// These strings are the labels returned by Find.
    /// </summary>
    public const string PersonalId = "personal id number";
    public const string Card = "payment card number";
    public const string Account = "bank account number";
    public const string IdentityPaper = "identity document";
    public const string Medical = "medical record";
    public const string Credentials = "passwords or keys";

    public static List<string> Find(string text)
    {
        var found = new List<string>();

        // Any stops at the first candidate that passes. A 13-digit run also fits CardLike, so one
        // number can add both PersonalId and Card.
        if (Thirteen().Matches(text).Any(m => IsJmbg(m.Value))) found.Add(PersonalId);
        if (CardLike().Matches(text).Any(m => Luhn(m.Value))) found.Add(Card);
        if (IbanLike().Matches(text).Any(m => IbanValid(m.Value))) found.Add(Account);
        if (IdentityWords().IsMatch(text)) found.Add(IdentityPaper);
        // Repeated codes count separately, so "A01.1 A01.1" alone reaches the threshold of two.
        if (MedicalWords().IsMatch(text) || Icd10().Matches(text).Count >= 2) found.Add(Medical);
        if (CredentialWords().IsMatch(text)) found.Add(Credentials);

        return found;
    }

    // ---- checks: cheap structure first, digit normalization before ---------

    internal static bool IsJmbg(string s)
    {
        // Digits 1–2 must form a day from 1 to 31 and digits 3–4 a month from 1 to 12. Days are
        // not checked against the month.
        if (s.Length != 13 || !s.All(char.IsAsciiDigit)) return false;
        int[] d = s.Select(c => c - '0').ToArray();
        int day = d[0] * 10 + d[1], month = d[2] * 10 + d[3];
        if (day is < 1 or > 31 || month is < 1 or > 12) return false;
        int[] w = { 7, 6, 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 };
        // Because % binds before the subtraction, this computes 11 minus (sum mod 11). A sum of
        // 100 gives 100 mod 11 = 1 and rest 10, which maps to 0. A remainder of 0 gives 11, which
        // also maps to 0.
        int rest = 11 - w.Select((x, i) => x * d[i]).Sum() % 11;
        return (rest > 9 ? 0 : rest) == d[12];
    }

    internal static bool Luhn(string s)
    {
        // Spaces and hyphens from CardLike are dropped. The number must have 13–19 digits and a
        // leading digit from 2 to 6.
        int[] d = s.Where(char.IsAsciiDigit).Select(c => c - '0').ToArray();
        if (d.Length is < 13 or > 19 || d[0] is < 2 or > 6) return false;
        int sum = 0;
        for (int i = 0; i < d.Length; i++)
        {
            int v = d[^(i + 1)];
            // Counting from the right, every second digit is doubled and reduced by 9 when above
            // 9. For 4111 1111 1111 1111, the seven doubled 1s give 14 and the doubled 4 gives 8.
            // The eight undoubled 1s add 8, for a total of 30, which passes.
            if (i % 2 == 1) v = v * 2 > 9 ? v * 2 - 9 : v * 2;
            sum += v;
        }
        return sum % 10 == 0;
    }

    internal static bool IbanValid(string s)
    {
        string t = s.Replace(" ", "").ToUpperInvariant();
        if (t.Length is < 15 or > 34) return false;
        string moved = t[4..] + t[..4];
        // The country code and check digits move to the end, and letters become numbers from A=10
        // to Z=35, so "GB" becomes "1611". IbanLike only passes letters, digits and spaces, so the
        // parse sees only digits.
        var digits = string.Concat(moved.Select(c => char.IsAsciiLetter(c) ? (c - 'A' + 10).ToString() : c.ToString()));
        return BigInteger.Parse(digits) % 97 == 1;
    }

    [GeneratedRegex(@"(?<!\d)\d{13}(?!\d)")]
    private static partial Regex Thirteen();

    /// <summary>
    /// Allows one optional space or hyphen between digits, as in "4111-1111-1111-1111".
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(?:\d[ -]?){12,18}\d(?!\d)")]
    private static partial Regex CardLike();

    /// <summary>
    /// Without IgnoreCase, IBANs written in lowercase are not found.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]{4}){2,7}(?: ?[A-Z0-9]{1,4})?\b")]
    private static partial Regex IbanLike();

    [GeneratedRegex(@"\b(passport|pasoš|pasos|пасош|lična karta|licna karta|лична карта|identity card|id card|vozačka dozvola|возачка дозвола|driving licen[cs]e|jmbg|јмбг)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex IdentityWords();

    [GeneratedRegex(@"\b(diagnos[ie]s|dijagnoza|дијагноза|anamneza|анамнеза|patient|pacijent|пацијент|lekarski izveštaj|лекарски извештај|medical report|otpusna lista|отпусна листа|laboratorijski nalaz|лабораторијски налаз)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex MedicalWords();

    /// <summary>
    /// Matches a letter other than U, two digits, a dot and one digit, such as "J45.0".
    /// </summary>
    [GeneratedRegex(@"\b[A-TV-Z]\d{2}\.\d\b")] // ICD-10, require >= 2
    private static partial Regex Icd10();

    /// <summary>
    /// A keyword counts only when followed by ":" or "=", so "password: x" matches but "forgot
    /// password" does not.
    /// </summary>
    [GeneratedRegex(@"(-----BEGIN [A-Z ]*PRIVATE KEY-----|\b(password|lozinka|лозинка|passphrase|seed phrase|recovery (code|phrase|kit)|backup codes?|private key|api[_ ]key|secret key)\b\s*[:=])",
        RegexOptions.IgnoreCase)]
    private static partial Regex CredentialWords();
}
