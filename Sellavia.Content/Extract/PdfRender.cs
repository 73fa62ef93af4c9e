/*
 * Copies the PDF bytes into an in-memory stream, loads them with the Windows PDF API and renders
 * each requested page to PNG, returning index and image pairs in request order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Sellavia.Content.Extract;

public static class PdfRender
{
    private const uint RenderWidth = 1800;

    /// <summary>Render chosen pages (by 0-based index) to PNG byte arrays.</summary>
    public static async Task<List<(int pageIndex, byte[] png)>> RenderAsync(byte[] bytes, IReadOnlyList<int> pageIndexes)
    {
        var results = new List<(int, byte[])>();
        using var ras = new InMemoryRandomAccessStream();
        await ras.WriteAsync(bytes.AsBuffer());
        // Writing leaves the position at the end, so rewind before loading.
        ras.Seek(0);

        PdfDocument doc;
        // An unreadable document yields an empty list, not an exception.
        try { doc = await PdfDocument.LoadFromStreamAsync(ras); }
        catch { return results; }

        foreach (int idx in pageIndexes)
        {
            // Indexes past the last page are skipped, so the result can be shorter than the
            // request.
            if (idx >= doc.PageCount) continue;
            using var page = doc.GetPage((uint)idx);
            using var outStream = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(outStream, new PdfPageRenderOptions
            {
                DestinationWidth = RenderWidth,
                BitmapEncoderId = BitmapEncoder.PngEncoderId
            });
            // The buffer holds the whole encoded PNG; rewinding makes the read start at its first
            // byte.
            var data = new byte[outStream.Size];
            outStream.Seek(0);
            await outStream.ReadAsync(data.AsBuffer(), (uint)data.Length, InputStreamOptions.None);
            results.Add((idx, data));
        }
        return results;
    }
}
