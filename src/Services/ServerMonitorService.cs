/*
 * Keeps a thread-shared list of server cards. It fills the list from the site's server list,
 * falling back to a saved cache file and then to a copy embedded in the assembly, and appends the
 * user's custom servers from the config. It then refreshes live status for each card: hosts whose
 * kind is not "conan" are pinged, and "conan" hosts get a SteamQuery request, first on the main
 * address and then on each alternate route. Callers should run LoadConfigAsync before
 * StartMonitoring, because UpdateAllServersAsync does nothing while the list is empty. All card
 * mutations happen under _lock, and results are published through OnServersUpdated as list copies
 * that share the same ServerData objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using QuataTo.Models;
using Timer = System.Timers.Timer;

namespace QuataTo.Services
{
    public class ServerMonitorService
    {
        /// <summary>
        /// Created by StartMonitoring; it stays null until then, so Stop uses null-conditional
        /// calls.
        /// </summary>
        private Timer? _timer;
        /// <summary>
        /// Used only for the server-list request in LoadConfigAsync and disposed in Stop.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ConfigService _configService;

        /// <summary>
        /// Raised with a fresh List copy after each refresh pass and after
        /// ReloadCustomServersAsync, so subscribers can enumerate it without holding _lock.
        /// </summary>
        public event EventHandler<List<ServerData>>? OnServersUpdated;

        /// <summary>
        /// Replaced wholesale under _lock rather than edited in place, except for per-card field
        /// updates, which are also made under _lock.
        /// </summary>
        private List<ServerData> _servers = new();
        private readonly object _lock = new();
        /// <summary>
        /// Lets at most one UpdateAllServersAsync pass run; overlapping callers leave at once
        /// instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim _updateSemaphore = new(1, 1);
        /// <summary>
        /// Cancelled only by Stop; after that, refresh passes return early and queued query tasks
        /// are not started.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        /// <summary>
        /// Options for the JSON handed out by GetServersJson; CaseInsensitive below is for reading
        /// the site's list.
        /// </summary>
        private static readonly JsonSerializerOptions s_camelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        private static readonly JsonSerializerOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Последняя ошибка загрузки списка серверов (сеть/HTTP/разбор JSON).
        /// null — всё хорошо.
        /// </summary>
        public string? LastLoadError { get; private set; }

        /// <summary>
        /// True, если последний список взят из кэша/встроенной копии, а не со свежим
        /// live-статусом с сервера (сайт недоступен).
        /// </summary>
        public bool IsFromCache { get; private set; }

        /// <summary>Время сохранения кэшированного списка; null, если список свежий.</summary>
        public DateTime? CacheSavedAt { get; private set; }

        /// <summary>Путь к JSON-кэшу списка серверов.</summary>
        private static readonly string CacheFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuataTo", "cache", "servers.json");

        public ServerMonitorService(ConfigService configService)
        {
            _configService = configService;
            _httpClient = new HttpClient(HttpUserAgent.CreateHandler()) { Timeout = TimeSpan.FromSeconds(10) };
            HttpUserAgent.Apply(_httpClient);
        }

        /// <summary>
        /// Returns a new list, so callers may add or remove items freely, but the ServerData
        /// objects are the same instances that refresh passes update under _lock.
        /// </summary>
        public List<ServerData> GetCurrentData()
        {
            lock (_lock) { return _servers.ToList(); }
        }

        public string GetServersJson()
        {
            List<ServerData> snapshot;
            lock (_lock) { snapshot = _servers.ToList(); }
            // Projects each card to an anonymous shape, so only these fields reach the caller.
            // Edition is written as its enum name, for example "Enhanced", not as a number.
            var list = snapshot.Select(s => new
            {
                id = s.Id, name = s.Name, kind = s.Kind,
                shortDescription = s.ShortDescription, description = s.Description,
                iconUrl = s.IconUrl, backgroundUrl = s.BackgroundUrl,
                ip = s.Ip, gamePort = s.GamePort, queryPort = s.QueryPort,
                mods = s.Mods, localMods = s.LocalMods, isCustom = s.IsCustom,
                edition = s.Edition.ToString()
            }).ToList();

            return JsonSerializer.Serialize(list, s_camelCase);
        }

        /// <summary>
        /// Runs one immediate refresh pass; it returns without querying if another pass already
        /// holds the semaphore.
        /// </summary>
        public async Task ForceUpdateAsync()
        {
            await UpdateAllServersAsync();
        }

        /// <summary>
        /// Order of sources: site, then cache file, then embedded copy; after that, custom servers
        /// only if every source gave nothing. The method returns the live _servers list, not a
        /// copy.
        /// </summary>
        public async Task<List<ServerData>> LoadConfigAsync()
        {
            Debug.WriteLine("[LoadConfig] Starting to load server config...");

            // Reset so that these properties describe only this load attempt.
            LastLoadError = null;
            IsFromCache = false;
            CacheSavedAt = null;

            // Свежий список с сайта — источник №1. Кэш — страховка оффлайна,
            // встроенная копия — страховка первого запуска.
            string? freshJson = null;
            try
            {
                // A single 10-second token covers both sending the request and reading the body,
                // on top of the client's own 10-second Timeout.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                Debug.WriteLine("[LoadConfig] Sending request to https://launcher-site.example/api/getservers.php?expanded=true");
                using var req = new HttpRequestMessage(HttpMethod.Get, "https://launcher-site.example/api/getservers.php?expanded=true");
                // ResponseContentRead buffers the whole body before returning, so a slow download
                // also counts against the timeout.
                using var resp = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token);
                if (!resp.IsSuccessStatusCode)
                {
                    // A non-success status leaves freshJson null, which sends control to the cache
                    // fallback below.
                    LastLoadError = $"Сервер сайта ответил HTTP {(int)resp.StatusCode} ({resp.ReasonPhrase}).";
                    Debug.WriteLine($"[LoadConfig] ERROR: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
                }
                else
                {
                    freshJson = await resp.Content.ReadAsStringAsync(cts.Token);
                    Debug.WriteLine($"[LoadConfig] Received JSON: {freshJson.Length} chars");
                }
            }
            catch (OperationCanceledException)
            {
                // HttpClient's own Timeout also surfaces as an OperationCanceledException, so both
                // timeouts end up here with the same message.
                LastLoadError = "Сайт не ответил за 10 секунд (таймаут). Проверьте подключение к интернету.";
                Debug.WriteLine("[LoadConfig] ERROR: Request timed out after 10 seconds");
            }
            catch (HttpRequestException ex)
            {
                // Reworded for the user; DNS failures get a dedicated explanation.
                LastLoadError = FormatNetworkError(ex);
                Debug.WriteLine($"[LoadConfig] ERROR: HTTP Request failed: {ex.Message}");
            }
            catch (Exception ex)
            {
                // Any other failure is shown as its type name and message, and loading still falls
                // through to the cache.
                LastLoadError = $"{ex.GetType().Name}: {ex.Message}";
                Debug.WriteLine($"[LoadConfig] ERROR: {ex.GetType().Name}: {ex.Message}");
            }

            // Свежий список весь без обмана: игроки/онлайн посчитает UpdateAllServersAsync.
            if (freshJson != null && TryApplyServersFromJson(freshJson, isFromCache: false))
                TrySaveCache(freshJson);
            else
            {
                // Сайт недоступен или ответил не списком: пробуем кэш, потом встроенную копию.
                if (TryLoadCache() is var (cachedJson, savedAt))
                {
                    // savedAt is the cache file's last write time in local time, set when the last
                    // good site list was written.
                    Debug.WriteLine($"[LoadConfig] Falling back to cache from {savedAt:o}");
                    // CacheSavedAt is set only if the cached JSON parses; IsFromCache is set
                    // inside TryApplyServersFromJson.
                    if (TryApplyServersFromJson(cachedJson, isFromCache: true))
                        CacheSavedAt = savedAt;
                }
                else if (TryLoadBundledDefault() is { } bundledJson)
                {
                    // Reached only when no non-blank cache file could be read. A cache file that
                    // exists but fails to parse does not lead here.
                    Debug.WriteLine("[LoadConfig] Falling back to bundled default");
                    TryApplyServersFromJson(bundledJson, isFromCache: true);
                }
                else
                {
                    Debug.WriteLine("[LoadConfig] No cache and no bundled default available");
                }
            }

            // Удалённый список пуст — показываем хотя бы кастомные серверы.
            lock (_lock)
            {
                // Reached when every source failed or the lists were empty.
                // TryApplyServersFromJson already appends custom servers whenever it succeeds, so
                // this only covers the case where no list was applied.
                if (_servers.Count == 0)
                {
                    var custom = LoadCustomServers();
                    if (custom.Count > 0)
                    {
                        // These cards come from the user's config and keep IsFromCache at the
                        // value of the last successful apply.
                        _servers = custom;
                        Debug.WriteLine($"[LoadConfig] Remote empty, using {custom.Count} custom-only servers");
                    }
                }
            }

            // The first refresh runs here, before returning, so "conan" cards get real status
            // instead of their default offline values.
            if (_servers.Count > 0)
            {
                Debug.WriteLine($"[LoadConfig] Total after custom merge: {_servers.Count}");
                await UpdateAllServersAsync();
            }
            else if (_servers.Any(s => s.IsCustom && s.LastUpdate == default(DateTime)))
                await UpdateAllServersAsync();

            // The returned reference is the field itself; a later replacement of _servers is not
            // reflected in it.
            Debug.WriteLine($"[LoadConfig] Returning {_servers.Count} servers (fromCache={IsFromCache})");
            return _servers;
        }

        /// <summary>
        /// Разбирает JSON со списком серверов (формат getservers.php?expanded=true),
        /// берёт свой список и подмешивает кастомные. Возвращает false, если JSON испорчен.
        /// </summary>
        private bool TryApplyServersFromJson(string json, bool isFromCache)
        {
            try
            {
                // Property names are matched case-insensitively. A JSON literal null yields a null
                // list and a false result, and a malformed body throws JsonException, which is
                // caught below.
                var jsonList = JsonSerializer.Deserialize<List<ServerJsonData>>(json, CaseInsensitive);
                Debug.WriteLine($"[LoadConfig] Deserialized {jsonList?.Count ?? 0} servers (fromCache={isFromCache})");
                if (jsonList == null) return false;

                // The Select is lazy; it is only run by AddRange inside the lock below.
                var parsed = jsonList.Select(s =>
                {
                    // A missing or non-numeric port leaves 0; a QueryPort of 0 later makes
                    // QueryServerAsync skip the card.
                    int.TryParse(s.Port, out int gp);
                    int.TryParse(s.QueryPort, out int qp);

                    // Тип сервера: conan (Steam-протокол) или Space Engineers / что угодно ещё.
                    var kind = string.IsNullOrWhiteSpace(s.Kind) ? "conan" : s.Kind.Trim().ToLowerInvariant();
                    // A blank kind defaults to "conan", so " Conan " and an empty value both count
                    // as "conan" after trimming and lowercasing.
                    var isConan = kind == "conan";

                    var server = new ServerData
                    {
                        Id = isConan ? $"{s.Host}:{s.Port}" : $"{kind}:{s.Title}",
                        Kind = kind,
                        Name = s.Title,
                        ShortDescription = s.ShortDescription,
                        Description = s.Description,
                        IconUrl = s.IconUrl,
                        BackgroundUrl = s.BackgroundUrl,
                        Ip = s.Host,
                        GamePort = gp,
                        QueryPort = qp,
                        Mods = s.ModList.Select(m => long.TryParse(m, out long id) ? id : 0).Where(id => id > 0).ToList(),
                        Edition = ParseEdition(s.Edition),
                        IsCustom = false,
                        AltRoutes = BuildAltRoutes(s, qp),
                    };

                    // Кэшированный список — только заглушка оффлайна: не рисуем устаревший «онлайн».
                    if (!isConan)
                    {
                        // Values from a cache are old, so cards of other kinds start offline.
                        // "conan" cards are skipped here and keep their defaults until
                        // QueryServerAsync fills them in.
                        if (isFromCache)
                        {
                            server.IsOnline = false;
                            server.Players = 0;
                            server.MaxPlayers = 0;
                        }
                        else
                        {
                            // Only the exact status "online", in any letter case, counts as
                            // online; missing player counts become 0.
                            server.IsOnline = string.Equals(s.Status, "online", StringComparison.OrdinalIgnoreCase);
                            server.Players = s.Players ?? 0;
                            server.MaxPlayers = s.MaxPlayers ?? 0;
                            server.LastUpdate = DateTime.Now;
                        }
                    }
                    return server;
                });

                // Remote cards come first and custom cards follow; the new list replaces _servers
                // in a single assignment.
                lock (_lock)
                {
                    var list = new List<ServerData>();
                    list.AddRange(parsed);
                    list.AddRange(LoadCustomServers());
                    _servers = list;
                }

                // This runs only after a successful parse, so a failed cache or embedded parse
                // leaves the previous flag.
                IsFromCache = isFromCache;
                return true;
            }
            catch (JsonException ex)
            {
                // This overwrites any network error from the same load, so the user sees the parse
                // failure instead.
                LastLoadError = $"Не удалось разобрать ответ сайта: {ex.Message}";
                Debug.WriteLine($"[LoadConfig] ERROR: Bad JSON: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Строит список запасных сетевых маршрутов сервера: только те альт-адреса
        /// сайта, которые реально отличаются от основного (иначе опрос «запасного»
        /// адреса — это просто повторный запрос того же самого).
        /// </summary>
        private static List<ServerRoute> BuildAltRoutes(ServerJsonData s, int mainQueryPort)
        {
            // Gives alternate query endpoints for a card. Each one needs a non-blank host and a
            // usable port, and must differ from the main endpoint and from earlier entries.
            if (s.AltRoutes == null || s.AltRoutes.Count == 0)
                return new List<ServerRoute>();

            var result = new List<ServerRoute>();
            foreach (var alt in s.AltRoutes)
            {
                // Whitespace around the host is trimmed before every comparison, so " A " and "a"
                // count as the same host.
                var host = alt.Host?.Trim();
                if (string.IsNullOrEmpty(host)) continue;

                int.TryParse(alt.QueryPort, out int qp);
                // Example: main query port 27015 and an alt with no port, so the alt uses 27015.
                // If the main port is also 0, the alt is dropped below.
                if (qp <= 0) qp = mainQueryPort;               // порт опроса не обязан совпадать
                if (qp <= 0) continue;

                // Тот же хост И тот же порт опроса — не отдельный маршрут, а копия основного.
                bool sameAsMain = string.Equals(host, s.Host?.Trim(), StringComparison.OrdinalIgnoreCase)
                                  && qp == mainQueryPort;
                // Example: main host "a" on port 27015, alt "A" with no port; it resolves to
                // a:27015 and is skipped as a copy of the main endpoint.
                if (sameAsMain) continue;

                // Example: a second alt "B" on 27016 after "b" on 27016 is skipped, so each host
                // and port pair is queried once per pass.
                bool duplicate = result.Any(x => string.Equals(x.Host, host, StringComparison.OrdinalIgnoreCase)
                                                 && x.QueryPort == qp);
                if (duplicate) continue;

                result.Add(new ServerRoute { Title = alt.Title, Host = host, QueryPort = qp });
            }
            return result;
        }

        // ---------------- кэш списка серверов и встроенная копия ----------------

        private static void TrySaveCache(string json)
        {
            try
            {
                // Creates the cache folder under LocalApplicationData on first save;
                // CreateDirectory does nothing if it already exists.
                var dir = Path.GetDirectoryName(CacheFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The raw site JSON is stored only after it parsed, so the cache always holds a
                // list that was usable when saved.
                File.WriteAllText(CacheFilePath, json);
                Debug.WriteLine($"[LoadConfig] Cache saved: {CacheFilePath}");
            }
            catch (Exception ex)
            {
                // Кэш — необязательная фича: любая ошибка (диск, права) не должна мешать запуску.
                Debug.WriteLine($"[LoadConfig] Cache save failed: {ex.Message}");
            }
        }

        private static (string json, DateTime savedAt)? TryLoadCache()
        {
            try
            {
                // A missing or unreadable file, or blank contents, all return null, which lets
                // LoadConfigAsync try the embedded copy.
                if (!File.Exists(CacheFilePath))
                    return null;

                var json = File.ReadAllText(CacheFilePath);
                // The file's modification time is used as the save time; it is never stored inside
                // the JSON.
                var savedAt = File.GetLastWriteTime(CacheFilePath);
                return string.IsNullOrWhiteSpace(json) ? null : (json, savedAt);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[LoadConfig] Cache load failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Снимок списка серверов, поставляемый в package (Assets/servers-default.json).
        /// </summary>
        private static string? TryLoadBundledDefault()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // Resource name in the form namespace.folder.file; a null stream means the
                // resource is not embedded in the assembly.
                using var stream = asm.GetManifestResourceStream("QuataTo.Assets.servers-default.json");
                if (stream == null) return null;
                using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
                var json = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(json) ? null : json;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[LoadConfig] Bundled default load failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Finds DNS failures by matching message text, including a localized phrase, or by a
        /// HostNotFound socket error in the inner exception. Other failures keep the raw message
        /// after a generic prefix.
        /// </summary>
        private static string FormatNetworkError(HttpRequestException ex)
        {
            string raw = ex.Message ?? "";
            // DNS-сбой выглядит страшно, но для пользователя это понятная причина
            // (провайдер/роутер режут или сбоит DNS) — переводим на человеческий язык.
            bool dnsFailure =
                raw.Contains("хост неизвестен", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("no such host", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("nodename", StringComparison.OrdinalIgnoreCase)
                || (ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.HostNotFound);

            // The DNS case returns fixed advice, and the exception text is dropped from the
            // message.
            if (dnsFailure)
                return "Не удалось найти сайт launcher-site.example. Скорее всего, ваш провайдер или "
                       + "DNS блокирует доступ. Попробуйте сменить DNS на 1.1.1.1 или включить VPN.";

            return $"Сетевая ошибка: {ex.Message}";
        }

        private static GameEdition ParseEdition(string? edition)
        {
            // Trims and lowercases before matching, so " Enhanced " maps to Enhanced. null and any
            // other value map to Unknown.
            return edition?.Trim().ToLowerInvariant() switch
            {
                "enhanced" => GameEdition.Enhanced,
                "legacy" => GameEdition.Legacy,
                _ => GameEdition.Unknown,
            };
        }

        private List<ServerData> LoadCustomServers()
        {
            // Reads the config again on each call. Callers invoke this while holding _lock, so a
            // slow config read holds up other list readers.
            var config = _configService.Load();
            if (config.CustomServers.Count == 0)
                return new List<ServerData>();

            // Custom cards are always treated as "conan", with ids prefixed "custom:" so they
            // cannot clash with "host:port" ids from the site. A missing query port becomes 0,
            // which disables querying.
            return config.CustomServers.Select(cs => new ServerData
            {
                Id = $"custom:{cs.Id}",
                Kind = "conan",
                Name = cs.Name,
                Ip = cs.Host,
                GamePort = cs.GamePort,
                QueryPort = cs.QueryPort ?? 0,
                Mods = cs.Mods.ToList(),
                LocalMods = (cs.LocalMods ?? new List<string>()).ToList(),
                Edition = ParseEdition(cs.Edition),
                IsCustom = true,
                IconUrl = "/i/servericons/ConanIcon.png",
                ShortDescription = string.IsNullOrWhiteSpace(cs.Description) ? "Личный сервер" : cs.Description,
            }).ToList();
        }

        /// <summary>
        /// Инкрементально добавляет/обновляет кастомные серверы, не трогая удалённый список.
        /// </summary>
        public async Task ReloadCustomServersAsync()
        {
            List<ServerData> snapshot;
            lock (_lock)
            {
                // Remote cards are kept as the same objects, so their live status survives the
                // reload.
                var nonCustom = _servers.Where(s => !s.IsCustom).ToList();
                var customs = LoadCustomServers();

                // Custom cards are indexed by their "custom:" id, so edited entries keep their
                // last known status below.
                var existingByKey = _servers
                    .Where(s => s.IsCustom && !string.IsNullOrEmpty(s.Id))
                    .ToDictionary(s => s.Id!, s => s);

                foreach (var cs in customs)
                {
                    // Status is copied from the old card with the same id, so an existing server
                    // does not flash offline until the next query. New ids keep their default
                    // values.
                    if (cs.Id != null && existingByKey.TryGetValue(cs.Id, out var old))
                    {
                        cs.IsOnline = old.IsOnline;
                        cs.Players = old.Players;
                        cs.MaxPlayers = old.MaxPlayers;
                        cs.Ping = old.Ping;
                        cs.Map = old.Map;
                        cs.FullName = old.FullName;
                        cs.LastUpdate = old.LastUpdate;
                    }
                }

                // Remote cards come first and custom cards follow, the same order as
                // TryApplyServersFromJson.
                _servers = new List<ServerData>(nonCustom.Count + customs.Count);
                _servers.AddRange(nonCustom);
                _servers.AddRange(customs);

                snapshot = _servers.ToList();
            }

            // Raised outside the lock so handlers can call back into the service;
            // UpdateAllServersAsync then raises it again with queried values.
            OnServersUpdated?.Invoke(this, snapshot);
            await UpdateAllServersAsync();
        }

        public void StartMonitoring()
        {
            // The interval is in milliseconds, so a pass runs every 60 seconds. StartMonitoring
            // creates a new timer each time it is called.
            _timer = new Timer(60000);
            // Elapsed runs on a thread-pool thread. If the previous pass is still running, the
            // semaphore makes this tick return at once.
            _timer.Elapsed += async (s, e) => await UpdateAllServersAsync();
            _timer.AutoReset = true;
            _timer.Start();
        }

        public void Stop()
        {
            // Cancel comes first, so a pass that starts during shutdown exits early and queued
            // query tasks are not started.
            _cts.Cancel();
            _timer?.Stop();
            _timer?.Dispose();
            _httpClient?.Dispose();
        }

        public async Task UpdateAllServersAsync()
        {
            // An empty list means there is nothing to query. After Stop, no further passes run.
            if (_servers.Count == 0 || _cts.IsCancellationRequested)
                return;

            // A zero timeout tests the semaphore without waiting; false means another pass is
            // already running.
            if (!await _updateSemaphore.WaitAsync(0).ConfigureAwait(false))
                return;

            try
            {
                List<ServerData> snapshot;
                lock (_lock) { snapshot = _servers.ToList(); }

                // All cards are queried at once; each query updates its own ServerData object
                // under _lock.
                var tasks = snapshot.Select(s => QueryServerAsync(s));
                await Task.WhenAll(tasks).ConfigureAwait(false);

                List<ServerData> updatedSnapshot;
                // The snapshot is taken again because the list may have been replaced during the
                // pass; its objects carry the fresh status.
                lock (_lock) { updatedSnapshot = _servers.ToList(); }
                OnServersUpdated?.Invoke(this, updatedSnapshot);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Query] Error: {ex.Message}");
            }
            finally
            {
                // Released in finally, so a failed or cancelled pass does not block every later
                // pass.
                _updateSemaphore.Release();
            }
        }

        private async Task QueryServerAsync(ServerData server)
        {
            // Space Engineers (и прочие не-conan «карточки») — только пинг их хоста.
            if (!string.Equals(server.Kind, "conan", StringComparison.OrdinalIgnoreCase))
            {
                // Cards of other kinds get only a ping, with a 2000 ms timeout. A failed ping or
                // an exception leaves their previous status unchanged.
                if (string.IsNullOrEmpty(server.Ip)) return;
                try
                {
                    using var ping = new Ping();
                    var reply = await ping.SendPingAsync(server.Ip, 2000).ConfigureAwait(false);
                    if (reply.Status == IPStatus.Success)
                        lock (_lock)
                        {
                            // Round-trip time is raised to at least 1, so a 0 ms reply is not
                            // shown as 0.
                            server.Ping = (int)Math.Max(1, reply.RoundtripTime);
                            server.LastUpdate = DateTime.Now;
                        }
                }
                catch { }
                return;
            }

            // A card without a query port is left as it is; a card without a host is marked
            // offline.
            if (server.QueryPort <= 0) return;
            if (string.IsNullOrEmpty(server.Ip))
            {
                SetOffline(server);
                return;
            }

            // Порядок опроса для Conan-карточек: сначала основной адрес, при провале —
            // запасные маршруты из альт-адресов сайта. Игрок на любом из этих адресов,
            // по факту, заходит на один и тот же сервер, так что счётчик онлайна по
            // какому-то из них обязан быть правдой — иначе карточка вечно показывает
            // «Сервер офлайн» у тех, кто точно в игре.
            if (await TryQueryEndpointAsync(server, server.Ip, server.QueryPort, "основной").ConfigureAwait(false))
                return;

            List<ServerRoute> altRoutes;
            // The routes are copied under the lock, so they can be iterated after the lock is
            // released.
            lock (_lock) { altRoutes = new List<ServerRoute>(server.AltRoutes); }
            if (altRoutes.Count == 0)
            {
                // Запасных маршрутов нет и основной не ответил — честно считаем офлайн.
                Debug.WriteLine($"[Query] {server.Name}: основной не ответил, запасных маршрутов нет -> offline");
                SetOffline(server);
                return;
            }

            foreach (var alt in altRoutes)
            {
                // Routes are tried one at a time and the first success ends the loop; cancellation
                // stops before the next attempt.
                if (_cts.IsCancellationRequested) return;
                var label = string.IsNullOrWhiteSpace(alt.Title) ? "запасной" : $"запасной {alt.Title}";
                if (await TryQueryEndpointAsync(server, alt.Host, alt.QueryPort, label).ConfigureAwait(false))
                    return;
            }

            // The count includes the main address, so one alt route logs 2.
            Debug.WriteLine($"[Query] {server.Name}: не ответил ни один из {altRoutes.Count + 1} адресов -> offline");
            SetOffline(server);
        }

        /// <summary>
        /// Один прогон Steam-запроса к (<paramref name="host"/>:<paramref name="queryPort"/>),
        /// UDP 3 с, при успехе пишет данные в <paramref name="server"/> и возвращает true.
        /// Дальше пользуется и основным, и запасными маршрутами — разница только в адресе/метке.
        /// </summary>
        private async Task<bool> TryQueryEndpointAsync(ServerData server, string host, int queryPort, string routeLabel)
        {
            // Queries one host and query port pair. On success it writes the results into the card
            // under _lock and returns true. On failure it only logs and returns false, leaving the
            // caller to decide on offline.
            if (string.IsNullOrEmpty(host) || queryPort <= 0) return false;

            var endpoint = $"{host}:{queryPort} ({routeLabel})";
            var outer = Stopwatch.StartNew();
            // The blocking SteamQuery calls run on a LongRunning task, which gets its own thread,
            // so the 3-second socket waits do not hold thread-pool threads. Errors inside come
            // back as a tuple instead of being thrown.
            var (info, innerMs, ex) = await Task.Factory.StartNew(() =>
            {
                try
                {
                    // AddressFamily.InterNetwork means the query uses IPv4 only.
                    using var query = new SteamQuery.GameServer(host, queryPort, System.Net.Sockets.AddressFamily.InterNetwork);
                    query.SendTimeout = TimeSpan.FromSeconds(3);
                    query.ReceiveTimeout = TimeSpan.FromSeconds(3);
                    query.Initialize();
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var i = query.GetInformation();
                    sw.Stop();
                    return (i, sw.ElapsedMilliseconds, (Exception?)null);
                }
                catch (Exception e)
                {
                    return (null, 0L, e);
                }
            }, _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).ConfigureAwait(false);
            // The token only stops the task from starting. If Stop has already cancelled it, the
            // await throws OperationCanceledException, which UpdateAllServersAsync catches.
            outer.Stop();

            // The outer time minus the query time is the wait before the thread started. Example:
            // 3120 ms outer and 40 ms inner give a 3080 ms note, and waits of 50 ms or less are
            // not shown.
            var schedDelay = outer.ElapsedMilliseconds - innerMs;
            var delayNote = schedDelay > 50 ? $" (+{schedDelay}ms ожидание потока)" : "";
            if (info == null)
            {
                Debug.WriteLine($"[Query] {server.Name} -> {endpoint}: FAIL {ex?.GetType().Name}: {ex?.Message}{delayNote}");
                return false;
            }
            Debug.WriteLine($"[Query] {server.Name} -> {endpoint}: OK {innerMs}ms{delayNote}, {info.OnlinePlayers}/{info.MaxPlayers}");

            lock (_lock)
            {
                server.IsOnline = true;
                server.Players = info.OnlinePlayers;
                server.MaxPlayers = info.MaxPlayers;
                server.Map = info.Map ?? "";
                server.FullName = info.ServerName ?? "";
                // Ping is the measured query time, with a minimum of 1 ms. Null map or name values
                // become empty strings.
                server.Ping = (int)Math.Max(1, innerMs);
                server.LastUpdate = DateTime.Now;
            }
            return true;
        }

        /// <summary>
        /// Resets live status while keeping LastUpdate current, so the card shows when it was last
        /// found offline.
        /// </summary>
        private void SetOffline(ServerData server)
        {
            lock (_lock)
            {
                server.IsOnline = false;
                server.Players = 0;
                server.MaxPlayers = 0;
                server.Ping = null;
                server.LastUpdate = DateTime.Now;
            }
        }
    }
}
