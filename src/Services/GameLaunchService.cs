/*
 * Starts the game for a chosen server and returns null on success, or otherwise a user-facing
 * error text. A server of kind "dune" only needs DuneSandbox.exe in the configured folder, and
 * kinds other than "dune" and "conan" are refused. For "conan" the steps run in a fixed order:
 * edition check, path checks, writing the server's mod list, refreshing the ModHttp config for
 * Enhanced, then starting the edition's exe with the configured arguments. Failed checks and
 * mod-list errors return before any process starts, while a ModHttp failure is only logged.
 */
using QuataTo.Models;
using System;
using System.IO;

namespace QuataTo.Services;

public static class GameLaunchService
{
    /// <summary>
    /// Запускает сервер через лаунчер. Для Conan: сверка версии на диске, запись
    /// списка модов из пользовательских настроек, конфиг ModHttp и exe выбранной
    /// редакции. Для Legacy + BattlEye запускается <c>ConanSandbox_BE.exe</c>, если он есть.
    /// </summary>
    public static string? Launch(ServerData server, LauncherConfig config)
    {
        if (!string.Equals(server.Kind, "conan", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.Equals(server.Kind, "dune", StringComparison.OrdinalIgnoreCase))
                return "Запуск этой игры через лаунчер не поддерживается";

            var path = config.DunePath;
            var exe = string.IsNullOrEmpty(path)
                ? null
                : Path.Combine(path, "DuneSandbox.exe");

            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                return "Укажите путь к Dune Awakening в настройках";

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = true,
                    WorkingDirectory = path
                });
                return null;
            }
            catch (Exception ex)
            {
                return "Ошибка запуска Dune: " + ex.Message;
            }
        }

        if (server.Edition == GameEdition.Unknown)
            return "Для этого сервера не указана версия игры";

        var gamePath = config.GetPathForEdition(server.Edition);
        // The mismatch check runs first, so a folder holding the other edition gets that specific
        // message instead of the generic path prompt.
        var mismatch = GameDetectionService.GetEditionMismatchMessage(gamePath, server.Edition);
        if (mismatch != null) return mismatch;

        if (string.IsNullOrEmpty(gamePath) || !GameDetectionService.HasEdition(gamePath, server.Edition))
        {
            var label = server.Edition == GameEdition.Enhanced ? "Enhanced Edition" : "Legacy";
            return "Укажите путь к версии " + label + " в настройках";
        }

        // Missing workshop mods or local mods stop the launch; e.g. three missing local mods give
        // the first name followed by "(и ещё 2)".
        if (server.Mods.Count > 0 || server.LocalMods.Count > 0)
        {
            var modResult = ModListService.WriteModList(gamePath, server.Mods, server.LocalMods);
            if (!modResult.Success)
                return "Ошибка модов: " + modResult.Error;

            if (modResult.MissingMods.Count > 0)
                return "Не все моды установлены, зайти на сервер не получится. Нажмите «Обновить моды», чтобы докачать.";

            if (modResult.MissingLocal.Count > 0)
            {
                var suffix = modResult.MissingLocal.Count > 1
                    ? $" (и ещё {modResult.MissingLocal.Count - 1})"
                    : "";
                return "Локальный мод не найден: " + modResult.MissingLocal[0] + suffix;
            }
        }
        else
        {
            // With no mods, the list is still written with an empty set, and a failure there also
            // blocks the launch.
            var cleared = ModListService.WriteModList(gamePath, Array.Empty<long>(), null);
            if (!cleared.Success)
                return "Ошибка модов: " + cleared.Error;
        }

        if (server.Edition == GameEdition.Enhanced)
        {
            try
            {
                var gsvc = new GameSettingsService(gamePath);
                if (gsvc.EnsureModHttpConfig())
                    System.Diagnostics.Debug.WriteLine("[LaunchGame] ModHttp.ini updated");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[LaunchGame] ModHttp.ini failed: " + ex.Message);
            }
        }

        try
        {
            // The working directory is the exe's own folder; a missing exe shows up as a
            // Process.Start exception returned as text.
            var exe = GameDetectionService.GetExecutablePath(gamePath, server.Edition, config.UseBattlEye);

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = exe,
                Arguments = config.LaunchArgs ?? "",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            });

            return null;
        }
        catch (Exception ex)
        {
            return "Ошибка запуска: " + ex.Message;
        }
    }
}
