using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Sellavia.Content.Extract;

/// Decoding through the Windows imaging stack: HEIC, DNG and raw formats come along where the OS
/// bundles that codec, not for us to ship or license.
public static class Imaging
{
    public static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "heic", "heif", "bmp", "gif", "tif", "tiff", "webp", "dng",
    };

    public static async Task<SoftwareBitmap> DecodeAsync(byte[] bytes, uint maxSide)
    {
        using var stream = await ToStream(bytes);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Oriented sizes already swap width and height for rotated EXIF images, so the scale is
        // computed on the image as it will be displayed.
        var longest = Math.Max(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight);
        // Capped at 1.0 so small images are never enlarged; a 4000x3000 photo with maxSide 2000
        // gets factor 0.5 and becomes 2000x1500.
        var factor = Math.Min(1.0, maxSide / (double)longest);
        var transform = new BitmapTransform
        {
            ScaledWidth = Math.Max(1, (uint)Math.Round(decoder.OrientedPixelWidth * factor)),
            ScaledHeight = Math.Max(1, (uint)Math.Round(decoder.OrientedPixelHeight * factor)),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        return await Get(decoder, transform);
    }

    /// <summary>A square crop around the middle of the image; thumbnails and faces both look
    /// at the parts that the camera actually pointed at.</summary>
    public static async Task<SoftwareBitmap> DecodeSquareAsync(byte[] bytes, uint size)
    {
        using var stream = await ToStream(bytes);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var width = (double)decoder.OrientedPixelWidth;
        var height = (double)decoder.OrientedPixelHeight;
        // Scales the shorter side to exactly size, so the longer side overshoots and gets cropped;
        // 4000x3000 to 300 gives factor 0.1, 400x300.
        var factor = size / Math.Min(width, height);
        // Max with size guards against rounding leaving a scaled side one pixel short of the crop,
        // which would push Bounds past the image.
        var scaledWidth = Math.Max(size, (uint)Math.Round(width * factor));
        var scaledHeight = Math.Max(size, (uint)Math.Round(height * factor));
        var transform = new BitmapTransform
        {
            ScaledWidth = scaledWidth,
            ScaledHeight = scaledHeight,
            InterpolationMode = BitmapInterpolationMode.Cubic,
            Bounds = new BitmapBounds { X = (scaledWidth - size) / 2, Y = (scaledHeight - size) / 2, Width = size, Height = size },
        };
        return await Get(decoder, transform);
    }

    private static async Task<SoftwareBitmap> Get(BitmapDecoder decoder, BitmapTransform transform) =>
        await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);

    public static byte[] Pixels(SoftwareBitmap bitmap)
    {
        // Bgra8 from Get is four bytes per pixel, so the buffer matches the decoded bitmap
        // exactly.
        var data = new byte[4 * bitmap.PixelWidth * bitmap.PixelHeight];
        bitmap.CopyToBuffer(data.AsBuffer());
        return data;
    }

    /// <summary>Decoders read through seeks; an in-memory stream over the bytes allows them.</summary>
    private static async Task<IRandomAccessStream> ToStream(byte[] bytes)
    {
        var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // The write leaves the position at the end; without rewinding, the decoder would start
        // reading past the data.
        stream.Seek(0);
        return stream;
    }
}
