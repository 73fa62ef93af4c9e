using System.Diagnostics;
using Sellavia.Content.Extract;
using Sellavia.Content.Worker;

namespace Sellavia.Core.Ultra;

/// <summary>The model files Ultra Search looks for in the models folder of the data folder.</summary>
public static class UltraModels
{
    public const string E5 = "e5.onnx", E5Tokenizer = "e5.tokenizer.json";
    public const string ClipImage = "clip-image.onnx", ClipText = "clip-text.onnx", ClipTokenizer = "clip.tokenizer.json";
}

/// <summary>
/// Runs the worker program and hands it one file a request: init with the models found in the models
/// folder (absent files are not sent, and the analyzer works without them), then a document or a photo
/// by the file's extension. A worker that dies is started again once for the same file.
/// </summary>
public sealed class WorkerHost(string workerPath, string modelsDir) : IDisposable
{
    private Process? _process;

    /// <summary>"document", "photo", or null when the worker reads no such file.</summary>
    public static string? OpFor(string extension) =>
        Imaging.Extensions.Contains(extension) ? "photo" : DocumentText.Extensions.Contains(extension) ? "document" : null;

    public ContentResult Analyze(string path)
    {
        var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        var request = new WorkerRequest { Op = OpFor(extension) ?? "document", Extension = extension, Name = Path.GetFileName(path) };
        var bytes = File.ReadAllBytes(path);
        try { return Ask(request, bytes); }
        catch (IOException)
        {
            // the worker died (a crash in a decoder, say): once more with a fresh one
            Stop();
            return Ask(request, bytes);
        }
    }

    private ContentResult Ask(WorkerRequest request, byte[] payload)
    {
        var process = _process ??= Start();
        Protocol.Write(process.StandardInput.BaseStream, request, payload);
        return Protocol.Read<ContentResult>(process.StandardOutput.BaseStream)?.Item1
            ?? throw new EndOfStreamException("the worker ended");
    }

    private Process Start()
    {
        var process = Process.Start(new ProcessStartInfo(workerPath, "serve")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
        })!;
        var parts = new Dictionary<string, int>();
        var payload = new MemoryStream();
        foreach (var (name, file) in new[] { ("e5", UltraModels.E5), ("e5tok", UltraModels.E5Tokenizer), ("clip", UltraModels.ClipImage) })
        {
            var full = Path.Combine(modelsDir, file);
            if (!File.Exists(full)) continue;
            var bytes = File.ReadAllBytes(full);
            parts[name] = bytes.Length;
            payload.Write(bytes);
        }
        Protocol.Write(process.StandardInput.BaseStream, new WorkerRequest { Op = "init", Parts = parts }, payload.ToArray());
        if (Protocol.Read<ContentResult>(process.StandardOutput.BaseStream)?.Item1.Kind != "ready")
            throw new IOException("the worker did not start");
        return process;
    }

    private void Stop()
    {
        if (_process is null) return;
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
        _process = null;
    }

    public void Dispose()
    {
        if (_process is { HasExited: false })
        {
            try { Protocol.Write(_process.StandardInput.BaseStream, new WorkerRequest { Op = "exit" }); _process.WaitForExit(2000); }
            catch (IOException) { }
        }
        Stop();
    }
}
