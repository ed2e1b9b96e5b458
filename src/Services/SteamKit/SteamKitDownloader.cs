/*
 * Downloads one Steam Workshop item into a mods folder through a logged-on SteamKitSession. When
 * GetDetails returns a file URL it does a plain HTTP fetch; otherwise it follows the item's
 * manifest id through the CDN. The CDN path resolves the workshop depot via PICS, gets the depot
 * key and a manifest request code, and fetches the manifest with retries across a small server
 * pool. It then downloads every .pak in the manifest chunk by chunk in parallel into a
 * preallocated .part file and renames it into place. Depot ids, depot keys, CDN auth tokens and
 * the server list are cached on the instance and reused across calls.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Win32.SafeHandles;
using SteamKit2;
using SteamKit2.CDN;
using SteamKit2.Internal;

namespace QuataTo.Services.SteamKit;

/// <summary>
/// Скачивает один опубликованный файл (пабфайл) Steam Workshop.
/// Пабфайл — это .pak либо набор .pak, которые сохраняются в папку Mods игры.
/// Два пути (как в DepotDownloader):
///   - file_url из GetDetails → скачивание по HTTP;
///   - hcontent_file (manifest id) → манифест и чанки качаются через CDN и собираются локально.
/// Если в манифесте один .pak — он сохраняется как {pubFileId}.pak, иначе каждый — под своим именем.
/// </summary>
public class SteamKitDownloader
{
    private readonly SteamKitSession _session;
    /// <summary>
    /// CDN client bound to the session's SteamClient; it issues the manifest and chunk requests
    /// used below.
    /// </summary>
    private readonly SteamKit2.CDN.Client _cdn;

    /// <summary>
    /// Depot decryption keys by depot id, filled by GetDepotKeyAsync and kept for the life of the
    /// downloader.
    /// </summary>
    private readonly ConcurrentDictionary<uint, byte[]> _depotKeys = new();
    /// <summary>
    /// Workshop depot id per app id as read from PICS, or the app id itself when PICS gives zero.
    /// </summary>
    private readonly ConcurrentDictionary<uint, uint> _appToWorkshopDepot = new();

    // CDN-токены кэшируем per (depotId, host): попытки на разных серверах,
    // повторные скачивания и параллельные воркеры переиспользуют токен.
    private readonly ConcurrentDictionary<(uint, string), string?> _cdnAuthTokens = new();

    /// <summary>
    /// Single cached server list, valid only for the app id held in _cdnServersAppId; a request for
    /// another app rebuilds and replaces it.
    /// </summary>
    private IReadOnlyCollection<SteamKit2.CDN.Server>? _cdnServers;
    private uint _cdnServersAppId;

    /// <summary>
    /// Serves both as the chunk parallelism limit and as the number of manifest download attempts.
    /// </summary>
    private const int ParallelChunks = 6;
    /// <summary>
    /// Only the first eight servers of the filtered, load-ordered list are used, for both the
    /// manifest and the chunks.
    /// </summary>
    private const int CdnHostPoolSize = 8;

    public SteamKitDownloader(SteamKitSession session)
    {
        _session = session;
        _cdn = new SteamKit2.CDN.Client(session.SteamClient);
    }

    /// <summary>
    /// Скачивает пабфайл в директорию Mods.
    /// <paramref name="setLastWriteUtc"/> — время обновления пабфайла в Workshop (для сравнения "устарели ли").
    /// </summary>
    public async Task DownloadWorkshopItemAsync(
        uint appId,
        ulong pubFileId,
        string modsDir,
        DateTime setLastWriteUtc,
        IProgress<long>? bytesProgress,
        CancellationToken ct)
    {
        // Checked before any network call; logging in is done by SteamKitSession.ConnectAsync, not
        // here.
        if (!_session.IsLoggedOn)
            throw new InvalidOperationException("SteamKitSession не залогинен");

        // 1. GetDetails — узнаём manifest id и ссылку на файл
        var pubSvc = _session.UnifiedMessages.CreateService<PublishedFile>();
        var details = new CPublishedFile_GetDetails_Request { appid = appId };
        details.publishedfileids.Add(pubFileId);

        // Invoke holds the session lock only while the request is created; the returned job is
        // awaited after the lock is released, so the callback pump can complete it.
        SteamUnifiedMessages.ServiceMethodResponse<CPublishedFile_GetDetails_Response> detailsResp = await _session.Invoke(
            () => pubSvc.GetDetails(details));
        if (detailsResp.Result != EResult.OK)
            throw new Exception($"GetDetails failed for {pubFileId}: {detailsResp.Result}");

        // Only the first entry is read because exactly one id was requested; an empty list or a
        // per-item result other than OK aborts the download.
        var file = detailsResp.Body.publishedfiledetails.FirstOrDefault()
                   ?? throw new Exception($"Пабфайл {pubFileId} не найден");
        if (file.result != (uint)EResult.OK)
            throw new Exception($"Пабфайл {pubFileId} недоступен: EResult={file.result}");

        // A non-empty file_url bypasses the manifest path entirely, and the item is saved as
        // {pubFileId}.pak.
        if (!string.IsNullOrEmpty(file.file_url))
        {
            await DownloadWebFileAsync(file.file_url, modsDir, pubFileId, setLastWriteUtc, bytesProgress, ct);
            return;
        }

        if (file.hcontent_file == 0)
            throw new Exception($"У пабфайла {pubFileId} нет ни file_url, ни hcontent_file");

        // 2. Скачивание через CDN по manifest id.
        // consumer_appid — приложение, под которым запрашиваются депо, ключ и CDN-серверы.
        // Фоллбэк на appId, если Steam не вернул его в GetDetails.
        ulong manifestId = file.hcontent_file;
        uint manifestAppId = file.consumer_appid != 0 ? file.consumer_appid : appId;

        // Depot and key are resolved against manifestAppId rather than the caller's appId, so both
        // caches are keyed by that app.
        uint depotId = await ResolveWorkshopDepotAsync(manifestAppId, ct);
        byte[] depotKey = await GetDepotKeyAsync(depotId, manifestAppId, ct);

        // DownloadManifestAsync needs this request code; the retry loop below may replace it.
        ulong requestCode = await _session.Invoke(
            () => _session.SteamContent.GetManifestRequestCode(depotId, manifestAppId, manifestId));

        // 3. Скачиваем манифест с первого рабочего сервера
        IReadOnlyCollection<SteamKit2.CDN.Server> servers = await GetCdnServersAsync(manifestAppId, ct);
        // Example: with 20 filtered servers only the 8 lowest-load ones are kept; with 3, all 3
        // are used and the attempts wrap around them.
        var serversList = servers.Take(CdnHostPoolSize).ToList();

        DepotManifest? manifest = null;
        Exception? lastEx = null;

        // Six attempts rotate over the pool by attempt index modulo pool size, so with 3 servers
        // the order is 0, 1, 2, 0, 1, 2. Errors raised after cancellation are not caught and end
        // the loop at once.
        for (int attempt = 0; attempt < ParallelChunks; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var server = serversList[attempt % serversList.Count];
            // A null token is passed on unchanged, and the request is still sent.
            var authToken = await GetCdnAuthTokenAsync(manifestAppId, depotId, server.Host!, ct);
            try
            {
                manifest = await _cdn.DownloadManifestAsync(depotId, manifestId, requestCode, server, depotKey, null, authToken);
                lastEx = null;
                break;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Debug.WriteLine($"[Download] Manifest {manifestId} attempt {attempt + 1}/{ParallelChunks} via {server.Host} (token={(authToken != null ? "yes" : "no")}): {ex.GetType().Name}: {ex.Message}");
                lastEx = ex;
                // A fresh request code is fetched after the 3rd failure (attempt index 2). After
                // the 6th failure none is fetched because 6 < 6 is false. If the refresh itself
                // fails, the old code is kept.
                if ((attempt + 1) % 3 == 0 && attempt + 1 < ParallelChunks)
                {
                    // Refresh the manifest request code - matches DepotDownloader behavior
                    try
                    {
                        requestCode = await _session.Invoke(
                            () => _session.SteamContent.GetManifestRequestCode(depotId, manifestAppId, manifestId));
                        Debug.WriteLine($"[Download] Refreshed request code for manifest {manifestId}");
                    }
                    catch (Exception re) { Debug.WriteLine("[Download] Failed to refresh code: " + re.Message); }
                }
                continue;
            }
        }

        // lastEx holds the error of the final failed attempt; it is cleared only on success.
        if (manifest == null)
            throw new Exception("Не удалось скачать манифест: " + lastEx?.Message);

        // 4. Все .pak в манифесте
        List<DepotManifest.FileData> pakFiles = manifest.Files
            .Where(f => f.FileName.EndsWith(".pak", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Files in the manifest that are not .pak are ignored, and a manifest with no .pak is an
        // error.
        if (pakFiles.Count == 0)
            throw new Exception($"В манифесте пабфайла {pubFileId} нет .pak-файлов");

        Directory.CreateDirectory(modsDir);

        // Bytes of the .pak files already finished, added to each in-file count so progress stays
        // cumulative. Example: after a 100-byte file, 40 bytes into the next reports 140.
        long cumulativeBytes = 0;

        foreach (var pakFile in pakFiles)
        {
            ct.ThrowIfCancellationRequested();

            // Имя на диске: если один .pak - сохраняем как {pubFileId}.pak,
            // если несколько - под собственным именем файла.
            string localName = pakFiles.Count == 1
                ? $"{pubFileId}.pak"
                : Path.GetFileName(pakFile.FileName);
            string destPath = Path.Combine(modsDir, localName);
            string partPath = destPath + ".part";

            // A leftover .part from an earlier run is removed; a failed delete is swallowed, and
            // FileMode.Create in DownloadDepotFileAsync truncates the file anyway.
            if (File.Exists(partPath)) { try { File.Delete(partPath); } catch { } }

            // Скачиваем .pak параллельно, удерживая один дескриптор файла открытым.
            await DownloadDepotFileAsync(pakFile, depotId, manifestAppId, depotKey, serversList, partPath,
                written => bytesProgress?.Report(cumulativeBytes + written), ct);

            // Advanced by the manifest's TotalSize, not by the bytes counted in the progress
            // callback.
            cumulativeBytes += (long)pakFile.TotalSize;

            // The old .pak is replaced only after every chunk has been written; if a chunk fails,
            // the exception leaves the existing file untouched.
            if (File.Exists(destPath)) File.Delete(destPath);
            File.Move(partPath, destPath);

            // Тайм-метка: для пабфайла берём время обновления в Workshop, чтобы видеть,
            // что файл свежий, и не пере-качивать его.
            try { File.SetLastWriteTimeUtc(destPath, setLastWriteUtc); }
            catch (Exception ex) { Debug.WriteLine("[Download] SetLastWriteTimeUtc failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Скачивает пабфайл прямым HTTP-GET по file_url.
    /// </summary>
    private async Task DownloadWebFileAsync(string url, string modsDir, ulong pubFileId, DateTime mtime,
        IProgress<long>? bytesProgress, CancellationToken ct)
    {
        Directory.CreateDirectory(modsDir);
        // The HTTP path always uses the {pubFileId}.pak name, just like a single-.pak manifest.
        string finalPath = Path.Combine(modsDir, $"{pubFileId}.pak");
        string partPath = finalPath + ".part";
        if (File.Exists(partPath)) File.Delete(partPath);

        // A new HttpClient is built per call with the handler from HttpUserAgent and disposed when
        // the method ends.
        using var http = new HttpClient(HttpUserAgent.CreateHandler());
        // ResponseHeadersRead lets the body be streamed to disk instead of being buffered whole in
        // memory.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using (var fs = File.Create(partPath))
        {
            // 80 KB copy buffer; after each write, progress reports the running byte count of this
            // file.
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                total += read;
                bytesProgress?.Report(total);
            }
        }

        // Same replace-after-complete order as the CDN path; a failure to set the timestamp is
        // ignored.
        if (File.Exists(finalPath)) File.Delete(finalPath);
        File.Move(partPath, finalPath);
        try { File.SetLastWriteTimeUtc(finalPath, mtime); } catch { }
    }

    /// <summary>
    /// Скачивает depot-файл: чанки → расшифровка/декомпрессия → запись по смещению.
    /// Каждый чанк записывается по своему смещению через RandomAccess.Write на одном дескрипторе,
    /// так что готовый файл получается без склейки кусков.
    /// </summary>
    private async Task DownloadDepotFileAsync(
        DepotManifest.FileData file,
        uint depotId,
        uint appId,
        byte[] depotKey,
        IReadOnlyCollection<SteamKit2.CDN.Server> servers,
        string partPath,
        Action<long> onBytes,
        CancellationToken ct)
    {
        var serverList = servers.ToList();

        // Создаем .part через FileStream и сразу задаём итоговый размер файла.
        using (var createFs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.Write))
        {
            // Preallocating to TotalSize lets chunks land at their own offsets in any order of
            // completion.
            createFs.SetLength((long)file.TotalSize);
        }

        // Дескриптор на запись открывается один раз и удерживается до конца скачивания.
        using var handle = File.OpenHandle(partPath, FileMode.Open, FileAccess.Write, FileShare.Write,
            FileOptions.RandomAccess, 0);
        // Shared by all workers and updated only through Interlocked.Add.
        long writtenTotal = 0;

        // Each chunk is paired with its manifest index, which picks its first server, so
        // neighbouring chunks start on different hosts.
        await Parallel.ForEachAsync(file.Chunks.Select((c, i) => (c, i)),
            new ParallelOptions { MaxDegreeOfParallelism = ParallelChunks, CancellationToken = ct },
            async (item, innerCt) =>
            {
                var (chunk, chunkIndex) = item;
                // The rented array may be longer than UncompressedLength; only the first written
                // bytes are used, and the array is returned in finally even when the chunk fails.
                var buffer = ArrayPool<byte>.Shared.Rent((int)chunk.UncompressedLength);
                try
                {
                    int written = 0;
                    Exception? lastChunkEx = null;
                    const int ChunkAttempts = 4;
                    for (int attempt = 0; attempt < ChunkAttempts; attempt++)
                    {
                        innerCt.ThrowIfCancellationRequested();
                        // Example: chunk 5 with 8 servers tries servers 5, 6, 7 and 0 over its
                        // four attempts.
                        var server = serverList[(chunkIndex + attempt) % serverList.Count];

                        var authToken = await GetCdnAuthTokenAsync(appId, depotId, server.Host!, innerCt);

                        try
                        {
                            // Decrypts with the depot key and decompresses into buffer, returning
                            // the number of bytes produced.
                            written = await _cdn.DownloadDepotChunkAsync(depotId, chunk, server, buffer, depotKey, null, authToken);
                            lastChunkEx = null;
                            break;
                        }
                        catch (Exception ex) when (!ct.IsCancellationRequested)
                        {
                            lastChunkEx = ex;
                        }
                    }
                    // After four failures the last error is rethrown, which faults the whole
                    // Parallel.ForEachAsync and so the download.
                    if (lastChunkEx != null)
                        throw lastChunkEx;

                    // A positional write on the shared handle; there is no shared stream position,
                    // so concurrent workers writing different offsets do not interfere.
                    RandomAccess.Write(handle, buffer.AsSpan(0, written), (long)chunk.Offset);

                    // w is this file's bytes written so far across all workers. Exceptions from
                    // the progress callback are swallowed so they cannot fail the chunk.
                    long w = Interlocked.Add(ref writtenTotal, written);
                    try { onBytes(w); } catch { }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
            });
    }

    /// <summary>
    /// Reads the app's depots/workshopdepot value from PICS product info, falling back to the app
    /// id when that reads as zero. The result is cached per app, so PICS is queried once per app
    /// for each downloader.
    /// </summary>
    private async Task<uint> ResolveWorkshopDepotAsync(uint appId, CancellationToken ct)
    {
        if (_appToWorkshopDepot.TryGetValue(appId, out uint cached))
            return cached;

        var picsResult = (await _session.Invoke(() => _session.SteamApps.PICSGetProductInfo(new SteamApps.PICSRequest(appId), null)))
            .Results;
        var info = picsResult?.FirstOrDefault();
        if (info is null || !info.Apps.TryGetValue(appId, out SteamApps.PICSProductInfoCallback.PICSProductInfo? app))
            throw new Exception($"PICS: app {appId} не найден");

        uint depotId = app.KeyValues["depots"]["workshopdepot"].AsUnsignedInteger();
        if (depotId == 0)
            depotId = appId;

        _appToWorkshopDepot[appId] = depotId;
        return depotId;
    }

    private async Task<byte[]> GetDepotKeyAsync(uint depotId, uint appId, CancellationToken ct)
    {
        // Keyed by depot id only, so the first key obtained is reused whatever app asks next.
        if (_depotKeys.TryGetValue(depotId, out byte[]? cached)) return cached;

        var cb = await _session.Invoke(() => _session.SteamApps.GetDepotDecryptionKey(depotId, appId));
        // A non-OK result throws, and nothing is cached.
        if (cb.Result != EResult.OK)
            throw new Exception($"Не удалось получить ключ депо {depotId}: {cb.Result}");

        _depotKeys[depotId] = cb.DepotKey;
        return cb.DepotKey;
    }

    // CDN-токен per (depotId, host). Возвращает null, если хост пустой или токен не выдан.
    private async Task<string?> GetCdnAuthTokenAsync(uint appId, uint depotId, string host, CancellationToken ct)
    {
        // An empty host gets no token and leaves no cache entry.
        if (string.IsNullOrEmpty(host)) return null;
        var key = (depotId, host);
        // A cached null is returned too, so a host that was refused a token is not asked again.
        if (_cdnAuthTokens.TryGetValue(key, out string? cached)) return cached;

        string? token = null;
        try
        {
            var cb = await _session.Invoke(() => _session.SteamContent.GetCDNAuthToken(appId, depotId, host));
            if (cb.Result == EResult.OK && !string.IsNullOrEmpty(cb.Token))
                token = cb.Token;
            _cdnAuthTokens[key] = token;   // сбой запроса не кэшируем — в следующий раз спросим снова
        }
        catch (Exception ex) { Debug.WriteLine($"[Download] GetCDNAuthToken failed for {host}/depot {depotId}: {ex.Message}"); }

        return token;
    }

    private async Task<IReadOnlyCollection<SteamKit2.CDN.Server>> GetCdnServersAsync(uint appId, CancellationToken ct)
    {
        // The cached list is reused only for the same app id; otherwise SteamPipe servers are
        // requested for the session's cell id.
        if (_cdnServers != null && _cdnServers.Count > 0 && _cdnServersAppId == appId)
            return _cdnServers;

        var result = await _session.Invoke(() => _session.SteamContent.GetServersForSteamPipe(_session.CellId));
        if (result == null || result.Count == 0)
            throw new Exception("Steam не вернул список CDN-серверов");

        // Entries without a host are dropped first, since the host names requests and keys the
        // token cache.
        var allServers = result.Where(s => !string.IsNullOrEmpty(s.Host)).ToList();

        // Keeps SteamCache and CDN servers, drops China-only ones, and sorts by WeightedLoad
        // ascending so the pool takes the least-loaded hosts first.
        var filtered = allServers
            .Where(s => s.Type == "SteamCache" || s.Type == "CDN")
            .Where(s => !s.SteamChinaOnly)
            // Оставляем только серверы без ограничений по appId или разрешённые для этого appId.
            .Where(s => s.AllowedAppIds.Length == 0 || s.AllowedAppIds.Contains(appId))
            .OrderBy(s => s.WeightedLoad)
            .ToList();

        // Фоллбэк: если фильтр ничего не оставил – берём серверы без фильтра.
        if (filtered.Count == 0)
        {
            Debug.WriteLine($"[Download] CDN filter left 0 of {allServers.Count} - using unfiltered list");
            filtered = allServers;
        }

        string cellStr = _session.CellId?.ToString() ?? "config default";
        Debug.WriteLine($"[Download] CDN cell={cellStr}, {filtered.Count} usable of {allServers.Count} returned");

        _cdnServers = filtered;
        _cdnServersAppId = appId;
        return _cdnServers;
    }
}
