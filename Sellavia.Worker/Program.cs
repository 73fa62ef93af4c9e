/*
 * Runs a worker process that either reports which capabilities its environment allows or serves
 * framed requests from standard input, writing one reply per request to standard output. In serve
 * mode an "init" message builds an Analyzer from model blobs in its payload, and later "document",
 * "photo" and "benchmark" messages use that analyzer. The analyzer is replaced on each init and
 * disposed when the loop ends.
 */
using System.Net.Sockets;
using Sellavia.Content.Analysis;
using Sellavia.Content.Models;
using Sellavia.Content.Worker;

namespace Sellavia.Worker;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.FirstOrDefault() == "probe")
        {
            return Probe();
        }
        if (args.FirstOrDefault() != "serve")
        {
            Console.Error.WriteLine("usage: Sellavia.Worker serve | probe");
            // Exit code 2 marks wrong usage, distinct from 0 for a normal end.
            return 2;
        }
        using Stream input = Console.OpenStandardInput();
        using Stream output = Console.OpenStandardOutput();
        Analyzer? analyzer = null;
        try
        {
            while (true)
            {
                (WorkerRequest Request, byte[] Payload)? message = Protocol.Read<WorkerRequest>(input);
                // A null read means the input stream ended, so the worker exits with 0.
                if (message is not { } m)
                {
                    return 0;
                }
                (WorkerRequest request, byte[] payload) = m;
                switch (request.Op)
                {
                    case "init":
                        // The previous analyzer is disposed before it is replaced, so a repeated
                        // init does not leave the old models held.
                        analyzer?.Dispose();
                        analyzer = Init(request, payload);
                        Protocol.Write(output, new ContentResult { Kind = "ready" });
                        break;
                    case "document":
                    case "photo":
                        // Analysis errors come back as failed results from Analyze rather than
                        // ending the loop.
                        Protocol.Write(output, await Analyze(analyzer, request, payload));
                        break;
                    case "benchmark":
                        // A benchmark before init answers with a zeroed result and an error text
                        // instead of failing.
                        Protocol.Write(output, analyzer is null
                            ? new BenchmarkResult(0, 0, false, false, "not initialized")
                            : await analyzer.BenchmarkAsync());
                        break;
                    case "exit":
                        return 0;
                    default:
                        Protocol.Write(output, new ContentResult { Kind = "failed", Error = "unknown op" });
                        break;
                }
            }
        }
        finally
        {
            analyzer?.Dispose();
        }
    }

    /// <summary>
    /// The payload holds one blob per named part, in the order the request lists them.
    /// </summary>
    private static Analyzer Init(WorkerRequest request, byte[] payload)
    {
        Dictionary<string, byte[]> parts = [];
        int offset = 0;
        // Blobs are sliced back to back: with parts e5 of size 3 and e5tok of size 2, e5 takes
        // payload bytes 0 to 2 and e5tok bytes 3 to 4. A size running past the payload's end makes
        // AsSpan throw.
        foreach ((string name, int size) in request.Parts ?? new Dictionary<string, int>())
        {
            parts[name] = payload.AsSpan(offset, size).ToArray();
            offset += size;
        }
        // Text embedding needs both the model and tokenizer blobs; if either is missing the
        // analyzer gets no text embedder, while photo tagging depends only on the clip blob.
        TextEmbedder? text = parts.TryGetValue("e5", out byte[]? model) && parts.TryGetValue("e5tok", out byte[]? tokenizer)
            ? new TextEmbedder(model, tokenizer)
            : null;
        PhotoTagger? photos = parts.TryGetValue("clip", out byte[]? clip) ? new PhotoTagger(clip) : null;
        return new Analyzer(text, photos);
    }

    private static async Task<ContentResult> Analyze(Analyzer? analyzer, WorkerRequest request, byte[] bytes)
    {
        if (analyzer is null)
        {
            return new ContentResult { Kind = "failed", Error = "not initialized" };
        }

        try
        {
            string ext = request.Extension ?? "";
            return request.Op == "photo"
                ? await analyzer.PhotoAsync(bytes, ext)
                : await analyzer.DocumentAsync(bytes, ext, request.Name);
        }
        catch (Exception ex)
        {
            // Only the exception's type name is returned, not its message.
            return new ContentResult { Kind = "failed", Error = ex.GetType().Name };
        }
    }

    /// <summary>
    /// Prints this token's outcome for each probed capability.
    /// </summary>
    private static int Probe()
    {
        // Each check prints its own line, and Probe returns 0 whatever the outcomes.
        Check("network", () =>
        {
            using TcpClient client = new();
            // Wait returns false on timeout without throwing, so the Connected check turns a
            // timeout into a failure. A refused connection surfaces as AggregateException.
            // SELLAVIA_PROBE_HOST points the check at another host, such as this machine in tests.
            client.ConnectAsync(Environment.GetEnvironmentVariable("SELLAVIA_PROBE_HOST") ?? "1.1.1.1", 443).Wait(TimeSpan.FromSeconds(3));
            if (!client.Connected)
            {
                throw new IOException("not connected");
            }
        });
        string profile = Environment.GetEnvironmentVariable("SELLAVIA_PROBE_DIR") ?? "";
        Check("user files", () => Directory.GetFiles(profile));
        return 0;
    }

    private static void Check(string what, Action attempt)
    {
        try
        {
            // Returning without an exception counts as allowed; any exception, including the
            // timeout turned into an IOException, is printed as blocked with its type name.
            attempt();
            Console.WriteLine($"{what}: ALLOWED");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{what}: blocked ({ex.GetType().Name})");
        }
    }
}
