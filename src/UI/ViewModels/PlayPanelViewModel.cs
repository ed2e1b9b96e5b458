/*
 * Runs the play panel for the selected server. It checks that server's mods on a background task
 * and drives mod downloads through the update service. It also decides whether the update and play
 * buttons are shown and enabled. SetServer and Recheck start a check, and a version counter
 * discards any result that a newer check has overtaken. UpdateMods and Play plan a download and
 * hand it to the service, whose progress and completion events are posted to the UI dispatcher.
 * The flags _lastState, IsDownloading and IsGameRunning are shared by every path, and
 * ApplyButtonStates and RefreshGameUpdate recompute the derived UI flags from them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuataTo.Models;
using QuataTo.Services;

namespace QuataTo.UI.ViewModels;

public partial class PlayPanelViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly ToastsViewModel _toasts;
    /// <summary>
    /// Currently selected server card; null disables update and play and makes a check reset the
    /// panel to None.
    /// </summary>
    private ServerCardViewModel? _server;
    /// <summary>
    /// Outcome of the last finished check or failed download. It is null while a check is in
    /// flight, which blocks Play in ApplyButtonStates and is refused by UpdateMods.
    /// </summary>
    private ModPanelState? _lastState;
    /// <summary>
    /// Bumped at the start of every check, and a check whose captured value no longer matches after
    /// its await drops its result. Example: server A starts check 1, server B starts check 2, and
    /// when A's result arrives 1 != 2, so it is ignored.
    /// </summary>
    private int _checkVersion;
    /// <summary>
    /// Set by Play when auto-update is on and consumed only after a fully successful download. It
    /// is cleared on error, cancel, an empty plan, or any launch.
    /// </summary>
    private bool _launchAfterModsUpdate;

    /// <summary>Последняя валидная скорость.</summary>
    private double _lastKnownSpeed;

    /// <summary>Последний ещё не показанный прогресс - скачивание шлёт его чаще, чем UI успевает отрисовать.</summary>
    private UpdateProgress? _pendingProgress;

    public event Action? MinimizeRequested;
    public event Action<string>? OpenSettingsRequested;

    [ObservableProperty] private ModPanelState _state;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string? _author;
    [ObservableProperty] private string? _iconUrl;
    [ObservableProperty] private string _sizeText = "";
    [ObservableProperty] private string _speedText = "";
    [ObservableProperty] private string _countText = "";
    [ObservableProperty] private string _totalText = "";
    [ObservableProperty] private double _currentPct;
    [ObservableProperty] private double _overallPct;
    [ObservableProperty] private string? _pathTarget;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private bool _isCancelEnabled = true;

    /// <summary>
    /// The lists are replaced rather than mutated, so the generated change hooks fire and raise
    /// HasDiff.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ModDiffRow> _diffMissing = Array.Empty<ModDiffRow>();
    [ObservableProperty] private IReadOnlyList<ModDiffRow> _diffUpdate = Array.Empty<ModDiffRow>();
    [ObservableProperty] private IReadOnlyList<ModDiffRow> _diffFailed = Array.Empty<ModDiffRow>();

    [ObservableProperty] private bool _isGameRunning;
    [ObservableProperty] private bool _isUpdateVisible;
    [ObservableProperty] private bool _isUpdateEnabled;
    [ObservableProperty] private string _updateText = "Обновить моды";
    [ObservableProperty] private bool _isPlayEnabled;
    [ObservableProperty] private string _playText = "Играть";

    /// <summary>
    /// Computed properties have no change notification of their own; the partial On…Changed hooks
    /// below raise them.
    /// </summary>
    public bool HasDiff => DiffMissing.Count + DiffUpdate.Count + DiffFailed.Count > 0;
    public bool ShowFixPath => State == ModPanelState.NoPath && !string.IsNullOrEmpty(PathTarget);

    public PlayPanelViewModel(AppServices services, ToastsViewModel toasts)
    {
        _services = services;
        _toasts = toasts;
        _services.ModUpdate.OnProgress += OnModProgress;
        _services.ModUpdate.OnCompleted += OnModCompleted;
        // Game state may change off the UI thread, so the update is posted to the dispatcher
        // before bound properties are touched; with no current Application it is dropped.
        _services.GameMonitor.OnGameStateChanged += running => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            IsGameRunning = running;
            ApplyButtonStates();
        });
    }

    partial void OnStateChanged(ModPanelState value)
    {
        // A state change can also hide the game-update banner, since RefreshGameUpdate excludes
        // Downloading and NoPath.
        OnPropertyChanged(nameof(ShowFixPath));
        RefreshGameUpdate();
    }

    partial void OnPathTargetChanged(string? value) => OnPropertyChanged(nameof(ShowFixPath));

    partial void OnDiffMissingChanged(IReadOnlyList<ModDiffRow> value) => OnPropertyChanged(nameof(HasDiff));

    partial void OnDiffUpdateChanged(IReadOnlyList<ModDiffRow> value) => OnPropertyChanged(nameof(HasDiff));

    partial void OnDiffFailedChanged(IReadOnlyList<ModDiffRow> value) => OnPropertyChanged(nameof(HasDiff));

    partial void OnIsDownloadingChanged(bool value) => RefreshGameUpdate();

    partial void OnIsGameRunningChanged(bool value) => RefreshGameUpdate();

    private void ApplyButtonStates()
    {
        // Игра строго "или качаем, или играем" - и обратно тоже:
        // пока качаются моды или проверяется их состояние, запуск заблокирован.
        bool hasServer = _server is not null;
        // The update button appears only when a check reported NeedsUpdate or a download failed,
        // and Failed relabels it as a retry.
        IsUpdateVisible = hasServer && _lastState is ModPanelState.NeedsUpdate or ModPanelState.Failed;
        UpdateText = _lastState == ModPanelState.Failed ? "Повторить" : "Обновить моды";
        IsUpdateEnabled = hasServer && !IsGameRunning && !IsDownloading;
        if (IsGameRunning)
        {
            IsPlayEnabled = false;
            PlayText = "Игра запущена";
        }
        else
        {
            PlayText = "Играть";
            // Launch is blocked while no check result exists or the state is Downloading or
            // Checking. Ok, NoMods, NeedsUpdate, Failed, NoPath and Error still allow Play.
            bool canLaunch = _lastState is not (null or ModPanelState.Downloading or ModPanelState.Checking);
            IsPlayEnabled = hasServer && !IsDownloading && canLaunch;
        }
        RefreshGameUpdate();
    }

    public void SetServer(ServerCardViewModel? server)
    {
        _server = server;
        RefreshGameUpdate();
        // The task is discarded; overlapping calls are sorted out by the version counter.
        _ = CheckModsForCurrentAsync();
    }

    /// <summary>Перепроверить моды выбранного сервера (вызывается из других вкладок, например после настройки пути).</summary>
    public void Recheck()
    {
        // Skipped during a download, because a check would clear _lastState and bump the version,
        // then return without a result.
        if (_server is not null && !IsDownloading) _ = CheckModsForCurrentAsync();
    }

    private async Task CheckModsForCurrentAsync()
    {
        // The clear and the increment come before every early return, so an older in-flight check
        // is invalidated even when no server is selected or a download is running.
        _lastState = null;   // пока перепроверяем - запуск заблокирован
        int version = Interlocked.Increment(ref _checkVersion);
        if (_server is null)
        {
            ApplyButtonStates();
            SetStatus(ModPanelState.None, "");
            return;
        }
        // _lastState stays null here; HandleCompletedAsync runs a fresh check after the download
        // that restores it.
        if (IsDownloading) return;

        SetStatus(ModPanelState.Checking, "Проверка модов…");
        ApplyButtonStates();
        ServerData server = _server.Model;
        // Config is reloaded for each check, so a path just changed in settings is seen by
        // Recheck.
        ModCheckResult result = await Task.Run(() => ModCheckRunner.CheckAsync(server, _services.Config.Load(), _services.ModStatus));
        if (version != _checkVersion) return;

        // Any check state not listed maps to Error, which UpdateMods answers with a message
        // instead of downloading.
        _lastState = result.State switch
        {
            ModCheckState.Ok => ModPanelState.Ok,
            ModCheckState.NeedsUpdate => ModPanelState.NeedsUpdate,
            ModCheckState.NoMods => ModPanelState.NoMods,
            ModCheckState.NoPath => ModPanelState.NoPath,
            _ => ModPanelState.Error,
        };
        // PathTarget is updated before the download guard, so ShowFixPath follows the latest check
        // even when its status is discarded.
        PathTarget = result.PathTarget;

        // Если в этот момент уже началось скачивание, результат проверки устарел -
        // а его NeedsUpdate стёр бы окно прогресса
        if (IsDownloading) return;

        // SetStatus empties the diff lists, so they are filled only after it.
        SetStatus(_lastState.Value, result.Message);
        if (result.State == ModCheckState.NeedsUpdate)
        {
            // Items flagged Missing go to one list; every other item counts as needing an update.
            DiffMissing = result.Items.Where(i => i.Missing).Select(ToRow).ToList();
            DiffUpdate = result.Items.Where(i => !i.Missing).Select(ToRow).ToList();
        }
        ApplyButtonStates();
    }

    /// <summary>
    /// Size text is blank for zero or negative sizes, an empty preview becomes null, and the error
    /// column is null for check rows.
    /// </summary>
    private static ModDiffRow ToRow(ModDiffItem i) => new(i.Title, i.Size > 0 ? TextUtil.FormatBytes(i.Size) : "",
        NullIfEmpty(i.PreviewUrl), null);

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>
    /// Resets every text and diff list. Percentages are kept only for Downloading, where
    /// ApplyProgress owns them.
    /// </summary>
    private void SetStatus(ModPanelState state, string title)
    {
        State = state;
        Title = title;
        Author = null;
        IconUrl = null;
        SizeText = SpeedText = CountText = TotalText = "";
        if (state != ModPanelState.Downloading)
        {
            CurrentPct = 0;
            OverallPct = 0;
        }
        DiffMissing = Array.Empty<ModDiffRow>();
        DiffUpdate = Array.Empty<ModDiffRow>();
        DiffFailed = Array.Empty<ModDiffRow>();
    }

    [RelayCommand]
    private void UpdateMods()
    {
        if (_server is null || IsDownloading) return;
        if (IsGameRunning)
        {
            _toasts.ShowError("Нельзя обновлять моды, пока игра запущена");
            return;
        }
        // States not listed, such as NeedsUpdate and Failed, fall through and start the download.
        switch (_lastState)
        {
            case null:
                _toasts.ShowError("Дождитесь завершения проверки модов");
                return;
            case ModPanelState.Error:
                _toasts.ShowError("Не удалось проверить моды - попробуйте выбрать сервер заново");
                return;
            case ModPanelState.Ok:
            case ModPanelState.NoMods:
                _toasts.ShowNotification("Все моды уже актуальны");
                return;
            case ModPanelState.NoPath:
                _toasts.ShowError("Укажите путь к игре в настройках");
                return;
        }
        _ = StartModUpdateAsync();
    }

    private async Task StartModUpdateAsync()
    {
        if (_server is null) return;
        // IsDownloading only reflects this view model, so the service's own running flag is
        // checked too.
        if (_services.ModUpdate.IsRunning) { _toasts.ShowError("Загрузка уже идёт"); return; }

        // Set before the planning await, so further clicks, Recheck and checks are held off while
        // the plan is built.
        IsDownloading = true;
        IsCancelEnabled = true;
        _lastKnownSpeed = 0;
        SetStatus(ModPanelState.Downloading, "Подключение к Steam…");
        ApplyButtonStates();

        ServerData server = _server.Model;
        var plan = await Task.Run(() => ModCheckRunner.PlanDownloadAsync(server, _services.Config.Load(), _services.ModStatus));

        // With nothing to download the panel still shows the Downloading status from SetStatus, so
        // a fresh check replaces it.
        if (plan.Error is not null || plan.NothingToDo)
        {
            IsDownloading = false;
            _launchAfterModsUpdate = false;
            if (plan.Error is not null) _toasts.ShowError(plan.Error);
            else _toasts.ShowNotification("Все моды уже актуальны");
            await CheckModsForCurrentAsync();
            return;
        }
        // Not awaited; progress and the result come back through OnProgress and OnCompleted. Mods
        // and ModsDir are used only when the plan has no error and work to do.
        _services.ModUpdate.StartAsync(ModCheckRunner.ConanAppId, plan.Mods!, plan.ModsDir!);
    }

    [RelayCommand]
    private void CancelUpdate()
    {
        // Cancel is disabled after one request; the outcome arrives as a completion with Cancelled
        // set.
        _services.ModUpdate.TryCancel();
        IsCancelEnabled = false;
    }

    private void OnModProgress(UpdateProgress p)
    {
        // колбэк скачивания - горячий поток (десятки раз в секунду). Не забиваем им
        // диспетчер - каждый Dispatcher.BeginInvoke это пост на UI-очередь, которая при
        // скачивании уже занята отрисовкой списка модов и делает окно неотзывчивым.
        if (Interlocked.Exchange(ref _pendingProgress, p) is not null) return;   // обработчик уже запланирован
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Taking and clearing the slot lets the next report post again. The IsDownloading
            // check drops reports that arrive after completion.
            UpdateProgress? latest = Interlocked.Exchange(ref _pendingProgress, null);
            if (latest is not null && IsDownloading) ApplyProgress(latest);
        });
    }

    private void ApplyProgress(UpdateProgress p)
    {
        // на этапе подключения - живой текст вместо статичного "…" и обнулённые полоски
        if (p.Stage == "connecting")
        {
            _lastKnownSpeed = 0;
            SetStatus(ModPanelState.Downloading, string.IsNullOrEmpty(p.StageMessage) ? "Подключение к Steam…" : p.StageMessage);
            CurrentPct = OverallPct = 0;
            return;
        }
        // Speeds of 1 or less are treated as no sample, so the last real speed stays on screen.
        if (p.SpeedBytesPerSec > 1) _lastKnownSpeed = p.SpeedBytesPerSec;
        State = ModPanelState.Downloading;
        Title = string.IsNullOrEmpty(p.CurrentModTitle) ? "-" : p.CurrentModTitle;
        Author = NullIfEmpty(p.CurrentModAuthor);
        IconUrl = NullIfEmpty(p.CurrentModPreviewUrl);
        SpeedText = _lastKnownSpeed > 1 ? TextUtil.FormatBytes((long)_lastKnownSpeed) + "/с" : "";
        SizeText = p.CurrentModTotalBytes > 0
            ? TextUtil.FormatBytes(p.CurrentModBytes) + " / " + TextUtil.FormatBytes(p.CurrentModTotalBytes) : "";
        CountText = $"{p.CurrentIndex} из {p.TotalCount} модов";
        TotalText = p.OverallTotalBytes > 0
            ? TextUtil.FormatBytes(p.OverallBytes) + " / " + TextUtil.FormatBytes(p.OverallTotalBytes) : "";
        // Percentages run from 0 to 100; 25 MB of 100 MB gives 25.0, and an unknown total gives 0.
        CurrentPct = p.CurrentModTotalBytes > 0 ? p.CurrentModBytes * 100.0 / p.CurrentModTotalBytes : 0;
        OverallPct = p.OverallTotalBytes > 0 ? p.OverallBytes * 100.0 / p.OverallTotalBytes : 0;
    }

    private void OnModCompleted(UpdateResult r) =>
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => HandleCompletedAsync(r));

    private async Task HandleCompletedAsync(UpdateResult r)
    {
        // Cleared first so that queued progress is ignored and the closing check is not refused by
        // its IsDownloading guard.
        IsDownloading = false;
        Interlocked.Exchange(ref _pendingProgress, null);   // чтобы отложенный показ не перетёр итог
        int ok = r.Succeeded.Count, bad = r.Failed.Count;
        if (r.FatalError is not null)
        {
            // Recording Failed makes the update button visible with the retry label.
            _lastState = ModPanelState.Failed;
            SetStatus(ModPanelState.Failed, r.FatalError);
            DiffFailed = new[] { new ModDiffRow("Ошибка загрузки", "", null, r.FatalError) };
        }
        else if (r.Cancelled)
        {
            _launchAfterModsUpdate = false;           // отменённая загрузка не должна запустить игру позже
            // The cancelled panel keeps its Downloading status until the closing check below
            // replaces it.
            _toasts.ShowNotification(bad > 0 ? $"Отменено. Скачано: {ok}, не скачано: {bad}" : "Загрузка отменена");
        }
        else if (bad > 0)
        {
            _lastState = ModPanelState.Failed;        // бывший NeedsUpdate больше не соответствует реальности
            SetStatus(ModPanelState.Failed, $"Не скачано модов: {bad} (наведите для деталей)");
            DiffFailed = r.Failed.Select(f => new ModDiffRow(string.IsNullOrEmpty(f.Title) ? "Ошибка" : f.Title,
                "", NullIfEmpty(f.PreviewUrl), f.Error)).ToList();
        }
        else _toasts.ShowNotification("Все моды скачаны");

        ApplyButtonStates();

        // Returning here skips the recheck, so the failure panel and its failed rows stay visible.
        if (r.FatalError is not null || bad > 0)
        {
            _launchAfterModsUpdate = false;           // после ошибки/неполной загрузки тихо стартовать нельзя
            return;
        }

        // Launch happens before the recheck; DoLaunchGame also clears the flag.
        if (_launchAfterModsUpdate && !r.Cancelled)
        {
            _launchAfterModsUpdate = false;
            DoLaunchGame();
        }
        await CheckModsForCurrentAsync();
    }

    [RelayCommand]
    private void Play()
    {
        if (IsGameRunning) { _toasts.ShowError("Игра уже запущена"); return; }
        if (_server is null) return;

        // Version gate: an outdated game that was not ignored raises the prompt instead of
        // launching, while LaunchNow bypasses this.
        string? key = GameKeyFor(_server);
        GameVersionInfo? info = null;
        bool haveInfo = key is not null && _gameVersions.TryGetValue(key, out info);
        System.Diagnostics.Debug.WriteLine($"[Play] key={key ?? "-"}, version={(haveInfo ? (info!.Outdated ? "outdated" : "ok") : "unknown")}");
        if (haveInfo && info!.Outdated && !info.IgnoredForLaunch)
        {
            ShowOutdatedRequested?.Invoke(info);
            return;
        }

        // Auto-update applies only to NeedsUpdate; after a Failed download Play launches directly.
        if (_services.Config.Load().AutoUpdateModsOnPlay && _lastState == ModPanelState.NeedsUpdate && !IsDownloading)
        {
            _launchAfterModsUpdate = true;
            _ = StartModUpdateAsync();
            return;
        }
        DoLaunchGame();
    }

    public event Action<GameVersionInfo>? ShowOutdatedRequested;
    public event Action<GameVersionInfo>? UpdateGameRequested;

    private Dictionary<string, GameVersionInfo> _gameVersions = new();
    [ObservableProperty] private string? _gameUpdateText;
    [ObservableProperty] private bool _showGameUpdate;
    private GameVersionInfo? _outdatedForServer;

    public void SetGameVersions(IEnumerable<GameVersionInfo> items)
    {
        // ToDictionary throws on duplicate keys, and the new map replaces any versions marked as
        // ignored.
        _gameVersions = items.ToDictionary(i => i.Key);
        RefreshGameUpdate();
    }

    private void RefreshGameUpdate()
    {
        string? key = _server is not null ? GameKeyFor(_server) : null;
        _outdatedForServer = key is not null && _gameVersions.TryGetValue(key, out GameVersionInfo? info) && info.Outdated
            ? info : null;
        // With a server timestamp the text reads "update from <date>", otherwise a plain notice;
        // no outdated entry gives null.
        GameUpdateText = _outdatedForServer is null ? null
            : _outdatedForServer.ServerUpdatedUtc is not null
                ? "Вышло обновление игры от " + GameOutdatedViewModel.FormatDate(_outdatedForServer.ServerUpdatedUtc)
                : "Вышло обновление игры";
        // пока качаются моды или запущена игра - предупреждение не показываем:
        // сначала нужно доскачать моды и дождаться конца сессии
        ShowGameUpdate = _outdatedForServer is not null && !IsDownloading && !IsGameRunning
                         && State is not (ModPanelState.Downloading or ModPanelState.NoPath);
    }

    [RelayCommand]
    private void UpdateGame()
    {
        if (_outdatedForServer is not null) UpdateGameRequested?.Invoke(_outdatedForServer);
    }

    /// <summary>Пользователь выбрал «Запустить всё равно» - больше не спрашиваем за эту версию игры.</summary>
    public void MarkVersionIgnored(string key)
    {
        // The record copy carries the flag; an unknown key is ignored, and the flag lasts only
        // until SetGameVersions replaces the map.
        if (_gameVersions.TryGetValue(key, out GameVersionInfo? info))
            _gameVersions[key] = info with { IgnoredForLaunch = true };
    }

    private static string? GameKeyFor(ServerCardViewModel s)
    {
        // The "dune" kind wins over edition, and editions other than Legacy and Enhanced get no
        // key, so no version check applies.
        if (s.Kind == "dune") return "dune";
        return s.Model.Edition switch
        {
            GameEdition.Legacy => "conan-legacy",
            GameEdition.Enhanced => "conan-enhanced",
            _ => null,
        };
    }

    /// <summary>Запуск игры - без проверки версии (вызывается после подтверждения из модалки).</summary>
    public void LaunchNow() => DoLaunchGame();

    private void DoLaunchGame()
    {
        // Clearing first means any launch consumes a pending auto-launch.
        _launchAfterModsUpdate = false;
        if (_server is null) return;
        LauncherConfig cfg = _services.Config.Load();
        // Launch returns an error message, or null when the game was started.
        string? error = GameLaunchService.Launch(_server.Model, cfg);
        if (error is not null) { _toasts.ShowError(error); return; }
        if (cfg.MinimizeOnGameLaunch) MinimizeRequested?.Invoke();
    }

    [RelayCommand]
    private void FixPath() => OpenSettingsRequested?.Invoke(PathTarget!);
}
