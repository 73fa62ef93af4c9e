/*
 * Tests smart search against a real HTTP gateway: either the Sellavia.GatewayStub process or a
 * bare HttpListener that replies with a fixed status and body. Both point the client at themselves
 * by setting the process-wide SELLAVIA_GATEWAY_URL variable before the client is called. The tests
 * cover key checks, app and folder refinement, the mapping of HTTP errors to exception types, when
 * a remote call is needed at all, and what content is sent for sensitive hits.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Sellavia.Core;
using Sellavia.Core.Files;
using Sellavia.Core.Remote;
using Sellavia.Core.Search;
using Sellavia.Core.Ultra;
using Sellavia.Discovery;
using static Sellavia.Core.Remote.JevClient;

namespace Sellavia.Tests;

/// <summary>One class, so the gateway address these tests set is never changed under another test.</summary>
public class SmartSearchTests
{
    /// <summary>
    /// Binding port 0 lets the OS pick a free port. The probe is stopped on return, leaving the
    /// number for the stub or HttpListener to take.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>The gateway stand-in on a free port, and the client pointed at it.</summary>
    private sealed class Gateway : IDisposable
    {
        private readonly Process _process;

        public Gateway(string balance = "5")
        {
            var port = FreePort();
            // Starts the stub executable from the test output folder on the chosen port. The
            // accepted key and the balance it reports are passed through its environment.
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Sellavia.GatewayStub"), $"--urls http://127.0.0.1:{port}")
            { RedirectStandardOutput = true, UseShellExecute = false };
            start.Environment["SELLAVIA_STUB_KEY"] = "good-key";
            start.Environment["SELLAVIA_STUB_BALANCE"] = balance;
            _process = Process.Start(start)!;
            // it says so once it listens
            while (_process.StandardOutput.ReadLine() is { } line && !line.Contains("Now listening")) { }
            // The URL is set only after the stub listens, so a client call cannot reach the port
            // before it is served.
            Environment.SetEnvironmentVariable("SELLAVIA_GATEWAY_URL", $"http://127.0.0.1:{port}/v1");
        }

        /// <summary>
        /// Killing the stub frees its port for whatever a test starts next.
        /// </summary>
        public void Dispose() { _process.Kill(); _process.Dispose(); }
    }

    /// <summary>A listener that answers every request with one status and body, and keeps what it was sent.</summary>
    private static (HttpListener Listener, StringBuilder Seen) Answer(int status, string body)
    {
        var port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var seen = new StringBuilder();
        // Runs in the background while the listener is open. It records each request body in seen
        // and replies with the same status and body every time.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                seen.Append(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("SELLAVIA_GATEWAY_URL", $"http://127.0.0.1:{port}/v1");
        return (listener, seen);
    }

    /// <summary>
    /// Fresh settings in their own temporary folder, with the key set and smart search on.
    /// </summary>
    private static Settings SmartOn(string key = "good-key")
    {
        var settings = Settings.Load(TestFiles.TempDir());
        (settings.GatewayKey, settings.SmartSearch) = (key, true);
        return settings;
    }

    [Fact]
    public async Task CheckKey_tells_ok_rejected_broke_and_unreachable()
    {
        using (new Gateway())
        {
            // The stub accepts only "good-key" and reports the balance it was started with, here
            // 5.
            Assert.Equal((KeyState.Ok, 5m), await CheckKeyAsync("good-key"));
            Assert.Equal(KeyState.Rejected, (await CheckKeyAsync("bad-key")).State);
        }
        // A zero balance is reported as Broke, not Ok.
        using (new Gateway(balance: "0"))
            Assert.Equal(KeyState.Broke, (await CheckKeyAsync("good-key")).State);
        // Nothing listens on a freshly picked port, so the call cannot connect and reports
        // Unreachable with no balance.
        Environment.SetEnvironmentVariable("SELLAVIA_GATEWAY_URL", $"http://127.0.0.1:{FreePort()}/v1");
        Assert.Equal((KeyState.Unreachable, null), await CheckKeyAsync("good-key"));
    }

    [Fact]
    public async Task Refine_asks_the_gateway_for_apps_and_folders_and_keeps_what_it_says()
    {
        using var gateway = new Gateway();
        var engine = new SearchEngine(SmartOn());
        engine.Load([
            new Entity { Id = "a", Name = "Shotcut", Publisher = "Meltytech Video" },
            new Entity { Id = "b", Name = "Editpad" },
            new Entity { Id = "c", Name = "Calculator" },
        ]);
        // No name matches "edit a video" well, so the engine asks for a remote refine.
        var local = engine.Local("edit a video");
        Assert.True(engine.NeedsRemote("edit a video", local));

        var refined = await engine.RefineAsync("edit a video", CancellationToken.None);

        // The stub's choice, Shotcut, comes first with the description it gave, and Calculator is
        // left out.
        Assert.Equal("Shotcut", refined[0].App.Entity.Name);
        Assert.Equal("a match for video", refined[0].App.Entity.Enrichment?.Description);
        Assert.DoesNotContain(refined, r => r.App.Entity.Name == "Calculator");
        // the description now lets local search find it without the gateway
        Assert.Contains(engine.Local("edit a video"), r => r.App.Entity.Name == "Shotcut");

        FileEntry Folder(string path) => new() { Path = path, Name = Path.GetFileName(path), IsFolder = true };
        // The folders call gets two folders and a file; only the Porezi folder comes back.
        var folders = await SmartRefine.FoldersAsync(SmartOn(), [Folder("/home/u/Porezi"), Folder("/home/u/Music"),
            new FileEntry { Path = "/home/u/Porezi/tax return.pdf", Name = "tax return.pdf" }], "tax papers", CancellationToken.None);
        Assert.Equal("/home/u/Porezi", Assert.Single(folders).Entry.Path);
    }

    [Theory]
    [InlineData(401, typeof(JevKeyException))]
    [InlineData(403, typeof(JevKeyException))]
    [InlineData(402, typeof(JevCreditsException))]
    [InlineData(429, typeof(JevRateLimitedException))]
    [InlineData(500, typeof(JevException))]
    public async Task Gateway_errors_map_to_their_exceptions(int status, Type expected)
    {
        // The listener gives the same answer to any request, so ChooseAsync's arguments do not
        // matter.
        var (listener, _) = Answer(status, "{}");
        using (listener)
        {
            var ex = await Assert.ThrowsAnyAsync<JevException>(() => new JevClient("k").ChooseAsync("q", ["a"], "apps", CancellationToken.None));
            // The exact type is compared, so a 500 must be the base JevException, not a subclass.
            Assert.Equal(expected, ex.GetType());
        }
    }

    [Fact]
    public void NeedsRemote_only_with_smart_search_on_and_no_good_local_match()
    {
        var settings = SmartOn();
        settings.SmartSearch = false;
        var off = new SearchEngine(settings);
        off.Load([new Entity { Id = "a", Name = "Steam" }]);
        // With smart search off, even an empty local result needs no remote call.
        Assert.False(off.NeedsRemote("edit a video", []));

        var on = new SearchEngine(SmartOn());
        on.Load([new Entity { Id = "a", Name = "Steam" }]);
        // A good local match for "steam" keeps search local, while "games" matches nothing well.
        Assert.False(on.NeedsRemote("steam", on.Local("steam")));
        Assert.True(on.NeedsRemote("games", on.Local("games")));
    }

    [Fact]
    public async Task A_sensitive_hit_goes_by_name_only_and_the_models_picks_come_first()
    {
        // The reply picks n 2, which is the second hit in the list, so picks are numbered from 1.
        var (listener, seen) = Answer(200, """{"choices":[{"message":{"content":"{\"picks\":[{\"n\":2,\"why\":\"x\"}]}"}}]}""");
        using (listener)
        {
            // The card image is marked sensitive, and its text holds a card number.
            List<ContentHit> hits = [new("/d/card.png", false, "Visa 4111 1111 1111 1111") { Sensitive = true }, new("/d/trip.txt", false, "Rome in May")];

            var kept = await SmartRefine.ContentAsync(SmartOn(), "rome trip", hits, CancellationToken.None);

            // what the model leaves out still stands, after its picks
            Assert.Equal(["/d/trip.txt", "/d/card.png"], kept.Select(h => h.Path));
            // Only the card's file name reaches the gateway: the trip's text is sent as is, and
            // the card digits never are.
            Assert.Contains("card.png", seen.ToString());
            Assert.Contains("Rome in May", seen.ToString());
            Assert.DoesNotContain("4111", seen.ToString());
        }
    }
}
