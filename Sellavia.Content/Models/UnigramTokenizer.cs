using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sellavia.Content.Models;

/// <summary>
/// The Unigram (SentencePiece) tokenizer of a Hugging Face tokenizer.json: the file's normalizer and
/// metaspace pre-tokenizer, then for each word the segmentation whose pieces' scores sum highest,
/// framed by the start and end ids the file's post-processor names.
/// </summary>
public sealed class UnigramTokenizer
{
    /// <summary>How far below the lowest piece an unknown character scores, as the reference does.</summary>
    private const double UnknownPenalty = 10;

    private readonly Dictionary<string, (int Id, double Score)> _pieces = new(StringComparer.Ordinal);
    private int _longest;
    private double _unknownScore;
    private int _unknown, _start = -1, _end = -1;
    private JsonElement _normalizer, _preTokenizer;

    public static UnigramTokenizer Load(byte[] tokenizerJson)
    {
        var root = JsonDocument.Parse(tokenizerJson).RootElement;
        var model = root.GetProperty("model");
        var t = new UnigramTokenizer();
        var id = 0;
        foreach (var entry in model.GetProperty("vocab").EnumerateArray())
        {
            var piece = entry[0].GetString()!;
            t._pieces.TryAdd(piece, (id++, entry[1].GetDouble()));
            t._longest = Math.Max(t._longest, piece.Length);
        }
        t._unknown = model.TryGetProperty("unk_id", out var unk) && unk.ValueKind == JsonValueKind.Number ? unk.GetInt32() : 0;
        t._unknownScore = t._pieces.Values.Select(p => p.Score).DefaultIfEmpty(0).Min() - UnknownPenalty;
        t._normalizer = root.TryGetProperty("normalizer", out var n) ? n.Clone() : default;
        t._preTokenizer = root.TryGetProperty("pre_tokenizer", out var p) ? p.Clone() : default;
        if (root.TryGetProperty("post_processor", out var post) && post.ValueKind == JsonValueKind.Object)
            (t._start, t._end) = Frame(post);
        return t;
    }

    /// <summary>The special tokens around the sequence in a TemplateProcessing "single" template,
    /// or the first and second special tokens of a RobertaProcessing or BertProcessing.</summary>
    private static (int Start, int End) Frame(JsonElement post)
    {
        if (post.TryGetProperty("single", out var single))
        {
            int start = -1, end = -1;
            var seenSequence = false;
            foreach (var item in single.EnumerateArray())
            {
                if (item.TryGetProperty("Sequence", out _)) { seenSequence = true; continue; }
                if (!item.TryGetProperty("SpecialToken", out var special)) continue;
                var ids = post.GetProperty("special_tokens").GetProperty(special.GetProperty("id").GetString()!).GetProperty("ids");
                if (seenSequence) end = ids[0].GetInt32(); else start = ids[0].GetInt32();
            }
            return (start, end);
        }
        if (post.TryGetProperty("cls", out var cls) && post.TryGetProperty("sep", out var sep))
            return (cls[1].GetInt32(), sep[1].GetInt32());
        return (-1, -1);
    }

    /// <summary>At most <paramref name="maxTokens"/> ids, the end id kept last when the text is cut.</summary>
    public int[] Encode(string text, int maxTokens)
    {
        // room for the end id, which always closes the sequence
        var room = maxTokens - (_end >= 0 ? 1 : 0);
        var ids = new List<int>();
        if (_start >= 0) ids.Add(_start);
        foreach (var word in PreTokenize(Normalize(_normalizer, text)))
        {
            ids.AddRange(Segment(word));
            if (ids.Count >= room) break;
        }
        if (ids.Count > room) ids.RemoveRange(room, ids.Count - room);
        if (_end >= 0) ids.Add(_end);
        return [.. ids];
    }

    private static string Normalize(JsonElement n, string text)
    {
        if (n.ValueKind != JsonValueKind.Object) return text;
        return n.GetProperty("type").GetString() switch
        {
            "Sequence" => n.GetProperty("normalizers").EnumerateArray().Aggregate(text, (s, inner) => Normalize(inner, s)),
            // the precompiled character map is SentencePiece's NFKC table
            "Precompiled" or "NFKC" => text.Normalize(NormalizationForm.FormKC),
            "NFC" => text.Normalize(NormalizationForm.FormC),
            "NFD" => text.Normalize(NormalizationForm.FormD),
            "NFKD" => text.Normalize(NormalizationForm.FormKD),
            "Lowercase" => text.ToLowerInvariant(),
            "Strip" => text.Trim(),
            "Replace" => Replace(n, text),
            _ => text,
        };
    }

    private static string Replace(JsonElement n, string text)
    {
        var pattern = n.GetProperty("pattern");
        var content = n.GetProperty("content").GetString()!;
        return pattern.TryGetProperty("Regex", out var regex)
            ? Regex.Replace(text, regex.GetString()!, content)
            : text.Replace(pattern.GetProperty("String").GetString()!, content);
    }

    private IEnumerable<string> PreTokenize(string text) => Apply(_preTokenizer, [text]).Where(w => w.Length > 0);

    private static IEnumerable<string> Apply(JsonElement p, IEnumerable<string> words)
    {
        if (p.ValueKind != JsonValueKind.Object) return words;
        switch (p.GetProperty("type").GetString())
        {
            case "Sequence":
                return p.GetProperty("pretokenizers").EnumerateArray().Aggregate(words, (w, inner) => Apply(inner, w));
            case "WhitespaceSplit":
                return words.SelectMany(w => w.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            case "Metaspace":
                var mark = p.TryGetProperty("replacement", out var r) ? r.GetString()! : "\u2581";
                var prepend = p.TryGetProperty("prepend_scheme", out var scheme) ? scheme.GetString() != "never"
                    : !p.TryGetProperty("add_prefix_space", out var add) || add.GetBoolean();
                var split = !p.TryGetProperty("split", out var s) || s.GetBoolean();
                return words.SelectMany(w =>
                {
                    var m = w.Replace(" ", mark);
                    if (prepend && !m.StartsWith(mark, StringComparison.Ordinal)) m = mark + m;
                    // each piece starts at a mark, so the mark stays with the word after it
                    return split ? Regex.Split(m, $"(?={Regex.Escape(mark)})") : [m];
                });
            default:
                return words;
        }
    }

    /// <summary>Viterbi over the word: best[i] is the highest total score of any segmentation of the
    /// first i characters; a character no piece covers becomes the unknown id, and unknowns in a row fuse.</summary>
    private IEnumerable<int> Segment(string word)
    {
        var best = new double[word.Length + 1];
        var from = new int[word.Length + 1];
        var ids = new int[word.Length + 1];
        Array.Fill(best, double.NegativeInfinity);
        best[0] = 0;
        for (var i = 0; i < word.Length; i++)
        {
            if (double.IsNegativeInfinity(best[i]) || char.IsLowSurrogate(word[i])) continue;
            var covered = false;
            for (var len = 1; len <= _longest && i + len <= word.Length; len++)
            {
                if (i + len < word.Length && char.IsLowSurrogate(word[i + len])) continue;
                if (!_pieces.TryGetValue(word.Substring(i, len), out var piece)) continue;
                covered = true;
                if (best[i] + piece.Score > best[i + len]) (best[i + len], from[i + len], ids[i + len]) = (best[i] + piece.Score, i, piece.Id);
            }
            if (covered) continue;
            var step = char.IsHighSurrogate(word[i]) && i + 1 < word.Length ? 2 : 1;
            if (best[i] + _unknownScore > best[i + step]) (best[i + step], from[i + step], ids[i + step]) = (best[i] + _unknownScore, i, _unknown);
        }
        var result = new List<int>();
        for (var at = word.Length; at > 0; at = from[at])
            if (!(ids[at] == _unknown && result.Count > 0 && result[^1] == _unknown)) result.Add(ids[at]);
        result.Reverse();
        return result;
    }
}
