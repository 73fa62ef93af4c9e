// Stand-in for the Windows Runtime buffers and in-memory streams (Windows.Storage.Streams and the
// AsBuffer extension) that Sellavia.Content calls; built only off Windows. A buffer wraps the
// caller's own array, so reads into it and CopyToBuffer land in that array as on Windows.
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    internal sealed class ArrayBuffer(byte[] array) : IBuffer
    {
        public byte[] Array { get; } = array;
        public uint Capacity => (uint)Array.Length;
        public uint Length { get; set; } = (uint)array.Length;
    }

    public enum InputStreamOptions { None = 0, Partial = 1, ReadAhead = 2 }

    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        void Seek(ulong position);
        Task<uint> WriteAsync(IBuffer buffer);
        Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal MemoryStream Data { get; } = new();

        public ulong Size => (ulong)Data.Length;

        public void Seek(ulong position) => Data.Position = (long)position;

        public Task<uint> WriteAsync(IBuffer buffer)
        {
            var source = (ArrayBuffer)buffer;
            Data.Write(source.Array, 0, (int)source.Length);
            return Task.FromResult(source.Length);
        }

        public Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            var target = (ArrayBuffer)buffer;
            var read = Data.Read(target.Array, 0, (int)Math.Min(count, target.Capacity));
            target.Length = (uint)read;
            return Task.FromResult<IBuffer>(target);
        }

        /// <summary>The bytes from the current position to the end, as a decoder reads them.</summary>
        internal byte[] Rest() => Data.ToArray()[(int)Data.Position..];

        public void Dispose() => Data.Dispose();
    }
}
