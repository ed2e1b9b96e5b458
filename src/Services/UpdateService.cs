using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuataTo.Services;

/// <summary>
/// Self-update of the launcher exe.
///
/// Flow:
///   1) CheckAsync() fetches launcher-version.json; IsNewer() compares the remote
///      Version with the local Version. The release info holds the download URL + sha256.
///   2) DownloadAsync() streams the new exe to "&lt;dir&gt;/QuataTo.new.exe" while
///      reporting progress through the provided callback.
///   3) SpawnSwap() starts the new exe in update-swap mode: once the current
///      process exits, it replaces the original exe with the new one and
///      relaunches it.
///
/// Replacing a running .exe on Windows needs a separate process
/// because Windows holds a write-lock on any executable image that's loaded in
/// memory - so a process cannot delete or overwrite itself.
/// </summary>
public class UpdateService : IDisposable
{
    /// <summary>
    /// Both endpoints are on the same host. The version file must carry a "version" string that
    /// Version.TryParse accepts, or CheckAsync returns null.
    /// </summary>
    private const string VersionEndpoint = "https://game-portal.example/api/launcher-version.json";
    private const string HistoryEndpoint = "https://game-portal.example/api/launcher-history.php";
    private static readonly TimeSpan HistoryCacheTtl = TimeSpan.FromMinutes(10);

    /// <summary>Кэш истории изменений - чтобы не дёргать сервер чаще раза в 10 минут.</summary>
    private List<LauncherHistoryEntry>? _historyCache;
    /// <summary>
    /// Stored in UTC and compared with DateTime.UtcNow. It only matters while _historyCache is
    /// non-null.
    /// </summary>
    private DateTime _historyCacheTime;

    private readonly HttpClient _http;

    public UpdateService()
    {
        // Every request from this client shares the 15-second timeout.
        _http = new HttpClient(HttpUserAgent.CreateHandler()) { Timeout = TimeSpan.FromSeconds(15) };
        HttpUserAgent.Apply(_http);
    }

    /// <summary>Версия запущенного бинаря (берём из AssemblyVersion).</summary>
    public Version CurrentVersion
        => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    /// <summary>Полный путь к текущему exe.</summary>
    public static string CurrentExePath
        => Environment.ProcessPath ?? "";

    /// <summary>Where the freshly downloaded build lands before the swap.</summary>
    public static string NewExePath
    {
        // Example: "dir\QuataTo.exe" becomes "dir\QuataTo.new.exe". DownloadAsync then writes
        // "dir\QuataTo.new.exe.part" first.
        get
        {
            var dir = Path.GetDirectoryName(CurrentExePath) ?? "";
            var name = Path.GetFileNameWithoutExtension(CurrentExePath);
            var ext = Path.GetExtension(CurrentExePath);
            return Path.Combine(dir, name + ".new" + ext);
        }
    }

    /// <summary>Returns the latest release info, or null if it can't be fetched or parsed.</summary>
    public async Task<LauncherReleaseInfo?> CheckAsync(CancellationToken ct = default)
    {
        // Any failure (network, timeout, malformed JSON) ends in null, so the caller simply shows
        // no update prompt.
        try
        {
            var json = await _http.GetStringAsync(VersionEndpoint, ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // GetString throws when "version" is not a JSON string. The catch below turns that
            // into null too.
            var verStr = root.TryGetProperty("version", out var v) ? v.GetString() : null;
            if (string.IsNullOrWhiteSpace(verStr) || !Version.TryParse(verStr, out var parsedVer))
            {
                Debug.WriteLine($"[Update] Invalid version in JSON: '{verStr}'");
                return null;
            }

            // Absent optional fields become "" rather than null. DownloadAsync rejects an empty
            // Url or Sha256 before touching the disk.
            return new LauncherReleaseInfo
            {
                Version = parsedVer,
                Url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "",
                Sha256 = root.TryGetProperty("sha256", out var s) ? s.GetString() ?? "" : "",
                Notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "",
                VirusTotalUrl = root.TryGetProperty("virustotal_url", out var vt) ? vt.GetString() ?? "" : "",
                Required = root.TryGetProperty("required", out var r) && r.ValueKind == JsonValueKind.True,
            };
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Update] Check failed: {ex.Message}");
            return null;
        }
    }

    public bool IsNewer(LauncherReleaseInfo release)
        => release.Version > CurrentVersion;

    /// <summary>
    /// Грузит историю изменений лаунчера с сервера. Кэширует результат на 10
    /// минут, чтобы не дёргать сервер при каждом открытии окна истории; пустой
    /// список при ошибке сети - окно истории просто покажет сообщение об ошибке.
    /// </summary>
    public async Task<List<LauncherHistoryEntry>> GetHistoryAsync(CancellationToken ct = default)
    {
        // Callers get the cached list instance itself. A failed fetch is never cached, so the next
        // call retries at once.
        if (_historyCache != null && DateTime.UtcNow - _historyCacheTime < HistoryCacheTtl)
            return _historyCache;
        try
        {
            var json = await _http.GetStringAsync(HistoryEndpoint, ct);
            using var doc = JsonDocument.Parse(json);
            // A reply without "versions" yields an empty list and is not cached.
            if (!doc.RootElement.TryGetProperty("versions", out var v))
                return new List<LauncherHistoryEntry>();
            // The ?? covers a literal JSON null under "versions".
            var list = JsonSerializer.Deserialize<List<LauncherHistoryEntry>>(v.GetRawText()) ?? new List<LauncherHistoryEntry>();
            // Сервер и так отдаёт в порядке «новые сверху», но сортируем
            // явно по ReleasedAt - на случай разных версий PHP-шаблона.
            list.Sort((a, b) => b.ReleasedAt.CompareTo(a.ReleasedAt));
            _historyCache = list;
            _historyCacheTime = DateTime.UtcNow;
            return list;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[UpdateService] GetHistoryAsync failed: {ex.Message}");
            return new List<LauncherHistoryEntry>();
        }
    }

    /// <summary>
    /// Stream-downloads the new exe and verifies it with SHA-256. On success the
    /// returned path is the trusted file ready for SpawnSwap.
    /// </summary>
    public async Task<string> DownloadAsync(
        LauncherReleaseInfo release,
        IProgress<(long recv, long? total)>? progress,
        CancellationToken ct = default)
    {
        // Both checks run before any file is deleted, so a bad release leaves earlier files
        // untouched.
        if (string.IsNullOrWhiteSpace(release.Url))
            throw new Exception("В JSON нет URL для скачивания");
        if (string.IsNullOrWhiteSpace(release.Sha256))
            throw new Exception("В JSON нет SHA-256 для проверки скачанного файла");

        var destPath = NewExePath;
        // Data is written to the .part file and only renamed after the hash matches. destPath
        // therefore never holds an unverified file from this method.
        var tmpPath = destPath + ".part";

        // Cleanup any partial from a failed previous attempt.
        if (File.Exists(tmpPath)) { try { File.Delete(tmpPath); } catch { } }
        // File.Move below does not overwrite, so a leftover destPath has to go. If this delete
        // fails silently, the move throws instead.
        if (File.Exists(destPath)) { try { File.Delete(destPath); } catch { } }

        // With ResponseHeadersRead the call returns once the headers arrive, and the body is
        // streamed in the loop below.
        using var resp = await _http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // This is null when the server sends no Content-Length, and progress then reports a null
        // total.
        var total = resp.Content.Headers.ContentLength;

        using (var input = await resp.Content.ReadAsStreamAsync(ct))
        using (var output = File.Create(tmpPath))
        {
            // 81920 bytes matches Stream.CopyTo's default buffer and stays under the
            // large-object-heap threshold.
            var buffer = new byte[81920];
            long received = 0;
            int read;
            // A cancellation or network error here throws and leaves the .part file behind. The
            // next attempt deletes it.
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                progress?.Report((received, total));
            }
        }

        // The hash is read only after the using block has closed the output, so every written byte
        // is on disk.
        var actual = await ComputeSha256Async(tmpPath, ct);
        // Convert.ToHexString yields uppercase hex. The expected value is trimmed and compared
        // ignoring case, so lowercase hashes from the JSON still match.
        if (!string.Equals(actual, release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(tmpPath); } catch { }
            throw new Exception($"Хеш скачанного файла не совпал (ожидали {release.Sha256}, получили {actual})");
        }

        File.Move(tmpPath, destPath);
        return destPath;
    }

    /// <summary>
    /// Spawns the new exe in "update-swap" mode and returns.
    /// The swap process waits for the current PID to exit, replaces the
    /// original exe with our .new file, then relaunches the updated exe.
    /// </summary>
    public static void SpawnSwap(string newExePath, string currentExePath)
    {
        // The swap process waits for this PID, so the caller has to exit after SpawnSwap for the
        // replacement to proceed.
        var pid = Environment.ProcessId;

        // The swap handler is a sub-mode of the same exe.
        var args = $"--update-swap \"{currentExePath}\" --wait-pid {pid}";

        // The method returns as soon as the process starts. It does not wait for the swap.
        var info = new ProcessStartInfo
        {
            FileName = newExePath,
            Arguments = args,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(newExePath) ?? "",
        };
        Process.Start(info);
    }

    /// <summary>
    /// Hashes the file as a stream rather than loading it whole.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        var hash = await sha.ComputeHashAsync(fs, ct);
        return Convert.ToHexString(hash);
    }

    public void Dispose() => _http.Dispose();
}
