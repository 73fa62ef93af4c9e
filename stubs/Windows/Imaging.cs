// Stand-in for Windows.Graphics.Imaging as Sellavia.Content calls it (decode with EXIF orientation,
// scale, crop, BGRA pixels, JPEG/PNG encode, the photo's date taken); built only off Windows.
// The work is handed on to SkiaSharp and, for the date, MetadataExtractor.
using System.Runtime.InteropServices;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using SkiaSharp;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat { Bgra8 = 87 }
public enum BitmapAlphaMode { Premultiplied = 0, Ignore = 2 }
public enum BitmapInterpolationMode { NearestNeighbor = 0, Linear = 1, Cubic = 2, Fant = 3 }
public enum ExifOrientationMode { IgnoreExifOrientation = 0, RespectExifOrientation = 1 }
public enum ColorManagementMode { DoNotColorManage = 0, ColorManageToSRgb = 1 }

public struct BitmapBounds
{
    public uint X;
    public uint Y;
    public uint Width;
    public uint Height;
}

public sealed class BitmapTransform
{
    public uint ScaledWidth { get; set; }
    public uint ScaledHeight { get; set; }
    public BitmapInterpolationMode InterpolationMode { get; set; }
    public BitmapBounds Bounds { get; set; }
}

public sealed class BitmapTypedValue(object value)
{
    public object Value { get; } = value;
}

public sealed class BitmapPropertySet : Dictionary<string, BitmapTypedValue>;

public sealed class BitmapProperties
{
    private const string DateTaken = "System.Photo.DateTaken";
    private readonly byte[] _bytes;

    internal BitmapProperties(byte[] bytes) => _bytes = bytes;

    /// <summary>Only "System.Photo.DateTaken" is known here: the EXIF original date, read as local
    /// time the way Windows reads it.</summary>
    public Task<BitmapPropertySet> GetPropertiesAsync(IEnumerable<string> names)
    {
        var set = new BitmapPropertySet();
        if (names.Contains(DateTaken))
        {
            var exif = ImageMetadataReader.ReadMetadata(new MemoryStream(_bytes)).OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (exif is not null && exif.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var taken))
                set[DateTaken] = new BitmapTypedValue(new DateTimeOffset(DateTime.SpecifyKind(taken, DateTimeKind.Local)));
        }
        return Task.FromResult(set);
    }
}

public sealed class BitmapDecoder
{
    private readonly byte[] _bytes;
    private readonly SKEncodedOrigin _origin;
    private readonly int _width, _height;

    private BitmapDecoder(byte[] bytes)
    {
        _bytes = bytes;
        using var codec = SKCodec.Create(new MemoryStream(bytes)) ?? throw new ArgumentException("not an image the decoder reads");
        _origin = codec.EncodedOrigin;
        _width = codec.Info.Width;
        _height = codec.Info.Height;
        BitmapProperties = new BitmapProperties(bytes);
    }

    /// <summary>
    /// Unlike Windows, which reads any IRandomAccessStream, this stub accepts only an
    /// InMemoryRandomAccessStream and throws InvalidCastException for any other stream.
    /// </summary>
    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream) =>
        Task.FromResult(new BitmapDecoder(((InMemoryRandomAccessStream)stream).Rest()));

    private bool Turned => _origin >= SKEncodedOrigin.LeftTop;
    public uint OrientedPixelWidth => (uint)(Turned ? _height : _width);
    public uint OrientedPixelHeight => (uint)(Turned ? _width : _height);
    public BitmapProperties BitmapProperties { get; }

    /// <summary>
    /// The pixel format, alpha mode and color management arguments are ignored here: the result is
    /// always premultiplied BGRA8 without color management, whereas Windows converts to what is
    /// asked.
    /// </summary>
    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha,
        BitmapTransform transform, ExifOrientationMode exif, ColorManagementMode color)
    {
        var info = new SKImageInfo(_width, _height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var bitmap = SKBitmap.Decode(_bytes, info) ?? throw new ArgumentException("not an image the decoder reads");
        if (exif == ExifOrientationMode.RespectExifOrientation) bitmap = Orient(bitmap, _origin);

        int w = transform.ScaledWidth > 0 ? (int)transform.ScaledWidth : bitmap.Width;
        int h = transform.ScaledHeight > 0 ? (int)transform.ScaledHeight : bitmap.Height;
        if (w != bitmap.Width || h != bitmap.Height)
        {
            // Fant falls through to a Mitchell cubic here, while Windows applies its own Fant
            // filter.
            var sampling = transform.InterpolationMode switch
            {
                BitmapInterpolationMode.NearestNeighbor => new SKSamplingOptions(SKFilterMode.Nearest),
                BitmapInterpolationMode.Linear => new SKSamplingOptions(SKFilterMode.Linear),
                _ => new SKSamplingOptions(SKCubicResampler.Mitchell),
            };
            var scaled = bitmap.Resize(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul), sampling);
            bitmap.Dispose();
            bitmap = scaled;
        }

        var b = transform.Bounds;
        if (b.Width > 0 && b.Height > 0)
        {
            var crop = new SKBitmap(new SKImageInfo((int)b.Width, (int)b.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(crop)) canvas.DrawBitmap(bitmap, -b.X, -b.Y);
            bitmap.Dispose();
            bitmap = crop;
        }
        return Task.FromResult(new SoftwareBitmap(bitmap));
    }

    /// <summary>Redraws the pixels the way the EXIF origin says the camera was held.</summary>
    private static SKBitmap Orient(SKBitmap source, SKEncodedOrigin origin)
    {
        if (origin == SKEncodedOrigin.TopLeft) return source;
        float w = source.Width, h = source.Height;
        var matrix = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
            _ => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
        };
        bool turned = origin >= SKEncodedOrigin.LeftTop;
        var oriented = new SKBitmap(new SKImageInfo(turned ? source.Height : source.Width, turned ? source.Width : source.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(oriented))
        {
            canvas.SetMatrix(matrix);
            canvas.DrawBitmap(source, 0, 0);
        }
        source.Dispose();
        return oriented;
    }
}

/// <summary>Decoded pixels, always BGRA8 here.</summary>
public sealed class SoftwareBitmap : IDisposable
{
    internal SKBitmap Bitmap { get; }

    internal SoftwareBitmap(SKBitmap bitmap) => Bitmap = bitmap;

    public int PixelWidth => Bitmap.Width;
    public int PixelHeight => Bitmap.Height;

    /// <summary>
    /// The buffer must be an ArrayBuffer in this stub, while Windows takes any IBuffer.
    /// </summary>
    public void CopyToBuffer(IBuffer buffer)
    {
        var target = (ArrayBuffer)buffer;
        Marshal.Copy(Bitmap.GetPixels(), target.Array, 0, Math.Min(target.Array.Length, Bitmap.ByteCount));
    }

    public void Dispose() => Bitmap.Dispose();
}

public sealed class BitmapEncoder
{
    public static Guid JpegEncoderId { get; } = new("1a34f5c1-4a5a-46dc-b644-1f4567e7a676");
    public static Guid PngEncoderId { get; } = new("27949969-876a-41d7-9447-568f6a35a4dc");

    private readonly Guid _format;
    private readonly InMemoryRandomAccessStream _stream;
    private SKBitmap? _pixels;

    private BitmapEncoder(Guid format, InMemoryRandomAccessStream stream) => (_format, _stream) = (format, stream);

    public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream) =>
        Task.FromResult(new BitmapEncoder(encoderId, (InMemoryRandomAccessStream)stream));

    /// <summary>
    /// The pixel format and DPI are ignored in this stub, whereas Windows writes the given DPI into
    /// the encoded image.
    /// </summary>
    public void SetPixelData(BitmapPixelFormat format, BitmapAlphaMode alpha, uint width, uint height, double dpiX, double dpiY, byte[] pixels)
    {
        var alphaType = alpha == BitmapAlphaMode.Ignore ? SKAlphaType.Opaque : SKAlphaType.Premul;
        _pixels = new SKBitmap(new SKImageInfo((int)width, (int)height, SKColorType.Bgra8888, alphaType));
        Marshal.Copy(pixels, 0, _pixels.GetPixels(), Math.Min(pixels.Length, _pixels.ByteCount));
    }

    internal static byte[] Encode(SKBitmap bitmap, Guid format)
    {
        // JPEG quality is fixed at 90 in this stub, whereas Windows lets the caller set it through
        // encoder options.
        using var data = bitmap.Encode(format == JpegEncoderId ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    public Task FlushAsync()
    {
        if (_pixels is null) throw new InvalidOperationException("no pixels were set");
        _stream.Data.Write(Encode(_pixels, _format));
        return Task.CompletedTask;
    }
}
