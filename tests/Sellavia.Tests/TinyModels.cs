using System.Text;
using System.Text.Json;

namespace Sellavia.Tests;

/// <summary>
/// Tiny ONNX models with the shapes of the real ones, written as protobuf here so no binary ships:
/// an e5-shaped text encoder (each token id picks one basis direction), a CLIP-shaped image tower (the
/// mean red of the image points along one basis direction) and a tiny Unigram tokenizer.json.
/// </summary>
internal static class TinyModels
{
    /// <summary>Pieces of the test tokenizer after the four special tokens.</summary>
    public static readonly string[] Words = ["▁invoice", "▁passage", "▁query", "▁:", "▁total", "▁due", "▁cat", "▁a", "▁photo", "▁the", "▁of", "▁in", "vo", "ice", "▁"];

    /// <summary>The basis direction the image model maps red to: "document" in the photo vocabulary.</summary>
    public const int RedDirection = 9;

    public static byte[] TokenizerJson()
    {
        var vocab = new List<object[]> { new object[] { "<s>", 0.0 }, new object[] { "<pad>", 0.0 }, new object[] { "</s>", 0.0 }, new object[] { "<unk>", 0.0 } };
        vocab.AddRange(Words.Select((w, i) => new object[] { w, -1.0 - i * 0.1 }));
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            normalizer = new { type = "Sequence", normalizers = new object[] { new { type = "Precompiled" }, new { type = "Lowercase" } } },
            pre_tokenizer = new { type = "Sequence", pretokenizers = new object[] { new { type = "WhitespaceSplit" }, new { type = "Metaspace", replacement = "▁", prepend_scheme = "always", split = true } } },
            post_processor = new
            {
                type = "TemplateProcessing",
                single = new object[] { new { SpecialToken = new { id = "<s>", type_id = 0 } }, new { Sequence = new { id = "A", type_id = 0 } }, new { SpecialToken = new { id = "</s>", type_id = 0 } } },
                special_tokens = new Dictionary<string, object> { ["<s>"] = new { id = "<s>", ids = new[] { 0 } }, ["</s>"] = new { id = "</s>", ids = new[] { 2 } } },
            },
            model = new { type = "Unigram", unk_id = 3, vocab },
        });
    }

    /// <summary>input_ids, attention_mask -> last_hidden_state [1, n, 384]: row i of the table is basis
    /// vector i, and zero for the special tokens and the task prefixes, so only the text's words count.</summary>
    public static byte[] TextEncoder()
    {
        int rows = 4 + Words.Length;
        var table = new float[rows * 384];
        string[] silent = ["▁passage", "▁query", "▁:", "▁"];
        for (var i = 4; i < rows; i++) if (!silent.Contains(Words[i - 4])) table[i * 384 + i] = 1;
        return Model(
            [Input("input_ids", 7, 1, -1), Input("attention_mask", 7, 1, -1)],
            [Input("last_hidden_state", 1, 1, -1, 384)],
            [Tensor("table", [rows, 384], table)],
            [Node("Gather", ["table", "input_ids"], ["last_hidden_state"])]);
    }

    /// <summary>pixel_values [1, 3, 224, 224] -> image_embeds [1, 512]: the mean of the red plane along <see cref="RedDirection"/>.</summary>
    public static byte[] ImageTower()
    {
        var w = new float[3 * 512];
        w[RedDirection] = 1;
        return Model(
            [Input("pixel_values", 1, 1, 3, 224, 224)],
            [Input("image_embeds", 1, 1, 512)],
            [Tensor("w", [3, 512], w)],
            [Node("ReduceMean", ["pixel_values"], ["mean"], ("axes", [2, 3]), ("keepdims", [0])), Node("MatMul", ["mean", "w"], ["image_embeds"])]);
    }

    /// <summary>CLIP-shaped text tower: input_ids -> text_embeds [1, 512], the mean of basis row (id mod 512) a token.</summary>
    public static byte[] ClipTextTower()
    {
        var table = new float[512 * 512];
        for (var i = 0; i < 512; i++) table[i * 512 + i] = 1;
        return Model(
            [Input("input_ids", 7, 1, -1)],
            [Input("text_embeds", 1, 1, 512)],
            [Tensor("table", [512, 512], table), Tensor("size", [], new long[] { 512 })],
            [Node("Mod", ["input_ids", "size"], ["row"]), Node("Gather", ["table", "row"], ["rows"]),
             Node("ReduceMean", ["rows"], ["text_embeds"], ("axes", [1]), ("keepdims", [0]))]);
    }

    /// <summary>A byte-level BPE tokenizer.json in CLIP's form: letters, "cat" built by two merges.</summary>
    public static byte[] ClipTokenizerJson()
    {
        var vocab = new Dictionary<string, int>();
        foreach (var c in "abcdefghijklmnopqrstuvwxyz") vocab[c.ToString()] = vocab.Count;
        foreach (var c in "abcdefghijklmnopqrstuvwxyz") vocab[c + "</w>"] = vocab.Count;
        vocab["ca"] = vocab.Count;
        vocab["cat</w>"] = vocab.Count;
        return JsonSerializer.SerializeToUtf8Bytes(new { model = new { type = "BPE", vocab, merges = new[] { "c a", "ca t</w>" } } });
    }

    // ---- a few ONNX protobuf messages, enough for these graphs ----

    private static byte[] Model(byte[][] inputs, byte[][] outputs, byte[][] initializers, byte[][] nodes)
    {
        var graph = new Proto();
        foreach (var n in nodes) graph.Bytes(1, n);
        graph.Text(2, "tiny");
        foreach (var t in initializers) graph.Bytes(5, t);
        foreach (var i in inputs) graph.Bytes(11, i);
        foreach (var o in outputs) graph.Bytes(12, o);
        return new Proto().Int(1, 8).Bytes(8, new Proto().Text(1, "").Int(2, 13).ToArray()).Bytes(7, graph.ToArray()).ToArray();
    }

    private static byte[] Node(string op, string[] inputs, string[] outputs, params (string Name, long[] Ints)[] attributes)
    {
        var node = new Proto();
        foreach (var i in inputs) node.Text(1, i);
        foreach (var o in outputs) node.Text(2, o);
        node.Text(4, op);
        foreach (var (name, ints) in attributes)
        {
            var a = new Proto().Text(1, name);
            // one value is an INT attribute, several an INTS one
            if (name == "keepdims") a.Int(3, ints[0]).Int(20, 2);
            else { foreach (var v in ints) a.Int(8, v); a.Int(20, 7); }
            node.Bytes(5, a.ToArray());
        }
        return node.ToArray();
    }

    /// <summary>A float (type 1) or int64 (type 7) initializer.</summary>
    private static byte[] Tensor(string name, long[] dims, Array values)
    {
        var t = new Proto();
        foreach (var d in dims) t.Int(1, d);
        var raw = new byte[Buffer.ByteLength(values)];
        Buffer.BlockCopy(values, 0, raw, 0, raw.Length);
        return t.Int(2, values is long[] ? 7 : 1).Text(8, name).Bytes(9, raw).ToArray();
    }

    /// <summary>A tensor value info; a dimension of -1 is left symbolic.</summary>
    private static byte[] Input(string name, int elemType, params long[] dims)
    {
        var shape = new Proto();
        var k = 0;
        foreach (var d in dims)
            shape.Bytes(1, d >= 0 ? new Proto().Int(1, d).ToArray() : new Proto().Text(2, $"n{k++}").ToArray());
        var tensor = new Proto().Int(1, elemType).Bytes(2, shape.ToArray());
        return new Proto().Text(1, name).Bytes(2, new Proto().Bytes(1, tensor.ToArray()).ToArray()).ToArray();
    }

    private sealed class Proto
    {
        private readonly MemoryStream _out = new();

        private void Varint(ulong v)
        {
            while (v >= 0x80) { _out.WriteByte((byte)(v | 0x80)); v >>= 7; }
            _out.WriteByte((byte)v);
        }

        public Proto Int(int field, long value) { Varint((ulong)(field << 3)); Varint((ulong)value); return this; }
        public Proto Bytes(int field, byte[] value) { Varint((ulong)(field << 3 | 2)); Varint((ulong)value.Length); _out.Write(value); return this; }
        public Proto Text(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));
        public byte[] ToArray() => _out.ToArray();
    }
}
