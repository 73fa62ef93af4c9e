using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Sellavia.Content.Models;

/// <summary>
/// The sentence-transformer end of the pipeline: turns query and note text into a vector the index can compare.
/// It runs an ONNX encoder session on CPU with the tokenizer that `UnigramTokenizer` reads out of `tokenizer.json`.
/// Queries and passages get their own task prefixes; the token states are pooled and scaled to unit length.
/// </summary>
public sealed class TextEmbedder: IDisposable
{
    /// The hidden size the encoder emits and the index stores.
    public const int Dimensions = 384;
    private const int MaxTokens = 128;

    private readonly InferenceSession _session;
    private readonly UnigramTokenizer _tokenizer;
    private readonly bool _wantsTypeIds;

    public TextEmbedder(byte[] model, byte[] tokenizerJson, int threads = 1)
    {
        using var options = new SessionOptions
        {
            IntraOpNumThreads = threads,
            InterOpNumThreads = 1,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        };
        _session = new InferenceSession(model, options);
        _tokenizer = UnigramTokenizer.Load(tokenizerJson);
        // Token type ids are sent only when the model declares that input, so encoders with and
        // without it both run.
        _wantsTypeIds = _session.InputMetadata.ContainsKey("token_type_ids");
    }

    /// Embeds the text of a search query, with the query task prefix.
    public float[] EmbedQuery(string query) => Embed("query: " + query);

    /// Embeds the text of a note, with the passage task prefix.
    public float[] EmbedPassage(string text) => Embed("passage: " + text);

    private float[] Embed(string text)
    {
        // The tokenizer caps the sequence at 128 tokens; longer notes are embedded from their
        // opening only.
        int[] ids = _tokenizer.Encode(text, MaxTokens);
        int tokenized = ids.Length;

        var tokens = new DenseTensor<long>([1, tokenized]);
        var mask = new DenseTensor<long>([1, tokenized]);
        for (var i = 0; i < tokenized; i++)
        {
            tokens[0, i] = ids[i];
            // Every position is real text, because only one sequence is sent and none is padded.
            mask[0, i] = 1;
        }

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input_ids", tokens),
            NamedOnnxValue.CreateFromTensor("attention_mask", mask),
        };
        // The type-id tensor is left all zeros, marking every token as segment one.
        if (_wantsTypeIds) inputs.Add(NamedOnnxValue.CreateFromTensor("token_type_ids", new DenseTensor<long>([1, tokenized])));

        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = _session.Run(inputs);
        Tensor<float> hidden = results.First(r => r.Name == "last_hidden_state").AsTensor<float>();

        // Mean pooling: the token states are summed and then scaled to unit length, which makes dividing by the count unnecessary.
        var vector = new float[Dimensions];
        // Sums over every token including special ones; since the mask is all ones, this matches a
        // masked mean after normalising.
        for (var token = 0; token < tokenized; token++)
        {
            for (var d = 0; d < Dimensions; d++) vector[d] += hidden[0, token, d];
        }

        Vectors.Normalize(vector);
        return vector;
    }

    public void Dispose() => _session.Dispose();
}
