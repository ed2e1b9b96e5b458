/*
 * Queries the Steam Web API for Workshop item metadata and collection contents by posting
 * form-encoded arrays and reading the JSON with JsonDocument. Item lookups return a dictionary
 * keyed by id that holds only the items the response described. Small readers turn missing or
 * mistyped fields into defaults. Collection lookups order children by sort order and fall back to
 * scraping the collection's community page when the API yields nothing. Failures other than
 * cancellation are written to debug output and give empty or partial results instead of
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace QuataTo.Services
{
    /// <summary>
    /// Available is true only when the item's result code is 1. TimeUpdatedUtc is DateTime.MinValue
    /// when no positive timestamp was returned.
    /// </summary>
    public class WorkshopItemInfo
    {
        public long Id { get; init; }
        public string Title { get; init; } = "";
        public long FileSize { get; init; }
        public DateTime TimeUpdatedUtc { get; init; }
        public bool Available { get; init; }
        public string PreviewUrl { get; init; } = "";
        public string CreatorSteamId { get; init; } = "";
    }

    public class SteamWebApiService : IDisposable
    {
        private const string Endpoint = "https://api.steampowered.com/ISteamRemoteStorage/GetPublishedFileDetails/v1/";
        private const string CollectionEndpoint = "https://api.steampowered.com/ISteamRemoteStorage/GetCollectionDetails/v1/";

        private readonly HttpClient _http;

        public SteamWebApiService()
        {
            // 30-second timeout shared by both API calls and the HTML scrape.
            _http = new HttpClient(HttpUserAgent.CreateHandler()) { Timeout = TimeSpan.FromSeconds(30) };
            HttpUserAgent.Apply(_http);
        }

        /// <summary>
        /// Sends every id in one POST as itemcount plus indexed keys: for ids {5, 9} the form is
        /// itemcount=2, publishedfileids[0]=5, publishedfileids[1]=9. Ids the response omits are
        /// absent from the returned dictionary.
        /// </summary>
        public async Task<Dictionary<long, WorkshopItemInfo>> GetPublishedFileDetailsAsync(IReadOnlyCollection<long> ids, CancellationToken ct = default)
        {
            var result = new Dictionary<long, WorkshopItemInfo>(ids.Count);
            // Empty input returns at once without a request.
            if (ids.Count == 0) return result;

            var form = new List<KeyValuePair<string, string>>(ids.Count + 1);
            form.Add(new KeyValuePair<string, string>("itemcount", ids.Count.ToString()));
            int i = 0;
            foreach (var id in ids)
            {
                form.Add(new KeyValuePair<string, string>($"publishedfileids[{i}]", id.ToString()));
                i++;
            }

            try
            {
                using var content = new FormUrlEncodedContent(form);
                using var resp = await _http.PostAsync(Endpoint, content, ct);
                resp.EnsureSuccessStatusCode();
                var json = await resp.Content.ReadAsStringAsync(ct);

                using var doc = JsonDocument.Parse(json);
                // A body without the response or publishedfiledetails nodes yields an empty
                // result, not an error.
                if (!doc.RootElement.TryGetProperty("response", out var response)) return result;
                if (!response.TryGetProperty("publishedfiledetails", out var details)) return result;

                foreach (var el in details.EnumerateArray())
                {
                    if (!el.TryGetProperty("publishedfileid", out var idEl)) continue;
                    // Ids are read as JSON strings and parsed; entries whose id does not parse are
                    // skipped.
                    if (!long.TryParse(idEl.GetString(), out var id)) continue;

                    int status = ReadInt(el, "result");
                    string title = ReadString(el, "title");
                    long size = ReadLong(el, "file_size");
                    long updated = ReadLong(el, "time_updated");
                    string preview = ReadString(el, "preview_url");
                    string creator = ReadString(el, "creator");

                    // A repeated id in the response overwrites the earlier entry.
                    result[id] = new WorkshopItemInfo
                    {
                        Id = id,
                        Title = title,
                        FileSize = size,
                        TimeUpdatedUtc = updated > 0 ? DateTimeOffset.FromUnixTimeSeconds(updated).UtcDateTime : DateTime.MinValue,
                        Available = status == 1,
                        PreviewUrl = preview,
                        CreatorSteamId = creator,
                    };
                }
            }
            catch (OperationCanceledException)
            {
                // Any cancellation propagates to the caller, including an HttpClient timeout that
                // surfaces as TaskCanceledException.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are only logged, and entries added before the failure stay in the
                // returned dictionary.
                System.Diagnostics.Debug.WriteLine("[SteamWebApi] Error: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string. Anything else reads as 0, including a missing
        /// property or a value outside Int32.
        /// </summary>
        private static int ReadInt(JsonElement el, string prop)
        {
            if (!el.TryGetProperty(prop, out var p)) return 0;
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v)) return v;
            if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out var vs)) return vs;
            return 0;
        }

        /// <summary>
        /// Same rules as ReadInt at 64-bit width, used for sizes and timestamps.
        /// </summary>
        private static long ReadLong(JsonElement el, string prop)
        {
            if (!el.TryGetProperty(prop, out var p)) return 0;
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v)) return v;
            if (p.ValueKind == JsonValueKind.String && long.TryParse(p.GetString(), out var vs)) return vs;
            return 0;
        }

        /// <summary>
        /// Only a JSON string yields text; numbers, null and other kinds read as an empty string.
        /// </summary>
        private static string ReadString(JsonElement el, string prop)
        {
            if (!el.TryGetProperty(prop, out var p)) return "";
            return p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "") : "";
        }

        /// <summary>
        /// Requests one collection and returns its child ids in sort order. If that gives no ids
        /// for any reason, including an empty collection, it scrapes the collection page instead.
        /// </summary>
        public async Task<List<long>> GetCollectionDetailsAsync(long collectionId, CancellationToken ct = default)
        {
            var children = new List<long>();

            // Zero or negative ids return an empty list with neither the API call nor the scrape.
            if (collectionId <= 0) return children;

            var form = new List<KeyValuePair<string, string>>
            {
                new("collectioncount", "1"),
                new("publishedfileids[0]", collectionId.ToString()),
            };

            try
            {
                using var content = new FormUrlEncodedContent(form);
                using var resp = await _http.PostAsync(CollectionEndpoint, content, ct);
                resp.EnsureSuccessStatusCode();
                var json = await resp.Content.ReadAsStringAsync(ct);

                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("response", out var response)) return children;
                if (!response.TryGetProperty("collectiondetails", out var details)) return children;

                foreach (var el in details.EnumerateArray())
                {
                    if (el.TryGetProperty("children", out var childrenEl))
                    {
                        var sortedChildren = new List<(long Id, int SortOrder)>();
                        foreach (var child in childrenEl.EnumerateArray())
                        {
                            if (child.TryGetProperty("publishedfileid", out var idEl) && long.TryParse(idEl.GetString(), out var childId))
                            {
                                // A child without sortorder gets 0 and so sorts ahead of numbered
                                // ones.
                                var sortOrder = ReadInt(child, "sortorder");
                                sortedChildren.Add((childId, sortOrder));
                            }
                        }

                        // Sorts ascending: children A, B, C with sortorder 2, 0, 1 come out B, C,
                        // A. List.Sort is not stable, so children with equal sort order may not
                        // keep response order.
                        sortedChildren.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
                        children.AddRange(sortedChildren.Select(t => t.Id));
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Rethrown only when the caller cancelled; a timeout is logged and the HTML
                // fallback still runs.
                throw;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[SteamWebApi] Collection error: " + ex.Message);
            }

            if (children.Count == 0)
            {
                try
                {
                    var scraped = await ScrapeCollectionChildrenAsync(collectionId, ct);
                    children.AddRange(scraped);
                }
                catch (OperationCanceledException)
                {
                    // Here any cancellation propagates, timeouts included.
                    throw;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("[SteamWebApi] Collection HTML scrape error: " + ex.Message);
                }
            }

            return children;
        }

        /// <summary>
        /// Fetches the collection page with fixed age and mature-content cookies and extracts child
        /// ids by regex. Ids keep first-seen order, with duplicates and the collection's own id
        /// dropped.
        /// </summary>
        private async Task<List<long>> ScrapeCollectionChildrenAsync(long collectionId, CancellationToken ct)
        {
            var url = $"https://steamcommunity.com/sharedfiles/filedetails/?id={collectionId}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("Cookie", "birthtime=470682001; mature_content=1; wants_mature_content=1");
            using var resp = await _http.SendAsync(req, ct);
            resp.EnsureSuccessStatusCode();
            var html = await resp.Content.ReadAsStringAsync(ct);

            var result = new List<long>();
            var seen = new HashSet<long>();
            // The first pass reads ids from id="sharedfile_N" attributes.
            foreach (Match m in Regex.Matches(html, @"id=""sharedfile_(\d+)"""))
            {
                if (long.TryParse(m.Groups[1].Value, out var id) && id != collectionId && seen.Add(id))
                    result.Add(id);
            }

            // Runs only when the first pass found nothing and matches every filedetails link on
            // the page. This is a looser match, which the seen set still deduplicates.
            if (result.Count == 0)
            {
                foreach (Match m in Regex.Matches(html, @"sharedfiles/filedetails/\?id=(\d+)"))
                {
                    if (long.TryParse(m.Groups[1].Value, out var id) && id != collectionId && seen.Add(id))
                        result.Add(id);
                }
            }

            System.Diagnostics.Debug.WriteLine($"[SteamWebApi] Scraped {result.Count} children from collection {collectionId}");
            return result;
        }

        /// <summary>
        /// Disposes the client; the service can make no requests afterwards.
        /// </summary>
        public void Dispose() => _http.Dispose();
    }
}
