using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Sellavia.Content.Models;

/// <summary>
/// Reads a photo back as words by comparing its CLIP image embedding against an embedded vocabulary of labelled
/// concept vectors. The scores are turned into relative confidences and the top few that clear a floor are kept,
/// each with the vocabulary's flag for whether the concept is sensitive.
/// </summary>
public sealed class PhotoTagger: IDisposable
{
    /// CLIP image tower, 512-dimensional joint space: the same one ClipText lives in, so any concept vector can be
    /// compared against an image with a dot product.
    public const int Dimensions = 512;
    private const uint InputSize = 224;

    private static readonly float[] Mean = [0.48145467f, 0.4578275f, 0.40821072f];
    private static readonly float[] Std = [0.26862955f, 0.2613026f, 0.2757771f];

    /// The concept vocabulary, shipped as an embedded resource and loaded on first use.
    private static readonly Lazy<(string Label, bool Sensitive, float[] Vector)[]> Vocabulary = new(LoadVocabulary);

    private readonly InferenceSession _session;

    public PhotoTagger(byte[] model, int threads = 1)
    {
        using var options = new SessionOptions
        {
            IntraOpNumThreads = threads,
            InterOpNumThreads = 1,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        };
        _session = new InferenceSession(model, options);
    }

    /// Every concept the vocabulary describes, without their vectors.
    public static IReadOnlyList<string> Labels => Vocabulary.Value.Select(v => v.Label).ToList();

    /// The image's CLIP embedding and its most likely words, from a single decode of the image.
    public async Task<(float[] Embedding, List<PhotoTag> Tags)> TagAsync(byte[] image, int max = 5, float floor = 0.08f)
    {
        using Windows.Graphics.Imaging.SoftwareBitmap pixels = await Extract.Imaging.DecodeSquareAsync(image, InputSize);
        var embedding = Embed(Extract.Imaging.Pixels(pixels));
        return (embedding, Tags(embedding, max, floor));
    }

    /// The concepts the image is most likely showing - label, relative confidence, and whether the concept is marked
    /// sensitive. Confidence is a softmax over every concept's scaled similarity, so it is relative to the other
    /// concepts rather than an absolute score. Concepts below `floor` are dropped, and at most `max` are returned,
    /// most confident first.
    public static List<PhotoTag> Tags(float[] imageVector, int max = 5, float floor = 0.08f)
    {
        (string Label, bool Sensitive, float[] Vector)[] vocab = Vocabulary.Value;
        // Similarities are scaled by 100 before the softmax, so small cosine gaps become large
        // confidence gaps.
        var logits = vocab.Select(v => 100f * Vectors.Dot(imageVector, v.Vector)).ToArray();
        // Subtracting the largest logit keeps every exponent at or below zero, so Exp cannot
        // overflow; the top concept gets exp 1.
        float top = logits.Max(), sum = 0;
        var exp = logits.Select(l => MathF.Exp(l - top)).ToArray();
        foreach (float e in exp) sum += e;

        // Scores sum to 1 across the whole vocabulary, so with many concepts even the best may
        // fall under the floor and the list can come back empty.
        return [.. vocab.Select((v, i) => new PhotoTag(v.Label, exp[i] / sum, v.Sensitive))
            .Where(t => t.Score >= floor)
            .OrderByDescending(t => t.Score)
            .Take(max)];
    }

    /// CLIP's preprocessing: pixels arrive as raw 0-255, so scaling and normalisation happen here.
    private float[] Embed(byte[] bgra)
    {
        var pixels = new DenseTensor<float>([1, 3, (int)InputSize, (int)InputSize]);
        for (var y = 0; y < InputSize; y++)
            for (var x = 0; x < InputSize; x++)
            {
                // Each pixel is four bytes, so pixel (x, y) starts at 4 × (y × 224 + x); pixel (1,
                // 1) starts at byte 900.
                var o = 4 * ((y * InputSize) + x);
                // The pixels are blue-green-red-alpha; the model expects RGB planes.
                pixels[0, 0, y, x] = (bgra[o + 2] / 255f - Mean[0]) / Std[0];
                // Each channel is scaled to 0-1, then standardised with its own mean and
                // deviation; a raw 255 in red becomes about 1.93.
                pixels[0, 1, y, x] = (bgra[o + 1] / 255f - Mean[1]) / Std[1];
                pixels[0, 2, y, x] = (bgra[o + 0] / 255f - Mean[2]) / Std[2];
            }

        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = _session.Run(
        [
            NamedOnnxValue.CreateFromTensor("pixel_values", pixels),
        ]);
        var e = results.First(r => r.Name == "image_embeds").AsEnumerable<float>().ToArray();
        Vectors.Normalize(e);
        return e;
    }

    private static (string Label, bool Sensitive, float[] Vector)[] LoadVocabulary()
    {
        using Stream stream = typeof(PhotoTagger).Assembly.GetManifestResourceStream("Sellavia.Content.photo-vocab.json")
            ?? throw new InvalidOperationException("photo-vocab.json is not embedded");
        using JsonDocument json = JsonDocument.Parse(stream);
        return [.. json.RootElement.GetProperty("concepts").EnumerateArray().Select(c =>
        {
            var bytes = Convert.FromBase64String(c.GetProperty("vector").GetString()!);
            // The base64 text is raw floats in machine byte order; a trailing partial float is
            // left out of the vector but still copied by the byte count.
            var vector = new float[bytes.Length / sizeof(float)];
            Buffer.BlockCopy(bytes, 0, vector, 0, bytes.Length);
            return (c.GetProperty("label").GetString()!, c.GetProperty("sensitive").GetBoolean(), vector);
        })];
    }

    public void Dispose() => _session.Dispose();
}
