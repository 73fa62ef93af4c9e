// Stand-in for Windows.Data.Pdf as Sellavia.Content's PdfRender calls it (load, page count, render a
// page to PNG or JPEG at a width); built only off Windows. Pages are drawn by PdfPig's Skia renderer.
using SkiaSharp;
using UglyToad.PdfPig.Rendering.Skia;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace Windows.Data.Pdf;

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
    public Guid BitmapEncoderId { get; set; }
}

public sealed class PdfDocument
{
    private readonly PigDocument _document;

    private PdfDocument(PigDocument document) => _document = document;

    public static Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream stream)
    {
        // Both this method and RenderToStreamAsync cast their stream to
        // InMemoryRandomAccessStream. Any other IRandomAccessStream therefore throws
        // InvalidCastException here, while the Windows API accepts any random-access stream.
        var document = PigDocument.Open(((InMemoryRandomAccessStream)stream).Rest(), SkiaRenderingParsingOptions.Instance);
        document.AddSkiaPageFactory();
        return Task.FromResult(new PdfDocument(document));
    }

    public uint PageCount => (uint)_document.NumberOfPages;

    public PdfPage GetPage(uint index) => new(_document, (int)index + 1);
}

public sealed class PdfPage : IDisposable
{
    private readonly PigDocument _document;
    private readonly int _number;

    internal PdfPage(PigDocument document, int number) => (_document, _number) = (document, number);

    public Task RenderToStreamAsync(IRandomAccessStream output, PdfPageRenderOptions options)
    {
        var width = _document.GetPage(_number).Width;
        var scale = options.DestinationWidth > 0 && width > 0 ? (float)(options.DestinationWidth / width) : 1f;
        using var bitmap = _document.GetPageAsSKBitmap(_number, scale, SKColors.White);
        ((InMemoryRandomAccessStream)output).Data.Write(BitmapEncoder.Encode(bitmap, options.BitmapEncoderId));
        return Task.CompletedTask;
    }

    public void Dispose() { }
}
