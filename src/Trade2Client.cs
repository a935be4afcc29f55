/*
 * Runs a live trade search for the page: posts its query to the trade site, fetches the first
 * listings found and answers with the tradeResult message the page expects. Failures become an
 * ok=false reply that carries the page's fallback address, never an exception.
 */
#nullable enable
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PoE2BlueprintOverlay;

internal sealed class Trade2Client
{
    private static readonly HttpClient Http = CreateHttpClient();

    // POE2_TRADE_URL points the client at another server, such as a local stand-in.
    private readonly string _baseUrl = (Environment.GetEnvironmentVariable("POE2_TRADE_URL") is { Length: > 0 } url
        ? url : "https://www.pathofexile.com").TrimEnd('/');

    public async Task<JsonObject> SearchAndFetchAsync(string requestId, string league, JsonNode payload, string fallbackUrl)
    {
        try
        {
            var leaguePath = Uri.EscapeDataString(league);
            var search = await ReadJsonAsync(Http.PostAsync($"{_baseUrl}/api/trade2/search/poe2/{leaguePath}",
                new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")));
            var queryId = search["id"]?.GetValue<string>() ?? "";
            // The site fetches at most ten listings per request.
            var ids = search["result"]?.AsArray().Select(n => n!.GetValue<string>()).Take(10).ToArray() ?? new string[0];

            var listings = new JsonArray();
            if (ids.Length > 0)
            {
                var fetched = await ReadJsonAsync(Http.GetAsync(
                    $"{_baseUrl}/api/trade2/fetch/{string.Join(",", ids)}?query={Uri.EscapeDataString(queryId)}"));
                listings = fetched["result"]?.DeepClone().AsArray() ?? listings;
            }

            return new JsonObject
            {
                ["type"] = "tradeResult",
                ["requestId"] = requestId,
                ["ok"] = true,
                ["total"] = search["total"]?.GetValue<int>() ?? ids.Length,
                ["searchUrl"] = $"{_baseUrl}/trade2/search/poe2/{leaguePath}/{queryId}",
                ["listings"] = listings
            };
        }
        catch (Exception ex)
        {
            return new JsonObject
            {
                ["type"] = "tradeResult",
                ["requestId"] = requestId,
                ["ok"] = false,
                ["error"] = ex.Message,
                ["fallbackUrl"] = fallbackUrl
            };
        }
    }

    private static async Task<JsonNode> ReadJsonAsync(Task<HttpResponseMessage> sending)
    {
        using var response = await sending;
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync()) ?? throw new FormatException("Empty reply");
    }

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient();
        // The trade site asks every client to name itself in the User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PoE2BlueprintOverlay/1.0");
        return client;
    }
}
