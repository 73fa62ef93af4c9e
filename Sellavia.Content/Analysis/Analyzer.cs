/*
 * Turns raw document or image bytes into a ContentResult that carries keywords, sensitivity
 * signals, references, tags and short text chunks with quantized embeddings. Both models are
 * optional: without the text embedder chunks are produced without vectors or not at all, and
 * without the photo tagger no tags or photo vector are produced. Documents go through text
 * extraction, and page images are tagged too when a tagger exists. Photos are tagged first, and
 * the tags decide whether OCR runs before the text is analysed. BenchmarkAsync times each
 * available model, and Dispose releases both.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Sellavia.Content.Extract;
using Sellavia.Content.Models;
using Sellavia.Content.Worker;

namespace Sellavia.Content.Analysis;

/// <summary>
/// Turns documents and photos into index-ready text, tags and embedded chunks.
/// </summary>
public sealed class Analyzer : IDisposable
{
    /// <summary>
    /// Upper bound on text-window chunks per document; name and tag chunks are added outside this
    /// limit.
    /// </summary>
    public const int MaxChunks = 4;
    private const int ChunkWords = 80;
    /// <summary>
    /// Only the first HeadChars characters of a window are stored in its chunk, but the whole
    /// window is embedded.
    /// </summary>
    private const int HeadChars = 160;

    /// <summary>
    /// Either model may be null, and every method checks for that before using it.
    /// </summary>
    public Analyzer(TextEmbedder? text, PhotoTagger? photos)
    {
        this.text = text;
        this.photos = photos;
    }

    private TextEmbedder? text;
    private PhotoTagger? photos;

    public async Task<ContentResult> DocumentAsync(byte[] bytes, string extension, string? name = null)
    {
        var extracted = await DocumentText.ReadAsync(bytes, extension);

        // Photographed pages (scans, whiteboards, book pages) carry their subject in the image, not in any text layer. Take the page images and tag them like photos.
        var pageTags = new Dictionary<string, PhotoTag>();
        // Tags from all pages are merged by label and keep the highest score seen. Sensitive tags
        // are never kept for documents.
        if (photos != null)
        {
            foreach (var page in extracted.PageImages)
                foreach (var t in (await photos.TagAsync(page, 5, 0.08f)).Tags.Where(t => !t.Sensitive))
                    if (!pageTags.TryGetValue(t.Label, out var held) || held.Score < t.Score) pageTags[t.Label] = t;
        }

        var result = FromText(extracted.Text, "document");
        var tags = pageTags.Values.OrderByDescending(t => t.Score).Take(5).ToList();

        // Name chunk first, then the text windows, then the page tags.
        var chunks = new List<Chunk>(NameChunk(name, extracted.Title));
        chunks.AddRange(result.Chunks);
        chunks.AddRange(TagChunk(tags, "pages showing"));
        // Page tags are reduced to the five best-scoring, and the chunk list from FromText is
        // replaced by the combined list.
        return result with { Title = extracted.Title, Pages = extracted.Pages, UsedOcr = extracted.UsedOcr, Tags = tags, Chunks = chunks };
    }

    private IEnumerable<Chunk> NameChunk(string? name, string title)
    {
        // Name and title are joined without blanks or case-insensitive duplicates, so a name
        // "Report" and a title "report" give just "Report".
        var label = string.Join(". ", new[] { name, title }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase));
        // No chunk when there is no embedder or the label is under four characters.
        if (text == null || label.Length < 4) yield break;
        yield return new Chunk(label, Vectors.Quantize(text.EmbedPassage(label)));
    }

    private IEnumerable<Chunk> TagChunk(List<PhotoTag> tags, string lead)
    {
        if (text == null || tags.Count == 0) yield break;
        var label = string.Join(", ", tags.Select(t => t.Label));
        // The stored text has a colon after the lead, as in "pages showing: a, b", while the
        // embedded text has none.
        yield return new Chunk($"{lead}: {label}", Vectors.Quantize(text.EmbedPassage($"{lead} {label}")));
    }

    public async Task<ContentResult> PhotoAsync(byte[] bytes, string extension)
    {
        var tags = new List<PhotoTag>();
        byte[]? vector = null;

        if (photos != null)
        {
            // These are the same top-5 and 0.08 arguments used for document pages.
            var tagged = await photos.TagAsync(bytes, 5, 0.08f);
            tags = tagged.Tags;
            vector = Vectors.Quantize(tagged.Embedding);
        }

        // Screenshots, whiteboards, scans: zero-shot photo tags are irrelevant, so run OCR whenever the image looks like documents or text.
        var docLike = tags.Any(t => TextLike.Contains(t.Label)) || (photos == null && extension.Equals("png", StringComparison.OrdinalIgnoreCase));
        var ocr = docLike ? await Ocr.ReadAsync(bytes) : "";

        var textResult = FromText(ocr, "photo");
        var sensitive = textResult.Sensitive.ToList();
        // A sensitive tag is flagged as "photo of <label>" and kept only at or above
        // SensitivePhotoFloor. A lower-scoring sensitive tag is dropped entirely, neither flagged
        // nor kept.
        sensitive.AddRange(tags.Where(t => t.Sensitive && t.Score >= SensitivePhotoFloor).Select(t => $"photo of {t.Label}"));
        var kept = tags.Where(t => !t.Sensitive || t.Score >= SensitivePhotoFloor).ToList();
        // UsedOcr is true only when OCR ran and returned some text.
        var result = textResult with { UsedOcr = ocr.Length > 0, Tags = kept };
        result.Chunks.AddRange(TagChunk(kept, "a photo showing"));
        result.PhotoVector = vector;
        result.TakenAt = await TakenAtAsync(bytes);
        result.Sensitive = sensitive;
        return result;
    }

    private ContentResult FromText(string content, string kind) => new()
    {
        Kind = kind,
        TextLength = content.Length,
        Keywords = Keywords.Top(content, 40),
        Chunks = Chunks(content),
        Sensitive = SensitiveSignals.Find(content),
        References = References.Find(content)
    };

    /// <summary>
    /// Splits on any whitespace and spreads up to MaxChunks windows of ChunkWords words evenly from
    /// the first window to the last.
    /// </summary>
    private List<Chunk> Chunks(string content)
    {
        var words = content.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return new List<Chunk>();

        // Spread windows across the document instead of keeping only its head, capped at MaxChunks.
        var windows = Math.Max(1, (int)Math.Ceiling(words.Length / (double)ChunkWords));
        var starts = Enumerable.Range(0, Math.Min(MaxChunks, windows))
                               .Select(i => (int)Math.Round(i * (windows - 1) / (double)Math.Max(1, Math.Min(MaxChunks, windows) - 1)))
                               .Distinct();

        var chunks = new List<Chunk>();
        foreach (var start in starts)
        {
            var window = string.Join(' ', words.Skip(start * ChunkWords).Take(ChunkWords));
            var stored = window.Length <= HeadChars ? window : window[..HeadChars];
            // Without an embedder the chunk keeps its text but has a null vector.
            chunks.Add(new Chunk(stored, text == null ? null : Vectors.Quantize(text.EmbedPassage(window))));
        }
        return chunks;
    }

    /// <summary>
    /// Exact, case-sensitive labels that mark an image as text-bearing and trigger OCR in
    /// PhotoAsync.
    /// </summary>
    private static readonly HashSet<string> TextLike = new()
    {
        "screenshot", "phone screenshot", "chat screenshot", "website", "code", "chart", "diagram", "slide", "spreadsheet",
        "document", "handwritten notes", "whiteboard", "book page", "math", "receipt", "invoice", "ticket", "menu",
        "poster", "id card", "passport", "driving licence", "bank card", "medical document", "prescription", "contract",
        "bank statement", "password"
    };

    /// <summary>
    /// Reads the System.Photo.DateTaken property through the Windows imaging decoder and returns it
    /// as UTC.
    /// </summary>
    private static async Task<DateTime?> TakenAtAsync(byte[] bytes)
    {
        try
        {
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            // The stream is rewound after writing so the decoder reads from the start.
            stream.Seek(0);
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            var props = await decoder.BitmapProperties.GetPropertiesAsync(new[] { "System.Photo.DateTaken" });
            if (props.TryGetValue("System.Photo.DateTaken", out var value)
                && value.Value is DateTimeOffset taken) return taken.UtcDateTime;
        }
        catch (Exception) { /* no metadata, unreadable to the decoder */ }
        return null;
    }

    const float SensitivePhotoFloor = 0.45f;

    /// <summary>
    /// Runs each model once to warm it up, then times the later passes.
    /// </summary>
    public async Task<BenchmarkResult> BenchmarkAsync()
    {
        // A model that is absent reports 0 ms, and its availability flag in the result is false.
        double passage = 0, photo = 0;
        if (text != null)
        {
            // A fixed sentence repeated 14 times, so the passage is longer than a single chunk
            // window.
            var sample = string.Join(' ', Enumerable.Repeat("Određeni integral, Njutn-Lajbnicova formula i smena promenljivih u zadacima sa ispita.", 14));
            text.EmbedPassage(sample);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (var i = 0; i < 5; i++) text.EmbedPassage(sample);
            passage = sw.Elapsed.TotalMilliseconds / 5;
        }
        if (photos != null)
        {
            var image = await SampleImageAsync();
            await photos.TagAsync(image, 5, 0.08f);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (var i = 0; i < 3; i++) await photos.TagAsync(image, 5, 0.08f);
            photo = sw.Elapsed.TotalMilliseconds / 3;
        }
        // Averages are rounded to one decimal place.
        return new BenchmarkResult(Math.Round(passage, 1), Math.Round(photo, 1), text != null, photos != null, null);
    }

    // A 1600x1200 gradient encoded as JPEG, standing in for a photograph.
    private static async Task<byte[]> SampleImageAsync()
    {
        const int w = 1600, h = 1200;
        // Four bytes per pixel in BGRA order, 7,680,000 bytes in all. Blue follows x, green
        // follows y, red is (x+y) mod 256 and alpha is opaque.
        var pixels = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = 4 * (y * w + x);
                pixels[i] = (byte)(x * 255 / w);
                pixels[i + 1] = (byte)(y * 255 / h);
                pixels[i + 2] = (byte)((x + y) % 256);
                pixels[i + 3] = 255;
            }
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, stream);
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, (uint)w, (uint)h, 96, 96, pixels);
        await encoder.FlushAsync();
        // The size is read after FlushAsync, once the encoder has written the whole JPEG, and the
        // stream is rewound before it is read back.
        var bytes = new byte[(int)stream.Size];
        stream.Seek(0);
        await stream.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, Windows.Storage.Streams.InputStreamOptions.None);
        return bytes;
    }

    /// <summary>
    /// Disposes whichever models were supplied. Null models are skipped.
    /// </summary>
    public void Dispose()
    {
        text?.Dispose();
        photos?.Dispose();
    }
}
