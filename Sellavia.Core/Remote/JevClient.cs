using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellavia.Core.Remote;

/// <summary>The key was not accepted (HTTP 401 or 403).</summary>
public class JevException(string message) : Exception(message);
public sealed class JevKeyException(string message) : JevException(message);
/// <summary>The account has no credits left (HTTP 402).</summary>
public sealed class JevCreditsException(string message) : JevException(message);
/// <summary>Too many requests for now (HTTP 429).</summary>
public sealed class JevRateLimitedException(string message) : JevException(message);

/// <summary>
/// The user's own AI gateway, spoken to through its OpenAI-compatible chat completions and its
/// credits call, with the user's key as bearer token. SELLAVIA_GATEWAY_URL points it elsewhere,
/// such as a stand-in on this machine.
/// </summary>
public sealed class JevClient(string key)
{
    public enum KeyState { Ok, Broke, Rejected, Unreachable }

    /// <summary>One small, fast model is enough to pick among candidates.</summary>
    private const string Model = "openai/gpt-4o-mini";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static string BaseUrl => (Environment.GetEnvironmentVariable("SELLAVIA_GATEWAY_URL") ?? "https://ai-gateway.vercel.sh/v1").TrimEnd('/');

    /// <summary>A candidate the model chose, by its position in the list it was given, with what it said of it.</summary>
    public sealed record Pick(int Index, string Why);

    /// <summary>Whether the key works and what credit it has; can't-check when the gateway is out of reach.</summary>
    public static async Task<(KeyState State, decimal? Credits)> CheckKeyAsync(string key)
    {
        try
        {
            using var response = await Http.SendAsync(Request(HttpMethod.Get, "/credits", key));
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return (KeyState.Rejected, null);
            if (response.StatusCode == HttpStatusCode.PaymentRequired) return (KeyState.Broke, 0);
            if (!response.IsSuccessStatusCode) return (KeyState.Unreachable, null);
            var balance = JsonNode.Parse(await response.Content.ReadAsStringAsync())?["balance"];
            // the gateway writes the balance as a string of a decimal amount
            decimal? credits = balance is null ? null : decimal.Parse(balance.ToString(), System.Globalization.CultureInfo.InvariantCulture);
            return (credits is <= 0 ? KeyState.Broke : KeyState.Ok, credits);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or FormatException)
        {
            return (KeyState.Unreachable, null);
        }
    }

    /// <summary>Hands the model the query and the numbered candidates; reads back the ones that fit, best first.</summary>
    public async Task<List<Pick>> ChooseAsync(string query, IReadOnlyList<string> candidates, string what, CancellationToken ct)
    {
        var list = string.Join("\n", candidates.Select((c, i) => $"{i + 1}. {c}"));
        var body = new
        {
            model = Model,
            response_format = new { type = "json_object" },
            messages = new object[]
            {
                new { role = "system", content = $"You pick the {what} that fit a search on a Windows PC. Answer only JSON: " +
                    "{\"picks\": [{\"n\": <number of the candidate>, \"why\": \"<what it is, in a few words>\"}]}, best first, leaving out every candidate that does not fit." },
                new { role = "user", content = $"Search: {query}\nCandidates:\n{list}" },
            },
        };
        var request = Request(HttpMethod.Post, "/chat/completions", key);
        request.Content = JsonContent.Create(body);
        using var response = await Http.SendAsync(request, ct);
        Check(response);
        var content = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))?["choices"]?[0]?["message"]?["content"]?.ToString()
            ?? throw new JevException("the gateway gave no answer");
        try
        {
            return JsonNode.Parse(content)?["picks"]?.AsArray()
                .Select(p => new Pick((int)p!["n"]! - 1, p["why"]?.ToString() ?? ""))
                .Where(p => p.Index >= 0 && p.Index < candidates.Count)
                .DistinctBy(p => p.Index)
                .ToList() ?? [];
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            throw new JevException("the gateway's answer was not the JSON asked for");
        }
    }

    private static HttpRequestMessage Request(HttpMethod method, string path, string key)
    {
        var request = new HttpRequestMessage(method, BaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return request;
    }

    private static void Check(HttpResponseMessage response)
    {
        switch ((int)response.StatusCode)
        {
            case 401 or 403: throw new JevKeyException("the key was not accepted");
            case 402: throw new JevCreditsException("no credits left");
            case 429: throw new JevRateLimitedException("rate limited");
            case < 200 or >= 300: throw new JevException($"the gateway answered {(int)response.StatusCode}");
        }
    }
}
