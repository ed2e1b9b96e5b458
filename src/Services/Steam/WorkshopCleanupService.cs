/*
 * Cleans a game's Steam Workshop content in two phases. BuildPlanAsync collects subscribed item
 * ids through a temporary Steam session, adds numeric folders from the local workshop directory,
 * sums their size and fetches titles; failures there only shrink the plan. RunAsync uses the saved
 * login to get a web access token, unsubscribes each item through steamcommunity.com form posts,
 * then deletes the local folders. It reports progress throughout and finishes with a CleanupResult
 * event. A lock lets one run go at a time, and TryCancel cancels the active one.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using SteamKit2;
using SteamKit2.Internal;

namespace QuataTo.Services.Steam
{
    /// <summary>
    /// Очистка Steam Workshop: отписка от всех подписанных модов + удаление локальных папок модов.
    /// </summary>
    public class WorkshopCleanupService
    {
        /// <summary>
        /// Sent as the app id both in the enumeration request and in each unsubscribe form, so only
        /// this game's items are listed and removed.
        /// </summary>
        public const uint ConanAppId = 440900;
        /// <summary>
        /// Both events fire on whatever thread RunAsync is running on; exceptions from handlers are
        /// swallowed.
        /// </summary>
        public event Action<CleanupProgress>? OnProgress;
        public event Action<CleanupResult>? OnCompleted;

        public bool IsRunning { get; private set; }
        /// <summary>
        /// Set and cleared together with IsRunning under _lock; it is non-null only while a run is
        /// active.
        /// </summary>
        private CancellationTokenSource? _cts;
        private readonly object _lock = new();

        private readonly SteamAuthService _auth;
        private readonly SteamWebApiService _webApi;

        public WorkshopCleanupService(SteamAuthService auth, SteamWebApiService webApi)
        {
            _auth = auth;
            _webApi = webApi;
        }

        /// <summary>
        /// Copies _cts to a local because a finishing run can null it concurrently. Returns false
        /// when nothing is running or cancellation was already requested, and ignores errors from
        /// Cancel on a source that is already disposed.
        /// </summary>
        public bool TryCancel()
        {
            var c = _cts;
            if (c == null || c.IsCancellationRequested) return false;
            try { c.Cancel(); } catch { }
            return true;
        }

        /// <summary>Собрать полный план: подписки по аккаунту + локальные папки.</summary>
        public async Task<CleanupPlan> BuildPlanAsync(CancellationToken ct = default)
        {
            // Builds the plan without changing anything on Steam or disk; lookup failures are
            // logged and leave parts of the plan empty instead of failing the call.
            var workshopDir = GameDetectionService.GetSteamWorkshopPath();
            var creds = _auth.GetSavedCredentials();
            var subscribedIds = new HashSet<ulong>();
            bool authed = false;
            string? enumError = null;

            // Without saved credentials Steam is not contacted, Authenticated stays false and the
            // plan covers only local folders.
            if (creds != null)
            {
                try
                {
                    subscribedIds = await EnumerateSubscribedIdsAsync(creds.Value.AccountName, creds.Value.RefreshToken, ct);
                    authed = true;
                }
                catch (Exception ex)
                {
                    // A failed enumeration is not fatal: its message goes to EnumError, and
                    // because Authenticated stays false, RunAsync will unsubscribe nothing.
                    Debug.WriteLine($"[WSCleanup] Enumerate via Steam failed: {ex.Message}");
                    enumError = ex.Message;
                }
            }

            var localIds = ScanLocalWorkshopFolders(workshopDir).ToList();
            long bytesOnDisk = 0;
            // Size counts only local folders; a folder that can't be enumerated is skipped, so
            // BytesOnDisk can undercount.
            if (workshopDir != null)
            {
                foreach (var id in localIds)
                {
                    try { bytesOnDisk += DirSize(Path.Combine(workshopDir, id.ToString())); }
                    catch { }
                }
            }

            // Ids is the union used as the total: subscribed {1, 2} and local {2, 3} give {1, 2,
            // 3}, a total of 3.
            var union = new HashSet<ulong>(subscribedIds);
            foreach (var id in localIds) union.Add(id);

            var ids = union.ToList();
            var titles = new Dictionary<ulong, string>();
            if (ids.Count > 0)
            {
                try
                {
                    // Ids are passed to the web API as long and cast back. Empty titles are
                    // dropped, and a failed lookup leaves the map empty, so progress then shows an
                    // empty title.
                    var fileIds = ids.Select(x => (long)x).ToList();
                    var details = await _webApi.GetPublishedFileDetailsAsync(fileIds, ct);
                    foreach (var kv in details)
                        if (!string.IsNullOrEmpty(kv.Value.Title)) titles[(ulong)kv.Key] = kv.Value.Title;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[WSCleanup] Titles fetch failed: {ex.Message}");
                }
            }

            return new CleanupPlan
            {
                Ids = ids,
                SubscribedIds = subscribedIds.ToList(),
                LocalIds = localIds,
                Titles = titles,
                WorkshopDir = workshopDir,
                Authenticated = authed,
                BytesOnDisk = bytesOnDisk,
                EnumError = enumError,
            };
        }

        public async Task RunAsync(CleanupPlan plan, string? familyPin = null, bool deleteFiles = true)
        {
            // Checking and setting IsRunning under the lock makes a second concurrent call throw
            // here, before any work is done and without raising OnCompleted.
            lock (_lock)
            {
                if (IsRunning) throw new InvalidOperationException("Очистка уже идёт");
                IsRunning = true;
                _cts = new CancellationTokenSource();
            }

            var ct = _cts.Token;
            // Unsubscribing needs an authenticated plan, and deleting needs deleteFiles plus a
            // known workshop folder; otherwise the list is empty and that pass does nothing.
            var toUnsubscribe = plan.Authenticated ? plan.SubscribedIds : new List<ulong>();
            var toDelete = (deleteFiles && plan.WorkshopDir != null) ? plan.LocalIds : new List<ulong>();
            // Total is the union count, while each stage's progress counts against its own list.
            var result = new CleanupResult { Total = plan.Ids.Count };

            try
            {
                HttpClient? http = null;
                string sessionId = "";
                AuthedSteamSession? session = null;

                // The Steam session and HTTP client are set up only when something must be
                // unsubscribed; otherwise http stays null and pass 1 is skipped.
                if (toUnsubscribe.Count > 0)
                {
                    var creds = _auth.GetSavedCredentials()
                        ?? throw new InvalidOperationException("Steam-креды пропали между планированием и запуском");

                    Report(new CleanupProgress { Stage = "connecting", StageMessage = "Подключение к Steam…", Total = plan.Ids.Count });

                    // The session is used only to read the SteamID and get an access token, and it
                    // is closed before any web request is sent.
                    session = new AuthedSteamSession();
                    try
                    {
                        await session.ConnectAsync(creds.AccountName, creds.RefreshToken, ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // User cancellation is rethrown so the outer handler marks the run
                        // Cancelled; any other connect error becomes FatalError.
                        session.Dispose();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // These early returns leave before the inner try, so the session and later
                        // the HTTP client are disposed on the spot; the outer finally still resets
                        // state and raises OnCompleted.
                        session.Dispose();
                        result.FatalError = "Не удалось подключиться к Steam: " + ex.Message;
                        return;
                    }

                    var steamId64 = session.SteamUser.SteamID?.ConvertToUInt64() ?? 0UL;
                    if (steamId64 == 0)
                    {
                        result.FatalError = "Не удалось получить SteamID из сессии.";
                        session.Dispose();
                        return;
                    }

                    string accessToken;
                    try
                    {
                        // allowRenewal false asks only for an access token, not for a replacement
                        // refresh token.
                        var tokens = await session.SteamClient.Authentication.GenerateAccessTokenForAppAsync(
                            new SteamID(steamId64), creds.RefreshToken, allowRenewal: false);
                        accessToken = tokens.AccessToken;
                        if (string.IsNullOrEmpty(accessToken)) throw new Exception("access_token пустой");
                    }
                    catch (Exception ex)
                    {
                        session.Dispose();
                        result.FatalError = "Не удалось получить access token: " + ex.Message;
                        return;
                    }

                    session.Disconnect();
                    session.Dispose();
                    session = null;

                    // A GUID in N format is 32 hex digits, and the first 24 become the session id.
                    // It is sent both as the sessionid cookie and in every form posted below, so
                    // the two match.
                    sessionId = Guid.NewGuid().ToString("N")[..24];
                    var jar = new CookieContainer();
                    var origin = new Uri("https://steamcommunity.com/");
                    // steamLoginSecure holds the 64-bit SteamID, two pipe characters and the
                    // access token; this cookie is what authenticates the web requests.
                    jar.Add(origin, new Cookie("steamLoginSecure", $"{steamId64}||{accessToken}"));
                    jar.Add(origin, new Cookie("sessionid", sessionId));
                    jar.Add(origin, new Cookie("steamCountry", "US"));

                    var handler = new HttpClientHandler
                    {
                        CookieContainer = jar,
                        UseCookies = true,
                        AutomaticDecompression = DecompressionMethods.All
                    };
                    // A request that runs past the 15-second timeout throws an
                    // OperationCanceledException not tied to ct, which the outer handler reports
                    // as a Steam timeout.
                    http = new HttpClient(HttpUserAgent.CreateHandler(handler)) { Timeout = TimeSpan.FromSeconds(15) };
                    HttpUserAgent.Apply(http);
                    http.DefaultRequestHeaders.Referrer = new Uri($"https://steamcommunity.com/profiles/{steamId64}/myworkshopfiles/?browsefilter=mysubscriptions");
                    http.DefaultRequestHeaders.Add("Origin", "https://steamcommunity.com");
                    http.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
                    http.DefaultRequestHeaders.Accept.ParseAdd("*/*");

                    if (!string.IsNullOrWhiteSpace(familyPin))
                    {
                        Report(new CleanupProgress { Stage = "connecting", StageMessage = "Разблокировка семейного доступа…", Total = plan.Ids.Count });
                        // A blank pin skips unlocking. A failed unlock ends the run before any
                        // unsubscribe, and http is disposed right here because the inner finally
                        // has not been entered yet.
                        var unlockErr = await TryFamilyUnlockAsync(http, familyPin.Trim(), sessionId, ct);
                        if (unlockErr != null)
                        {
                            http.Dispose();
                            result.FatalError = unlockErr;
                            return;
                        }
                    }
                }

                try
                {
                    // ── Pass 1: отписки ──────────────────────────────
                    if (http != null)
                    {
                        for (int i = 0; i < toUnsubscribe.Count; i++)
                        {
                            ct.ThrowIfCancellationRequested();
                            var id = toUnsubscribe[i];
                            plan.Titles.TryGetValue(id, out var title);
                            Report(new CleanupProgress
                            {
                                Stage = "unsubscribe",
                                CurrentIndex = i + 1, Total = toUnsubscribe.Count,
                                CurrentId = id, CurrentTitle = title ?? "",
                            });

                            var outcome = await TryCommunityUnsubscribeAsync(http, id, sessionId, ct);
                            // A Family View challenge stops the whole run, deletion pass included,
                            // with a message asking for the pin; items already processed stay
                            // counted.
                            if (outcome == UnsubOutcome.FamilyViewLocked)
                            {
                                result.FatalError = "У аккаунта включён семейный доступ Steam. Введите пин-код и повторите.";
                                return;
                            }
                            if (outcome == UnsubOutcome.Success) result.Unsubscribed++;
                            else result.UnsubscribeFailed++;

                            // A half-second pause follows every item, the last one included, so 40
                            // subscriptions add at least 20 seconds. Cancelling during the pause
                            // ends the run as Cancelled.
                            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
                        }
                    }

                    // ── Pass 2: удаление локальных папок ─────────────
                    for (int i = 0; i < toDelete.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var id = toDelete[i];
                        plan.Titles.TryGetValue(id, out var title);
                        Report(new CleanupProgress
                        {
                            Stage = "delete",
                            CurrentIndex = i + 1, Total = toDelete.Count,
                            CurrentId = id, CurrentTitle = title ?? "",
                        });

                        // WorkshopDir is non-null here because toDelete is empty whenever it is
                        // null.
                        var dir = Path.Combine(plan.WorkshopDir!, id.ToString());
                        // A folder that is already gone counts neither as deleted nor as failed.
                        if (!Directory.Exists(dir)) continue;
                        try
                        {
                            // ct only keeps the delete from starting; once it is running, the
                            // recursive delete goes to completion.
                            await Task.Run(() => Directory.Delete(dir, recursive: true), ct);
                            result.Deleted++;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            // Cancellation is rethrown by the catch above; any other error counts
                            // as DeleteFailed and the loop moves on.
                            Debug.WriteLine($"[WSCleanup] Delete {dir} failed: {ex.Message}");
                            result.DeleteFailed++;
                        }
                    }
                }
                finally
                {
                    http?.Dispose();
                    if (session != null)
                    {
                        session.Disconnect();
                        session.Dispose();
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Catch order matters. Cancellation with ct requested is a user cancel, any other
                // OperationCanceledException (such as an HTTP timeout) is reported as a Steam
                // timeout, and everything else keeps its message.
                result.Cancelled = true;
            }
            catch (OperationCanceledException)
            {
                result.FatalError = "Прервано таймаутом ответа Steam.";
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[WSCleanup] Fatal: {ex}");
                result.FatalError = ex.Message;
            }
            finally
            {
                lock (_lock)
                {
                    // State resets under the lock before OnCompleted fires, so a handler can start
                    // the next run straight away.
                    IsRunning = false;
                    _cts?.Dispose();
                    _cts = null;
                }
                try { OnCompleted?.Invoke(result); } catch { }
            }
        }

        /// <summary>
        /// Returns null on success and otherwise a message for the user. Success is a JSON success
        /// of true or 1. Failing that, an eresult of AccessDenied reads as a wrong pin and any
        /// other eresult is quoted. Cancellation propagates, while HTTP, network or JSON errors
        /// come back as a message.
        /// </summary>
        private static async Task<string?> TryFamilyUnlockAsync(HttpClient http, string pin, string sessionId, CancellationToken ct)
        {
            try
            {
                var form = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string,string>("pin", pin),
                    new KeyValuePair<string,string>("sessionid", sessionId),
                });
                using var resp = await http.PostAsync("https://steamcommunity.com/parental/ajaxunlock", form, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                if (!resp.IsSuccessStatusCode)
                    return $"Разблокировка семейного доступа: HTTP {(int)resp.StatusCode}";
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("success", out var s) &&
                    (s.ValueKind == JsonValueKind.True || (s.ValueKind == JsonValueKind.Number && s.GetInt32() == 1)))
                {
                    Debug.WriteLine("[WSCleanup] Family View unlock OK");
                    return null;
                }
                if (doc.RootElement.TryGetProperty("eresult", out var er) && er.ValueKind == JsonValueKind.Number)
                {
                    var code = er.GetInt32();
                    // EResult 15 = AccessDenied (обычно означает неверный пин)
                    if (code == (int)EResult.AccessDenied) return "Семейный доступ: неверный пин-код";
                    return $"Разблокировка семейного доступа отклонена (eresult={code})";
                }
                return "Разблокировка семейного доступа отклонена Steam'ом";
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return "Разблокировка семейного доступа: ошибка " + ex.Message;
            }
        }

        /// <summary>
        /// FamilyViewLocked is kept apart from Failure because it aborts the run instead of
        /// counting as one failed item.
        /// </summary>
        private enum UnsubOutcome { Success, FamilyViewLocked, Failure }

        /// <summary>
        /// The Family View check runs before the status check, so it is caught whatever the status.
        /// Success requires JSON whose success equals EResult.OK. A non-JSON or other body, a
        /// non-2xx status or an exception each give Failure, while cancellation propagates.
        /// </summary>
        private static async Task<UnsubOutcome> TryCommunityUnsubscribeAsync(HttpClient http, ulong workshopId, string sessionId, CancellationToken ct)
        {
            try
            {
                var form = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string,string>("id",        workshopId.ToString()),
                    new KeyValuePair<string,string>("appid",     ConanAppId.ToString()),
                    new KeyValuePair<string,string>("sessionid", sessionId),
                });
                using var resp = await http.PostAsync("https://steamcommunity.com/sharedfiles/unsubscribe", form, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);

                // HTTP 200 + тело "<title>Family View</title>" => семейный пин-код
                if (body.Contains("<title>Family View</title>", StringComparison.OrdinalIgnoreCase)
                    || body.Contains("parental_unlock", StringComparison.OrdinalIgnoreCase))
                {
                    Debug.WriteLine($"[WSCleanup] Community unsub {workshopId}: Family View challenge");
                    return UnsubOutcome.FamilyViewLocked;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    Debug.WriteLine($"[WSCleanup] Community unsub {workshopId} HTTP {(int)resp.StatusCode}; body: {Truncate(body, 300)}");
                    return UnsubOutcome.Failure;
                }
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("success", out var s) &&
                        s.ValueKind == JsonValueKind.Number && s.GetInt32() == (int)EResult.OK)
                        return UnsubOutcome.Success;
                }
                catch { }
                Debug.WriteLine($"[WSCleanup] Community unsub {workshopId} body: {Truncate(body, 200)}");
                return UnsubOutcome.Failure;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Debug.WriteLine($"[WSCleanup] Community unsub {workshopId} exception: {ex.Message}");
                return UnsubOutcome.Failure;
            }
        }

        /// <summary>
        /// Cuts to max characters plus an ellipsis, so Truncate("abcdef", 3) gives "abc…"; strings
        /// at or under max come back unchanged.
        /// </summary>
        private static string Truncate(string s, int max) => s.Length > max ? s[..max] + "…" : s;

        /// <summary>Через свою отдельную Steam-сессию запрашиваем UCMEnumerateUserSubscribedFilesWithUpdates.</summary>
        private async Task<HashSet<ulong>> EnumerateSubscribedIdsAsync(string accountName, string refreshToken, CancellationToken ct)
        {
            using var session = new AuthedSteamSession();
            await session.ConnectAsync(accountName, refreshToken, ct);

            // Registering the handler turns response packets into callbacks that the Subscribe
            // below can receive.
            var handler = new WorkshopEnumHandler();
            session.SteamClient.AddHandler(handler);

            var result = new HashSet<ulong>();
            uint startIndex = 0;

            // Pages through the subscriptions; each request starts at startIndex and is matched to
            // its reply by job id.
            while (true)
            {
                ct.ThrowIfCancellationRequested();

                var request = new ClientMsgProtobuf<CMsgClientUCMEnumerateUserSubscribedFilesWithUpdates>(EMsg.ClientUCMEnumerateUserSubscribedFilesWithUpdates);
                var jobId = session.SteamClient.GetNextJobID();
                request.SourceJobID = jobId;
                request.Body.app_id = ConanAppId;
                request.Body.start_index = startIndex;

                var tcs = new TaskCompletionSource<CMsgClientUCMEnumerateUserSubscribedFilesWithUpdatesResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Subscribing before sending avoids missing a fast reply; the subscription is
                // disposed at the end of each iteration.
                using var sub = session.Callbacks.Subscribe<EnumSubscribedResponseCallback>(jobId, cb => tcs.TrySetResult(cb.Body));

                session.Invoke(() => session.SteamClient.Send(request));
                // No reply within 15 seconds throws TimeoutException. That, cancellation or a
                // non-OK eresult below makes any failing page discard the ids gathered so far,
                // since the exception leaves the method.
                var body = await tcs.Task.WaitAsync(TimeSpan.FromSeconds(15), ct);

                if (body.eresult != (int)EResult.OK)
                    throw new Exception($"EnumerateUserSubscribedFiles → {(EResult)body.eresult}");

                // Zero ids are skipped, and the set drops duplicates across pages.
                foreach (var item in body.subscribed_files)
                    if (item.published_file_id != 0) result.Add(item.published_file_id);

                // Stops on an empty page or once the count reaches total_results: with 120 results
                // in pages of 50, startIndex goes 50, 100, 120 and the loop ends.
                uint got = (uint)body.subscribed_files.Count;
                if (got == 0) break;
                startIndex += got;
                if (startIndex >= body.total_results) break;
            }

            return result;
        }

        /// <summary>
        /// Only subfolders named by a non-zero unsigned number count as items, so a folder named
        /// temp is ignored. An error mid-scan keeps the ids already found.
        /// </summary>
        private static HashSet<ulong> ScanLocalWorkshopFolders(string? workshopDir)
        {
            var result = new HashSet<ulong>();
            if (workshopDir == null || !Directory.Exists(workshopDir)) return result;
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(workshopDir))
                {
                    var name = Path.GetFileName(sub);
                    if (ulong.TryParse(name, out var id) && id > 0) result.Add(id);
                }
            }
            catch (Exception ex) { Debug.WriteLine($"[WSCleanup] Scan failed: {ex.Message}"); }
            return result;
        }

        /// <summary>
        /// Sums every file below path; a file whose length can't be read is skipped, while
        /// enumeration errors reach the caller.
        /// </summary>
        private static long DirSize(string path)
        {
            long sum = 0;
            foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try { sum += new FileInfo(f).Length; } catch { }
            }
            return sum;
        }

        /// <summary>
        /// Handler exceptions are swallowed so a faulty progress handler cannot abort the run.
        /// </summary>
        private void Report(CleanupProgress p)
        {
            try { OnProgress?.Invoke(p); } catch { }
        }
    }

    /// <summary>
    /// Made by BuildPlanAsync and passed to RunAsync. Ids is the union of the two lists, and
    /// SubscribedIds is acted on only when Authenticated is true.
    /// </summary>
    public class CleanupPlan
    {
        public required List<ulong> Ids { get; init; }
        public List<ulong> SubscribedIds { get; init; } = new();
        public List<ulong> LocalIds { get; init; } = new();
        public Dictionary<ulong, string> Titles { get; init; } = new();
        public string? WorkshopDir { get; init; }
        public bool Authenticated { get; init; }
        public long BytesOnDisk { get; init; }
        public string? EnumError { get; init; }
    }

    /// <summary>
    /// CurrentIndex is 1-based and Total is the size of the current stage's list; connecting
    /// reports carry only a message and the union total.
    /// </summary>
    public class CleanupProgress
    {
        public string Stage { get; set; } = "";
        public string StageMessage { get; set; } = "";
        public int CurrentIndex { get; set; }
        public int Total { get; set; }
        public ulong CurrentId { get; set; }
        public string CurrentTitle { get; set; } = "";
    }

    /// <summary>
    /// Counters are filled per pass. Total is the plan's union count, so it need not equal the sum
    /// of the counters.
    /// </summary>
    public class CleanupResult
    {
        public bool Cancelled { get; set; }
        public string? FatalError { get; set; }
        public int Total { get; set; }
        public int Unsubscribed { get; set; }
        public int UnsubscribeFailed { get; set; }
        public int Deleted { get; set; }
        public int DeleteFailed { get; set; }
    }

    /// <summary>
    /// Carries the request's job id, so a Subscribe filtered on that id receives the response.
    /// </summary>
    internal class EnumSubscribedResponseCallback : CallbackMsg
    {
        public CMsgClientUCMEnumerateUserSubscribedFilesWithUpdatesResponse Body { get; }
        public EnumSubscribedResponseCallback(JobID jobId, CMsgClientUCMEnumerateUserSubscribedFilesWithUpdatesResponse body)
        {
            JobID = jobId;
            Body = body;
        }
    }

    internal class WorkshopEnumHandler : ClientMsgHandler
    {
        /// <summary>
        /// Ignores all other message types; the response is posted to the client's callback queue
        /// and reaches subscribers when that session's callbacks are run.
        /// </summary>
        public override void HandleMsg(IPacketMsg packetMsg)
        {
            if (packetMsg.MsgType != EMsg.ClientUCMEnumerateUserSubscribedFilesWithUpdatesResponse) return;
            var msg = new ClientMsgProtobuf<CMsgClientUCMEnumerateUserSubscribedFilesWithUpdatesResponse>(packetMsg);
            Client.PostCallback(new EnumSubscribedResponseCallback(msg.TargetJobID, msg.Body));
        }
    }
}
