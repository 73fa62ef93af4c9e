namespace Sellavia.Content.Models;

/// <summary>Unit vectors and their one-byte-a-dimension form for the index.</summary>
public static class Vectors
{
    /// <summary>Scales the vector in place to unit length; a zero vector stays zero.</summary>
    public static void Normalize(float[] v)
    {
        var length = MathF.Sqrt(Dot(v, v));
        if (length == 0) return;
        for (var i = 0; i < v.Length; i++) v[i] /= length;
    }

    public static float Dot(float[] a, float[] b)
    {
        float sum = 0;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++) sum += a[i] * b[i];
        return sum;
    }

    /// <summary>Each component of a unit vector, -1..1, as one byte 0..255.</summary>
    public static byte[] Quantize(float[] v) =>
        [.. v.Select(x => (byte)Math.Clamp(MathF.Round((x + 1f) * 127.5f), 0, 255))];

    /// <summary>The inverse of <see cref="Quantize"/>, within half a step.</summary>
    public static float[] Dequantize(byte[] q) => [.. q.Select(b => b / 127.5f - 1f)];
}
