/*
 * Loads launcher config and UI preferences into a settings modal and writes each change straight
 * back, always by reloading the config, changing it and saving it. Rows for two Conan Exiles
 * editions and for Dune are filled from config and can be browsed, cleared or auto-detected. Each
 * successful path change sets a flag that is reported through Closed. The _loading flag stops
 * change handlers from saving while the constructor copies values in, and launch arguments are
 * saved through a 500 ms debounce timer that Close flushes. Install, workshop cleanup and Steam
 * login are raised as events for the owner to handle.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using QuataTo.Services;

namespace QuataTo.UI.ViewModels;

public partial class SettingsViewModel : ObservableObject, IModal
{
    private readonly AppServices _services;
    private readonly ToastsViewModel _toasts;
    /// <summary>
    /// Takes a message and a title; a false result aborts ClearPath, RepairGame and KillGame before
    /// they change anything.
    /// </summary>
    private readonly Func<string, string, Task<bool>> _confirm;
    /// <summary>
    /// Receives this instance on Close, before Closed is raised.
    /// </summary>
    private readonly Action<IModal> _close;
    /// <summary>
    /// Debounces LaunchArgs edits so the config is saved once typing pauses, not on every
    /// keystroke.
    /// </summary>
    private readonly DispatcherTimer _launchArgsTimer;
    /// <summary>
    /// True only while the constructor copies saved values in, so the On...Changed handlers skip
    /// saving values that were just read.
    /// </summary>
    private readonly bool _loading;
    /// <summary>
    /// Set by every successful browse, clear or auto-detect of a path, never reset, and passed to
    /// Closed when the panel closes.
    /// </summary>
    private bool _pathsChanged;

    /// <summary>
    /// Expected values are "app", "conan" and "dune"; the three Is...Tab flags are re-notified
    /// whenever this changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAppTab), nameof(IsConanTab), nameof(IsDuneTab))]
    private string _tab = "app";

    [ObservableProperty] private bool _isSteamAuthed;
    [ObservableProperty] private bool _autoUpdateModsOnPlay;
    [ObservableProperty] private bool _minimizeOnGameLaunch;
    [ObservableProperty] private bool _discordRpEnabled;
    [ObservableProperty] private bool _hardwareAcceleration;
    /// <summary>
    /// Value at construction, kept so the UI can tell whether the toggle now differs from what the
    /// running app started with.
    /// </summary>
    private readonly bool _startHardwareAcceleration;

    [ObservableProperty] private bool _useBattlEye;
    public ObservableCollection<string> ExtraFolders { get; } = new();
    [ObservableProperty] private string _launchArgs = "";

    public SettingsViewModel(AppServices services, ToastsViewModel toasts,
        Func<string, string, Task<bool>> confirm, Action<IModal> close, bool steamAuthed)
    {
        _services = services;
        _toasts = toasts;
        _confirm = confirm;
        _close = close;

        // The first argument is the key that ShowPath matches and that InstallRequested passes on.
        Legacy = new GamePathRowViewModel("legacy", "Legacy", "Папка Conan Exiles (Legacy)...");
        Enhanced = new GamePathRowViewModel("enhanced", "Enhanced", "Папка Conan Exiles (Enhanced)...");
        Dune = new GamePathRowViewModel("dune", "Dune", "Папка DuneAwakening...");

        _launchArgsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // The timer stops itself first, so each burst of edits produces exactly one save.
        _launchArgsTimer.Tick += (_, _) => { _launchArgsTimer.Stop(); SaveGameSettings(); };

        _loading = true;
        var c = _services.Config.Load();
        Legacy.Path = c.LegacyPath ?? "";
        Legacy.Source = GameDetectionService.DetectLegacySource(c.LegacyPath);
        Enhanced.Path = c.EnhancedPath ?? "";
        Dune.Path = c.DunePath ?? "";
        UseBattlEye = c.UseBattlEye;
        LaunchArgs = c.LaunchArgs ?? "";
        DiscordRpEnabled = c.DiscordRPEnabled;
        AutoUpdateModsOnPlay = c.AutoUpdateModsOnPlay;
        MinimizeOnGameLaunch = c.MinimizeOnGameLaunch;
        // Hardware acceleration is read from UiPrefs, a store separate from the launcher config.
        _startHardwareAcceleration = UiPrefs.Load().HardwareAcceleration;
        HardwareAcceleration = _startHardwareAcceleration;
        foreach (var f in c.ExtraModFolders ?? new List<string>())
            ExtraFolders.Add(f);
        _loading = false;

        // Called after _loading is cleared; OnIsSteamAuthedChanged then refreshes CleanupTooltip.
        SetSteamAuthed(steamAuthed);
    }

    public GamePathRowViewModel Legacy { get; }
    public GamePathRowViewModel Enhanced { get; }
    public GamePathRowViewModel Dune { get; }

    public event Action<string, string>? InstallRequested;
    public event Action? WorkshopCleanupRequested;
    public event Action<string>? SteamLoginRequested;
    /// <summary>Settings panel closed; the flag tells whether a game path changed.</summary>
    public event Action<bool>? Closed;

    public bool IsAppTab => Tab == "app";
    public bool IsConanTab => Tab == "conan";
    public bool IsDuneTab => Tab == "dune";

    [RelayCommand]
    private void SwitchTab(string tab) => Tab = tab;

    /// <summary>Switch to a game row and pulse it.</summary>
    public void ShowPath(string target)
    {
        // An unknown target returns without switching tabs.
        var row = target switch { "legacy" => Legacy, "enhanced" => Enhanced, "dune" => Dune, _ => null };
        if (row == null) return;
        Tab = row.IsConan ? "conan" : "dune";
        // Clearing first makes setting true a real false-to-true change even when the row is
        // already highlighted, so the pulse can restart.
        row.IsHighlighted = false;
        row.IsHighlighted = true;
        // The highlight clears after 2.6 s; each call creates its own one-shot timer.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2600) };
        timer.Tick += (_, _) => { timer.Stop(); row.IsHighlighted = false; };
        timer.Start();
    }

    /// <summary>Re-read saved paths.</summary>
    public void ReloadPaths()
    {
        // Refreshes only the three path rows; other settings and _pathsChanged are left as they
        // are.
        var c = _services.Config.Load();
        Legacy.Path = c.LegacyPath ?? "";
        Legacy.Source = GameDetectionService.DetectLegacySource(c.LegacyPath);
        Enhanced.Path = c.EnhancedPath ?? "";
        Dune.Path = c.DunePath ?? "";
    }

    public void SetSteamAuthed(bool authed)
    {
        // The Dune row takes no Steam flag; only the two Conan rows do.
        IsSteamAuthed = authed;
        Legacy.IsSteamAuthed = authed;
        Enhanced.IsSteamAuthed = authed;
    }

    /// <summary>
    /// Re-evaluated through OnIsSteamAuthedChanged, since this property is computed, not stored.
    /// </summary>
    public string CleanupTooltip => IsSteamAuthed
        ? "Отписаться от модов ConanExiles в Steam и удалить их из папки"
        : "Отписаться от модов ConanExiles в Steam и удалить их из папки (Нужна авторизация Steam)";

    public bool HardwareAccelerationNeedsRestart => HardwareAcceleration != _startHardwareAcceleration;

    [RelayCommand]
    private void AddExtraFolder()
    {
        var folder = PickFolder("Выберите папку с .pak-модами");
        if (folder == null) return;
        try
        {
            if (!Directory.Exists(folder)) { _toasts.ShowError("Папка не существует"); return; }
            // The duplicate check normalizes each stored entry the same way and ignores case, so
            // two spellings of one folder count as the same.
            var normalized = Path.GetFullPath(folder);
            var c = _services.Config.Load();
            c.ExtraModFolders ??= new List<string>();
            if (c.ExtraModFolders.Any(f => string.Equals(Path.GetFullPath(f), normalized, StringComparison.OrdinalIgnoreCase)))
            {
                _toasts.ShowNotification("Эта папка уже добавлена");
                return;
            }
            c.ExtraModFolders.Add(normalized);
            _services.Config.Save(c);
            // The visible list is updated only after the config save succeeds, keeping the two in
            // step.
            ExtraFolders.Add(normalized);
            _toasts.ShowNotification("Папка добавлена: " + normalized);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Settings] Add extra folder failed: {ex.Message}");
            _toasts.ShowError("Не удалось выбрать папку: " + ex.Message);
        }
    }

    [RelayCommand]
    private void RemoveExtraFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var c = _services.Config.Load();
        if (c.ExtraModFolders == null) return;
        // The comparison uses the raw string and ignores case; entries added here were stored
        // normalized, so the path passed from the list matches them. The UI list changes only when
        // the config actually held the path.
        if (c.ExtraModFolders.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            _services.Config.Save(c);
            ExtraFolders.Remove(path);
        }
    }

    /// <summary>
    /// Writes BattlEye and launch arguments together; called on BattlEye toggle, on debounce timer
    /// tick and on Close when an edit is pending.
    /// </summary>
    private void SaveGameSettings()
    {
        try
        {
            UpdateConfig(c => { c.UseBattlEye = UseBattlEye; c.LaunchArgs = LaunchArgs; });
            _toasts.ShowNotification("Настройки сохранены");
        }
        catch (Exception ex) { _toasts.ShowError("Ошибка сохранения: " + ex.Message); }
    }

    [RelayCommand]
    private void BrowsePath(GamePathRowViewModel? row)
    {
        // Any row that is not Dune, including null, is treated as Conan, and anything other than
        // Enhanced falls back to Legacy.
        if (ReferenceEquals(row, Dune)) { BrowseDune(); return; }
        var edition = ReferenceEquals(row, Enhanced) ? GameEdition.Enhanced : GameEdition.Legacy;
        var folder = PickFolder(edition == GameEdition.Enhanced
            ? "Выберите папку игры Conan Exiles (Enhanced)"
            : "Выберите папку игры Conan Exiles (Legacy)");
        if (folder == null) return;
        try
        {
            // ResolveGameRoot may map a selected subfolder to the game root; if it yields null,
            // the selection itself is checked.
            var root = GameDetectionService.ResolveGameRoot(folder) ?? folder;
            // Two checks in order: the folder must hold some Conan Exiles install, then it must be
            // the edition this row expects.
            if (GameDetectionService.DetectEdition(root) is GameEdition.Unknown)
            {
                _toasts.ShowError("В выбранной папке не найден Conan Exiles. Ожидается ConanSandbox\\Binaries\\Win64\\ внутри.");
                return;
            }
            if (!GameDetectionService.HasEdition(root, edition))
            {
                _toasts.ShowError(edition == GameEdition.Enhanced
                    ? "Выбрана папка Legacy, а нужна Enhanced"
                    : "Выбрана папка Enhanced, а нужна Legacy");
                return;
            }
            // The user is told when the saved root differs from what they picked.
            if (!string.Equals(root, folder, StringComparison.OrdinalIgnoreCase))
                _toasts.ShowNotification("Использована корневая папка игры: " + root);

            SetConanPath(edition, root);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Settings] Browse game path: {ex}");
            _toasts.ShowError("Не удалось выбрать папку: " + ex.Message);
        }
    }

    /// <summary>
    /// Saves to config first, then updates the row; a null path clears both, and an empty Legacy
    /// path resets its source to Unknown instead of running detection.
    /// </summary>
    private void SetConanPath(GameEdition edition, string? path)
    {
        UpdateConfig(c => { if (edition == GameEdition.Enhanced) c.EnhancedPath = path; else c.LegacyPath = path; });
        if (edition == GameEdition.Enhanced) Enhanced.Path = path ?? "";
        else
        {
            Legacy.Path = path ?? "";
            Legacy.Source = string.IsNullOrEmpty(path) ? LegacySource.Unknown : GameDetectionService.DetectLegacySource(path);
        }
        _pathsChanged = true;
    }

    private void BrowseDune()
    {
        var folder = PickFolder("Выберите папку игры Dune Awakening");
        if (folder == null) return;
        try
        {
            // If no root is found the selection is used, so the File.Exists check below rejects it
            // with an error.
            var root = FindDuneRoot(folder, "DuneSandbox.exe") ?? folder;
            if (!File.Exists(Path.Combine(root, "DuneSandbox.exe")))
            {
                _toasts.ShowError("В выбранной папке не найден DuneSandbox.exe");
                return;
            }
            UpdateConfig(c => c.DunePath = root);
            Dune.Path = root;
            _pathsChanged = true;
            if (!string.Equals(root, folder, StringComparison.OrdinalIgnoreCase))
                _toasts.ShowNotification("Использована корневая папка игры: " + root);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Settings] Browse Dune path: {ex}");
            _toasts.ShowError("Не удалось выбрать папку: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks the selected folder and then up to four ancestors for the exe. For example, starting
    /// at Game\Bin\Win64 it checks Win64, Bin, Game and so on, stopping early at a drive root,
    /// where the parent is null or unchanged. Any exception ends the search with null.
    /// </summary>
    private static string? FindDuneRoot(string selected, string exe)
    {
        try
        {
            var d = Path.GetFullPath(selected);
            for (int i = 0; i < 5; i++)
            {
                if (File.Exists(Path.Combine(d, exe))) return d;
                var parent = Path.GetDirectoryName(d);
                if (string.IsNullOrEmpty(parent) || parent == d) break;
                d = parent;
            }
        }
        catch { }
        return null;
    }

    [RelayCommand]
    private async Task ClearPath(GamePathRowViewModel? row)
    {
        // Only the saved path is cleared after confirmation; game files stay on disk.
        if (!await _confirm("Очистить путь к игре?\n\nФайлы игры затронуты не будут.", "Очистка пути")) return;
        if (ReferenceEquals(row, Dune))
        {
            UpdateConfig(c => c.DunePath = null);
            Dune.Path = "";
            _pathsChanged = true;
            _toasts.ShowNotification("Путь к Dune Awakening очищен");
        }
        else
        {
            var edition = ReferenceEquals(row, Enhanced) ? GameEdition.Enhanced : GameEdition.Legacy;
            SetConanPath(edition, null);
            _toasts.ShowNotification($"Путь к игре ({edition}) очищен");
        }
    }

    [RelayCommand]
    private void GameAction(GamePathRowViewModel row)
    {
        if (!row.ActionEnabled) return;
        string? folder = null;
        if (!row.HasPath)
        {
            // With no saved path the user first picks an install folder, and cancelling aborts;
            // with a path, a null folder is passed to the handler.
            folder = VerifyGameViewModel.PickInstallFolder(_services, _toasts, row.Key);
            if (folder == null) return;
        }
        InstallRequested?.Invoke(row.Key, folder);
    }

    [RelayCommand]
    private void OpenModsFolder(GamePathRowViewModel row)
    {
        if (!row.HasPath)
        {
            _toasts.ShowError("Сначала укажите путь к версии " + row.Name);
            return;
        }
        try
        {
            // The mods folder is created if missing so the shell has something to open.
            var dir = GameDetectionService.GetModsDir(row.Path);
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Settings] Open mods folder {row.Key}: {ex}");
            _toasts.ShowError("Не удалось открыть папку модов: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task AutoDetect()
    {
        try
        {
            // Detection runs on the thread pool; the await resumes on the UI context, so the rows
            // below are updated from the dispatcher thread.
            var (enhanced, legacy, dune) = await Task.Run(GameDetectionService.AutoDetectGamePaths);
            var found = new List<string>();

            // Each found path overwrites the saved one, while an empty result leaves the existing
            // path untouched.
            if (!string.IsNullOrEmpty(enhanced)) { SetConanPath(GameEdition.Enhanced, enhanced); found.Add("Enhanced"); }
            if (!string.IsNullOrEmpty(legacy)) { SetConanPath(GameEdition.Legacy, legacy); found.Add("Legacy"); }
            if (!string.IsNullOrEmpty(dune))
            {
                UpdateConfig(c => c.DunePath = dune);
                Dune.Path = dune;
                _pathsChanged = true;
                found.Add("Dune");
            }

            if (found.Count > 0) _toasts.ShowNotification("Найдено: " + string.Join(", ", found));
            else _toasts.ShowError("Игры не найдены в Steam-библиотеках. Укажите пути вручную.");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Settings] AutoDetect: {ex}");
            _toasts.ShowError("Ошибка автоопределения: " + ex.Message);
        }
    }

    [RelayCommand]
    private void ApplyRecommended()
    {
        try
        {
            var c = _services.Config.Load();
            var applied = new List<string>();
            // Each edition counts only if its saved path holds that edition; a missing path gives
            // false.
            var hasLegacy = GameDetectionService.HasEdition(c.LegacyPath, GameEdition.Legacy);
            var hasEnhanced = GameDetectionService.HasEdition(c.EnhancedPath, GameEdition.Enhanced);
            // Network limits are applied to Legacy only and listed only when the call returns
            // true; log settings are applied to both editions.
            if (hasLegacy && new GameSettingsService(c.LegacyPath!).ApplyNetworkSettings()) applied.Add("сетевые лимиты");
            if (hasEnhanced) { new GameSettingsService(c.EnhancedPath!).ApplyLogSettings(true); applied.Add("логи Enhanced"); }
            if (hasLegacy) { new GameSettingsService(c.LegacyPath!).ApplyLogSettings(false); applied.Add("логи Legacy"); }
            if (applied.Count == 0) _toasts.ShowError("Укажите путь хотя бы к одной версии игры в настройках");
            else _toasts.ShowNotification("Рекомендуемые настройки применены: " + string.Join(", ", applied));
        }
        catch (Exception ex) { _toasts.ShowError("Ошибка применения настроек: " + ex.Message); }
    }

    [RelayCommand]
    private async Task RepairGame()
    {
        if (!await _confirm("Очистить кэш шейдеров и временные файлы игры? " +
            "Это может занять несколько минут.", "Починить игру")) return;
        try
        {
            // The check runs after confirmation and before any deletion.
            if (GameProcessMonitor.IsGameRunningNow())
            {
                _toasts.ShowError("Закройте игру перед починкой - иначе файлы кеша модов будут восстановлены при её выходе.");
                return;
            }

            var c = _services.Config.Load();
            // Only the two Conan paths are repaired; the Dune path is not included.
            var paths = new[] { c.LegacyPath, c.EnhancedPath }
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();
            if (paths.Count == 0)
            {
                _toasts.ShowError("Укажите путь к игре в настройках");
                return;
            }

            int deletedCount = 0, failedCount = 0;
            foreach (var gamePath in paths)
            {
                // Three mod-cache files are targeted under the internal root of each install.
                var internalRoot = GameDetectionService.GetInternalRoot(gamePath!);
                var serverModListPath = Path.Combine(internalRoot, "ConanSandbox", "servermodlist.txt");
                var cacheFilePath = Path.Combine(internalRoot, "ConanSandbox", "Saved", "ModControllerCache.json");
                var restartDataPath = Path.Combine(internalRoot, "ConanSandbox", "Saved", "ModRestartData.json");

                // Delete each file separately so one failure doesn't stop the others
                var filesToDelete = new[] { serverModListPath, cacheFilePath, restartDataPath };

                foreach (var filePath in filesToDelete)
                {
                    try
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                            deletedCount++;
                            Debug.WriteLine($"[RepairGame] Deleted: {filePath}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[RepairGame] Failed to delete {filePath}: {ex.Message}");
                        failedCount++;
                    }
                }
            }

            // Any failure is reported as an error with both counts; otherwise the message depends
            // on whether anything was deleted.
            if (failedCount > 0)
                _toasts.ShowError($"Не удалось удалить файлов: {failedCount} (удалено: {deletedCount})");
            else if (deletedCount > 0)
                _toasts.ShowNotification($"Удалено файлов: {deletedCount}. Перезапустите игру.");
            else
                _toasts.ShowNotification("Файлы кеша модов не найдены (уже чисто)");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[RepairGame] Error: {ex}");
            _toasts.ShowError("Ошибка починки: " + ex.Message);
        }
    }

    [RelayCommand]
    private void CleanupWorkshop()
    {
        // Without Steam auth, a login is requested with the "credentials" argument instead of
        // starting cleanup.
        if (!IsSteamAuthed)
        {
            SteamLoginRequested?.Invoke("credentials");
            return;
        }
        WorkshopCleanupRequested?.Invoke();
    }

    [RelayCommand]
    private async Task KillGame()
    {
        if (!await _confirm("Принудительно закрыть игру? Несохраненный прогресс будет потерян.", "Закрыть игру")) return;
        try
        {
            // The process list is materialized before killing; each Process is disposed and given
            // up to 5 s to exit. An exception on one process skips the rest and goes to the error
            // toast.
            foreach (var p in GameProcessMonitor.ProcessNames.SelectMany(Process.GetProcessesByName).ToList())
            using (p)
            {
                p.Kill();
                p.WaitForExit(5000);
            }
            _toasts.ShowNotification("Игра закрыта");
        }
        catch (Exception ex) { _toasts.ShowError("Не удалось закрыть игру: " + ex.Message); }
    }

    [RelayCommand]
    private void Close()
    {
        // Flushes a pending launch-argument edit so closing within the 500 ms window does not lose
        // it.
        if (_launchArgsTimer.IsEnabled) { _launchArgsTimer.Stop(); SaveGameSettings(); }
        _close(this);
        // Raised after _close, carrying whether any game path changed during this session.
        Closed?.Invoke(_pathsChanged);
    }

    /// <summary>Closes the panel; it never blocks.</summary>
    public bool TryClose()
    {
        Close();
        return true;
    }

    /// <summary>
    /// Reloads before changing so fields saved elsewhere since the last load are not overwritten
    /// with a stale copy.
    /// </summary>
    private void UpdateConfig(Action<LauncherConfig> change)
    {
        var c = _services.Config.Load();
        change(c);
        _services.Config.Save(c);
    }

    internal static string? PickFolder(string title)
    {
        var dlg = new OpenFolderDialog { Title = title, Multiselect = false };
        // The main window is used as owner when one exists, so the dialog is modal to it.
        bool ok = Application.Current?.MainWindow is { } w ? dlg.ShowDialog(w) == true : dlg.ShowDialog() == true;
        // Returns null on cancel or an empty selection.
        return ok && !string.IsNullOrEmpty(dlg.FolderName) ? dlg.FolderName : null;
    }

    partial void OnIsSteamAuthedChanged(bool value) => OnPropertyChanged(nameof(CleanupTooltip));

    partial void OnAutoUpdateModsOnPlayChanged(bool value)
    {
        if (_loading) return;
        UpdateConfig(c => c.AutoUpdateModsOnPlay = value);
    }

    partial void OnMinimizeOnGameLaunchChanged(bool value)
    {
        if (_loading) return;
        UpdateConfig(c => c.MinimizeOnGameLaunch = value);
    }

    partial void OnDiscordRpEnabledChanged(bool value)
    {
        if (_loading) return;
        UpdateConfig(c => c.DiscordRPEnabled = value);
        _services.DiscordRp.SetEnabled(value);
    }

    partial void OnHardwareAccelerationChanged(bool value)
    {
        // Notified before the _loading check, so the restart hint stays current even while
        // loading.
        OnPropertyChanged(nameof(HardwareAccelerationNeedsRestart));
        if (_loading) return;
        var prefs = UiPrefs.Load();
        prefs.HardwareAcceleration = value;
        prefs.Save(); // applied on the next launch
    }

    partial void OnUseBattlEyeChanged(bool value)
    {
        // Saved at once, unlike LaunchArgs, which waits for the debounce timer.
        if (!_loading) SaveGameSettings();
    }

    partial void OnLaunchArgsChanged(string value)
    {
        if (_loading) return;
        // Restarting the timer pushes the save back. For example, three keystrokes 200 ms apart
        // produce one save 500 ms after the third.
        _launchArgsTimer.Stop();
        _launchArgsTimer.Start();
    }
}
