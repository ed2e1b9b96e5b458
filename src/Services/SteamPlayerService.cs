/*
 * Looks up Steam community profiles by 64-bit id by fetching the profile's XML view and pulling
 * fields out with regular expressions instead of an XML parser. Player names are cached in memory
 * per id, including a cached null when the page had no usable name. Full profiles with avatar are
 * fetched anew on every call. Dispose releases the shared client.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace QuataTo.Services
{
    public record SteamProfile(string Name, string AvatarUrl);

    public class SteamPlayerService : IDisposable
    {
        /// <summary>
        /// The value may or may not be wrapped in CDATA; the lazy group plus Singleline lets a name
        /// span lines while stopping at the first closing tag.
        /// </summary>
        private static readonly Regex PlayerNameRegex = new(
            @"<steamID>\s*(?:<!\[CDATA\[)?(?<name>.*?)(?:\]\]>)?\s*</steamID>",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Accepts only http or https URLs and stops before a '&lt;' or ']', so a CDATA closer
        /// never becomes part of the captured URL.
        /// </summary>
        private static readonly Regex AvatarRegex = new(
            @"<avatarMedium>\s*(?:<!\[CDATA\[)?(?<url>https?://[^<\]]+?)(?:\]\]>)?\s*</avatarMedium>",
            RegexOptions.Compiled | RegexOptions.Singleline);

        private readonly HttpClient _http;
        private readonly ConcurrentDictionary<string, string> _cache = new();

        public SteamPlayerService()
        {
            // A request that runs past the 6-second timeout surfaces as a cancellation while the
            // caller's token is not cancelled, so GetPlayerNameAsync's filtered catch treats it as
            // an ordinary failure and returns null.
            _http = new HttpClient(HttpUserAgent.CreateHandler())
            {
                Timeout = TimeSpan.FromSeconds(6),
            };
            HttpUserAgent.Apply(_http);
        }

        public async Task<string?> GetPlayerNameAsync(string steamId64, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(steamId64)) return null;
            // A cached entry may be null, so a profile once seen without a name keeps returning
            // null with no new request.
            if (_cache.TryGetValue(steamId64, out var cached)) return cached;

            string? name = null;
            try
            {
                var url = $"https://steamcommunity.com/profiles/{steamId64}/?xml=1";
                var xml = await _http.GetStringAsync(url, ct);
                var match = PlayerNameRegex.Match(xml);
                if (match.Success)
                {
                    var raw = match.Groups["name"].Value.Trim();
                    if (!string.IsNullOrEmpty(raw)) name = raw;
                }
                _cache[steamId64] = name!;   // сбой сети не кэшируем: следующий запрос спросит снова
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                System.Diagnostics.Debug.WriteLine($"[SteamPlayer] {steamId64} lookup failed: {ex.Message}");
            }

            return name;
        }

        /// <summary>
        /// Bypasses the name cache. Unlike GetPlayerNameAsync its catch has no filter, so even
        /// caller cancellation ends in a null result instead of an exception.
        /// </summary>
        public async Task<SteamProfile?> GetProfileAsync(string steamId64, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(steamId64)) return null;
            try
            {
                var url = $"https://steamcommunity.com/profiles/{steamId64}/?xml=1";
                var xml = await _http.GetStringAsync(url, ct);

                string? name = null;
                string? avatar = null;

                var nameMatch = PlayerNameRegex.Match(xml);
                if (nameMatch.Success)
                {
                    var raw = nameMatch.Groups["name"].Value.Trim();
                    if (!string.IsNullOrEmpty(raw)) name = raw;
                }

                var avatarMatch = AvatarRegex.Match(xml);
                if (avatarMatch.Success)
                {
                    var raw = avatarMatch.Groups["url"].Value.Trim();
                    if (!string.IsNullOrEmpty(raw)) avatar = raw;
                }

                // Either field stays null when its tag is absent or blank; the ! operators do not
                // change the values.
                return new SteamProfile(name!, avatar!);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SteamPlayer] Profile {steamId64} failed: {ex.Message}");
                return null;
            }
        }

        public void Dispose() => _http.Dispose();
    }
}
