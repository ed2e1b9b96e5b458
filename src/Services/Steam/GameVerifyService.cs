using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using SteamKit2;
using SteamKit2.CDN;
using SteamKit2.Internal;

namespace QuataTo.Services.Steam
{
    public class GameVerifyService
    {
        private readonly SteamAuthService _auth;
        private VerifyState? _state;
        private const int CdnHostPoolSize = 8;

        public event Action<VerifyProgress>? OnProgress;
        // downloading 
        public event Action<DownloadProgress>? OnDownloadProgress;

        public GameVerifyService(SteamAuthService auth)
        {
            _auth = auth;
        }

        private static string FormatSpeed(double bytesPerSec) =>
            bytesPerSec >= 1024 * 1024
                ? $"{bytesPerSec / 1024 / 1024:F1} MB/s"
                : $"{bytesPerSec / 1024:F0} KB/s";
        

        // Steam отдаёт список зон (европа/америка/азия/ Китай) и нам все не нужны только для нашей зоны
        private static async Task<List<Server>> GetCdnServersAsync(
            AuthedSteamSession session, uint appId)
        {
            // берём список всех серверв который отдаёт стим 
            IReadOnlyCollection<Server> all = await session.Invoke(() =>
                session.SteamContent.GetServersForSteamPipe(session.CellId, null))
                ?? throw new Exception("Steam не вернул CDN-серверы");
            var usable = all.Where(s => !string.IsNullOrEmpty(s.Host)).ToList();
            var filtered = usable
                .Where(s => s.Type == "SteamCache" || s.Type == "CDN")
                .Where(s => !s.SteamChinaOnly)
                .Where(s => s.AllowedAppIds.Length == 0 || s.AllowedAppIds.Contains(appId))
                .OrderBy(s => s.WeightedLoad)
                .ToList();
            if (filtered.Count == 0)
            {
                Debug.WriteLine($"[CDN] Filter left 0 of {usable.Count} server(s) - falling back to unfiltered list");
                filtered = usable;
            }
            string cellStr = session.CellId?.ToString() ?? "config default";
            Debug.WriteLine(
                $"[CDN] cell={cellStr}, {filtered.Count} usable of {usable.Count} returned");
            foreach (Server s in filtered.Take(CdnHostPoolSize))
                Debug.WriteLine($"[CDN]   {s.Host} type={s.Type} load={s.WeightedLoad}");
            return filtered;
        }

        // сравнивает файлы в папке с тем что есть в манифесте (на стиме "паспорт игры" где написано что и как положено выглядеть)
        public async Task<VerifyReport> VerifyAsync(uint appId, string branch,
            string gameRoot, CancellationToken ct = default)
        {
            // без пароля проверить игру не получится
            var creds = _auth.GetSavedCredentials()
                ?? throw new InvalidOperationException(
                    "Не залогинен в Steam. Войдите под своей учёткой.");
            // на всякий случай  создаём папку с игрой если ее вдруг нету
            try { Directory.CreateDirectory(gameRoot); }
            catch (Exception ex)
            {
                throw new Exception($"Не удалось создать папку игры '{gameRoot}': {ex.Message}", ex);
            }

            using (var session = new AuthedSteamSession())
            {
                Report(new VerifyProgress { Stage = "connecting",
                    StageMessage = "Подключение к Steam..." });
                await session.ConnectAsync(creds.AccountName, creds.RefreshToken, ct);

                Report(new VerifyProgress { Stage = "app-info",
                    StageMessage = "Запрос информации об игре..." });
                KeyValue kv = await GetAppInfoAsync(session, appId, ct)
                    ?? throw new Exception($"Steam не отдал информацию по app {appId}");

                if (kv["depots"] == KeyValue.Invalid)
                    throw new Exception("В app info нет секции depots");

                // собирает только те депо где есть нужная ветка
                var branchDepots = new List<(uint depotId, ulong manifestId)>();
                foreach (KeyValue depot in kv["depots"].Children)
                {
                    if (!uint.TryParse(depot.Name, out uint depotId))
                        continue; // shared depots and other garbage - skip silently

                    // depots bound to another OS would be wrong files ( фильтр по операционке)
                    string oslist = depot["config"]["oslist"].AsString();
                    if (!string.IsNullOrEmpty(oslist) &&
                        !oslist.Split(',').Any(o =>
                            o.Trim().Equals("windows", StringComparison.OrdinalIgnoreCase)))
                    {
                        Debug.WriteLine($"[Verify] Skip depot {depotId}: oslist={oslist}");
                        continue;
                    }
                    // фильтр от игр шаринга (вещи без настоящих данных игры)
                    if (depot["sharedinstall"].AsBoolean(false))
                    {
                        Debug.WriteLine($"[Verify] Skip shared-install depot {depotId}");
                        continue;
                    }
                    uint fromApp = depot["depotfromapp"].AsUnsignedInteger(0);
                    if (fromApp != 0)
                    {
                        Debug.WriteLine($"[Verify] Skip depot {depotId}: content in another app ({fromApp})");
                        continue;
                    }
                    ulong manifestId = depot["manifests"][branch]["gid"].AsUnsignedLong(0);
                    if (manifestId == 0)
                        continue; // no such manifest on this branch
                    branchDepots.Add((depotId, manifestId));
                }
                if (branchDepots.Count == 0)
                    throw new Exception($"На ветке '{branch}' у app {appId} не найдено ни одного применимого депо");
                Debug.WriteLine($"[Verify] {branchDepots.Count} depot(s) on branch '{branch}': " +
                    string.Join(", ", branchDepots.Select(d => d.depotId)));

                var cdn = new Client(session.SteamClient);
                // берём список серверов
                List<Server> serversList = await GetCdnServersAsync(session, appId);
                
                // тут всё в куче структура
                var manifests = new List<(uint depotId, DepotManifest manifest)>();
                var depotKeys = new Dictionary<uint, byte[]>();
                var skippedDepots = new List<(uint depotId, string reason)>();
                for (int i = 0; i < branchDepots.Count; i++)
                {
                    // для каждого депо (кусок игры) делаем отдельный манифест и забираем код что могут качать файлы с ним
                    ct.ThrowIfCancellationRequested();
                    (uint depotId, ulong manifestId) = branchDepots[i];
                    Report(new VerifyProgress { Stage = "manifest",
                        StageMessage = $"Загрузка манифеста {i + 1} из {branchDepots.Count}",
                        CurrentDepotIndex = i + 1, TotalDepots = branchDepots.Count });

                    SteamApps.DepotKeyCallback keyRes = await RetryJobAsync(
                        async () => await session.Invoke(() =>
                            session.SteamApps.GetDepotDecryptionKey(depotId, appId)),
                        $"GetDepotDecryptionKey({depotId})", ct);
                    // если ключа нету и ошибка есть значит депо недоступен это не скачивает чужие не положенные депо
                    if (keyRes.Result != EResult.OK)
                    {
                        string reason = keyRes.Result == EResult.AccessDenied
                            ? "не куплено"
                            : keyRes.Result.ToString();
                        Debug.WriteLine($"[Verify] Skip depot {depotId}: {reason}");
                        skippedDepots.Add((depotId, reason));
                        continue;
                    }

                    ulong code = await RetryJobAsync(
                        () => session.Invoke(() =>
                            session.SteamContent.GetManifestRequestCode(
                                depotId, appId, manifestId, branch)),
                        $"GetManifestRequestCode({depotId})", ct);

                    DepotManifest manifest = await DownloadManifestWithRetryAsync(
                        cdn, session, depotId, appId, manifestId, code,
                        keyRes.DepotKey, serversList, ct)
                        ?? throw new Exception($"Не удалось скачать манифест депо {depotId}");
                    // удачные записываем
                    manifests.Add((depotId, manifest));
                    depotKeys[depotId] = keyRes.DepotKey;
                }
                // сколько реально доступных игра
                if (skippedDepots.Count > 0)
                    Debug.WriteLine($"[Verify] {skippedDepots.Count} depot(s) skipped: " +
                        string.Join(", ", skippedDepots.Select(x => $"{x.depotId}({x.reason})")));
                if (manifests.Count == 0)
                {
                    int denied = skippedDepots.Count(x => x.reason == "не куплено");
                    if (denied > 0 && denied == skippedDepots.Count)
                        throw new Exception(
                            $"Steam отказал в доступе ко всем депо app {appId} на ветке '{branch}'. " +
                            $"Скорее всего, эта версия игры не куплена на текущем аккаунте.");
                    throw new Exception(
                        $"Нечего проверять: не удалось получить ни одного манифеста для app {appId} на ветке '{branch}'.");
                }

                // svodim warings
                var diffs = new List<FileDiff>();
                int okFiles = 0;
                long missingBytes = 0, wrongSizeBytes = 0, corruptedBytes = 0;
                // читаем файлы с диска сравнивая разммер и сами байтики и составляет доклад 
                int totalFilesAll = manifests.Sum(m => m.manifest.Files?.Count(IsRealGameFile) ?? 0);
                // узнаём сколько всего предятивие после фильтрации конфиг файлов че т там
                long totalBytesAll = manifests.Sum(m =>
                    m.manifest.Files?.Where(IsRealGameFile).Sum(f => (long)f.TotalSize) ?? 0);
                int checkedAll = 0;
                long bytesCheckedAll = 0;
                long lastReportMs = -1;
                // переменная потока отслеживает текущие файл
                long currentFileRead = 0, currentFileTotal = 0;

                // общий помощник принимает отчёт сам решает слать ли его дальше
                void ReportDiff(string relCurrent, bool force)
                {
                    long nowMs = Environment.TickCount64;
                    if (!force && lastReportMs >= 0 && nowMs - lastReportMs < 100)
                        return;
                    lastReportMs = nowMs;
                    Report(new VerifyProgress { Stage = "diff",
                        StageMessage = $"Проверка файлов ({checkedAll} / {totalFilesAll})",
                        CurrentFile = relCurrent,
                        CurrentFileBytesRead = currentFileRead,
                        CurrentFileTotalBytes = currentFileTotal,
                        TotalDepots = branchDepots.Count,
                        TotalFiles = totalFilesAll,
                        FilesChecked = checkedAll,
                        BytesChecked = bytesCheckedAll,
                        TotalBytes = totalBytesAll });
                }

                // берём огромный буфер А4 мб- это размер блока который надо проверить читаем файлы кусками через него
                var buffer = new byte[4 * 1024 * 1024];

                // начал проверять шлём что 0 прогресс сразу
                Report(new VerifyProgress { Stage = "diff",
                    StageMessage = $"Проверка файлов (0 / {totalFilesAll})",
                    TotalDepots = branchDepots.Count,
                    TotalFiles = totalFilesAll,
                    TotalBytes = totalBytesAll,
                    FilesChecked = 0,
                    BytesChecked = 0 });

                foreach ((uint depotId, DepotManifest manifest) in manifests)
                {
                    List<DepotManifest.FileData> files = manifest.Files ?? new List<DepotManifest.FileData>();
                    // мелкие конфиг don t check quickly
                    foreach (DepotManifest.FileData file in files)
                    {
                        ct.ThrowIfCancellationRequested();
                        // правило фильтры конфиги настройки служебные файлы игнорируются пропускаем строку  нет смысла их проверять
                        if (!IsRealGameFile(file)) continue;
                        string rel = file.FileName.Replace('/', Path.DirectorySeparatorChar);
                        string fullPath = Path.Combine(gameRoot, rel);
                        long expected = (long)file.TotalSize;

                        // этот файл то началось сбрасываем
                        currentFileRead = 0;
                        currentFileTotal = expected;
                        ReportDiff(rel, force: true);

                       // сначала грубая проверка по размерам совпадает скип
                        if (!File.Exists(fullPath))
                        {
                            diffs.Add(new FileDiff(depotId, rel, expected, 0, DiffKind.Missing));
                            missingBytes += expected;
                            // отсутсвует зачислено как прочитанное
                            bytesCheckedAll += expected;
                            currentFileRead = expected;
                            checkedAll++;
                            ReportDiff(rel, force: false);
                            continue;
                        }
                        long actual;
                        try { actual = new FileInfo(fullPath).Length; }
                        catch { actual = -1; }
                        if (actual != expected)
                        {
                            diffs.Add(new FileDiff(depotId, rel, expected, actual, DiffKind.WrongSize));
                            wrongSizeBytes += expected;
                            // и тоже зачислено
                            bytesCheckedAll += expected;
                            currentFileRead = expected;
                            
                            checkedAll++;
                            ReportDiff(rel, force: false);
                            continue;
                        }

                        // пошел поиск шайтан хеша то есть поиск проблем в файле
                        bool ok;
                        try
                        {
                            ok = await HashMatchesAsync(fullPath, file.FileHash, buffer,
                                expected, chunk =>
                                {
                                    // каждый прочитанный кусок двигает прогресс
                                    bytesCheckedAll += chunk;
                                    currentFileRead += chunk;
                                    ReportDiff(rel, force: false);
                                }, ct);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"[Verify] Hash read failed for {rel}: {ex.Message}");
                            ok = false;
                        }
                        
                        if (ok) okFiles++;
                        else
                        {
                            diffs.Add(new FileDiff(depotId, rel, expected, actual, DiffKind.Corrupted));
                            corruptedBytes += expected;
                        }
                        checkedAll++;
                        ReportDiff(rel, force: checkedAll == totalFilesAll);
                    }
                }

                Report(new VerifyProgress { Stage = "done", StageMessage = "Готово" });

                // кешируем результат для Download() т е забираем что скачать а независбуду читать файлы второй раз
                _state = new VerifyState
                {
                    AppId = appId,
                    Branch = branch,
                    GameRoot = gameRoot,
                    DepotKeys = depotKeys,
                    Manifests = manifests.ToDictionary(m => m.depotId, m => m.manifest),
                    Servers = serversList
                };

                if (diffs.Count == 0)
                {
                    // Игра стопроцентно в норме
                    await SaveVersionMetaAsync(appId, branch, gameRoot, ct);
                }

                return new VerifyReport
                {
                    AppId = appId,
                    Branch = branch,
                    GameRoot = gameRoot,
                    Depots = manifests.Select(m => m.depotId).ToList(),
                    OkFiles = okFiles,
                    Diffs = diffs,
                    MissingBytes = missingBytes,
                    WrongSizeBytes = wrongSizeBytes,
                    CorruptedBytes = corruptedBytes
                };
            }
        }

        // перепривязка к пустой папке тот же билд, нужный только для скачиваний игры
        public VerifyReport? RetargetFreshInstall(VerifyReport report, string newRoot)
        {
            VerifyState? state = _state;
            // проверка походит ли состояние к отчёту
            if (state == null || state.AppId != report.AppId || state.Branch != report.Branch)
                return null;
            // не работает для битых установок (OkFiles > 0 or diffs there may be tampering)
            bool broken = report.OkFiles != 0 ||
                          report.Diffs.Any(d => d.Kind != DiffKind.Missing || d.ActualSize != 0);
            if (broken)
                return null;

            try
            {
                if (Directory.Exists(newRoot) && Directory.EnumerateFileSystemEntries(newRoot).Any())
                    return null; // not actually fresh
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Verify] Retarget check {newRoot}: {ex.Message}");
                return null;
            }

            //  cache: manifest and download logic use GameRoot.
            _state = new VerifyState
            {
                AppId = state.AppId,
                Branch = state.Branch,
                GameRoot = newRoot,
                DepotKeys = state.DepotKeys,
                Manifests = state.Manifests,
                Servers = state.Servers
            };
            return new VerifyReport
            {
                AppId = report.AppId,
                Branch = report.Branch,
                GameRoot = newRoot,
                Depots = report.Depots,
                OkFiles = 0,
                Diffs = report.Diffs,
                MissingBytes = report.MissingBytes,
                WrongSizeBytes = 0,
                CorruptedBytes = 0
            };
        }

        // Streams a file and compares its SHA-1 hash with the manifest. Reads using the transmitted buffer.
        // onChunkBytes ic claled with every read chunk so the diff phase can drive the same pixel progress bar it verify and download stages.
        private static async Task<bool> HashMatchesAsync(string path, byte[] expectedHash,
            byte[] buffer, long expectedSize, Action<long> onChunkBytes, CancellationToken ct)
        {
            if (expectedSize == 0) return true;               // zero-size file - nothing to check
            if (expectedHash == null || expectedHash.Length == 0) return true; // no hash to compare

            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, buffer.Length, FileOptions.SequentialScan | FileOptions.Asynchronous);
            await using (fs)
            {
                long readTotal = 0;
                int read;
                while ((read = await fs.ReadAsync(buffer, ct)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    readTotal += read;
                    onChunkBytes(read);
                }
                // перестраховал, если не совпали - это другой файл или оборван
                if (readTotal != expectedSize) return false;
                return sha.GetHashAndReset().AsSpan().SequenceEqual(expectedHash);
            }
        }
        
        // посылка та же из стима пришла что и в локали  по ид и папке
        public async Task<bool?> IsFileMatchingBranchAsync(uint appId, string branch,
            string gamePath, string relFile, CancellationToken ct = default)
        {
            string fullPath = Path.Combine(gamePath,
                relFile.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(fullPath)) return null;
            long localSize;
            try { localSize = new FileInfo(fullPath).Length; }
            catch { return null; }

            var creds = _auth.GetSavedCredentials();
            if (creds == null) return null;

            try
            {
                using var session = new AuthedSteamSession();
                await session.ConnectAsync(creds.Value.AccountName, creds.Value.RefreshToken, ct);

                KeyValue? kv = await GetAppInfoAsync(session, appId, ct);
                KeyValue? depots = kv?["depots"];
                if (depots == null || depots == KeyValue.Invalid) return null;

                // депо ветки 
                var branchDepots = new List<(uint depotId, ulong manifestId)>();
                foreach (KeyValue depot in depots.Children)
                {
                    if (!uint.TryParse(depot.Name, out uint depotId)) continue;
                    string oslist = depot["config"]["oslist"].AsString();
                    if (!string.IsNullOrEmpty(oslist) &&
                        !oslist.Split(',').Any(o =>
                            o.Trim().Equals("windows", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    if (depot["sharedinstall"].AsBoolean(false)) continue;
                    if (depot["depotfromapp"].AsUnsignedInteger(0) != 0) continue;
                    ulong man = depot["manifests"][branch]["gid"].AsUnsignedLong(0);
                    if (man == 0) continue;
                    branchDepots.Add((depotId, man));
                }
                if (branchDepots.Count == 0) return null;

                var cdn = new Client(session.SteamClient);

                // CDN-серверы 
                List<Server> serversList = await GetCdnServersAsync(session, appId);
                if (serversList.Count == 0) return null;

                // ищем собственный манифест у каждого депо и проверяем размер файла по манифесту
                string relNormalized = relFile.Replace('\\', '/');
                foreach ((uint depotId, ulong manifestId) in branchDepots)
                {
                    ct.ThrowIfCancellationRequested();

                    SteamApps.DepotKeyCallback keyRes = await session.Invoke(() =>
                        session.SteamApps.GetDepotDecryptionKey(depotId, appId));
                    if (keyRes.Result != EResult.OK) continue;

                    ulong code = await session.Invoke(() =>
                        session.SteamContent.GetManifestRequestCode(
                            depotId, appId, manifestId, branch));

                    DepotManifest? manifest;
                    try
                    {
                        manifest = await DownloadManifestWithRetryAsync(
                            cdn, session, depotId, appId, manifestId, code,
                            keyRes.DepotKey, serversList, ct);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[DeepCheck] Manifest {depotId}: {ex.Message}");
                        continue;
                    }
                    if (manifest?.Files == null) continue;

                    DepotManifest.FileData? file = manifest.Files
                        .FirstOrDefault(f => f.FileName.Replace('\\', '/')
                            .Equals(relNormalized, StringComparison.OrdinalIgnoreCase));
                    if (file == null) continue;

                    long expected = (long)file.TotalSize;
                    Debug.WriteLine($"[DeepCheck] {relFile}: local={localSize}, manifest={expected}, depot={depotId}");
                    return expected == localSize;
                }

                return null; // no own manifest in the packed game tree
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[DeepCheck] Fatal: {ex.Message}");
                return null;
            }
        }

        // SteamApps.PICSGetProductInfo
        private static async Task<KeyValue?> GetAppInfoAsync(
            AuthedSteamSession session, uint appId, CancellationToken ct)
        {
            SteamApps.PICSProductInfoCallback? callback = (await session.Invoke(() =>
                    session.SteamApps.PICSGetProductInfo(
                        new SteamApps.PICSRequest(appId), null, false))).Results?
                .FirstOrDefault();

            return callback?.Apps.TryGetValue(appId, out SteamApps.PICSProductInfoCallback.PICSProductInfo? app) == true
                ? app!.KeyValues
                : null;
        }

        private static async Task<T> RetryJobAsync<T>(Func<Task<T>> job, string what,
            CancellationToken ct, int attempts = 3)
        {
            Exception? lastEx = null;
            for (int i = 0; i < attempts; i++)
            {
                ct.ThrowIfCancellationRequested();
                try { return await job(); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    lastEx = ex;
                    Debug.WriteLine($"[Verify] {what} attempt {i + 1}/{attempts} failed: {ex.GetType().Name}: {ex.Message}");
                    if (i < attempts - 1) await Task.Delay(500 + i * 500, ct);
                }
            }
            throw new Exception($"Steam не ответил на запрос {what}: {lastEx?.Message}", lastEx);
        }

        // downloads the depot manifest, rotating shuffled CDN hosts on failure.
        private static async Task<DepotManifest?> DownloadManifestWithRetryAsync(
            Client cdn, AuthedSteamSession session,
            uint depotId, uint appId, ulong manifestId, ulong code,
            byte[] depotKey, List<Server> servers, CancellationToken ct)
        {
            var shuffled = servers.OrderBy(_ => Random.Shared.Next()).ToList();
            Exception? lastEx = null;
            for (int i = 0; i < 20; i++)
            {
                ct.ThrowIfCancellationRequested();
                Server server = shuffled[i % shuffled.Count];

                // Per-host CDN token — required, the target refuses unauthenticated manifest pulls
                string? token = null;
                try
                {
                    SteamContent.CDNAuthToken tok = await session.Invoke(() =>
                        session.SteamContent.GetCDNAuthToken(appId, depotId, server.Host));
                    if (tok.Result == EResult.OK) token = tok.Token;
                }
                catch (Exception ex) { Debug.WriteLine($"[Verify] token: {ex.Message}"); }

                try
                {
                    return await cdn.DownloadManifestAsync(
                        depotId, manifestId, code, server, depotKey,
                        proxyServer: null, cdnAuthToken: token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    lastEx = ex;
                    Debug.WriteLine($"[Verify] Manifest attempt {i + 1} via {server.Host}: {ex.Message}");
                    try
                    {
                        await Task.Delay(300 + i * 100, ct);
                    }
                    catch (OperationCanceledException) { throw; }
                }
            }
            throw new Exception($"Не удалось скачать манифест депо {depotId}: {lastEx?.Message}");
        }

        private void Report(VerifyProgress p)
        {
            try { OnProgress?.Invoke(p); } catch { }
        }

        // reapir missing or broken files
        public async Task<DownloadResult> DownloadAsync(VerifyReport report,
            CancellationToken ct = default)
        {
            VerifyState state = _state
                ?? throw new InvalidOperationException("Сначала выполните проверку файлов игры.");
            if (state.AppId != report.AppId || state.Branch != report.Branch)
                throw new InvalidOperationException(
                    "Кэш проверки не соответствует отчёту. Запустите проверку заново.");

            var creds = _auth.GetSavedCredentials()
                ?? throw new InvalidOperationException(
                    "Не залогинен в Steam. Войдите под своей учёткой.");

            var result = new DownloadResult();

            var plan = new List<(uint depotId, DepotManifest.FileData file)>();
            foreach (FileDiff d in report.Diffs)
            {
                if (!state.Manifests.TryGetValue(d.DepotId, out DepotManifest? m)) continue;
                DepotManifest.FileData? fd = m.Files?.FirstOrDefault(x =>
                    string.Equals(
                        x.FileName.Replace('/', Path.DirectorySeparatorChar),
                        d.RelativePath, StringComparison.OrdinalIgnoreCase));
                if (fd != null) plan.Add((d.DepotId, fd));
            }
            if (plan.Count == 0)
                throw new InvalidOperationException("Нет файлов для скачивания.");

            long totalBytes = plan.Sum(p => (long)p.file.TotalSize);
            long bytesDoneAll = 0;
            int filesDoneAll = 0;
            var speedSamples = new Queue<(DateTime time, long bytes)>();
            long lastReportMs = -1;

            void ReportDownload(string stage, string msg, string curFile,
                long curDone, long curTotal, bool force,
                long? curDisplay = null)
            {
                long nowMs = Environment.TickCount64;
                double speed = 0;
                lock (speedSamples)   // зовут сразу шесть потоков закачки кусков
                {
                    if (!force && lastReportMs >= 0 && nowMs - lastReportMs < 100)
                        return;
                    lastReportMs = nowMs;
                    DateTime now = DateTime.UtcNow;
                    speedSamples.Enqueue((now, bytesDoneAll + curDone));
                    while (speedSamples.Count > 1 && (now - speedSamples.Peek().time).TotalSeconds > 3)
                        speedSamples.Dequeue();
                    if (speedSamples.Count >= 2)
                    {
                        (DateTime oldTime, long oldBytes) = speedSamples.Peek();
                        double dt = (now - oldTime).TotalSeconds;
                        if (dt > 0.1) speed = (bytesDoneAll + curDone - oldBytes) / dt;
                    }
                }
                try
                {
                    OnDownloadProgress?.Invoke(new DownloadProgress
                    {
                        Stage = stage,
                        StageMessage = msg,
                        FilesDownloaded = filesDoneAll,
                        TotalFiles = plan.Count,
                        BytesDownloaded = bytesDoneAll + curDone,
                        TotalBytes = totalBytes,
                        CurrentFile = curFile,
                        CurrentFileBytesDone = curDisplay ?? curDone,
                        CurrentFileTotalBytes = curTotal,
                        SpeedBytesPerSec = speed
                    });
                }
                catch { }
            }

            using (var session = new AuthedSteamSession())
            {
                ReportDownload("connecting", "Подключение к Steam...", "", 0, 0, force: true);
                await session.ConnectAsync(creds.AccountName, creds.RefreshToken, ct);

                var cdn = new Client(session.SteamClient);

                // CDN auth tokens per (depot, host) — cached for this download run
                // so each pair is fetched only once.
                var cdnAuthTokens = new ConcurrentDictionary<(uint depotId, string host), string?>();

                ArrayPool<byte> bufferPool = ArrayPool<byte>.Shared;

                List<Server> hostPool = state.Servers.Take(CdnHostPoolSize).ToList();
                if (hostPool.Count == 0)
                    throw new InvalidOperationException("Нет доступных CDN-серверов Steam.");
                Debug.WriteLine($"[Download] Host pool ({hostPool.Count}): " +
                    string.Join(", ", hostPool.Select(s => s.Host)));
                var hostBytes = new ConcurrentDictionary<string, long>();
                var hostFails = new ConcurrentDictionary<string, int>();

                async Task<string?> ResolveCdnTokenAsync(uint depotId, string host)
                {
                    var key = (depotId, host);
                    if (cdnAuthTokens.TryGetValue(key, out string? cached)) return cached;
                    string? tok = null;
                    try
                    {
                        SteamContent.CDNAuthToken tokenReply = await session.Invoke(() =>
                            session.SteamContent.GetCDNAuthToken(state.AppId, depotId, host));
                        if (tokenReply.Result == EResult.OK) tok = tokenReply.Token;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[Download] token {host}/{depotId}: {ex.Message}");
                    }
                    cdnAuthTokens[key] = tok;
                    return tok;
                }

                // Warm the token cache.
                var warmupPairs = plan.Select(p => p.depotId).Distinct()
                    .SelectMany(d => hostPool.Select(s => (d, s.Host))).ToList();
                if (warmupPairs.Count > 0)
                {
                    ReportDownload("preparing", "Получение доступа к серверам Steam...",
                        "", 0, 0, force: true);
                    Debug.WriteLine($"[Download] Warming {warmupPairs.Count} CDN token(s)");
                    var swWarm = Stopwatch.StartNew();
                    try
                    {
                        await Parallel.ForEachAsync(warmupPairs,
                            new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct },
                            async (pair, _) => await ResolveCdnTokenAsync(pair.Item1, pair.Item2));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Debug.WriteLine($"[Download] Token warmup: {ex.Message}"); }
                    Debug.WriteLine($"[Download] Warmup done in {swWarm.ElapsedMilliseconds} ms");
                }

                int fileIndex = 0;
                var swAll = Stopwatch.StartNew();

                // файл за файлом: для каждого — временный .mrl-part, чанки пишутся по своим смещениям, затем подмена поверх исходного.
                foreach ((uint depotId, DepotManifest.FileData file) in plan)
                {
                    ct.ThrowIfCancellationRequested();
                    string rel = file.FileName.Replace('/', Path.DirectorySeparatorChar);
                    string fullPath = Path.Combine(state.GameRoot, rel);
                    string partPath = fullPath + ".mrl-part";
                    long expected = (long)file.TotalSize;

                    ReportDownload("downloading", "Скачивание файлов", rel,
                        0, expected, force: true);

                    try
                    {
                        string? dir = Path.GetDirectoryName(fullPath);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                        if (File.Exists(partPath)) File.Delete(partPath);
                        using (var pre = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.Write))
                            pre.SetLength(expected);

                        byte[] depotKey = state.DepotKeys[depotId];

                        // Per-hostnames alignment on cdn so big files vary.
                        int hostOffset = fileIndex++;
                        long curBytesDone = 0;
                        SafeFileHandle handle = File.OpenHandle(partPath, FileMode.Open,
                            FileAccess.Write, FileShare.Write, FileOptions.RandomAccess);
                        try
                        {
                        await Parallel.ForEachAsync(
                        file.Chunks.Select((c, i) => (c, i)),
                            new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = ct },
                            async (item, innerCt) =>
                            {
                                (DepotManifest.ChunkData chunk, int chunkIndex) = item;
                                byte[] buf = bufferPool.Rent((int)chunk.UncompressedLength);
                                try
                                {
                                    int written = 0;
                                    Exception? lastEx = null;
                                    for (int attempt = 0; attempt < 8; attempt++)
                                    {
                                        innerCt.ThrowIfCancellationRequested();
                                        Server server = hostPool[(hostOffset + chunkIndex + attempt) % hostPool.Count];
                                        string? tok = await ResolveCdnTokenAsync(depotId, server.Host);
                                        try
                                        {
                                            written = await cdn.DownloadDepotChunkAsync(
                                                depotId, chunk, server, buf, depotKey,
                                                proxyServer: null, cdnAuthToken: tok);
                                            hostBytes.AddOrUpdate(server.Host, written,
                                                (_, v) => v + written);
                                            lastEx = null;
                                            break;
                                        }
                                        catch (Exception ex) when (ex is not OperationCanceledException)
                                        {
                                            hostFails.AddOrUpdate(server.Host, 1, (_, v) => v + 1);
                                            lastEx = ex;
                                            // очевидно не выдержал и не смог отдать кусок
                                            try
                                            {
                                                await Task.Delay(200 + attempt * 100, innerCt);
                                            }
                                            catch (OperationCanceledException) { throw; }
                                        }
                                    }
                                    if (lastEx != null) throw lastEx;

                                    RandomAccess.Write(handle,
                                        buf.AsSpan(0, written),
                                        (long)chunk.Offset);
                                    long c = Interlocked.Add(ref curBytesDone, written);
                                    ReportDownload("downloading", "Скачивание файлов", rel,
                                        c, expected, force: false);
                                }
                                finally
                                {
                                    bufferPool.Return(buf);
                                }
                            });
                        }
                        finally { handle.Dispose(); }

                        if (File.Exists(fullPath))
                        {
                            try { File.Delete(fullPath); }
                            catch (Exception ex) { throw new Exception("Не удалось удалить старый файл: " + ex.Message); }
                        }
                        File.Move(partPath, fullPath);

                        bytesDoneAll += expected;
                        filesDoneAll++;
                        result.FilesOk++;
                        result.BytesWritten += expected;
                        ReportDownload("downloading", "Скачивание файлов", rel,
                            0, expected, force: true, curDisplay: expected);
                    }
                    catch (OperationCanceledException)
                    {
                        result.Cancelled = true;
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[Download] Failed {rel}: {ex}");
                        result.Errors.Add(rel + ": " + ex.Message);
                        result.FilesFailed++;
                        try { if (File.Exists(partPath)) File.Delete(partPath); }
                        catch { }
                    }
                }

                 swAll.Stop();
                double totalSec = Math.Max(0.001, swAll.Elapsed.TotalSeconds);
                Debug.WriteLine($"[Download] Done in {swAll.Elapsed:hh\\:mm\\:ss}, avg {FormatSpeed(bytesDoneAll / totalSec)}");
                foreach (KeyValuePair<string, long> h in hostBytes.OrderByDescending(x => x.Value))
                {
                    hostFails.TryGetValue(h.Key, out int f);
                    Debug.WriteLine($"[Download]   {h.Key}: {h.Value / 1024 / 1024} MB, " +
                        $"avg {FormatSpeed(h.Value / totalSec)}, {f} fail(s)");
                }
                // отчёт стороне
                foreach (KeyValuePair<string, int> h in
                         hostFails.Where(x => !hostBytes.ContainsKey(x.Key)))
                    Debug.WriteLine($"[Download]   {h.Key}: 0 MB, {h.Value} fail(s) - хост не отдал ничего");

                ReportDownload("done", "Готово", "", 0, 0, force: true);

                // всё скачалось без ошибок — запоминаем установленный билд
                if (result.FilesOk > 0 && result.FilesFailed == 0)
                    await SaveVersionMetaAsync(state.AppId, state.Branch, state.GameRoot, ct);

                return result;
            }
        }

        // запоминает установленный билд для следующего сравнения версий.
        private async Task SaveVersionMetaAsync(uint appId, string branch,
            string gameRoot, CancellationToken ct)
        {
            try
            {
                string? buildId = await FetchCurrentBuildIdAsync(appId, branch, ct);
                if (string.IsNullOrEmpty(buildId)) return;

                var storage = new GameVersionStorage();
                storage.Save(new InstalledGameRecord
                {
                    AppId = appId,
                    Branch = branch,
                    BuildId = buildId!,
                    GamePath = gameRoot,
                    SavedUtc = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[Verify] SaveVersionMeta failed: " + ex.Message);
            }
        }

        private async Task<string?> FetchCurrentBuildIdAsync(uint appId, string branch,
            CancellationToken ct)
        {
            try
            {
                var versionService = new GameVersionService(new GameVersionStorage());
                GameServerVersionInfo? info = await versionService.GetServerVersionAsync(appId, branch, ct);
                return info?.BuildId;
            }
            catch { return null; }
        }

        // clean const files we dont care what is there because steam will generate it
        internal static bool IsRealGameFile(DepotManifest.FileData f)
        {
            // папки и пользовательские конфиги не проверяем
            if (f.Flags.HasFlag(EDepotFileFlag.Directory))
                return false;

            if (f.Flags.HasFlag(EDepotFileFlag.UserConfig))
                return false;

            if (f.Flags.HasFlag(EDepotFileFlag.VersionedUserConfig))
                return false;

            string name = f.FileName;
            if (name.EndsWith(".db-wal", StringComparison.OrdinalIgnoreCase)) return false;
            if (name.EndsWith(".db-shm", StringComparison.OrdinalIgnoreCase)) return false;
            if (name.EndsWith(".db-journal", StringComparison.OrdinalIgnoreCase)) return false;

            return true;
        }
    }
}
