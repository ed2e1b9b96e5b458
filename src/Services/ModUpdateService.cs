/*
 * Downloads a list of workshop items into a folder, one after another, over a single Steam session
 * and reports the outcome through two events. StartAsync checks that the folder is writable and
 * has enough free space, connects, then downloads each mod under its own 120-second stall timeout.
 * Any failed mod is recorded and the loop moves on. Progress goes through Report, which throttles
 * per-byte updates, and ComputeSpeed, which keeps a short sliding window. IsRunning and _cts are
 * guarded by _lock. Every run that gets past the running check ends with one OnCompleted call from
 * its finally block.
 */
using System.Diagnostics;
using System.IO;
using QuataTo.Services.SteamKit;

namespace QuataTo.Services;

/// <summary>
/// FileSize feeds both the free-space estimate and the overall progress totals, and TimeUpdatedUtc
/// is passed straight to the downloader.
/// </summary>
public record ModToDownload(
    long Id,
    string Title,
    long FileSize,
    DateTime TimeUpdatedUtc,
    string PreviewUrl,
    string CreatorSteamId);

/// <summary>
/// A new instance is built for every report, so handlers receive a snapshot rather than a shared
/// object that changes under them.
/// </summary>
public class UpdateProgress
{
    public int CurrentIndex { get; set; }
    public int TotalCount { get; set; }

    public long CurrentModId { get; set; }
    public long CurrentModBytes { get; set; }
    public long CurrentModTotalBytes { get; set; }

    public long OverallBytes { get; set; }
    public long OverallTotalBytes { get; set; }

    public double SpeedBytesPerSec { get; set; }

    /// <summary>
    /// Report throttles only this stage, so a report with any other Stage, such as "connecting", is
    /// always delivered.
    /// </summary>
    public string Stage { get; set; } = "downloading";
    public string StageMessage { get; set; } = "";
    public string CurrentModTitle { get; set; } = "";
    public string CurrentModPreviewUrl { get; set; } = "";
    public string CurrentModAuthor { get; set; } = "";
}

public class UpdateFailure
{
    public long Id { get; init; }
    public string Title { get; init; } = "";
    public string PreviewUrl { get; init; } = "";
    public string Error { get; init; } = "";
}

/// <summary>
/// FatalError is set when the whole run stops early. Cancelled is set only when the user's token
/// was cancelled. Per-mod outcomes go to Succeeded or Failed.
/// </summary>
public class UpdateResult
{
    public List<long> Succeeded { get; set; } = new();
    public List<UpdateFailure> Failed { get; set; } = new();
    public bool Cancelled { get; set; }
    public string? FatalError { get; set; }
}

public class ModUpdateService
{
    private readonly SteamPlayerService _players;
    /// <summary>
    /// Non-null only while a run is active; StartAsync creates it and the finally block disposes it
    /// and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _cts;

    public bool IsRunning { get; private set; }
    public event Action<UpdateProgress>? OnProgress;
    public event Action<UpdateResult>? OnCompleted;

    private readonly object _lock = new();
    /// <summary>
    /// Holds (time, cumulative overall bytes) pairs for the speed window. It is locked on itself,
    /// separately from _lock.
    /// </summary>
    private readonly Queue<(DateTime, long)> _speedSamples = new();
    private const int SpeedWindowSec = 3;

    public ModUpdateService(SteamPlayerService players)
    {
        _players = players;
    }

    /// <summary>
    /// Returns false when nothing is running or cancellation was already requested. The Cancel call
    /// is wrapped because the finally block of StartAsync may dispose the source between the read
    /// and the call.
    /// </summary>
    public bool TryCancel()
    {
        var cts = _cts;
        if (cts == null || cts.IsCancellationRequested) return false;
        Debug.WriteLine($"[ModUpdate] TryCancel called{Environment.NewLine}{new StackTrace(false)}");
        try { cts.Cancel(); } catch { }
        return true;
    }

    public async Task StartAsync(uint appId,
                                   IReadOnlyList<ModToDownload> mods,
                                   string modsDir)
    {
        // Checking and setting IsRunning under the lock makes a second concurrent call throw
        // instead of starting a parallel run. That throw happens before the try, so no OnCompleted
        // is raised for the rejected call.
        lock (_lock)
        {
            if (IsRunning) throw new InvalidOperationException("Загрузка уже идёт");
            IsRunning = true;
            _cts = new CancellationTokenSource();
        }
        var ct = _cts.Token;
        var result = new UpdateResult();

        try
        {
            if (!EnsureWritable(modsDir, out var dirErr))
            {
                result.FatalError = $"Нет прав на запись в {modsDir}: {dirErr}";
                return;
            }

            // The check asks for 20% more than the listed sizes; for example, mods of 500 MB and
            // 300 MB give 800 MB needed and 960 MB required free.
            var neededBytes = mods.Sum(m => m.FileSize);
            var needed      = (long)(neededBytes * 1.2);
            if (!EnsureFreeSpace(modsDir, needed, out var spaceErr))
            {
                result.FatalError = spaceErr;
                return;
            }

            Report(new UpdateProgress {
                Stage = "connecting",
                StageMessage = "Подключение к Steam…",
                TotalCount = mods.Count,
                OverallTotalBytes = neededBytes,
            });

            // The using ensures the session is disposed on every exit path, including early
            // returns and exceptions. The explicit Disconnect further down runs only when the loop
            // completes.
            using var session = new SteamKitSession();
            try
            {
                // Cancellation is rethrown so the outer handler can decide between user cancel and
                // timeout; any other connect error becomes a fatal result.
                await session.ConnectAsync(ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                result.FatalError = $"Не удалось подключиться к Steam: {ex.Message}";
                return;
            }

            var downloader = new SteamKitDownloader(session);

            // Sums FileSize only of mods that succeeded, so after a failure the overall bytes
            // never reach OverallTotalBytes.
            long overallBytesSoFar = 0;
            // Clearing the samples stops throughput from a previous run from skewing the first
            // speed readings.
            lock (_speedSamples) _speedSamples.Clear();

            // Starts name lookups for every creator up front without awaiting them. The loop below
            // asks again per mod.
            foreach (var mod in mods)
            {
                if (!string.IsNullOrEmpty(mod.CreatorSteamId))
                    _ = _players.GetPlayerNameAsync(mod.CreatorSteamId, ct);
            }

            for (int i = 0; i < mods.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var mod = mods[i];

                string? author = null;
                if (!string.IsNullOrEmpty(mod.CreatorSteamId))
                {
                    try
                    {
                        // Waits at most 2 seconds. A timeout or any error leaves author null,
                        // which is reported as an empty string.
                        author = await _players.GetPlayerNameAsync(mod.CreatorSteamId, ct)
                                               .WaitAsync(TimeSpan.FromSeconds(2), ct);
                    }
                    catch { }
                }

                // This start-of-mod report with zero bytes can still be dropped by the 100 ms
                // throttle if a report went out just before it.
                Report(new UpdateProgress
                {
                    CurrentIndex = i + 1,
                    TotalCount = mods.Count,
                    CurrentModTitle = mod.Title,
                    CurrentModPreviewUrl = mod.PreviewUrl,
                    CurrentModAuthor = author ?? "",
                    CurrentModId = mod.Id,
                    CurrentModBytes = 0,
                    CurrentModTotalBytes = mod.FileSize,
                    OverallBytes = overallBytesSoFar,
                    OverallTotalBytes = neededBytes,
                });

                // The linked source fires either on user cancel or after 120 seconds, so the two
                // cases must be told apart in the catch below.
                using var modCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                modCts.CancelAfter(TimeSpan.FromSeconds(120));
                var modCt = modCts.Token;

                // Each progress callback pushes the 120-second deadline forward, so the timeout
                // fires only after 120 seconds with no progress. Progress<T> may run the callback
                // after this iteration's source is disposed, which is why CancelAfter is wrapped.
                var progress = new Progress<long>(bytes =>
                {
                    try { modCts.CancelAfter(TimeSpan.FromSeconds(120)); }
                    catch { }

                    // Example: the first mod of 100 MB succeeded and the second is 30 MB in, so
                    // overall is 130 MB.
                    var overall = overallBytesSoFar + bytes;
                    var speed = ComputeSpeed(overall);
                    Report(new UpdateProgress
                    {
                        CurrentIndex = i + 1,
                        TotalCount = mods.Count,
                        CurrentModTitle = mod.Title,
                        CurrentModPreviewUrl = mod.PreviewUrl,
                        CurrentModAuthor = author ?? "",
                        CurrentModId = mod.Id,
                        CurrentModBytes = bytes,
                        CurrentModTotalBytes = mod.FileSize,
                        OverallBytes = overall,
                        OverallTotalBytes = neededBytes,
                        SpeedBytesPerSec = speed,
                    });
                });

                try
                {
                    await downloader.DownloadWorkshopItemAsync(
                        appId, (ulong)mod.Id, modsDir, mod.TimeUpdatedUtc,
                        progress, modCt);
                    result.Succeeded.Add(mod.Id);
                    // Added only after a successful download, so a failed mod's partial bytes do
                    // not count toward the overall total.
                    overallBytesSoFar += mod.FileSize;
                }
                catch (OperationCanceledException)
                {
                    // A user cancel is rethrown to end the run. Otherwise the linked stall timer
                    // fired, and the mod is recorded as failed while the loop continues.
                    if (ct.IsCancellationRequested) throw;
                    Debug.WriteLine($"[ModUpdate] Mod {mod.Id} ({mod.Title}) - stalled (120s silence)");
                    result.Failed.Add(new UpdateFailure
                    {
                        Id = mod.Id,
                        Title = mod.Title,
                        PreviewUrl = mod.PreviewUrl,
                        Error = $"Загрузка остановилась - 120 сек без прогресса. CDN или сеть."
                    });
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[ModUpdate] Mod {mod.Id} ({mod.Title}) failed: {ex.Message}");
                    result.Failed.Add(new UpdateFailure
                    {
                        Id = mod.Id,
                        Title = mod.Title,
                        PreviewUrl = mod.PreviewUrl,
                        Error = ex.Message
                    });
                }
            }

            session.Disconnect();
        }
        catch (OperationCanceledException)
        {
            // This branch is taken when cancellation was not requested through the user's token,
            // for example a cancellation raised from the connect step; it is reported as a fatal
            // timeout.
            if (ct.IsCancellationRequested)
            {
                result.Cancelled = true;
            }
            else
            {
                Debug.WriteLine("[ModUpdate] Fatal: OperationCanceled without user cancel - таймаут сети/CDN");
                result.FatalError = "Загрузка прервана: превышен таймаут ответа Steam CDN. Попробуйте ещё раз.";
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ModUpdate] Fatal: {ex}");
            result.FatalError = ex.Message;
        }
        finally
        {
            // State is reset before OnCompleted is raised, so a handler can start a new run right
            // away.
            lock (_lock)
            {
                IsRunning = false;
                _cts?.Dispose();
                _cts = null;
            }
            try { OnCompleted?.Invoke(result); } catch { }
        }
    }

    /// <summary>
    /// Read and written with Interlocked because progress callbacks may run on threads other than
    /// the caller's.
    /// </summary>
    private long _lastReportTicks;
    private const int ReportIntervalMs = 100;

    /// <summary>
    /// Downloading-stage reports arriving less than 100 ms after the last sent one are dropped, not
    /// queued. For example, sent at 1000 ms, dropped at 1050 ms, sent at 1120 ms.
    /// </summary>
    private void Report(UpdateProgress p)
    {
        if (p.Stage == "downloading")
        {
            var now = Environment.TickCount64;
            var last = Interlocked.Read(ref _lastReportTicks);
            if (now - last < ReportIntervalMs)
                return;
            Interlocked.Exchange(ref _lastReportTicks, now);
        }

        try { OnProgress?.Invoke(p); } catch { }
    }

    /// <summary>
    /// Computes speed over a window of about 3 seconds. Example: the oldest kept sample is 10 MB at
    /// time 0 and now is 16 MB at 2 s, giving 3 MB/s.
    /// </summary>
    private double ComputeSpeed(long currentBytes)
    {
        lock (_speedSamples)
        {
            var now = DateTime.UtcNow;
            _speedSamples.Enqueue((now, currentBytes));

            // Always keeps at least one sample, even if it is older than the window, so there is a
            // baseline to measure against.
            while (_speedSamples.Count > 1 &&
                   (now - _speedSamples.Peek().Item1).TotalSeconds > SpeedWindowSec)
                _speedSamples.Dequeue();

            if (_speedSamples.Count < 2) return 0;

            var first = _speedSamples.Peek();
            var dt = (now - first.Item1).TotalSeconds;
            // Returns 0 when there are fewer than two samples or the span is under 0.1 s, which
            // avoids huge readings from tiny intervals.
            if (dt < 0.1) return 0;
            return (currentBytes - first.Item2) / dt;
        }
    }

    /// <summary>
    /// Proves write access by creating the folder and writing and deleting a uniquely named file.
    /// Any exception turns into false, with its message.
    /// </summary>
    private static bool EnsureWritable(string dir, out string error)
    {
        error = "";
        try
        {
            Directory.CreateDirectory(dir);
            var test = Path.Combine(dir, $".mrl_write_test_{Guid.NewGuid():N}");
            File.WriteAllText(test, "x");
            File.Delete(test);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Fails only when the free space is known and too small. An unknown root, a drive that is not
    /// ready, or any exception lets the run proceed.
    /// </summary>
    private static bool EnsureFreeSpace(string dir, long neededBytes, out string error)
    {
        error = "";
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            if (string.IsNullOrEmpty(root)) return true;
            var drive = new DriveInfo(root);
            if (!drive.IsReady) return true;
            var free = drive.AvailableFreeSpace;
            if (free < neededBytes)
            {
                error = $"Недостаточно места на диске {root}: нужно {FormatBytes(neededBytes)}, свободно {FormatBytes(free)}";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[ModUpdate] Space check skipped: " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Uses 1024-based units with one fixed threshold per unit; for example, 1,572,864 bytes
    /// formats as 1.5 МБ, with the decimal separator of the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F2} ГБ";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):F1} МБ";
        if (bytes >= 1024L) return $"{bytes / 1024.0:F0} КБ";
        return $"{bytes} Б";
    }
}
