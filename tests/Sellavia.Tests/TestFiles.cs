/*
 * Builds the inputs the tests feed in and drives the worker binary. Zip writes named XML parts
 * into an in-memory archive, and Docx uses it to make a minimal Word document whose body holds the
 * given paragraphs and whose core properties hold the title. Png draws text lines with SkiaSharp.
 * WorkerProcess starts the executable at WorkerPath and sends one request at a time over its
 * redirected standard input and output, reading each reply before the next request is written.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Sellavia.Content.Worker;
using SkiaSharp;

namespace Sellavia.Tests;

/// <summary>Files the tests make: Office documents as zips of their XML parts, and PNGs.</summary>
internal static class TestFiles
{
    public static byte[] Zip(params (string Name, string Xml)[] parts)
    {
        var memory = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable once the archive is disposed, and disposing the
        // archive before ToArray is what writes its central directory.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, xml) in parts)
            {
                // The using var disposes this entry's writer at the end of each loop pass, so only
                // one entry stream is ever open while the next entry is created.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
                writer.Write(xml);
            }
        return memory.ToArray();
    }

    /// <summary>
    /// Paragraphs and title are put into the XML without escaping, so any markup characters in them
    /// become markup.
    /// </summary>
    public static byte[] Docx(string title, params string[] paragraphs) => Zip(
        ("word/document.xml", "<w:document xmlns:w=\"w\"><w:body>"
            + string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t>{p}</w:t></w:r></w:p>")) + "</w:body></w:document>"),
        ("docProps/core.xml", $"<cp:coreProperties xmlns:cp=\"cp\" xmlns:dc=\"dc\"><dc:title>{title}</dc:title></cp:coreProperties>"));

    /// <summary>A white PNG with the lines drawn large in black, or a plain colour when no lines are given.</summary>
    public static byte[] Png(SKColor background, params string[] lines)
    {
        // Height grows by 90 px a line, for example 300 px for two lines, or 120 px for a plain
        // colour with none.
        using var bitmap = new SKBitmap(900, 120 + 90 * lines.Length);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(background);
            using var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 56);
            using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            // Baselines sit at 110, 200, 290… so each 56-size line gets its own 90 px band.
            for (var i = 0; i < lines.Length; i++) canvas.DrawText(lines[i], 40, 110 + 90 * i, font, ink);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// The worker is looked for beside the test assembly, with the .exe suffix only on Windows.
    /// </summary>
    public static string WorkerPath => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Sellavia.Worker.exe" : "Sellavia.Worker");

    public static string TempDir()
    {
        // A GUID in "N" form gives each call its own directory, which is not deleted afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "sellavia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>The built worker, spoken to over its pipes the way the app's host speaks to it.</summary>
internal sealed class WorkerProcess : IDisposable
{
    public Process Process { get; }

    /// <summary>
    /// The mode is the only command-line argument: "serve" by default, "probe" in the probe test.
    /// </summary>
    public WorkerProcess(string mode = "serve", Dictionary<string, string?>? environment = null)
    {
        var start = new ProcessStartInfo(TestFiles.WorkerPath, mode)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // Given entries override or add to the environment the child inherits.
        foreach (var (k, v) in environment ?? []) start.Environment[k] = v;
        Process = Process.Start(start)!;
    }

    public T Ask<T>(WorkerRequest request, byte[]? payload = null)
    {
        Protocol.Write(Process.StandardInput.BaseStream, request, payload);
        // Blocks until one reply is read; if Read yields no message, .Value throws instead of
        // returning a default.
        return Protocol.Read<T>(Process.StandardOutput.BaseStream)!.Value.Item1;
    }

    public void Dispose()
    {
        // A worker that already ended, such as after an "exit" request, is only disposed, not
        // killed.
        if (!Process.HasExited) Process.Kill();
        Process.Dispose();
    }
}
