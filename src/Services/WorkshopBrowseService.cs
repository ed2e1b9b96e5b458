using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;

namespace QuataTo.Services;

/// <summary>
/// Клиент для краудсорсинг-кэша посещаемости Steam Workshop.
///
/// 1. /api/workshop-query.php - обёртка над IPublishedFileService/QueryFiles
///    (браузинг мастерской с подгруженным lifetime_subscriptions).
/// 2. /api/workshop-details.php - обёртка над ISteamRemoteStorage/GetPublishedFileDetails
///    (lifetime_visitors из батч-кэша для карточек, которых нет в выдаче QueryFiles).
///
/// Сервер раздаёт данные, которые не старше ~36 часов, кэшируя их на диск;
/// stale/miss докачивается через Steam API прямо в том же запросе.
/// Никаких ключей на стороне клиента.
/// </summary>
public class WorkshopBrowseService : IDisposable
{
    private const string QueryEndpoint = "https://game-portal.example/api/workshop-query.php";
    private const string DetailsEndpoint = "https://game-portal.example/api/workshop-details.php";

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON keys fill the PascalCase properties. A single
    /// static instance is reused across calls.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;

    public WorkshopBrowseService()
    {
        _http = new HttpClient(HttpUserAgent.CreateHandler()) { Timeout = TimeSpan.FromSeconds(15) };
        HttpUserAgent.Apply(_http);
    }

    /// <summary>Браузинг мастерской через серверный прокси QueryFiles.</summary>
    public async Task<(bool ok, WorkshopQueryResult? result, string? error)> QueryAsync(
        int appId,
        string? search,
        string? sort,
        string? tags,
        string? cursor,
        int count,
        int? page = null,
        CancellationToken ct = default)
    {
        try
        {
            // The collection returned here URL-encodes its values in ToString, so search text and
            // tags are escaped in the query string.
            var qs = HttpUtility.ParseQueryString(string.Empty);
            qs["appid"] = appId.ToString();
            // "search" is always sent, even when empty.
            qs["search"] = search ?? string.Empty;
            qs["sort"] = string.IsNullOrEmpty(sort) ? "trend" : sort;
            qs["count"] = count.ToString();

            if (!string.IsNullOrWhiteSpace(tags))
                qs["tags"] = tags;

            // Страница (page=N) приоритетнее курсора: сервер сам доходит до нужной
            // страницы. Без page - обычный сквозной курсор.
            if (page.HasValue && page.Value >= 1)
            {
                qs["page"] = page.Value.ToString();
            }
            else
            {
                qs["cursor"] = string.IsNullOrEmpty(cursor) ? "*" : cursor;
            }

            var url = $"{QueryEndpoint}?{qs}";

            using var resp = await _http.GetAsync(url, ct);
            // The body is read before the status check so that the server's JSON "error" text can
            // be surfaced.
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                Debug.WriteLine($"[WorkshopQuery] HTTP {(int)resp.StatusCode}: {body}");
                var err = TryReadError(body) ?? $"HTTP {(int)resp.StatusCode}";
                return (false, null, err);
            }

            // A body of JSON null gives ok = true with a null result.
            var parsed = JsonSerializer.Deserialize<WorkshopQueryResult>(body, JsonOpts);
            return (true, parsed, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[WorkshopQuery] Fetch failed: {ex.Message}");
            return (false, null, "Не удалось связаться с сервером мастерской");
        }
    }

    /// <summary>
    /// Батч metadata (visitors, bans) для списка publishedfileid через серверный
    /// кэш. Используется для коллекций и для карточек, которых нет в QueryFiles.
    /// </summary>
    public async Task<(bool ok, WorkshopDetailsResult? result, string? error)> GetDetailsAsync(
        IEnumerable<string>? ids,
        CancellationToken ct = default)
    {
        // Blank ids and exact duplicates are dropped, and first-occurrence order is kept.
        var list = (ids?.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList()) ?? new List<string>();
        // With nothing to ask for, no request is made, and callers get the code "ids_empty".
        if (list.Count == 0)
            return (false, null, "ids_empty");
        // Сервер и так режет до 100, но экономим строку запроса.
        if (list.Count > 100)
            list = list.Take(100).ToList();

        try
        {
            // Ids are joined with commas without URL-encoding.
            var url = DetailsEndpoint + "?ids=" + string.Join(',', list);
            using var resp = await _http.GetAsync(url, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                Debug.WriteLine($"[WorkshopDetails] HTTP {(int)resp.StatusCode}: {body}");
                var err = TryReadError(body) ?? $"HTTP {(int)resp.StatusCode}";
                return (false, null, err);
            }

            var parsed = JsonSerializer.Deserialize<WorkshopDetailsResult>(body, JsonOpts);
            return (true, parsed, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[WorkshopDetails] Fetch failed: {ex.Message}");
            return (false, null, "Не удалось связаться с сервером мастерской");
        }
    }

    /// <summary>
    /// Returns null when the body is not JSON, has no "error", or "error" is not a string.
    /// </summary>
    private static string? TryReadError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err))
                return err.GetString();
        }
        catch { /* ignore */ }
        return null;
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>Ответ workshop-details.php.</summary>
public class WorkshopDetailsResult
{
    [JsonPropertyName("items")]
    public List<WorkshopDetailsItem> Items { get; set; } = new();

    [JsonPropertyName("notFound")]
    public List<string> NotFound { get; set; } = new();
}
