/*
 * Finds and classifies game installs by checking for known executable files under fixed relative
 * paths. The two editions are told apart by which exe sits in ConanSandbox\Binaries\Win64, and a
 * Legacy install may instead sit one level deeper under WindowsNoEditor. Validation, edition
 * detection, exe selection and the mods-folder lookup all build on these same file probes.
 * Automatic detection reads the Steam install path from the registry, adds more libraries from
 * libraryfolders.vdf, and scans each library's steamapps\common folder for matching game folders.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace QuataTo.Services;

public static class GameDetectionService
{
    public const string DuneExeName = "DuneSandbox.exe";

    const string BinSubPath = @"ConanSandbox\Binaries\Win64";
    const string EpicSubPrefix = "WindowsNoEditor";

    const string EnhancedExe = "ConanSandbox-Win64-Shipping.exe";
    const string LegacyExe = "ConanSandbox.exe";
    const string LegacyBeExe = "ConanSandbox_BE.exe";
    const string LegacyEpicExe = "ConanSandboxEgs.exe";

    // ------------------------------------------------------------------
    // Path helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Если в папке Legacy лежит Epic-установка, корень для модов —
    /// <c>WindowsNoEditor\ConanSandbox\Mods</c>. Сам exe запускается из
    /// <c>ConanSandbox\Binaries\Win64</c> как обычно.
    /// </summary>
    public static string GetInternalRoot(string path)
    {
        // Example: D:\Game becomes D:\Game\WindowsNoEditor only when
        // ...\WindowsNoEditor\ConanSandbox\Binaries\Win64\ConanSandboxEgs.exe exists; otherwise
        // the path is returned unchanged.
        var nested = Path.Combine(path, EpicSubPrefix);
        if (File.Exists(Path.Combine(nested, BinSubPath, LegacyEpicExe)))
            return nested;

        return path;
    }

    /// <summary>
    /// Какой источник — Steam или Epic — лежит в папке Legacy.
    /// Epic отличается тем, что корень игры уходит на уровень глубже в
    /// <c>WindowsNoEditor\</c>.
    /// </summary>
    public static LegacySource DetectLegacySource(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return LegacySource.Unknown;

        // The flat layout is checked first, so a folder holding both layouts reports Steam.
        if (File.Exists(Path.Combine(path, BinSubPath, LegacyExe)))
            return LegacySource.Steam;

        var epicRoot = Path.Combine(path, EpicSubPrefix, BinSubPath);
        if (File.Exists(Path.Combine(epicRoot, LegacyEpicExe)))
            return LegacySource.Epic;

        return LegacySource.Unknown;
    }

    /// <summary>
    /// Папка содержит установку хотя бы одной редакции.
    /// </summary>
    public static bool ValidateGamePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        // Any one of the three exe probes is enough; a folder with only the BattlEye exe does not
        // count.
        var binDir = Path.Combine(path, BinSubPath);
        if (File.Exists(Path.Combine(binDir, EnhancedExe))) return true;
        if (File.Exists(Path.Combine(binDir, LegacyExe))) return true;

        var epicDir = Path.Combine(path, EpicSubPrefix, BinSubPath);
        if (File.Exists(Path.Combine(epicDir, LegacyEpicExe))) return true;

        return false;
    }

    /// <summary>
    /// Редакция, фактически лежащая в папке.
    /// </summary>
    public static GameEdition DetectEdition(string gamePath)
    {
        if (string.IsNullOrWhiteSpace(gamePath)) return GameEdition.Unknown;

        var binDir = Path.Combine(gamePath, BinSubPath);
        // Enhanced is checked before Legacy, so a folder holding both exes is reported as
        // Enhanced; ResolveGameRoot and AutoDetectGamePaths inherit this order.
        if (File.Exists(Path.Combine(binDir, EnhancedExe)))
            return GameEdition.Enhanced;

        if (File.Exists(Path.Combine(binDir, LegacyExe)))
            return GameEdition.Legacy;

        var epicDir = Path.Combine(gamePath, EpicSubPrefix, BinSubPath);
        if (File.Exists(Path.Combine(epicDir, LegacyEpicExe)))
            return GameEdition.Legacy;

        return GameEdition.Unknown;
    }

    /// <summary>
    /// В папке(маркере) есть файлы именно запрошенной редакции. Epic-вариант
    /// Legacy тоже учитывается.
    /// </summary>
    public static bool HasEdition(string path, GameEdition edition)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var binDir = Path.Combine(path, BinSubPath);
        // Unlike DetectEdition, which reports only the first match, this asks about one edition,
        // so a folder with both exes passes for either one; Unknown gives false.
        return edition switch
        {
            GameEdition.Legacy =>
                File.Exists(Path.Combine(binDir, LegacyExe))
                || File.Exists(Path.Combine(path, EpicSubPrefix, BinSubPath, LegacyEpicExe)),
            GameEdition.Enhanced => File.Exists(Path.Combine(binDir, EnhancedExe)),
            _ => false
        };
    }

    /// <summary>
    /// Читаемое имя редакции для сообщений.
    /// </summary>
    public static string EditionLabel(GameEdition edition) => edition switch
    {
        GameEdition.Enhanced => "Enhanced",
        _ => "Legacy"
    };

    /// <summary>
    /// Сообщение, если в папке для запрошенной редакции лежит другая редакция.
    /// </summary>
    public static string? GetEditionMismatchMessage(string path, GameEdition expected)
    {
        // No message when the path is blank, holds the expected edition, or holds no edition at
        // all; one is built only when the other edition is found, e.g. Legacy expected but only
        // the Enhanced exe present.
        if (string.IsNullOrWhiteSpace(path) || HasEdition(path, expected))
            return null;

        var actual = DetectEdition(path);
        if (actual == GameEdition.Unknown) return null;

        return $"В папке, указанной для {EditionLabel(expected)}, " +
               $"установлена версия {EditionLabel(actual)}. " +
               $"Укажите в настройках папку с версией {EditionLabel(expected)}";
    }

    /// <summary>
    /// Ищет корень игры в выбранной папке и во всех её родительских (до 5 уровней).
    /// </summary>
    public static string? ResolveGameRoot(string selectedPath)
    {
        if (string.IsNullOrWhiteSpace(selectedPath)) return null;

        string full;
        // A path GetFullPath cannot handle means no root is found.
        try { full = Path.GetFullPath(selectedPath); }
        catch { return null; }

        var current = full;
        // Checks the selected folder and up to four parents, so picking
        // ...\Game\ConanSandbox\Binaries\Win64 finds ...\Game three levels up; the walk stops
        // early at a drive root, where GetDirectoryName returns null.
        for (var i = 0; i < 5; i++)
        {
            if (DetectEdition(current) != GameEdition.Unknown)
                return current;

            var parent = Path.GetDirectoryName(current);
            if (string.IsNullOrEmpty(parent) || parent == current)
                break;

            current = parent;
        }

        return null;
    }

    // ------------------------------------------------------------------
    // Exe resolution
    // ------------------------------------------------------------------

    /// <summary>
    /// Полный путь к exe для запуска игры. Для Legacy + BattlEye — <c>ConanSandbox_BE.exe</c>,
    /// иначе обычный установленный вариант.
    /// </summary>
    public static string GetExecutablePath(string gamePath, GameEdition edition, bool useBattlEye)
    {
        var enhanced = Path.Combine(gamePath, BinSubPath, EnhancedExe);
        // The Enhanced path is returned without checking that the file exists.
        if (edition == GameEdition.Enhanced)
            return enhanced;

        var binWin64 = Path.Combine(gamePath, BinSubPath);
        var epicBin = Path.Combine(gamePath, EpicSubPrefix, BinSubPath);

        // With BattlEye requested, the BE exe is preferred, flat layout before nested; if neither
        // exists the plain Legacy exe is used.
        if (useBattlEye)
        {
            var beSteam = Path.Combine(binWin64, LegacyBeExe);
            if (File.Exists(beSteam)) return beSteam;

            var beEpic = Path.Combine(epicBin, LegacyBeExe);
            if (File.Exists(beEpic)) return beEpic;
        }

        var steamPath = Path.Combine(binWin64, LegacyExe);
        if (File.Exists(steamPath))
            return steamPath;

        var epicPath = Path.Combine(epicBin, LegacyEpicExe);
        if (File.Exists(epicPath))
            return epicPath;

        // When no Legacy exe is found, the flat path is still returned, so the failure surfaces
        // when the process is started.
        return steamPath;
    }

    /// <summary>
    /// Каталог модов Conan. Для Epic-раскладки Legacy — внутренний корень.
    /// </summary>
    public static string GetModsDir(string gamePath)
    {
        var root = GetInternalRoot(gamePath);
        // Example: D:\Game\ConanSandbox\Mods, or D:\Game\WindowsNoEditor\ConanSandbox\Mods for the
        // nested layout.
        return Path.Combine(root, "ConanSandbox", "Mods");
    }

    /// <summary>
    /// Goes three folders up from the exe's folder: ...\Game\ConanSandbox\Binaries\Win64\x.exe
    /// gives ...\Game; for the nested layout this yields the WindowsNoEditor folder, not the outer
    /// one.
    /// </summary>
    public static string GetRootFromExePath(string exePath)
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(exePath)!, "..", "..", ".."));

    public static string? GetSteamWorkshopPath() =>
        GetSteamWorkshopPath(440900);

    /// <summary>
    /// Автопоиск папок игр Steam. Сканирует все библиотеки Steam (включая
    /// расположенные не на системном диске). Возвращает найденные пути для каждой
    /// редакции Conan (отдельно Enhanced/Legacy, чтобы не перезаписывать найденное)
    /// и для Dune.
    /// </summary>
    public static (string? enhanced, string? legacy, string? dune) AutoDetectGamePaths()
    {
        string? enhanced = null, legacy = null, dune = null;

        // An unexpected error ends the whole scan but keeps what was found so far.
        try
        {
            foreach (var lib in GetSteamLibraryPaths())
            {
                var common = Path.Combine(lib, "steamapps", "common");
                if (!Directory.Exists(common)) continue;

                IEnumerable<string> dirs;
                try { dirs = Directory.EnumerateDirectories(common); }
                catch { continue; }

                foreach (var dir in dirs)
                {
                    var name = Path.GetFileName(dir);
                    if (string.IsNullOrEmpty(name)) continue;

                    // Folder names match by case-insensitive substring, and each slot keeps its
                    // first hit in library order; because the edition comes from DetectEdition, a
                    // folder with both exes fills only the Enhanced slot.
                    if (name.Contains("Conan Exiles", StringComparison.OrdinalIgnoreCase))
                    {
                        var edition = DetectEdition(dir);
                        if (edition == GameEdition.Enhanced && enhanced == null)
                            enhanced = dir;
                        else if (edition == GameEdition.Legacy && legacy == null)
                            legacy = dir;
                    }

                    // A folder whose name contains "Dune" is accepted only if the exe exists at
                    // Dune\Binaries\Win64 inside it.
                    if (dune == null
                        && name.Contains("Dune", StringComparison.OrdinalIgnoreCase))
                    {
                        var duneExe = Path.Combine(dir, "Dune", "Binaries", "Win64", DuneExeName);
                        if (File.Exists(duneExe))
                            dune = dir;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[GameDetect] Auto-detect failed: " + ex.Message);
        }

        return (enhanced, legacy, dune);
    }

    /// <summary>
    /// Все библиотеки Steam: основная + доп. диски из libraryfolders.vdf.
    /// </summary>
    static System.Collections.Generic.List<string> GetSteamLibraryPaths()
    {
        var libs = new System.Collections.Generic.List<string>();

        // The Steam install folder comes first; libraries from the vdf follow in file order, with
        // duplicates dropped case-insensitively.
        var steamPath = GetSteamInstallPath();
        if (string.IsNullOrEmpty(steamPath)) return libs;
        libs.Add(steamPath);

        var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdf)) return libs;

        try
        {
            foreach (var raw in File.ReadAllLines(vdf))
            {
                var line = raw.Trim();
                // Only lines whose key is "path" are used; other keys and the file's nesting are
                // ignored.
                if (!line.StartsWith("\"path\"", StringComparison.OrdinalIgnoreCase))
                    continue;

                var path = ExtractVdfValue(line);
                if (!string.IsNullOrEmpty(path) && !libs.Contains(path, StringComparer.OrdinalIgnoreCase))
                    libs.Add(path);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[GameDetect] libraryfolders.vdf parse failed: " + ex.Message);
        }

        return libs;
    }

    public static string? GetSteamWorkshopPath(int appId)
    {
        try
        {
            var steamPath = GetSteamInstallPath();
            if (string.IsNullOrEmpty(steamPath)) return null;

            var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                // Libraries are tried in vdf order and the first one holding a workshop content
                // folder for appId wins; the install folder is checked last as a fallback.
                foreach (var rawLine in File.ReadAllLines(vdf))
                {
                    var line = rawLine.Trim();
                    if (line.StartsWith("\"path\"", StringComparison.OrdinalIgnoreCase))
                    {
                        var path = ExtractVdfValue(line);
                        if (string.IsNullOrEmpty(path)) continue;

                        var workshop = Path.Combine(path, "steamapps", "workshop", "content", appId.ToString());
                        if (Directory.Exists(workshop)) return workshop;
                    }
                }
            }

            var fallback = Path.Combine(steamPath, "steamapps", "workshop", "content", appId.ToString());
            return Directory.Exists(fallback) ? fallback : null;
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[GameDetect] Workshop path error: " + ex.Message);
            return null;
        }
    }

    static string? GetSteamInstallPath()
    {
        // The WOW6432Node key is tried before the plain one; null comes back if neither key exists
        // or InstallPath is not a string.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam")
                        ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam");
        return key?.GetValue("InstallPath") as string;
    }

    static string? ExtractVdfValue(string line)
    {
        // "path"		"X:\\SteamLibrary"
        var m = System.Text.RegularExpressions.Regex.Match(line, @"""[^""]+""\s+""([^""]+)""");
        // The regex captures the second quoted token, and escaped double backslashes are
        // collapsed, e.g. "path" "X:\\SteamLibrary" yields X:\SteamLibrary.
        if (!m.Success) return null;
        return m.Groups[1].Value.Replace("\\\\", "\\");
    }
}
