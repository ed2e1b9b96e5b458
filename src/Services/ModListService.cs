using System.IO;

namespace QuataTo.Services;

/// <summary>
/// Результат формирования modlist.txt — что записано, что не нашлось.
/// </summary>
public class ModListResult
{
    /// <summary>
    /// On failure only Error is set, and the lists stay empty.
    /// </summary>
    public bool Success { get; init; }
    /// <summary>Полные пути к .pak, попавшим в список (в нужном порядке).</summary>
    public List<string> WrittenPaths { get; init; } = new();
    /// <summary>Workshop mod ID, для которых не найден .pak (моды ещё не скачаны или удалены с диска).</summary>
    public List<long> MissingMods { get; init; } = new();
    /// <summary>Локальные моды, которых нет по указанному пути.</summary>
    public List<string> MissingLocal { get; init; } = new();
    public string? Error { get; init; }
}

/// <summary>
/// Сервис для формирования и записи modlist.txt —
/// список абсолютных путей к .pak файлам модов.
///
/// Игра Conan Exiles при запуске ищет файл modlist.txt в папке ConanSandbox\Mods\
/// и загружает все перечисленные в нём .pak файлы.
///
/// Формат файла:
///   <абсолютный путь к .pak> + перевод строки на каждый мод
///   Пример:
///   G:\SteamLibrary\steamapps\workshop\content\440900\2557313791\2557313791.pak
///   D:\Games\ConanExiles\ConanSandbox\Mods\local-mod.pak
/// </summary>
public static class ModListService
{
    /// <summary>
    /// Формирует ConanSandbox/Mods/modlist.txt для запуска: сначала Workshop-моды,
    /// затем локальные моды. В папке Mods лежат только скачанные `<id>.pak`;
    /// все пути берутся из папки воркшопа (или из `Mods/<id>.pak` — вдруг
    /// настоящий pak всё-таки лежит там).
    /// </summary>
    public static ModListResult WriteModList(
        string gamePath,
        IReadOnlyList<long> workshopIds,
        IReadOnlyList<string>? localPaths = null)
    {
        // A blank path fails before anything on disk is touched.
        if (string.IsNullOrWhiteSpace(gamePath))
            return Fail("Путь к игре не задан");

        string modlistPath = Path.Combine(
            GameDetectionService.GetModsDir(gamePath), "modlist.txt");
        // The Mods folder may not exist yet before the first mod is installed.
        try { Directory.CreateDirectory(Path.GetDirectoryName(modlistPath)!); }
        catch (Exception ex) { return Fail("Не удалось создать папку Mods: " + ex.Message); }

        int total = workshopIds.Count + (localPaths?.Count ?? 0);
        // With no mods an empty file is written rather than deleted, so nothing from an older list
        // is loaded.
        if (total == 0)
        {
            try { File.WriteAllText(modlistPath, string.Empty); }
            catch (Exception ex) { return Fail("Не удалось записать modlist.txt: " + ex.Message); }
            return new ModListResult { Success = true };
        }

        // May be null, in which case only Mods/<id>.pak is tried.
        string? workshopBase = GameDetectionService.GetSteamWorkshopPath();
        var paths = new List<string>(total);
        var missingMods = new List<long>();
        var missingLocal = new List<string>();

        // File order is Workshop ids in the server's order, then local paths in their given order.
        foreach (long modId in workshopIds)
        {
            string? found = FindModPak(workshopBase, gamePath, modId);
            if (found is not null) paths.Add(found);
            else
            {
                // Missing mods are left out of the file, but the result is still Success. The
                // caller decides whether to stop.
                missingMods.Add(modId);
                System.Diagnostics.Debug.WriteLine($"[ModList] Workshop mod not found: {modId}");
            }
        }

        if (localPaths is not null)
        {
            foreach (string local in localPaths)
            {
                // Local paths are written exactly as given.
                if (File.Exists(local)) paths.Add(local);
                else
                {
                    missingLocal.Add(local);
                    System.Diagnostics.Debug.WriteLine("[ModList] Local mod not found: " + local);
                }
            }
        }

        try
        {
            // Replaces the whole file. File.WriteAllLines writes UTF-8 without a BOM.
            File.WriteAllLines(modlistPath, paths);
            System.Diagnostics.Debug.WriteLine($"[ModList] Written {paths.Count} mods to {modlistPath}");
        }
        catch (Exception ex) { return Fail("Не удалось записать modlist.txt: " + ex.Message); }

        return new ModListResult
        {
            Success = true,
            WrittenPaths = paths,
            MissingMods = missingMods,
            MissingLocal = missingLocal,
        };
    }

    private static string? FindModPak(string? workshopBase, string gamePath, long modId)
    {
        if (!string.IsNullOrEmpty(workshopBase))
        {
            // For id 2557313791 this is <base>\2557313791\2557313791.pak.
            string ws = Path.Combine(workshopBase, modId.ToString(), $"{modId}.pak");
            if (File.Exists(ws)) return ws;
        }
        // Used when the Workshop copy is absent or no Workshop base is known.
        string inMods = Path.Combine(GameDetectionService.GetModsDir(gamePath), $"{modId}.pak");
        if (File.Exists(inMods)) return inMods;
        return null;
    }

    private static ModListResult Fail(string error) => new() { Success = false, Error = error };
}
