// Stand-in for the user's AI gateway (a model service, which is not rebuilt here): a small web app on
// 127.0.0.1 with the gateway's credits call and OpenAI-compatible chat completions, so Smart search
// runs against this machine. It accepts one key (SELLAVIA_STUB_KEY) and refuses others with 401,
// reports the balance in SELLAVIA_STUB_BALANCE (no balance: chat answers 402), and answers a chat
// by choosing, from the numbered candidates in the request, those that share a word with the search.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var key = Environment.GetEnvironmentVariable("SELLAVIA_STUB_KEY") ?? "stub-key";
var balance = decimal.Parse(Environment.GetEnvironmentVariable("SELLAVIA_STUB_BALANCE") ?? "5", CultureInfo.InvariantCulture);
var app = WebApplication.Create(args);

bool Allowed(HttpRequest r) => r.Headers.Authorization.ToString() == "Bearer " + key;

HashSet<string> Words(string text) =>
    [.. Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w.Length >= 3)];

app.MapGet("/v1/credits", (HttpRequest r) => !Allowed(r)
    ? Results.StatusCode(401)
    : Results.Json(new { balance = balance.ToString(CultureInfo.InvariantCulture), total_used = "0" }));

app.MapPost("/v1/chat/completions", async (HttpRequest r) =>
{
    if (!Allowed(r)) return Results.StatusCode(401);
    if (balance <= 0) return Results.StatusCode(402);
    var body = await JsonNode.ParseAsync(r.Body);
    var prompt = body?["messages"]?.AsArray().Last()?["content"]?.ToString() ?? "";
    var lines = prompt.Split('\n');
    var query = Words(lines.FirstOrDefault(l => l.StartsWith("Search: "))?["Search: ".Length..] ?? "");
    var picks = new JsonArray();
    foreach (var line in lines)
    {
        var m = Regex.Match(line, @"^(\d+)\. (.*)$");
        if (!m.Success) continue;
        var shared = Words(m.Groups[2].Value).Intersect(query).ToList();
        if (shared.Count > 0) picks.Add(new JsonObject { ["n"] = int.Parse(m.Groups[1].Value), ["why"] = "a match for " + string.Join(" ", shared) });
    }
    var answer = new JsonObject { ["picks"] = picks }.ToJsonString();
    return Results.Json(new { choices = new[] { new { index = 0, message = new { role = "assistant", content = answer } } } });
});

app.Run();
