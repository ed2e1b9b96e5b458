using System.Diagnostics;
using System.IO;

namespace QuataTo.Services;

/// <summary>Состояние одного мода относительно Workshop.</summary>
public enum ModState
{
    UpToDate,     // Файл есть, размер совпадает
    NeedsUpdate,  // Файл есть, но на Workshop вышла новая версия
    Missing,      // Файл <id>.pak не найден в папке Mods или битый
}

/// <summary>
/// Fields come from the API. Without API data, Title is the id, FileSize is 0 and TimeUpdatedUtc is
/// DateTime.MinValue.
/// </summary>
public class ModStatusItem
{
    public long     Id            { get; init; }
    public string   Title         { get; init; } = "";
    public long     FileSize      { get; init; }
    public DateTime TimeUpdatedUtc { get; init; }
    public ModState State         { get; init; }
    public string   PreviewUrl    { get; init; } = "";
    public string   CreatorSteamId { get; init; } = "";
}

/// <summary>Результат проверки всех модов сервера.</summary>
public class ServerModStatus
{
    public List<ModStatusItem> Items { get; init; } = new();

    /// <summary>
    /// Counts are recomputed on every access.
    /// </summary>
    public int UpToDateCount   => Items.Count(i => i.State == ModState.UpToDate);
    public int NeedsUpdateCount=> Items.Count(i => i.State == ModState.NeedsUpdate);
    public int MissingCount    => Items.Count(i => i.State == ModState.Missing);

    /// <summary>Все моды актуальны — можно играть без загрузки.</summary>
    public bool AllUpToDate => Items.All(i => i.State == ModState.UpToDate);

    /// <summary>Нужно что-то скачать?</summary>
    public IEnumerable<long> IdsToDownload =>
        Items.Where(i => i.State != ModState.UpToDate).Select(i => i.Id);
}

/// <summary>
/// Сравнивает локальную папку Mods с данными Workshop API.
///
/// Логика сравнения для каждого мода:
///
///   1. Файл <id>.pak существует и не меньше 1 КБ?
///      Нет → Missing
///
///   2. Размер файла на диске == FileSize из API?
///      Нет → NeedsUpdate (даже если находка старше — дешевле сразу)
///
///   3. Дата mtime файла >= TimeUpdated из API?
///      Нет → NeedsUpdate (авторская версия новее)
///      Да  → UpToDate
///
///   Почему размер проверяется первым (раньше mtime):
///     mtime выставляется временем скачивания, а не авторской правкой,
///     поэтому сначала дёшево сверяем размер, и только при совпадении размера
///     доверяемся дате mtime (TimeUpdated хранится в UTC).
/// </summary>
public class ModStatusService
{
    private readonly SteamWebApiService _steamApi;

    public ModStatusService(SteamWebApiService steamApi)
    {
        _steamApi = steamApi;
    }

    /// <summary>
    /// Проверяет статус всех модов:
    ///   • Запрашивает данные Workshop API.
    ///   • Сравнивает каждый мод с файлом на диске.
    /// Возвращает ServerModStatus с итоговым состоянием.
    /// </summary>
    public async Task<ServerModStatus> CheckAsync(
        string gamePath,
        IReadOnlyList<long> modIds,
        CancellationToken ct = default)
    {
        var result = new ServerModStatus();
        // An empty id list makes no API call, and AllUpToDate is then true because All over no
        // items is true.
        if (modIds.Count == 0) return result;

        // Запрашиваем метаданные Workshop.
        var apiData = await _steamApi.GetPublishedFileDetailsAsync(modIds, ct);

        // Only Mods/<id>.pak is inspected. A mod present only in the Workshop folder, which
        // ModListService also searches, counts as Missing here.
        string modsDir = GameDetectionService.GetModsDir(gamePath);

        foreach (long modId in modIds)
        {
            // A mod absent from the API result leaves remote null.
            apiData.TryGetValue(modId, out var remote);
            string localFile = Path.Combine(modsDir, $"{modId}.pak");

            var fi       = new FileInfo(localFile);
            // -1 marks an absent file. A zero-length file falls into the under-1 KB branch
            // instead.
            long fileLen = fi.Exists ? fi.Length : -1L;

            ModState state;
            string why;

            if (fileLen < 0)
            {
                state = ModState.Missing;
                why   = "нет файла";
            }
            else if (fileLen < 1024L)
            {
                // Файл на диске меньше 1 КБ — подозрительно, скорее всего битый или пустой.
                // Считаем как Missing чтобы перекачать.
                state = ModState.Missing;
                why   = $"файл {fileLen}Б - считаем битым";
            }
            else if (remote is not null && remote.Available && remote.FileSize > 0 && fileLen != remote.FileSize)
            {
                // Размер не совпадает → обновление вышло (даже если дата mtime «старее»)
                state = ModState.NeedsUpdate;
                // Size is compared only when the API marks the item available and reports a size
                // above 0.
                why   = $"размер {fileLen} ≠ API {remote.FileSize}";
            }
            else if (remote is null || !remote.Available || remote.TimeUpdatedUtc == DateTime.MinValue)
            {
                // Нет данных от API — считаем как свежим (не мучим пользователя повторной проверкой)
                state = ModState.UpToDate;
                // Without API data, any file of 1 KB or more counts as up to date.
                why   = "нет данных API";
            }
            else
            {
                // Both sides are UTC. Equal timestamps count as up to date.
                DateTime localMtime = File.GetLastWriteTimeUtc(localFile);           // UTC
                if (localMtime >= remote.TimeUpdatedUtc)
                {
                    state = ModState.UpToDate;
                    why   = $"mtime {localMtime:u} ≥ API {remote.TimeUpdatedUtc:u}";
                }
                else
                {
                    state = ModState.NeedsUpdate;
                    why   = $"mtime {localMtime:u} < API {remote.TimeUpdatedUtc:u}";
                }
            }

            // FileSize is the API size, not the size on disk.
            result.Items.Add(new ModStatusItem
            {
                Id             = modId,
                Title          = remote?.Title ?? modId.ToString(),
                FileSize       = remote?.FileSize ?? 0,
                TimeUpdatedUtc = remote?.TimeUpdatedUtc ?? DateTime.MinValue,
                State          = state,
                PreviewUrl     = remote?.PreviewUrl ?? "",
                CreatorSteamId = remote?.CreatorSteamId ?? "",
            });

            Debug.WriteLine($"[ModStatus] {modId} {remote?.Title ?? "?"}: {state} ({why})");
        }

        return result;
    }
}
