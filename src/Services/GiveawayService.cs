/*
 * Fetches the list of active giveaways from a web endpoint as JSON and maps each row to a
 * GiveawayItem. The service owns one HttpClient with a 10-second timeout, the launcher's
 * User-Agent and the handler from HttpUserAgent; Dispose releases it. Any exception during the
 * fetch, cancellation included, is logged and turned into an empty list.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuataTo.Services;

public class GiveawayService : IDisposable
{
    private const string Endpoint = "https://launcher-site.example/api/getgiveaways.php";

    private readonly HttpClient _http;

    public GiveawayService()
    {
        // With this timeout a hung endpoint fails after 10 seconds, and the catch below turns that
        // into an empty list.
        _http = new HttpClient(HttpUserAgent.CreateHandler()) { Timeout = TimeSpan.FromSeconds(10) };
        HttpUserAgent.Apply(_http);
    }

    /// <summary>Active giveaways from the endpoint. Any failure
    /// (offline, endpoint down, bad JSON) degrades to empty.</summary>
    public async Task<List<GiveawayItem>> GetActiveAsync(
        int limit = 5, CancellationToken ct = default)
    {
        try
        {
            // limit is appended to the query as given, with no range check.
            string url = Endpoint + $"?limit={limit}";
            string json = await _http.GetStringAsync(url, ct);
            // A body of JSON null deserializes to null, which also yields an empty list.
            return JsonSerializer.Deserialize<List<GiveawayItem>>(json) ?? new();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(
                $"[Giveaways] Fetch failed: {ex.Message}");
            return new List<GiveawayItem>();
        }
    }

    /// <summary>
    /// Disposing the client also disposes the handler it was created with.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

/// <summary>One row from the giveaways endpoint.</summary>
public class GiveawayItem
{
    [JsonPropertyName("Id")] public int Id { get; set; }
    [JsonPropertyName("Title")] public string Title { get; set; } = "";
    [JsonPropertyName("ShortDescription")] public string? ShortDescription { get; set; }
    [JsonPropertyName("ImageUrl")] public string? ImageUrl { get; set; }
    [JsonPropertyName("Url")] public string? Url { get; set; }
    [JsonPropertyName("Status")] public string Status { get; set; } = "";

    [JsonPropertyName("PrizeType")] public string? PrizeType { get; set; }
    [JsonPropertyName("PrizeAmount")] public int? PrizeAmount { get; set; }
    [JsonPropertyName("PrizeExpireDays")] public int? PrizeExpireDays { get; set; }
    [JsonPropertyName("PrizeNote")] public string? PrizeNote { get; set; }

    /// <summary>
    /// The raw numeric value is kept as it comes from the endpoint, with no conversion.
    /// </summary>
    [JsonPropertyName("Deadline")] public long? Deadline { get; set; }
    [JsonPropertyName("DrawnAt")] public long? DrawnAt { get; set; }
    [JsonPropertyName("ParticipantsCount")] public int? ParticipantsCount { get; set; }
}
