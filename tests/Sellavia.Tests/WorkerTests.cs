/*
 * Runs the built worker as a child process and talks to it as the host does. Without models,
 * "serve" refuses work until "init", then reads documents and OCRs photos, reports errors by
 * message, and exits with code 0 on request. With the tiny models sent in the init payload, chunks
 * get 384-wide vectors and a red photo gets a tag and a 512-wide photo vector. "probe" mode is run
 * with environment overrides and its printed report is checked.
 */
using System.Net;
using System.Net.Sockets;
using Sellavia.Content.Analysis;
using Sellavia.Content.Worker;
using SkiaSharp;

namespace Sellavia.Tests;

public class WorkerTests
{
    [Fact]
    public void Serve_reads_documents_and_photos_without_models()
    {
        using var worker = new WorkerProcess();
        // A document request before "init" comes back with an error rather than ending the worker.
        Assert.Equal("not initialized", worker.Ask<ContentResult>(new WorkerRequest { Op = "document", Extension = "txt" }, "x"u8.ToArray()).Error);
        Assert.Equal("ready", worker.Ask<ContentResult>(new WorkerRequest { Op = "init" }).Kind);

        var docx = TestFiles.Docx("Quarterly invoice",
            "Invoice for the quarter, see attachment scan-23.pdf for the invoice details.",
            "Patient diagnosis follows in the letter.");
        // The Name is passed along with the bytes, and the file name inside the text comes back
        // under References.
        var doc = worker.Ask<ContentResult>(new WorkerRequest { Op = "document", Extension = "docx", Name = "bill.docx" }, docx);
        Assert.Equal("document", doc.Kind);
        Assert.Equal("Quarterly invoice", doc.Title);
        Assert.Equal("invoice", doc.Keywords[0].Term);
        Assert.Contains("Invoice for the quarter", doc.Chunks[0].Text);
        // Without an encoder, chunks carry no vector.
        Assert.Null(doc.Chunks[0].Vector);
        // The medical signal is the only one raised, here by the letter paragraph.
        Assert.Equal([SensitiveSignals.Medical], doc.Sensitive);
        Assert.Equal(["scan-23.pdf"], doc.References);

        var png = TestFiles.Png(SKColors.White, "INVOICE TOTAL DUE", "Payment within thirty days");
        var photo = worker.Ask<ContentResult>(new WorkerRequest { Op = "photo", Extension = "png" }, png);
        Assert.Equal("photo", photo.Kind);
        // UsedOcr shows the keywords came from text read off the drawn image.
        Assert.True(photo.UsedOcr);
        Assert.Contains(photo.Keywords, k => k.Term == "invoice");

        // Without models, the benchmark reports no text capability.
        Assert.False(worker.Ask<BenchmarkResult>(new WorkerRequest { Op = "benchmark" }).Text);
        Assert.Equal("unknown op", worker.Ask<ContentResult>(new WorkerRequest { Op = "shred" }).Error);
        // An extension with no reader yields the exception type name as the error.
        Assert.Equal("NotSupportedException", worker.Ask<ContentResult>(new WorkerRequest { Op = "document", Extension = "exe" }, [1]).Error);

        Protocol.Write(worker.Process.StandardInput.BaseStream, new WorkerRequest { Op = "exit" });
        // Waits up to ten seconds for the exit request to end the process.
        Assert.True(worker.Process.WaitForExit(10_000));
        Assert.Equal(0, worker.Process.ExitCode);
    }

    [Fact]
    public void Serve_with_models_embeds_chunks_and_tags_photos()
    {
        using var worker = new WorkerProcess();
        byte[] e5 = TinyModels.TextEncoder(), tok = TinyModels.TokenizerJson(), clip = TinyModels.ImageTower();
        // Parts maps each model name to its byte length, and the payload is the three files back
        // to back in the order the sizes are listed.
        var parts = new Dictionary<string, int> { ["e5"] = e5.Length, ["e5tok"] = tok.Length, ["clip"] = clip.Length };
        Assert.Equal("ready", worker.Ask<ContentResult>(new WorkerRequest { Op = "init", Parts = parts }, [.. e5, .. tok, .. clip]).Kind);

        var doc = worker.Ask<ContentResult>(new WorkerRequest { Op = "document", Extension = "txt", Name = "invoice.txt" }, "the invoice total due"u8.ToArray());
        Assert.Equal(2, doc.Chunks.Count); // the name chunk, then the text
        // 384 is the last_hidden_state width of the tiny text encoder.
        Assert.All(doc.Chunks, c => Assert.Equal(384, c.Vector!.Length));

        // In the tiny image tower, an all-red image puts its mean red along RedDirection, the
        // direction the worker labels "document".
        var red = worker.Ask<ContentResult>(new WorkerRequest { Op = "photo", Extension = "png" }, TestFiles.Png(SKColors.Red));
        Assert.Equal("document", Assert.Single(red.Tags).Label);
        Assert.Equal(512, red.PhotoVector!.Length);
        // The last chunk turns the photo's tags into searchable text.
        Assert.Equal("a photo showing: document", red.Chunks[^1].Text);

        var bench = worker.Ask<BenchmarkResult>(new WorkerRequest { Op = "benchmark" });
        // With both models loaded, the benchmark reports text and photo support.
        Assert.True(bench.Text && bench.Photos);
    }

    [Fact]
    public void Probe_reports_what_it_may_reach()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 443);
        // A local listener on port 443 gives the probe a reachable endpoint at 127.0.0.1.
        listener.Start();
        using var worker = new WorkerProcess("probe", new() { ["SELLAVIA_PROBE_HOST"] = "127.0.0.1", ["SELLAVIA_PROBE_DIR"] = null });
        // ReadToEnd returns only once the probe closes its output, so the whole report is checked.
        var output = worker.Process.StandardOutput.ReadToEnd();
        Assert.Contains("network: ALLOWED", output);
        Assert.Contains("user files: blocked", output);
    }
}
