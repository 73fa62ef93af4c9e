using System.Buffers.Binary;
using System.Text.Json;

namespace Sellavia.Content.Worker;

/// <summary>
/// The worker's framing, the same both ways: a 4-byte little-endian length and a JSON header, then a
/// 4-byte length and the raw payload. Each message is flushed, so the other side never waits on a buffer.
/// </summary>
public static class Protocol
{
    /// <summary>The next message, or null when the stream ended before one began.</summary>
    public static (T, byte[])? Read<T>(Stream input)
    {
        var header = ReadBlock(input, allowEnd: true);
        if (header is null) return null;
        var payload = ReadBlock(input, allowEnd: false)!;
        return (JsonSerializer.Deserialize<T>(header)!, payload);
    }

    public static void Write<T>(Stream output, T value, byte[]? payload = null)
    {
        WriteBlock(output, JsonSerializer.SerializeToUtf8Bytes(value));
        WriteBlock(output, payload ?? []);
        output.Flush();
    }

    private static void WriteBlock(Stream output, byte[] data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, data.Length);
        output.Write(length);
        output.Write(data);
    }

    private static byte[]? ReadBlock(Stream input, bool allowEnd)
    {
        var length = new byte[4];
        var got = input.ReadAtLeast(length, 4, throwOnEndOfStream: false);
        if (got == 0 && allowEnd) return null;
        if (got < 4) throw new EndOfStreamException("message cut short");
        var data = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
        input.ReadExactly(data);
        return data;
    }
}
