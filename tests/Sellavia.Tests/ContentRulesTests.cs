/*
 * Pins the content-analysis rules with exact expected outputs: sensitive-data detection, keyword
 * ranking, file-name references, OCR quality, the CLIP and unigram tokenizers, vector
 * quantization, and text extraction from DOCX, PPTX, XLSX, Markdown and PDF. Inputs are built in
 * memory through the TestFiles and TinyModels helpers or PdfPig's document builder. A change to
 * any ordering, threshold or separator therefore shows up as a failed equality rather than a
 * looser match.
 */
using Sellavia.Content.Analysis;
using Sellavia.Content.Extract;
using Sellavia.Content.Models;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Sellavia.Tests;

public class ContentRulesTests
{
    /// <summary>
    /// Each of the first five rows triggers exactly one signal kind. The last row holds near misses
    /// that must all yield nothing. The ID differs from the first row only in its final digit. The
    /// card ends in 2, so it fails the Luhn check that 4111 1111 1111 1111 passes. The IBAN's check
    /// digits change from 82 to 83, so the mod-97 check fails. Only one medical code appears.
    /// </summary>
    [Theory]
    [InlineData("id 0101990710008 here", SensitiveSignals.PersonalId)]
    [InlineData("card 4111 1111 1111 1111", SensitiveSignals.Card)]
    [InlineData("IBAN GB82 WEST 1234 5698 7654 32", SensitiveSignals.Account)]
    [InlineData("codes J45.0 and E11.9", SensitiveSignals.Medical)]
    [InlineData("api_key = abc", SensitiveSignals.Credentials)]
    [InlineData("0101990710006 4111 1111 1111 1112 GB83 WEST 1234 5698 7654 32 code J45.0 my password is long", null)]
    public void SensitiveSignals_need_valid_checksums_and_two_codes(string text, string? expected) =>
        Assert.Equal(expected is null ? [] : [expected], SensitiveSignals.Find(text));

    [Fact]
    public void Keywords_rank_by_count_then_length_then_first_seen()
    {
        // The counts are apple 2, kiwi 2, and one each for banana, fig, plum and pear; "the"
        // occurs three times yet is absent, so it is dropped before ranking. Apple beats kiwi on
        // length (5 over 4). Banana (6) leads the single-count words, and plum beats the equally
        // long pear by appearing first.
        var top = Keywords.Top("apple kiwi banana kiwi apple fig plum pear the the the", 4);
        Assert.Equal(["apple", "kiwi", "banana", "plum"], top.Select(k => k.Term));
        // A count of zero yields an empty result rather than an error.
        Assert.Empty(Keywords.Top("anything", 0));
    }

    /// <summary>
    /// "Logo.PNG" and "logo.png" collapse to one lowercased entry, a name with several dots is kept
    /// whole, and file.exe is not reported.
    /// </summary>
    [Fact]
    public void References_are_lowercased_distinct_file_names() =>
        Assert.Equal(["logo.png", "report_v2.final.pdf"], References.Find("See Logo.PNG, logo.png and report_v2.final.pdf; not a file.exe"));

    /// <summary>
    /// The third argument of Assert.Equal compares to two decimal places. Both a two-word text and
    /// letter pairs that are not words score 0.
    /// </summary>
    [Theory]
    [InlineData("the total is due now 42", 0.92)]
    [InlineData("xx zz qq", 0)]
    [InlineData("two words", 0)]
    public void Ocr_quality_is_the_share_of_words(string text, double expected) =>
        Assert.Equal(expected, Ocr.Quality(text), 2);

    [Fact]
    public void ClipText_encodes_with_byte_level_merges_in_a_77_window()
    {
        // Encode lowercases, so "Cat" merges like "cat", and the double space adds no token: three
        // pieces sit between the framing ids 49406 and 49407.
        using var clip = new ClipText(TinyModels.ClipTextTower(), TinyModels.ClipTokenizerJson());
        // "cat" merges to one piece; "ab" stays letters with the end-of-word mark on the last
        Assert.Equal([49406, 53, 0, 27, 49407], clip.Encode("Cat  AB"));
        // The 100 repeated words are cut so that the whole encoding, framing ids included, is
        // exactly 77 long.
        Assert.Equal(77, clip.Encode(string.Join(' ', Enumerable.Repeat("cat", 100))).Length);
        // Embed returns a 512-long vector for this tiny tower.
        Assert.Equal(512, clip.Embed("cat").Length);
    }

    [Fact]
    public void Unigram_picks_the_best_scoring_pieces_and_frames_them()
    {
        var tokenizer = UnigramTokenizer.Load(TinyModels.TokenizerJson());
        // Each vocabulary word is offset by 4 because ids 0 to 3 are reserved; the assertions show
        // 0 opens, 2 closes and 3 stands for unknown text. The input's uppercase and repeated
        // spaces do not change the pieces.
        int Id(string piece) => 4 + Array.IndexOf(TinyModels.Words, piece);
        // "▁invoice" as one piece beats "▁" + "in" + ...; "xyz" is unknown (3) once, fused
        Assert.Equal([0, Id("▁invoice"), Id("▁due"), Id("▁"), 3, 2], tokenizer.Encode("INVOICE   due xyz", 128));
        // The limit of 4 counts the framing ids, so only two of the four invoice pieces fit, and
        // the end id 2 still closes the sequence.
        var capped = tokenizer.Encode("invoice invoice invoice invoice", 4);
        Assert.Equal([0, Id("▁invoice"), Id("▁invoice"), 2], capped);
    }

    [Fact]
    public void Vectors_quantize_round_trip_within_half_a_step()
    {
        // [3, -4, 0] normalizes to [0.6, -0.8, 0], whose dot product with itself is 1 to five
        // places.
        float[] v = [3, -4, 0];
        Vectors.Normalize(v);
        Assert.Equal(1, Vectors.Dot(v, v), 5);
        var back = Vectors.Dequantize(Vectors.Quantize(v));
        // Each component must survive Quantize then Dequantize within ±0.004.
        Assert.All(v.Zip(back), p => Assert.InRange(p.First - p.Second, -0.004, 0.004));
    }

    [Fact]
    public async Task DocumentText_reads_each_format()
    {
        // The format name is matched regardless of case ("DOCX"). Paragraphs join with a newline,
        // and the title comes back separately.
        var docx = await DocumentText.ReadAsync(TestFiles.Docx("Title", "one", "two"), "DOCX");
        Assert.Equal(("one\ntwo", "Title"), (docx.Text, docx.Title));

        // Slide 2 is stored first in the archive yet its text comes second, so slides are read in
        // slide-number order. Runs inside a paragraph join with no separator ("fir" + "st"), and
        // Pages is the slide count.
        var pptx = await DocumentText.ReadAsync(TestFiles.Zip(
            ("ppt/slides/slide2.xml", "<p:sld xmlns:a=\"a\" xmlns:p=\"p\"><a:p><a:r><a:t>second</a:t></a:r></a:p></p:sld>"),
            ("ppt/slides/slide1.xml", "<p:sld xmlns:a=\"a\" xmlns:p=\"p\"><a:p><a:r><a:t>fir</a:t></a:r><a:r><a:t>st</a:t></a:r></a:p></p:sld>")), "pptx");
        Assert.Equal(("first\nsecond", 2), (pptx.Text, pptx.Pages));

        // The sheet references no shared string, yet both shared strings come first, then the
        // inline cell. Shared strings are read as a list, with rich-text runs joined ("Ta" + "x"),
        // and one sheet gives one page.
        var xlsx = await DocumentText.ReadAsync(TestFiles.Zip(
            ("xl/sharedStrings.xml", "<sst><si><t>Amount</t></si><si><r><t>Ta</t></r><r><t>x</t></r></si></sst>"),
            ("xl/worksheets/sheet1.xml", "<worksheet><sheetData><row><c t=\"inlineStr\"><is><t>inline</t></is></c></row></sheetData></worksheet>")), "xlsx");
        Assert.Equal(("Amount\nTax\ninline", 1), (xlsx.Text, xlsx.Pages));

        // The UTF-8 byte-order mark is dropped, and the non-ASCII "č" survives decoding.
        var md = await DocumentText.ReadAsync([0xEF, 0xBB, 0xBF, .. "# Notes č"u8.ToArray()], "md");
        Assert.Equal("# Notes č", md.Text);

        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // A single page of real text is read from its text layer, so no OCR is used.
        builder.AddPage(595, 842).AddText("Invoice number forty two is due at the end of the month", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), font);
        var pdf = await DocumentText.ReadAsync(builder.Build(), "pdf");
        Assert.Equal((1, false), (pdf.Pages, pdf.UsedOcr));
        Assert.Contains("forty two", pdf.Text);

        // next to no text layer: a scan, read through its rendered page
        var scanBuilder = new PdfDocumentBuilder();
        // This page holds only an image, so the reader falls back to OCR of the rendered page and
        // keeps that one page image.
        scanBuilder.AddPage(595, 842).AddPng(TestFiles.Png(SkiaSharp.SKColors.White, "INVOICE TOTAL DUE"), new UglyToad.PdfPig.Core.PdfRectangle(20, 600, 575, 800));
        var scan = await DocumentText.ReadAsync(scanBuilder.Build(), "pdf");
        Assert.True(scan.UsedOcr);
        Assert.Single(scan.PageImages);
        Assert.Contains("INVOICE", scan.Text);

        // An unsupported format throws even for empty content.
        await Assert.ThrowsAsync<NotSupportedException>(() => DocumentText.ReadAsync([], "exe"));
    }
}
