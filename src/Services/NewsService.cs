/*
 * Fetches the latest news entries from a fixed HTTP endpoint as a JSON array and maps them onto
 * NewsItem and NewsCategory through explicit property names. Any failure yields an empty list
 * instead of an exception.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuataTo.Services;

public class NewsCategory
{
    [JsonPropertyName("Name")] public string Name { get; set; } = "";
    [JsonPropertyName("Color")] public string Color { get; set; } = "";
}

public class NewsItem
{
    [JsonPropertyName("Id")] public int Id { get; set; }
    [JsonPropertyName("Title")] public string Title { get; set; } = "";
    [JsonPropertyName("SummaryHtml")] public string SummaryHtml { get; set; } = "";
    [JsonPropertyName("BodyHtml")] public string BodyHtml { get; set; } = "";
    [JsonPropertyName("Image")] public string? Image { get; set; }
    [JsonPropertyName("Url")] public string? Url { get; set; }
    [JsonPropertyName("PublishedAt")] public long PublishedAt { get; set; }
    [JsonPropertyName("PublishedAtIso")] public string? PublishedAtIso { get; set; }
    [JsonPropertyName("Categories")] public List<NewsCategory>? Categories { get; set; }
}

/// <summary>
/// Owns its HttpClient, so callers must dispose the service to release it.
/// </summary>
public class NewsService : IDisposable
{
    private const string Endpoint = "https://community-portal.example/api/getnews.php";
    private readonly HttpClient _http;

    public NewsService()
    {
        // The handler and request headers come from HttpUserAgent, and the 10-second timeout caps
        // each fetch.
        _http = new HttpClient(HttpUserAgent.CreateHandler()) { Timeout = TimeSpan.FromSeconds(10) };
        HttpUserAgent.Apply(_http);
    }

    public async Task<List<NewsItem>> GetLatestAsync(int limit = 10,
                                                      CancellationToken ct = default)
    {
        try
        {
            var url = $"{Endpoint}?limit={limit}";
            var s = await _http.GetStringAsync(url, ct);
            // A JSON body of null deserializes to null, which is replaced with an empty list.
            return JsonSerializer.Deserialize<List<NewsItem>>(s) ?? new();
        }
        catch (Exception ex)
        {
            // Every error, including cancellation and timeout, ends here, so callers cannot tell a
            // failed fetch from an empty feed.
            Debug.WriteLine("[News] Fetch failed: " + ex.Message);
            return new();
        }
    }

    public void Dispose() => _http.Dispose();
}
