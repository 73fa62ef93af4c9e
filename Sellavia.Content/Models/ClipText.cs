using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Sellavia.Content.Models;

/// <summary>
/// The text half of CLIP.
///
/// Type anything - "my dog on the beach" - and out comes a 512-dimensional vector that lives
/// in the same space as every image, so the two can be compared by a dot product. And because
/// it is a vector and not a keyword, it finds the right photo without a single word in common.
///
/// The tokenizer is the part people underestimate. It is not "split on spaces": it is
/// bytes -> BPE merges -> a fixed 77-token window closed with the end token. The vocabulary and
/// merge list are read from the tokenizer file the encoder shipped with, so this stays in
/// lock-step with the model it serves - mismatch them and every embedding is wrong, silently.
/// </summary>
public sealed partial class ClipText: IDisposable
{
    public const int Dimensions = 512;
    private const int MaxTokens = 77;
    private const int Start = 49406, End = 49407;

    /// GPT-2's printable rendering of all 256 bytes, so BPE never has to see "the word had an emoji".
    private static readonly string[] ByteToChar = BytesToUnicode();

    /// CLIP's pre-tokenizer, verbatim, including the special tokens and the digit-at-a-time rule.
    [GeneratedRegex(@"<\|startoftext\|>|<\|endoftext\|>|'s|'t|'re|'ve|'m|'ll|'d|[\p{L}]+|[\p{N}]|[^\s\p{L}\p{N}]+")]
    private static partial Regex Pieces();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    private readonly InferenceSession _session;
    private readonly Dictionary<string, int> _vocab;
    private readonly Dictionary<(string, string), int> _ranks;
    private readonly Dictionary<string, string[]> _cache = new(StringComparer.Ordinal);

    public ClipText(byte[] model, byte[] tokenizerJson)
    {
        // Single-threaded session; the options object can be disposed once the session is built.
        using var options = new SessionOptions
        {
            IntraOpNumThreads = 1,
            InterOpNumThreads = 1,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        };
        _session = new InferenceSession(model, options);

        using JsonDocument doc = JsonDocument.Parse(tokenizerJson);
        JsonElement bpe = doc.RootElement.GetProperty("model");
        _vocab = bpe.GetProperty("vocab").EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.GetInt32(), StringComparer.Ordinal);
        _ranks = [];
        var rank = 0;
        foreach (JsonElement merge in bpe.GetProperty("merges").EnumerateArray())
        {
            // Merges come either as two-element arrays or as "left right" strings; both become the
            // same pair key.
            string[] pair = merge.ValueKind == JsonValueKind.Array
                ? [merge[0].GetString()!, merge[1].GetString()!]
                : merge.GetString()!.Split(' ', 2);
            // Rank is the line position in the merge list, lower meaning merged earlier; a
            // repeated pair keeps its first rank while the counter still advances.
            _ranks.TryAdd((pair[0], pair[1]), rank++);
        }
    }

    /// The text's position in CLIP space. Unit length, ready for a dot product.
    public float[] Embed(string text)
    {
        int[] ids = Encode(text);
        var tokens = new DenseTensor<long>([1, ids.Length]);
        for (var i = 0; i < ids.Length; i++) tokens[0, i] = ids[i];

        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = _session.Run(
        [
            NamedOnnxValue.CreateFromTensor("input_ids", tokens),
        ]);
        var e = results.First(r => r.Name == "text_embeds").AsEnumerable<float>().ToArray();
        Vectors.Normalize(e);
        return e;
    }

    /// Text into CLIP's vocabulary: at most 77 tokens, starting token first, end token last.
    public int[] Encode(string text)
    {
        // Runs of whitespace collapse to one space and text is lowercased before matching, so "Dog
        // Beach" and "dog beach" encode identically.
        string normalized = Spaces().Replace(text.Normalize(NormalizationForm.FormC), " ")
            .ToLowerInvariant().Trim();

        // The starting token always comes first, so even empty text encodes to two ids, start then
        // end.
        var ids = new List<int> { Start };
        foreach (Match match in Pieces().Matches(normalized))
        {
            var word = string.Concat(Encoding.UTF8.GetBytes(match.Value).Select(b => ByteToChar[b]));
            foreach (string piece in Bpe(word))
            {
                // A piece missing from the vocabulary is encoded as the end token rather than
                // dropped.
                ids.Add(_vocab.TryGetValue(piece, out int id) ? id : End);
                // Stops at 76 ids so the closing end token still fits inside the 77-token window;
                // the outer check below ends the word loop as well.
                if (ids.Count >= MaxTokens - 1) break;
            }
            if (ids.Count >= MaxTokens - 1) break;
        }
        ids.Add(End);
        return ids.ToArray();
    }

    /// BPE: glue the two adjacent pieces the merge list ranks highest, until no pair is ranked.
    private string[] Bpe(string word)
    {
        if (_cache.TryGetValue(word, out var hit)) return hit;

        var pieces = new List<string>();
        var chars = StringInfo.GetTextElementEnumerator(word);
        while (chars.MoveNext()) pieces.Add((string)chars.Current);
        // Empty input yields no pieces, so nothing is added for it.
        if (pieces.Count == 0) return [];
        // The end-of-word marker is glued to the last piece so merges that only apply at a word's
        // end can match.
        pieces[^1] += "</w>";

        while (pieces.Count > 1)
        {
            var ranked = -1; var rank = int.MaxValue;
            for (var i = 0; i < pieces.Count - 1; i++)
                if (_ranks.TryGetValue((pieces[i], pieces[i + 1]), out int r) && r < rank) { ranked = i; rank = r; }
            if (ranked < 0) break;

            string left = pieces[ranked], right = pieces[ranked + 1];
            var merged = new List<string>(pieces.Count);
            for (var i = 0; i < pieces.Count; i++)
            {
                // Every non-overlapping occurrence of the chosen pair is merged in one pass, left
                // to right; the skip stops "aaa" from merging twice over one piece.
                if (i < pieces.Count - 1 && pieces[i] == left && pieces[i + 1] == right)
                {
                    merged.Add(left + right);
                    i++;
                }
                else merged.Add(pieces[i]);
            }
            pieces = merged;
        }
        var result = pieces.ToArray();
        // The cache stops growing at 10,000 words; later words are still encoded, just recomputed
        // each time.
        if (_cache.Count < 10_000) _cache[word] = result;
        return result;
    }

    /// GPT-2's byte-level BPE rendering: the 188 bytes that are already printable stay as themselves,
    /// and the other 68 are moved up to unused code points so every byte has exactly one printable form.
    private static string[] BytesToUnicode()
    {
        // 94 + 12 + 82 = 188 printable bytes keep their own code point; the loop below assigns the
        // remaining 68 to 256 through 323 in byte order.
        List<int> bytes = [.. Enumerable.Range(33, 94).Concat(Enumerable.Range(161, 12)).Concat(Enumerable.Range(174, 82))];
        List<int> chars = [.. bytes];
        var extra = 0;
        for (var b = 0; b < 256; b++)
            if (!bytes.Contains(b)) { bytes.Add(b); chars.Add(256 + extra++); }

        var map = new string[256];
        for (var i = 0; i < bytes.Count; i++) map[bytes[i]] = ((char)chars[i]).ToString();
        return map;
    }

    public void Dispose() => _session.Dispose();
}
