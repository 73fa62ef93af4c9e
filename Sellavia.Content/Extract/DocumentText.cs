using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace Sellavia.Content.Extract;

/// <summary>The text of a document, its title and page count; for a scanned PDF also the page images.</summary>
public sealed record Extracted(string Text, string Title, int Pages, bool UsedOcr, List<byte[]> PageImages);

public static class DocumentText
{
    public static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "pdf", "docx", "xlsx", "pptx", "txt", "md", "csv",
    };

    /// <summary>Fewer letters than this a page and the PDF is taken for a scan.</summary>
    private const int ScanLettersPerPage = 30;

    /// <summary>Scans are read page by page, and OCR is slow, so only the first pages are read.</summary>
    private const int ScanPages = 5;

    public static async Task<Extracted> ReadAsync(byte[] bytes, string extension) =>
        extension.ToLowerInvariant() switch
        {
            "pdf" => await PdfAsync(bytes),
            "docx" => Office(bytes, "p", n => n.StartsWith("word/document.xml"), pages: AppPages(bytes)),
            "pptx" => Office(bytes, "p", n => n.StartsWith("ppt/slides/slide") && n.EndsWith(".xml"), pages: null),
            "xlsx" => Office(bytes, "si", n => n == "xl/sharedStrings.xml" || n.StartsWith("xl/worksheets/sheet"), pages: null),
            "txt" or "md" or "csv" => new Extracted(Plain(bytes), "", 1, false, []),
            _ => throw new NotSupportedException($"no reader for .{extension}"),
        };

    private static string Plain(byte[] bytes)
    {
        using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    private static async Task<Extracted> PdfAsync(byte[] bytes)
    {
        string text, title;
        int pages;
        using (var document = PdfDocument.Open(bytes))
        {
            pages = document.NumberOfPages;
            title = document.Information.Title ?? "";
            text = string.Join("\n", document.GetPages().Select(p => string.Join(' ', p.GetWords().Select(w => w.Text))));
        }
        if (text.Count(char.IsLetter) >= ScanLettersPerPage * Math.Max(1, pages))
            return new Extracted(text, title, pages, false, []);

        // next to no text layer: a scan, so the pages are read as pictures
        var images = await PdfRender.RenderAsync(bytes, [.. Enumerable.Range(0, Math.Min(pages, ScanPages))]);
        var read = new List<string>();
        foreach (var (_, png) in images) read.Add(await Ocr.ReadAsync(png));
        var ocr = string.Join("\n", read.Where(r => r.Length > 0));
        return new Extracted(ocr.Length > 0 ? ocr : text, title, pages, ocr.Length > 0, [.. images.Select(i => i.png)]);
    }

    /// <summary>Text of the Office Open XML parts: each block element (a paragraph, a shared string)
    /// on its own line, its text runs (t elements) joined.</summary>
    private static Extracted Office(byte[] bytes, string block, Func<string, bool> isPart, int? pages)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var parts = zip.Entries.Where(e => isPart(e.FullName)).OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName, StringComparer.Ordinal).ToList();
        var lines = new List<string>();
        foreach (var part in parts)
        {
            using var stream = part.Open();
            var xml = XDocument.Load(stream);
            // a block with no block above it, so a shared string or table cell is read once
            foreach (var b in xml.Descendants().Where(e => e.Name.LocalName == block && !e.Ancestors().Any(a => a.Name.LocalName == block)))
                lines.Add(string.Concat(b.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value)));
            // inline strings in sheets sit outside any shared-string block
            if (block == "si") lines.AddRange(xml.Descendants().Where(e => e.Name.LocalName == "is").Select(e => e.Value));
        }
        var title = Core(zip, "title");
        var count = pages ?? (block == "si" ? parts.Count(p => p.FullName.StartsWith("xl/worksheets/")) : parts.Count);
        return new Extracted(string.Join("\n", lines.Where(l => l.Length > 0)), title, Math.Max(1, count), false, []);
    }

    /// <summary>A Dublin Core field of docProps/core.xml, or empty.</summary>
    private static string Core(ZipArchive zip, string field)
    {
        var entry = zip.GetEntry("docProps/core.xml");
        if (entry is null) return "";
        using var stream = entry.Open();
        return XDocument.Load(stream).Descendants().FirstOrDefault(e => e.Name.LocalName == field)?.Value ?? "";
    }

    /// <summary>The page count Word saved in docProps/app.xml, when it did.</summary>
    private static int? AppPages(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var entry = zip.GetEntry("docProps/app.xml");
        if (entry is null) return null;
        using var stream = entry.Open();
        return int.TryParse(XDocument.Load(stream).Descendants().FirstOrDefault(e => e.Name.LocalName == "Pages")?.Value, out var n) ? n : null;
    }
}
