/*
 * Fetches active polls from a fixed HTTP endpoint as a JSON array and maps them onto PollItem and
 * PollOption through explicit property names. Any failure returns an empty list.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuataTo.Services;

public class PollOption
{
    [JsonPropertyName("Id")] public int Id { get; set; }
    [JsonPropertyName("Label")] public string Label { get; set; } = "";
    [JsonPropertyName("Image")] public string? Image { get; set; }
    /// <summary>
    /// Nullable, so a response that omits or nulls the count still deserializes, leaving null.
    /// </summary>
    [JsonPropertyName("Count")] public int? Count { get; set; }
}

public class PollItem
{
    [JsonPropertyName("Id")] public int Id { get; set; }
    [JsonPropertyName("Title")] public string Title { get; set; } = "";
    [JsonPropertyName("Description")] public string? Description { get; set; }
    [JsonPropertyName("Image")] public string? Image { get; set; }
    [JsonPropertyName("Url")] public string? Url { get; set; }
    [JsonPropertyName("IsOpen")] public bool IsOpen { get; set; }
    [JsonPropertyName("HideResults")] public bool HideResults { get; set; }
    [JsonPropertyName("StartsAt")] public long? StartsAt { get; set; }
    [JsonPropertyName("EndsAt")] public long? EndsAt { get; set; }
    [JsonPropertyName("ClosedAt")] public long? ClosedAt { get; set; }
    /// <summary>
    /// Nullable like PollOption.Count, so a missing total deserializes as null rather than failing.
    /// </summary>
    [JsonPropertyName("TotalVotes")] public int? TotalVotes { get; set; }
    [JsonPropertyName("Options")] public List<PollOption>? Options { get; set; }
}

/// <summary>
/// Owns its HttpClient, built and configured through HttpUserAgent with a 10-second timeout, and
/// releases it in Dispose.
/// </summary>
public class PollService : IDisposable
{
    private const string Endpoint = "https://community-portal.example/api/getpolls.php";
    private readonly HttpClient _http;

    public PollService()
    {
        _http = new HttpClient(HttpUserAgent.CreateHandler()) { Timeout = TimeSpan.FromSeconds(10) };
        HttpUserAgent.Apply(_http);
    }

    public async Task<List<PollItem>> GetActiveAsync(int limit = 5,
                                                       CancellationToken ct = default)
    {
        try
        {
            // The limit is sent unchanged, and includeClosed=0 asks the endpoint to leave out
            // closed polls.
            var url = $"{Endpoint}?limit={limit}&includeClosed=0";
            var s = await _http.GetStringAsync(url, ct);
            // A JSON body of null deserializes to null and is replaced with an empty list.
            return JsonSerializer.Deserialize<List<PollItem>>(s) ?? new();
        }
        catch (Exception ex)
        {
            // Errors of every kind, including cancellation and timeout, are logged and swallowed,
            // so an empty list can mean either no polls or a failed request.
            Debug.WriteLine("[Polls] Fetch failed: " + ex.Message);
            return new();
        }
    }

    public void Dispose() => _http.Dispose();
}
