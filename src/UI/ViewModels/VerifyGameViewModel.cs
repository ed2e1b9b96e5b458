/*
 * Drives one modal window through checking a game edition's files against Steam and then
 * downloading the differences. Start resolves the edition and game folder and runs the verify
 * service on a background task. OnVerifyDone stores the report and routes it to one of three
 * panes: install confirmation, automatic download, or the result pane. StartDownload reuses that
 * stored report, and OnDownloadDone fills the result pane from the download outcome. Progress
 * events from the service are merged into one dispatcher pass at a time. Close cancels both runs
 * and unsubscribes from the service before calling the close callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuataTo.Services;
using QuataTo.Services.Games;
using QuataTo.Services.Steam;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace QuataTo.UI.ViewModels;

/// <summary>
/// Панель проверки и дозагрузки файлов игры из Steam: три состояния
/// одной модалки (прогресс проверки → результат проверки → прогресс
/// дозагрузки).
/// </summary>
public partial class VerifyGameViewModel : ObservableObject, IModal
{
    private readonly AppServices _services;
    private readonly ToastsViewModel _toasts;
    private readonly Action<IModal> _close;
    private readonly string _edition;
    private readonly bool _autoDownload;
    /// <summary>
    /// One cancellation source per verify run. Start cancels the previous one, so a run that
    /// finishes late sees its token cancelled and drops its report instead of overwriting the newer
    /// run.
    /// </summary>
    private CancellationTokenSource? _verifyCts;
    private CancellationTokenSource? _downloadCts;

    // Отчёт после проверки - нужен для дозагрузки по кнопке «Скачать».
    private VerifyReport? _lastReport;

    // Последняя ненулевая скорость скачивания. Файлы скачиваются
    // по очереди и между ними есть микропауза - в этот момент движок и
    // посылает нулевую скорость. Её и показывать не нужно, держим
    // последнюю реальную.
    private double _lastKnownSpeed;

    // Последние прогресс-сообщения из фоновых потоков проверки и
    // дозагрузки: между соседними событиями видимых изменений почти
    // нет, поэтому обработка идёт единственным отложенным проходом
    // на UI-потоке вместо полного Dispatcher.Invoke на каждое событие.
    private VerifyProgress? _pendingVerify;
    /// <summary>
    /// Only the newest event matters. Each new event overwrites the pending one, and the UI pass
    /// swaps it out for null, so nothing is applied twice.
    /// </summary>
    private DownloadProgress? _pendingDownload;
    /// <summary>
    /// Either 0 or 1. The first event that finds 0 sets it to 1 and queues a dispatcher pass.
    /// Events that find 1 only replace the pending value, and the pass resets it to 0.
    /// </summary>
    private int _verifyPumpScheduled;
    private int _downloadPumpScheduled;

    // Папка новой установки; null - проверка уже установленной игры.
    private string? _installPath;

    /// <summary>
    /// Subscribes to the shared verify service's events. Close must run to remove these handlers;
    /// otherwise the service keeps a reference to this instance and keeps calling it after the
    /// window is gone.
    /// </summary>
    public VerifyGameViewModel(
        AppServices services,
        ToastsViewModel toasts,
        string edition,
        bool autoDownload,
        Action<IModal> close,
        string? installPath = null)
    {
        // A non-null installPath puts the whole session into fresh-install mode. It takes priority
        // over the configured path in Start and routes a report with differences to the
        // confirmation pane.
        _installPath = installPath;

        if (installPath != null)
            Title = "Установка игры";

        _services = services;
        _toasts = toasts;
        // Any value other than "legacy" is normalised to "enhanced", so the string comparisons
        // below only ever see these two values.
        _edition = edition == "legacy" ? "legacy" : "enhanced";
        _autoDownload = autoDownload;
        _close = close;

        EditionSuffix = _edition == "legacy" ? "- Legacy" : "- Enhanced";
        
        _services.GameVerify.OnProgress += OnVerifyProgress;
        _services.GameVerify.OnDownloadProgress += OnDownloadProgress;
    }

    /// <summary>
    /// Путь игры сохранён в настройках перед установкой - окно
    /// настроек обновляет кнопки «Запустить».
    /// </summary>
    public event Action? PathChanged;

    /// <summary>
    /// Сессия верификации завершилась нормально: результат проверки без
    /// отличий или завершённое скачивание. Главный экран обновляет статус
    /// игры и кнопку «Запустить».
    /// </summary>
    public event Action? Finished;

    public string EditionSuffix { get; }

    /// <summary>
    /// Прогресс текущей операции для индикатора на кнопке в шапке
    /// (0..1) или null, когда индикатор нужно убрать: конец операции,
    /// ошибка, закрытие окна.
    /// </summary>
    public event Action<double?>? TaskbarProgress;

    /// <summary>
    /// These flags are derived from Pane and are re-notified through NotifyPropertyChangedFor
    /// whenever Pane changes. The progress pumps also read them to drop events that arrive after
    /// the pane has switched.
    /// </summary>
    public bool IsVerifyProgress => Pane == VerifyPane.VerifyProgress;
    public bool IsInstallConfirm => Pane == VerifyPane.InstallConfirm;
    public bool IsVerifyResult => Pane == VerifyPane.VerifyResult;
    public bool IsDownloadProgress => Pane == VerifyPane.DownloadProgress;
    public bool IsDownloadResult => Pane == VerifyPane.DownloadResult;

    /// <summary>
    /// Re-evaluated through NotifyPropertyChangedFor on IsBusy, so the button reads as cancel while
    /// a run is active and as close otherwise.
    /// </summary>
    public string CancelText => IsBusy ? "Отмена" : "Закрыть";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVerifyProgress), nameof(IsVerifyResult),
        nameof(IsInstallConfirm), nameof(IsDownloadProgress), nameof(IsDownloadResult))]
    public partial VerifyPane Pane { get; set; }

    /// <summary>Текст в шапке окна: «Проверка файлов игры» / «Установка игры».</summary>
    [ObservableProperty]
    public partial string Title { get; set; } = "Проверка файлов игры";

    /// <summary>Текст ошибки; непустой - в карточке состояния показывается ошибка вместо кнопки «Скачать».</summary>
    [ObservableProperty]
    public partial string? Error { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CancelText))]
    public partial bool IsBusy { get; set; }

    /// <summary>Показать кнопку «Повторить» (после ошибки и после завершения).</summary>
    [ObservableProperty]
    public partial bool ShowRetry { get; set; }

    /// <summary>Показать кнопку «Скачать (N)» - есть отличия и нет блокирующей ошибки.</summary>
    [ObservableProperty]
    public partial bool ShowDownload { get; set; }

    /// <summary>Текст кнопки «Скачать (6,2 ГБ)».</summary>
    [ObservableProperty]
    public partial string DownloadText { get; set; } = "Скачать";

    /// <summary>Строка статуса проверки: «Отправка поиска...» / «Сравнение ... с Steam».</summary>
    [ObservableProperty]
    public partial string VerifyStage { get; set; } = "Подготовка...";

    /// <summary>Под полосой проверки: «Получаем список файлов от Steam», «Это может занять несколько секунд».</summary>
    [ObservableProperty]
    public partial string VerifyDetail { get; set; } = "";

    /// <summary>Процент полосы проверки 0..100.</summary>
    [ObservableProperty]
    public partial double VerifyPct { get; set; }

    /// <summary>Строка статуса скачивания: «Подключение к Steam...», «Подготовка к скачиванию», имя игры.</summary>
    [ObservableProperty]
    public partial string DownloadStage { get; set; } = "Подготовка...";

    /// <summary>Под полосой загрузки: «N / M файлов - X ГБ / Y ГБ».</summary>
    [ObservableProperty]
    public partial string DownloadDetail { get; set; } = "";

    /// <summary>Сокращённый путь текущего файла: «...\Content\Paks\pakchunk0-...pak».</summary>
    [ObservableProperty]
    public partial string DownloadFile { get; set; } = "";

    /// <summary>«203 МБ / 5,1 ГБ» - байты текущего файла рядом со спинером.</summary>
    [ObservableProperty]
    public partial string FileBytes { get; set; } = "";

    /// <summary>«38,4 МБ/сек».</summary>
    [ObservableProperty]
    public partial string DownloadSpeed { get; set; } = "";

    /// <summary>Процент полосы загрузки 0..100.</summary>
    [ObservableProperty]
    public partial double DownloadPct { get; set; }

    /// <summary>«14% - осталось ~6 мин».</summary>
    [ObservableProperty]
    public partial string DownloadSummary { get; set; } = "";

    /// <summary>Показать полосу прогресса текущего файла (только для крупных файлов).</summary>
    [ObservableProperty]
    public partial bool ShowFileBar { get; set; }

    /// <summary>Процент полосы текущего файла 0..100.</summary>
    [ObservableProperty]
    public partial double FilePct { get; set; }

    /// <summary>Папка установки на панели подтверждения, как считает Steam.</summary>
    [ObservableProperty]
    public partial string InstallFolder { get; set; } = "";

    /// <summary>Нужный объём: «5,58 ТБ».</summary>
    [ObservableProperty]
    public partial string InstallSize { get; set; } = "";

    /// <summary>Строка про диск: «Свободно на диске E:».</summary>
    [ObservableProperty]
    public partial string InstallDrive { get; set; } = "";

    /// <summary>Свободное место: «482 ГБ».</summary>
    [ObservableProperty]
    public partial string InstallFree { get; set; } = "";

    /// <summary>Сколько места останется после установки; null, если места не хватает.</summary>
    [ObservableProperty]
    public partial string? InstallLeft { get; set; }

    /// <summary>Ошибка нехватки места; непустая - вместо кнопки «Установить».</summary>
    [ObservableProperty]
    public partial string? InstallSpaceError { get; set; }

    /// <summary>Показать кнопку «Установить» (панель подтверждения и места хватает).</summary>
    [ObservableProperty]
    public partial bool ShowInstall { get; set; }

    /// <summary>Показать кнопку «Изменить папку» (панель подтверждения).</summary>
    [ObservableProperty]
    public partial bool ShowChangeFolder { get; set; }

    /// <summary>Текст кнопки подтверждения: «Установить».</summary>
    [ObservableProperty]
    public partial string InstallText { get; set; } = "Установить";

    /// <summary>Непустой - вместо счётчиков во вкладке «Результат». После проверки - строка «Все файлы в порядке (1873 проверено)»; после загрузки - «Скачано: N файлов, X ГБ».</summary>
    [ObservableProperty]
    public partial string? ResultOkText { get; set; }

    /// <summary>
    /// Жёлтый заголовок вкладки «Результат» - непустой, когда найдены
    /// отличия или скачивание завершилось с ошибками.
    /// </summary>
    [ObservableProperty]
    public partial string? ResultWarnTitle { get; set; }

    /// <summary>Ряды счётчиков во вкладке «Результат»: строки проверки либо итог скачивания.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<VerifyStat> ResultStats { get; set; } = Array.Empty<VerifyStat>();

    /// <summary>Серая подсказка под счётчиками: «Нажмите «Скачать», чтобы привести файлы к актуальной версии».</summary>
    [ObservableProperty]
    public partial string? ResultNote { get; set; }

    /// <summary>Строки таблицы «Файлы» (отличия после проверки; ошибки последнего скачивания после загрузки).</summary>
    [ObservableProperty]
    public partial IReadOnlyList<VerifyDiffRow> DiffRows { get; set; } = Array.Empty<VerifyDiffRow>();

    /// <summary>Строка в конце списка файлов: «и ещё N...» за пределами первых 200; иначе null.</summary>
    [ObservableProperty]
    public partial string? DiffMore { get; set; }

    /// <summary>
    /// Resets the progress pane first, then checks the inputs in a fixed order: known edition,
    /// non-empty path, edition matching the folder, and a Steam-sourced legacy folder. Only after
    /// all of these pass does it launch verification. Any failed check ends in ShowError, except an
    /// empty path, which opens the folder picker.
    /// </summary>
    [RelayCommand]
    public void Start()
    {
        Error = null;
        ShowRetry = false;
        ShowDownload = false;
        VerifyStage = "Запуск...";
        VerifyDetail = "";
        VerifyPct = 0;
        Pane = VerifyPane.VerifyProgress;
        IsBusy = true;

        // Returns null for an edition id the registry does not know, which is reported as an error
        // rather than thrown.
        var resolved = GameProfileRegistry.ResolveByEditionId(_edition);
        if (resolved == null)
        {
            ShowError("Неизвестная редакция игры: " + _edition);
            return;
        }
        var (profile, editionInfo) = resolved.Value;

        // Hides the install buttons because Start is also re-entered from the confirmation pane,
        // through ChangeFolder or after the folder picker.
        ShowInstall = false;
        ShowChangeFolder = false;

        var cfg = _services.Config.Load();
        // A chosen install folder overrides the saved path, so a fresh install verifies the new
        // folder rather than the configured one.
        var gamePath = _installPath ?? (_edition == "legacy" ? cfg.LegacyPath : cfg.EnhancedPath);

        // The picker re-enters Start asynchronously with _installPath set. In the meantime IsBusy
        // stays true and the progress pane shows the picker prompt.
        if (string.IsNullOrWhiteSpace(gamePath))
        {
            PickInstallFolder();
            return;
        }

        var requestedEdition = _edition == "legacy" ? GameEdition.Legacy : GameEdition.Enhanced;
        var mismatch = GameDetectionService.GetEditionMismatchMessage(gamePath, requestedEdition);
        if (mismatch != null)
        {
            ShowError(mismatch);
            return;
        }

        // The file check and update only work for Steam installs, so a legacy folder detected as
        // another source is stopped here.
        if (_edition == "legacy"
            && GameDetectionService.DetectLegacySource(gamePath) == LegacySource.Epic)
        {
            ShowError("Epic-версия. Проверка и обновление файлов доступны только для Steam-версии. Используйте Epic Launcher.");
            return;
        }

        // Cancelling the previous source makes an overlapping run discard its result when it
        // completes.
        _verifyCts?.Cancel();
        var cts = _verifyCts = new CancellationTokenSource();
        // Fire-and-forget. RunVerifyAsync catches its own exceptions, so nothing escapes
        // unobserved.
        _ = RunVerifyAsync(profile.SteamAppId, editionInfo.Branch, gamePath, cts.Token);
    }

    private async Task RunVerifyAsync(uint appId, string branch, string gamePath, CancellationToken ct)
    {
        try
        {
            // Passing ct to Task.Run as well means a token cancelled before the work starts throws
            // OperationCanceledException, which the filtered catch below absorbs.
            var report = await Task.Run(() => _services.GameVerify.VerifyAsync(appId, branch, gamePath, ct), ct);
            // The run may have been cancelled, by Close or a newer Start, after the service
            // returned. Its report is then stale and is not shown.
            if (ct.IsCancellationRequested) return;
            OnVerifyDone(report);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Debug.WriteLine("[Verify] Cancelled by user");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Verify] Failed: {ex}");
            ShowError(ex is OperationCanceledException
                ? "Steam не ответил вовремя. Попробуйте ещё раз."
                : ex.Message);
        }
    }

    /// <summary>
    /// The order matters. The report is stored before routing so that Install, ChangeFolder and the
    /// Download button can reuse it. Finished fires only when nothing differs. Install mode takes
    /// priority over auto-download, and auto-download is skipped when CheckSpace reports a
    /// shortage, so the result pane shows that error instead.
    /// </summary>
    private void OnVerifyDone(VerifyReport report)
    {
        _lastReport = report;
        IsBusy = false;
        TaskbarProgress?.Invoke(null);

        PopulateVerifyResult(report);

        if (report.Diffs.Count == 0) Finished?.Invoke();

        // Установка из кнопки и мастера: панель подтверждения с папкой,
        // местом и «Установить» вместо сразу скачивания.
        if (_installPath != null && report.Diffs.Count > 0)
        {
            ShowInstallConfirm(report);
            return;
        }

        if (_autoDownload && report.Diffs.Count > 0 && CheckSpace(report) == null)
        {
            StartDownload();
            return;
        }

        Pane = VerifyPane.VerifyResult;
        ShowRetry = true;
        // The button size is the sum of the three byte categories. For example, 100 missing, 20
        // wrong-size and 5 corrupted bytes give a label of 125 bytes. The label is set even with
        // no differences, but the button stays hidden then.
        var needBytes = report.MissingBytes + report.WrongSizeBytes + report.CorruptedBytes;
        ShowDownload = report.Diffs.Count > 0;
        DownloadText = $"Скачать ({TextUtil.FormatBytes(needBytes)})";
        if (report.Diffs.Count > 0)
        {
            var spaceError = CheckSpace(report);
            if (spaceError != null)
            {
                Error = spaceError;
                ShowDownload = false;
            }
        }
    }

    /// <summary>
    /// Суммарный объём до конца для докачки: недокачанный хвост плюс
    /// самый большой из уже начатых файлов.
    /// </summary>
    private static long RequiredBytes(VerifyReport report)
    {
        // Counts the bytes still to be written in each file and adds the largest expected size
        // among files that already have data. For example, diffs of 100/0 and 50/30
        // (expected/actual) give 100 + 20 + 50 = 170. Math.Max keeps a file larger than expected
        // from subtracting space. A corrupted file of the correct size adds 0 to the sum but can
        // still be the largest started file.
        long fileSum = 0, largestStartedFile = 0;
        foreach (var d in report.Diffs)
        {
            fileSum += Math.Max(0, d.ExpectedSize - d.ActualSize);
            if (d.ActualSize > 0) largestStartedFile = Math.Max(largestStartedFile, d.ExpectedSize);
        }
        return fileSum + largestStartedFile;
    }

    /// <summary>
    /// Корень диска с папкой и его свободное место, либо null, когда
    /// узнать не удалось.
    /// </summary>
    private static (string Drive, long Free)? FreeSpace(string folder)
    {
        try
        {
            // GetFullPath resolves a relative folder first. The root, such as "E:\", is used for
            // DriveInfo, then trimmed to "E:" for the message text.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(root)) return null;
            var drive = new DriveInfo(root);
            // A drive that is not ready, or any exception from an invalid path, yields null.
            // Callers then treat free space as unknown.
            if (!drive.IsReady) return null;
            return (root.TrimEnd('\\'), drive.AvailableFreeSpace);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Verify] Free space for {folder}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Текст ошибки нехватки места либо null, когда места хватает.</summary>
    private static string? CheckSpace(VerifyReport report)
    {
        var need = RequiredBytes(report);
        var space = FreeSpace(report.GameRoot);
        // When free space is unknown the check passes, so the download is allowed rather than
        // blocked. The message reports need, free space and their difference; for example, need
        // 170 with 100 free asks to free 70.
        if (space is { } s && s.Free < need)
            return $"Недостаточно места на диске {s.Drive}. Нужно {TextUtil.FormatBytes(need)}, " +
                $"свободно {TextUtil.FormatBytes(s.Free)}. Освободите {TextUtil.FormatBytes(need - s.Free)} " +
                "или выберите другую папку.";
        return null;
    }

    /// <summary>
    /// Fills the confirmation pane from the same RequiredBytes figure that CheckSpace uses.
    /// InstallLeft is null when space is unknown or too small. "Install" is shown only when
    /// CheckSpace finds no shortage, while "Change folder" is always offered. Each pattern variable
    /// has its own name because variables declared in these statements share the method's scope.
    /// </summary>
    private void ShowInstallConfirm(VerifyReport report)
    {
        var need = RequiredBytes(report);
        var space = FreeSpace(report.GameRoot);
        InstallFolder = report.GameRoot;
        InstallSize = TextUtil.FormatBytes(need);
        InstallDrive = space is { } s ? $"Свободно на диске {s.Drive}" : "Свободно на диске";
        InstallFree = space is { } sp ? TextUtil.FormatBytes(sp.Free) : "неизвестно";
        InstallLeft = space is { } sl && sl.Free >= need ? TextUtil.FormatBytes(sl.Free - need) : null;
        InstallSpaceError = CheckSpace(report);
        InstallText = "Установить";
        ShowInstall = InstallSpaceError == null;
        ShowChangeFolder = true;
        ShowDownload = false;
        ShowRetry = false;
        Error = null;
        Pane = VerifyPane.InstallConfirm;
    }

    [RelayCommand]
    private void Install()
    {
        // Both values are needed: the folder to save and the report to download. If either is
        // missing the command does nothing.
        if (_installPath == null || _lastReport == null) return;

        var cfg = _services.Config.Load();
        // The chosen folder is saved to the configuration before downloading, so the settings keep
        // it even if the download later fails or is cancelled.
        if (_edition == "legacy") cfg.LegacyPath = _installPath;
        else cfg.EnhancedPath = _installPath;
        _services.Config.Save(cfg);
        // Clearing it ends install mode. A later ShowError then hides "Change folder", and a
        // re-verify shows the result pane instead of the confirmation pane.
        _installPath = null;
        ShowInstall = false;
        ShowChangeFolder = false;

        // Raised before the download starts so listeners see the new saved path immediately.
        PathChanged?.Invoke();
        StartDownload();
    }

    [RelayCommand]
    private void ChangeFolder()
    {
        // The same static picker applies the edition-collision rules. A cancelled or rejected
        // choice leaves the pane unchanged.
        var folder = PickInstallFolder(_services, _toasts, _edition);
        if (folder == null) return;
        _installPath = folder;

        // Переводим отчёт на новый корень без повторной проверки; если
        // не получилось - проверяем новую папку заново.
        if (_lastReport is { } report)
        {
            // Moves the existing report to the new root without rescanning. When it returns null,
            // Start re-verifies from scratch with the new _installPath.
            var moved = _services.GameVerify.RetargetFreshInstall(report, folder);
            if (moved != null)
            {
                _lastReport = moved;
                ShowInstallConfirm(moved);
                return;
            }
        }
        Start();
    }

    private void PopulateVerifyResult(VerifyReport report)
    {
        // Everything not Missing counts as "needs update", so WrongSize and Corrupted share one
        // counter.
        var missing = report.Diffs.Count(d => d.Kind == DiffKind.Missing);
        var changed = report.Diffs.Count - missing;

        // When nothing differs, the OK text replaces the counters. ResultStats is not touched here
        // because the pane shows ResultOkText instead.
        if (report.Diffs.Count == 0)
        {
            ResultOkText = $"Все файлы в порядке ({report.OkFiles} проверено)";
            ResultWarnTitle = null;
        }
        else
        {
            ResultOkText = null;
            ResultWarnTitle = "Найдены отличия от серверной версии";
            ResultStats = new[]
            {
                new VerifyStat("OK:", report.OkFiles.ToString(), ""),
                new VerifyStat("Отсутствуют:", missing.ToString(), $"({TextUtil.FormatBytes(report.MissingBytes)})"),
                new VerifyStat("Требуют обновления:", changed.ToString(), ""),
            };
            ResultNote = "Нажмите «Скачать», чтобы привести файлы к актуальной версии.";
        }

        // Only the first 200 differences become rows, and the rest are summarised. For example,
        // 250 differences give 200 rows and "и ещё 50...".
        DiffRows = report.Diffs
            .Take(200)
            .Select(d => new VerifyDiffRow(d.RelativePath,
                d.Kind == DiffKind.Missing ? "Отсутствует" : "Требует обновления",
                d.Kind == DiffKind.Missing))
            .ToList();
        DiffMore = report.Diffs.Count > 200 ? $"и ещё {report.Diffs.Count - 200}..." : null;
    }

    /// <summary>
    /// Runs on the service's thread. The flag is reset before the pending value is taken, so an
    /// event that arrives between the two schedules a fresh pass instead of being lost.
    /// </summary>
    private void OnVerifyProgress(VerifyProgress p)
    {
        Interlocked.Exchange(ref _pendingVerify, p);
        if (Interlocked.Exchange(ref _verifyPumpScheduled, 1) == 1) return;
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Interlocked.Exchange(ref _verifyPumpScheduled, 0);
            var latest = Interlocked.Exchange(ref _pendingVerify, null);
            // The pass is skipped once the pane has switched or the run is no longer busy, so a
            // late event cannot repaint a result or error pane.
            if (latest != null && IsVerifyProgress && IsBusy)
                ApplyVerifyProgress(latest);
        });
    }

    /// <summary>
    /// Maps each stage onto one bar: connecting and app-info 3%, manifest 3–15% by depot index,
    /// diff 15–100% by bytes checked, done 100%. An unknown stage shows 0% and no detail.
    /// </summary>
    private void ApplyVerifyProgress(VerifyProgress p)
    {
        VerifyStage = string.IsNullOrEmpty(p.StageMessage) ? p.Stage : p.StageMessage;

        string detail = "";
        double pct = 0;
        switch (p.Stage)
        {
            case "connecting":
            case "app-info":
                pct = 3;
                detail = "Это может занять несколько секунд";
                break;
            case "manifest":
                // A zero total leaves pct at 0 instead of dividing by zero. For example, depot 1
                // of 2 gives 3 + 0.5 × 12 = 9%.
                if (p.TotalDepots <= 0) break;
                pct = 3 + p.CurrentDepotIndex / (double)p.TotalDepots * 12;
                detail = "Получаем список файлов от Steam";
                break;
            case "diff":
                if (p.TotalBytes <= 0) break;
                // For example, 46 of 100 bytes checked gives 15 + 0.46 × 85 = 54.1%.
                pct = 15 + p.BytesChecked / (double)p.TotalBytes * 85;
                if (!string.IsNullOrEmpty(p.CurrentFile))
                {
                    detail = ShortenPath(p.CurrentFile);
                    // The current file's read/total figures are appended only for files larger
                    // than 8 MiB, where a single file takes long enough to matter.
                    if (p.CurrentFileTotalBytes > 8L * 1024 * 1024)
                        detail += $" ({TextUtil.FormatBytes(p.CurrentFileBytesRead)} / {TextUtil.FormatBytes(p.CurrentFileTotalBytes)})";
                }
                break;
            case "done":
                pct = 100;
                break;
        }

        VerifyDetail = detail;
        VerifyPct = Math.Min(100, pct);
        TaskbarProgress?.Invoke(VerifyPct / 100.0);
    }

    /// <summary>
    /// Queues the dialog through BeginInvoke, so Start returns and the prompt text is set before
    /// the modal dialog blocks the UI thread. A successful pick re-enters Start with _installPath
    /// set.
    /// </summary>
    private void PickInstallFolder()
    {
        VerifyStage = "Выбор папки для установки...";
        VerifyDetail = "Укажите пустую папку для новой установки игры";
        VerifyPct = 0;

        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var folder = PickInstallFolder(_services, _toasts, _edition);

            if (folder == null)
            {
                InstallPathCancelled();
            }
            else
            {
                _installPath = folder;
                Title = "Установка игры";
                Start();
            }
        });
    }

    /// <summary>
    /// Диалог выбора папки для установки редакции. Папку, уже занятую
    /// другой редакцией, отклоняет с уведомлением; null - выбор отменён
    /// или отклонён.
    /// </summary>
    public static string? PickInstallFolder(AppServices services, ToastsViewModel toasts, string edition)
    {
        // The other edition is the one whose saved folder and files must not be reused for this
        // install.
        var target = edition == "legacy" ? GameEdition.Legacy : GameEdition.Enhanced;
        var other = target == GameEdition.Enhanced ? GameEdition.Legacy : GameEdition.Enhanced;
        try
        {
            var folder = SettingsViewModel.PickFolder(target == GameEdition.Enhanced
                ? "Выберите папку для установки Conan Exiles (Enhanced)"
                : "Выберите папку для установки Conan Exiles (Legacy)");
            if (folder == null) return null;

            var otherPath = services.Config.Load().GetPathForEdition(other);
            // Paths are compared as full paths, without a trailing backslash and ignoring case, so
            // "E:\Games\" and "e:\games" count as the same folder.
            if (!string.IsNullOrEmpty(otherPath)
                && string.Equals(Path.GetFullPath(otherPath).TrimEnd('\\'), Path.GetFullPath(folder).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
            {
                toasts.ShowError($"Эта папка уже указана для версии {GameDetectionService.EditionLabel(other)}. " +
                    $"Для {GameDetectionService.EditionLabel(target)} выберите другую, пустую папку");
                return null;
            }

            // Rejects a folder that holds only the other edition. A folder with both editions, or
            // with neither, is accepted.
            if (GameDetectionService.HasEdition(folder, other) && !GameDetectionService.HasEdition(folder, target))
            {
                toasts.ShowError($"В этой папке уже установлена версия {GameDetectionService.EditionLabel(other)}. " +
                    $"Для {GameDetectionService.EditionLabel(target)} выберите другую, пустую папку");
                return null;
            }

            return folder;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[BrowseInstallPath] Unexpected: {ex}");
            toasts.ShowError("Не удалось выбрать папку: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Пользователь отменил выбор папки - останавливаем проверку
    /// в состоянии ошибки с кнопкой «Повторить».
    /// </summary>
    private void InstallPathCancelled()
    {
        // Ends the session in the error card with Retry, which calls Start again and reopens the
        // picker if no path is configured.
        IsBusy = false;
        Pane = VerifyPane.None;
        ShowDownload = false;
        Error = "Папка для установки не выбрана.";
        ShowRetry = true;
    }

    [RelayCommand]
    private void StartDownload()
    {
        // The command does nothing without a stored report or with nothing to download.
        var report = _lastReport;
        if (report == null || report.Diffs.Count == 0) return;

        // Space is checked again because the Download button and Install can run long after
        // verification, when free space may have changed.
        var spaceError = CheckSpace(report);
        if (spaceError != null)
        {
            Error = spaceError;
            ShowDownload = false;
            return;
        }

        Error = null;
        ShowDownload = false;
        ShowRetry = false;
        DownloadStage = "Запуск скачивания...";
        DownloadDetail = "";
        DownloadFile = "";
        DownloadSpeed = "";
        ShowFileBar = false;
        FilePct = 0;
        DownloadPct = 0;
        // Resetting the remembered speed keeps the previous run's speed out of the new ETA.
        _lastKnownSpeed = 0;
        Pane = VerifyPane.DownloadProgress;
        IsBusy = true;

        // Cancels any earlier download so that only this run's completion is applied.
        _downloadCts?.Cancel();
        var cts = _downloadCts = new CancellationTokenSource();
        _ = RunDownloadAsync(report, cts.Token);
    }

    private async Task RunDownloadAsync(VerifyReport report, CancellationToken ct)
    {
        try
        {
            // Same cancellation pattern as RunVerifyAsync: Task.Run also receives ct, and a result
            // from a cancelled run is dropped.
            var res = await Task.Run(() => _services.GameVerify.DownloadAsync(report, ct), ct);
            if (ct.IsCancellationRequested) return;
            OnDownloadDone(res);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Debug.WriteLine("[Download] Cancelled by user");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Download] Failed: {ex}");
            ShowError(ex is OperationCanceledException
                ? "Steam не ответил вовремя. Попробуйте ещё раз."
                : ex.Message);
        }
    }

    /// <summary>
    /// Finished fires even when some files failed, because the download itself completed. The error
    /// count is shown in the result pane.
    /// </summary>
    private void OnDownloadDone(DownloadResult res)
    {
        IsBusy = false;
        TaskbarProgress?.Invoke(null);
        Finished?.Invoke();

        Pane = VerifyPane.DownloadResult;
        ShowRetry = true;

        // With no failures a single summary line replaces the counters. Otherwise three counters
        // show success, failure and bytes written.
        if (res.FilesFailed == 0)
        {
            ResultOkText = $"Скачано: {res.FilesOk} файл(ов), {TextUtil.FormatBytes(res.BytesWritten)}";
            ResultWarnTitle = null;
        }
        else
        {
            ResultOkText = null;
            ResultWarnTitle = "Скачивание завершено с ошибками";
            ResultStats = new[]
            {
                new VerifyStat("Успех:", res.FilesOk.ToString(), ""),
                new VerifyStat("Ошибок:", res.FilesFailed.ToString(), ""),
                new VerifyStat("Записано:", TextUtil.FormatBytes(res.BytesWritten), ""),
            };
            ResultNote = null;
        }

        // At most 50 error lines are listed. DiffMore is cleared, so no "and N more" line appears
        // even when there were more errors.
        DiffRows = res.Errors
            .Take(50)
            .Select(e => new VerifyDiffRow(e, "", true))
            .ToList();
        DiffMore = null;
    }

    /// <summary>
    /// Same single-pass merging as OnVerifyProgress, gated on the download pane and IsBusy.
    /// </summary>
    private void OnDownloadProgress(DownloadProgress p)
    {
        Interlocked.Exchange(ref _pendingDownload, p);
        if (Interlocked.Exchange(ref _downloadPumpScheduled, 1) == 1) return;
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Interlocked.Exchange(ref _downloadPumpScheduled, 0);
            var latest = Interlocked.Exchange(ref _pendingDownload, null);
            if (latest != null && IsDownloadProgress && IsBusy)
                ApplyDownloadProgress(latest);
        });
    }

    private void ApplyDownloadProgress(DownloadProgress p)
    {
        DownloadStage = string.IsNullOrEmpty(p.StageMessage) ? p.Stage : p.StageMessage;

        // Новое подключение - скорость прошлой сессии не имеет смысла
        // вспоминать.
        if (p.Stage == "connecting") _lastKnownSpeed = 0;

        // Every field starts empty, so each event fully replaces the display. Stages other than
        // downloading therefore clear the file, speed and ETA text.
        string detail = "", file = "", speedText = "", fileBytes = "", summary = "";
        double pct = 0;
        bool showFileBar = false;
        double filePct = 0;

        // Stage mapping: connecting 3%, preparing 6%, downloading follows the ratio of bytes
        // downloaded to total, done 100%. A zero total leaves 0%.
        switch (p.Stage)
        {
            case "connecting":
                pct = 3;
                detail = "Это может занять несколько секунд";
                break;
            case "preparing":
                pct = 6;
                detail = "Запрашиваем доступ к файлам, ещё пара секунд";
                break;
            case "downloading":
                if (p.TotalBytes <= 0) break;
                pct = p.BytesDownloaded / (double)p.TotalBytes * 100;
                detail = $"{p.FilesDownloaded} / {p.TotalFiles} файлов - " +
                    $"{TextUtil.FormatBytes(p.BytesDownloaded)} / {TextUtil.FormatBytes(p.TotalBytes)}";
                file = ShortenPath(p.CurrentFile);
                // The per-file bar appears only for files of at least 4 MiB. Its percentage is
                // capped at 100 in case the byte counts overshoot.
                if (p.CurrentFileTotalBytes >= 4L * 1024 * 1024)
                {
                    showFileBar = true;
                    filePct = Math.Min(100, p.CurrentFileBytesDone / (double)p.CurrentFileTotalBytes * 100);
                    fileBytes = TextUtil.FormatBytes(p.CurrentFileBytesDone) + " / " +
                        TextUtil.FormatBytes(p.CurrentFileTotalBytes);
                }
                // Zero speeds are ignored, so the display keeps the last real speed.
                if (p.SpeedBytesPerSec > 0) _lastKnownSpeed = p.SpeedBytesPerSec;
                if (_lastKnownSpeed > 0) speedText = TextUtil.FormatBytes((long)_lastKnownSpeed) + "/сек";
                // The summary floors the capped percentage, so 44.9% shows as "44%". The ETA is
                // the remaining bytes divided by the remembered speed; 3000 MB left at 10 MB/s is
                // 300 s, shown as "~5 мин".
                summary = $"{Math.Floor(Math.Min(100, pct))}%";
                if (_lastKnownSpeed > 0)
                    summary += " - осталось " + FormatEta((p.TotalBytes - p.BytesDownloaded) / _lastKnownSpeed);
                break;
            case "done":
                pct = 100;
                break;
        }

        DownloadDetail = detail;
        DownloadFile = file;
        DownloadSpeed = speedText;
        DownloadPct = Math.Min(100, pct);
        DownloadSummary = summary;
        ShowFileBar = showFileBar;
        FilePct = filePct;
        FileBytes = fileBytes;
        TaskbarProgress?.Invoke(DownloadPct / 100.0);
    }

    /// <summary>«меньше минуты», «~6 мин», «~1 ч 20 мин».</summary>
    private static string FormatEta(double seconds)
    {
        // An unusable input, such as NaN, infinity or a negative value from byte counts that
        // overshoot, gives an empty ETA instead of a nonsensical one.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "";
        if (seconds < 60) return "меньше минуты";
        var ts = TimeSpan.FromSeconds(seconds);
        // For example, 4800 s gives 1.33 hours, shown as "~1 ч 20 мин". 130 s gives 2.17 minutes,
        // rounded up to "~3 мин", so the estimate never undercounts minutes.
        return ts.TotalHours >= 1
            ? $"~{(int)ts.TotalHours} ч {ts.Minutes:00} мин"
            : $"~{(int)Math.Ceiling(ts.TotalMinutes)} мин";
    }

    /// <summary>
    /// Заполняет панель фиктивными данными для разработки.
    ///
    /// Виды: verify-progress, verify-result, verify-ok, verify-error,
    /// download-progress, download-errors, install-confirm, install-nospace.
    /// </summary>
    public void ShowDemo(string kind)
    {
        // Fixed sample values, one diff of each kind across two depots. The verify-ok view swaps
        // in an empty diff list.
        var diffs = new List<FileDiff>
        {
            new(440901, "ConanSandbox\\Content\\Paks\\pakchunk0-WindowsNoEditor.pak", 5452595200, 0, DiffKind.Missing),
            new(440901, "ConanSandbox\\Binaries\\Win64\\ConanSandbox-Win64-Shipping.exe", 102760448, 101711872, DiffKind.WrongSize),
            new(440901, "ConanSandbox\\Content\\Movies\\Intro.mp4", 42991616, 42991616, DiffKind.Corrupted),
            new(440902, "Engine\\Binaries\\ThirdParty\\Steamworks\\steam_api64.dll", 307200, 0, DiffKind.Missing),
        };
        var report = new VerifyReport
        {
            AppId = 440900,
            Branch = "public",
            GameRoot = @"E:\SteamLibrary\steamapps\common\Conan Exiles",
            Depots = new List<uint> { 440901, 440902 },
            OkFiles = 1873,
            Diffs = kind == "verify-ok" ? new List<FileDiff>() : diffs,
            MissingBytes = 5452902400,
            WrongSizeBytes = 102760448,
            CorruptedBytes = 42991616,
        };

        // Each view goes through the same methods the real flow uses (ApplyVerifyProgress,
        // OnVerifyDone, ApplyDownloadProgress, OnDownloadDone, ShowError, ShowInstallConfirm), so
        // the demo exercises the real pane logic.
        switch (kind)
        {
            case "verify-progress":
                IsBusy = true;
                Pane = VerifyPane.VerifyProgress;
                ApplyVerifyProgress(new VerifyProgress
                {
                    Stage = "diff",
                    StageMessage = "Проверка файлов (2/2)",
                    TotalBytes = 100,
                    BytesChecked = 46,
                    CurrentFile = "ConanSandbox\\Content\\Paks\\pakchunk0-WindowsNoEditor.pak",
                    CurrentFileBytesRead = 1992294400,
                    CurrentFileTotalBytes = 5452595200,
                });
                break;
            case "verify-result":
            case "verify-ok":
                OnVerifyDone(report);
                break;
            case "download-progress":
                IsBusy = true;
                Pane = VerifyPane.DownloadProgress;
                ApplyDownloadProgress(new DownloadProgress
                {
                    Stage = "downloading",
                    StageMessage = "Скачивание файлов",
                    FilesDownloaded = 1,
                    TotalFiles = 4,
                    BytesDownloaded = 2464153600,
                    TotalBytes = 5598347264,
                    CurrentFile = "ConanSandbox\\Content\\Paks\\pakchunk0-WindowsNoEditor.pak",
                    CurrentFileBytesDone = 2317352960,
                    CurrentFileTotalBytes = 5452595200,
                    SpeedBytesPerSec = 38.4 * 1024 * 1024,
                });
                break;
            case "download-errors":
                OnDownloadDone(new DownloadResult
                {
                    FilesOk = 2,
                    FilesFailed = 2,
                    BytesWritten = 145752064,
                    Errors =
                    {
                        @"ConanSandbox\Content\Movies\Intro.mp4: файл занят другим процессом",
                        @"Engine\Binaries\ThirdParty\Steamworks\steam_api64.dll: таймаут CDN",
                    },
                });
                break;
            case "verify-error":
                ShowError("Steam не ответил вовремя. Попробуйте ещё раз.");
                break;
            case "install-confirm":
            case "install-nospace":
                // The no-space view uses a much larger required size than install-confirm. When
                // the drive reports less free space than that, CheckSpace produces the shortage
                // error.
                var demoNeed = kind == "install-nospace" ? 989560464998400L : 5598347264L;
                var demo = new VerifyReport
                {
                    AppId = 440900,
                    Branch = "public",
                    GameRoot = @"E:\Games\Conan Exiles Enhanced",
                    Depots = new List<uint> { 440901 },
                    Diffs = new List<FileDiff>
                    {
                        new(440901, "ConanSandbox\\Content\\Paks\\pakchunk0-WindowsNoEditor.pak", demoNeed, 0, DiffKind.Missing),
                    },
                    MissingBytes = demoNeed,
                    WrongSizeBytes = 0,
                    CorruptedBytes = 0,
                    OkFiles = 0,
                };
                // Setting both the install folder and the stored report lets Install and
                // ChangeFolder work from the demo confirmation pane.
                _installPath = demo.GameRoot;
                Title = "Установка игры";
                _lastReport = demo;
                ShowInstallConfirm(demo);
                break;
        }
    }

    /// <summary>
    /// Can be called from any thread, including the error path of a background run. It applies
    /// directly when there is no dispatcher or the caller is already on the UI thread; otherwise it
    /// queues the update.
    /// </summary>
    private void ShowError(string message)
    {
        void Apply()
        {
            IsBusy = false;
            TaskbarProgress?.Invoke(null);
            Pane = VerifyPane.None;
            ShowDownload = false;
            ShowInstall = false;
            // In install mode "Change folder" stays visible so a different folder can be chosen
            // after the error.
            ShowChangeFolder = _installPath != null;
            Error = message;
            ShowRetry = true;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            Apply();
            return;
        }
        dispatcher.BeginInvoke(new Action(Apply));
    }

    /// <summary>
    /// Cancels both possible runs, clears the header progress and removes the service handlers
    /// before handing the window to the close callback. Late events therefore stop reaching this
    /// instance.
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        // Идущий поток останавливаем, при этом не обрезая уже
        // записанные файлы.
        try { _verifyCts?.Cancel(); } catch { /* ignore */ }
        try { _downloadCts?.Cancel(); } catch { /* ignore */ }

        TaskbarProgress?.Invoke(null);

        _services.GameVerify.OnProgress -= OnVerifyProgress;
        _services.GameVerify.OnDownloadProgress -= OnDownloadProgress;

        _close(this);
    }

    /// <summary>
    /// Closing is never refused: any running operation is cancelled and the method always returns
    /// true.
    /// </summary>
    public bool TryClose()
    {
        Close();
        return true;
    }

    /// <summary>
    /// «...\Content\Paks\pakchunk0-WindowsNoEditor.pak»
    /// вместо длинного полного пути.
    /// </summary>
    public static string ShortenPath(string? path, int maxLen = 60)
    {
        // Paths up to maxLen characters are returned unchanged. Longer paths keep the last segment
        // and add parent segments while the result, plus the four-character "...\" prefix, still
        // fits. For example, with maxLen 60, a deep pak path becomes
        // "...\Content\Paks\pakchunk0-WindowsNoEditor.pak".
        if (string.IsNullOrEmpty(path)) return "";
        if (path.Length <= maxLen) return path;
        var parts = path.Split('\\', '/').Where(s => s.Length > 0).ToArray();
        // A path with no separators cannot be shortened and is returned whole.
        if (parts.Length <= 1) return path;
        var tail = parts[^1];
        for (var i = parts.Length - 2; i >= 0; i--)
        {
            // Rebuilt segments are always joined with a backslash, even if the input used forward
            // slashes. The last segment alone may exceed maxLen and is still returned with the
            // prefix.
            var next = parts[i] + "\\" + tail;
            if (next.Length + 4 > maxLen) break;
            tail = next;
        }
        return "...\\" + tail;
    }
}
