/*
 * Turns a server's settings and the launcher's configured game folders into either a displayable
 * mod status (CheckAsync) or a list of mods to fetch (PlanDownloadAsync). Both methods first
 * validate the game edition and its folder, then pass the workshop IDs to
 * ModStatusService.CheckAsync, which compares workshop metadata with local .pak files. Failures
 * come back as a state or error text inside the result records rather than as thrown exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using QuataTo.Models;

namespace QuataTo.Services;

public enum ModCheckState { Ok, NeedsUpdate, NoMods, NoPath, Error }

public record ModDiffItem(long Id, string Title, bool Missing, long Size, string PreviewUrl);

/// <summary>
/// PathTarget names the settings slot ("dune", "enhanced" or "legacy") that a NoPath result points
/// to; it is null for every other outcome.
/// </summary>
public record ModCheckResult(
    ModCheckState State,
    string Message,
    string? PathTarget,
    IReadOnlyList<ModDiffItem> Items)
{
    public static ModCheckResult Simple(ModCheckState state, string message, string? pathTarget = null)
        => new(state, message, pathTarget, Array.Empty<ModDiffItem>());
}

public record ModDownloadPlan(string? Error, List<ModToDownload> Mods, string ModsDir)
{
    /// <summary>
    /// An error plan also carries an empty list, so NothingToDo requires Error to be null; checking
    /// Mods.Count alone would treat a failed plan as complete.
    /// </summary>
    public bool NothingToDo => Error is null && Mods.Count == 0;
}

public static class ModCheckRunner
{
    public const uint ConanAppId = 440900;

    public static async Task<ModCheckResult> CheckAsync(ServerData server, LauncherConfig config, ModStatusService modStatus)
    {
        // For the "dune" kind only the presence of DuneSandbox.exe is checked and mods are never
        // inspected; any kind other than conan or dune is an Error.
        if (!string.Equals(server.Kind, "conan", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(server.Kind, "dune", StringComparison.OrdinalIgnoreCase))
            {
                string dunePath = config.DunePath;
                if (string.IsNullOrEmpty(dunePath) || !File.Exists(Path.Combine(dunePath, "DuneSandbox.exe")))
                    return ModCheckResult.Simple(ModCheckState.NoPath, "Путь к Dune Awakening не указан", "dune");
                return ModCheckResult.Simple(ModCheckState.NoMods, "Готово к запуску");
            }
            return ModCheckResult.Simple(ModCheckState.Error, "Запуск через лаунчер недоступен");
        }
        // With an Unknown edition no game folder can be chosen, so the result is Error unless the
        // server has no workshop mods to check.
        if (server.Edition == GameEdition.Unknown)
            return server.Mods.Count == 0
                ? ModCheckResult.Simple(ModCheckState.NoMods, "Модов нет")
                : ModCheckResult.Simple(ModCheckState.Error, "Версия игры сервера не задана");

        string gamePath = config.GetPathForEdition(server.Edition);
        // Unknown has already returned above, so every edition except Enhanced maps to the
        // "legacy" slot.
        string slot = server.Edition == GameEdition.Enhanced ? "enhanced" : "legacy";

        // The edition-mismatch check runs before the empty-path check; for a folder holding the
        // other edition, the user gets that specific message and the matching slot.
        if (GameDetectionService.GetEditionMismatchMessage(gamePath, server.Edition) is not null)
            return ModCheckResult.Simple(ModCheckState.NoPath, "В папке для " + GameDetectionService.EditionLabel(server.Edition) + " установлена другая версия игры", slot);

        if (string.IsNullOrEmpty(gamePath) || !GameDetectionService.HasEdition(gamePath, server.Edition))
        {
            string label = server.Edition == GameEdition.Enhanced ? "Conan Exiles Enhanced" : "Conan Exiles Legacy";
            return ModCheckResult.Simple(ModCheckState.NoPath, $"Путь к версии игры {label} не указан", slot);
        }

        // Local mods are counted only for the message and are not checked on disk here.
        if (server.Mods.Count == 0)
            return server.LocalMods.Count > 0
                ? ModCheckResult.Simple(ModCheckState.NoMods, $"Только локальные моды ({server.LocalMods.Count})")
                : ModCheckResult.Simple(ModCheckState.NoMods, "Модов нет");

        try
        {
            var status = await modStatus.CheckAsync(gamePath, server.Mods);
            if (status.AllUpToDate)
                return ModCheckResult.Simple(ModCheckState.Ok, "Все моды актуальны");

            // Example: 2 missing and 0 outdated gives "Отсутствует модов: 2"; 0 missing and 3
            // outdated gives the update text; when both are nonzero the combined text is used.
            string detail = status.MissingCount > 0 && status.NeedsUpdateCount == 0
                ? $"Отсутствует модов: {status.MissingCount}"
                : status.MissingCount == 0 && status.NeedsUpdateCount > 0
                    ? $"Требуется обновление: {status.NeedsUpdateCount}"
                    : $"Обновить: {status.NeedsUpdateCount}, отсутствует: {status.MissingCount}";

            // Only non-current mods are listed; Missing is true only for the Missing state, so
            // outdated mods appear with Missing false.
            var items = status.Items.Where(i => i.State != ModState.UpToDate)
                .Select(i => new ModDiffItem(i.Id, i.Title, i.State == ModState.Missing, i.FileSize, i.PreviewUrl))
                .ToList();
            return new ModCheckResult(ModCheckState.NeedsUpdate, detail, null, items);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CheckMods] {ex}");
            // A timeout is recognized from TaskCanceledException, TimeoutException, or an
            // HttpRequestException wrapping a TimeoutException; anything else gets the generic
            // message.
            bool timeout = ex is TaskCanceledException or TimeoutException or HttpRequestException { InnerException: TimeoutException };
            return ModCheckResult.Simple(ModCheckState.Error, timeout ? "Steam API не ответил вовремя, попробуйте позже" : "Не удалось проверить моды");
        }
    }

    /// <summary>
    /// Unlike CheckAsync, this method does not look at server.Kind and puts the exception message
    /// into the error; every error plan has an empty list and an empty ModsDir.
    /// </summary>
    public static async Task<ModDownloadPlan> PlanDownloadAsync(ServerData server, LauncherConfig config, ModStatusService modStatus)
    {
        if (server.Mods.Count == 0)
            return new ModDownloadPlan("У сервера нет модов для скачивания", new(), "");
        if (server.Edition == GameEdition.Unknown)
            return new ModDownloadPlan("Версия игры сервера не задана", new(), "");

        string gamePath = config.GetPathForEdition(server.Edition);
        if (GameDetectionService.GetEditionMismatchMessage(gamePath, server.Edition) is { } mismatch)
            return new ModDownloadPlan(mismatch, new(), "");
        if (string.IsNullOrEmpty(gamePath) || !GameDetectionService.HasEdition(gamePath, server.Edition))
        {
            string label = server.Edition == GameEdition.Enhanced ? "Enhanced Edition" : "Legacy";
            return new ModDownloadPlan($"Укажите путь к версии {label} в настройках", new(), "");
        }

        var ids = server.Mods.ToList();

        ServerModStatus status;
        try
        {
            status = await modStatus.CheckAsync(gamePath, ids);
        }
        catch (Exception ex)
        {
            return new ModDownloadPlan("Не удалось проверить моды перед загрузкой: " + ex.Message, new(), "");
        }

        // Both Missing and NeedsUpdate mods go into the plan, carrying the workshop size, update
        // time and creator for the download.
        var mods = status.Items
            .Where(i => i.State != ModState.UpToDate)
            .Select(i => new ModToDownload(i.Id, i.Title, i.FileSize, i.TimeUpdatedUtc, i.PreviewUrl, i.CreatorSteamId))
            .ToList();

        return new ModDownloadPlan(null, mods, GameDetectionService.GetModsDir(gamePath));
    }
}
