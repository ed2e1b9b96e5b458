/*
 * Drives a modal dialog that unsubscribes from Steam Workshop items and can delete their local
 * folders. StartAsync builds a plan off the UI thread and moves Stage to Empty, NeedLogin, Error
 * or Confirm. The OK command rebuilds the plan and starts the service run without awaiting it;
 * results come back through the service's OnProgress and OnCompleted events, which the constructor
 * subscribes to and Close removes. Progress updates are merged through two interlocked fields so
 * the UI thread handles at most one pending update, and completion is always handled on the
 * dispatcher thread.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuataTo.Services;
using QuataTo.Services.Steam;

namespace QuataTo.UI.ViewModels;

/// <summary>Окно "Отписка от модов": план → коды доступа → прогресс → итог.</summary>
public partial class WorkshopCleanupViewModel : ObservableObject, IModal
{
    private readonly AppServices _services;
    private readonly ToastsViewModel _toasts;
    private readonly Action<IModal> _close;
    /// <summary>
    /// Set by StartAsync only for an authenticated, non-empty plan, or by ShowDemo. ShowConfirm and
    /// the family-view fallback in OnCompleted do nothing without it.
    /// </summary>
    private CleanupPlan? _plan;
    /// <summary>
    /// Holds only the newest progress not yet applied; older values are overwritten and dropped.
    /// </summary>
    private CleanupProgress? _pendingProgress;
    /// <summary>
    /// Flag (0 or 1) for whether a dispatcher callback is already queued; it is an int so
    /// Interlocked.Exchange can be used on it.
    /// </summary>
    private int _pumpScheduled;

    public WorkshopCleanupViewModel(AppServices services, ToastsViewModel toasts, Action<IModal> close)
    {
        _services = services;
        _toasts = toasts;
        _close = close;
        // The service keeps these handlers until Close removes them, so every way out of the
        // window must go through Close.
        _services.WorkshopCleanup.OnProgress += OnProgress;
        _services.WorkshopCleanup.OnCompleted += OnCompleted;
    }

    /// <summary>Окно входа в Steam запрошено — открываем модалку на вкладке tab ("credentials" / "qr").</summary>
    public event Action<string?>? SteamLoginRequested;

    /// <summary>
    /// Each stage-based flag is raised here; Title and OkText are raised in OnStageChanged instead.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPlanning), nameof(IsError), nameof(IsEmpty), nameof(IsNeedLogin), nameof(IsConfirm), nameof(IsRunning), nameof(ShowOk), nameof(OkEnabled))]
    private CleanupStage _stage = CleanupStage.Planning;

    [ObservableProperty] private string _errorText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OkEnabled), nameof(OkText), nameof(HasSubscriptions))]
    private int _subscribedCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OkEnabled), nameof(OkText), nameof(HasLocal))]
    private int _localCount;
    [ObservableProperty] private string _sizeText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OkEnabled), nameof(OkText))]
    private bool _deleteFiles = true;
    [ObservableProperty] private string? _workshopDir;
    [ObservableProperty] private string _currentAction = "Отписка от:";
    [ObservableProperty] private string _pin = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PinLabel), nameof(PinRequired))]
    private string? _pinHint;
    [ObservableProperty] private string? _currentTitle;
    [ObservableProperty] private string _counter = "";
    [ObservableProperty] private double _pct;
    [ObservableProperty] private string _stageText = "";

    /// <summary>
    /// Title and OkText depend on Stage but are not listed in the attribute above, so their change
    /// is raised by hand.
    /// </summary>
    partial void OnStageChanged(CleanupStage value)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(OkText));
    }

    public bool IsPlanning => Stage == CleanupStage.Planning;
    public bool IsError => Stage == CleanupStage.Error;
    public bool IsEmpty => Stage == CleanupStage.Empty;
    public bool IsNeedLogin => Stage == CleanupStage.NeedLogin;
    public bool IsConfirm => Stage == CleanupStage.Confirm;
    public bool IsRunning => Stage == CleanupStage.Running;

    public string Title => Stage switch
    {
        CleanupStage.Error => "Ошибка",
        CleanupStage.Empty => "Моды не найдены",
        CleanupStage.NeedLogin => "Нужен вход в Steam",
        CleanupStage.Confirm => "Подтверждение отписки",
        _ => "Отписка от модов",
    };

    public bool ShowOk => IsPlanning || IsConfirm;

    // Готовность: подтверждена и есть, что делать. В планировании кнопка "Продолжить" неактивна.
    public bool OkEnabled => IsConfirm && (SubscribedCount > 0 || (DeleteFiles && LocalCount > 0));
    /// <summary>
    /// Example: 5 subscriptions, files deleted, 12 local gives "Отписаться и удалить"; 0
    /// subscriptions with deletion gives "Удалить файлы".
    /// </summary>
    public string OkText => IsConfirm
        ? (SubscribedCount > 0 && DeleteFiles && LocalCount > 0 ? "Отписаться и удалить" : SubscribedCount > 0 ? "Отписаться" : "Удалить файлы")
        : "Продолжить";

    public bool HasSubscriptions => SubscribedCount > 0;
    public bool HasLocal => LocalCount > 0;
    /// <summary>
    /// A null hint means no PIN was asked for, so the field shows the generic label and is
    /// optional.
    /// </summary>
    public string PinLabel => PinHint ?? "Пин-код семейного доступа, если включен";
    public bool PinRequired => PinHint != null;

    /// <summary>Подключается к Steam и строит план; открывает нужную часть окна.</summary>
    public async Task StartAsync()
    {
        Stage = CleanupStage.Planning;
        try
        {
            // Building the plan talks to Steam, so it runs on the thread pool; the rest of the
            // method continues on the caller's context.
            CleanupPlan plan = await Task.Run(() => _services.WorkshopCleanup.BuildPlanAsync());
            // An empty plan is checked before authentication, so the user is never sent to log in
            // when there is nothing to clean.
            if (plan.Ids.Count == 0)
            {
                Stage = CleanupStage.Empty;
            }
            else if (!plan.Authenticated)
            {
                Stage = CleanupStage.NeedLogin;
            }
            else
            {
                _plan = plan;
                ShowConfirm();
            }
        }
        catch (Exception ex)
        {
            ErrorText = "Не удалось получить список: " + ex.Message;
            Stage = CleanupStage.Error;
        }
    }

    private void ShowConfirm(string? pinHint = null)
    {
        if (_plan == null) { return; }
        SubscribedCount = _plan.SubscribedIds.Count;
        LocalCount = _plan.LocalIds.Count;
        SizeText = TextUtil.FormatBytes(_plan.BytesOnDisk);
        // An empty directory string becomes null so the view can treat it as absent.
        WorkshopDir = string.IsNullOrEmpty(_plan.WorkshopDir) ? null : _plan.WorkshopDir;
        PinHint = pinHint;
        Stage = CleanupStage.Confirm;
    }

    [RelayCommand]
    private async Task Ok()
    {
        if (!IsConfirm || _plan == null) { return; } // защита от Enter в состоянии, где кнопка неактивна
        if (_services.WorkshopCleanup.IsRunning) { return; } // уже запущено — прогресс/событие приедет тому, кто стартовал
        // DeleteFiles is copied before the await so a toggle during planning does not change this
        // run.
        bool deleteFiles = DeleteFiles;
        // The counter tracks unsubscribes when there are any, otherwise deletions. Example: 5
        // subscriptions gives "0 / 5".
        int total = SubscribedCount > 0 ? SubscribedCount : LocalCount;
        CurrentAction = SubscribedCount > 0 ? "Отписка от:" : "Удаление:";
        CurrentTitle = null;
        Counter = $"0 / {total}";
        Pct = 0;
        StageText = "Подготовка…";
        Stage = CleanupStage.Running; // сразу — Steam-сеанс для отписки переподключается и долго молчит
        string pin = Pin.Trim();
        try
        {
            // The plan is rebuilt at start rather than reusing _plan, so items changed since
            // confirmation are taken into account.
            CleanupPlan plan = await Task.Run(() => _services.WorkshopCleanup.BuildPlanAsync());
            if (plan.Ids.Count == 0)
            {
                // Nothing left to process, so completion goes through the same path as a finished
                // run and closes the window.
                OnCompleted(new CleanupResult());
                return;
            }
            // The call is not awaited; its outcome reaches this view model only through the
            // OnCompleted event.
            _services.WorkshopCleanup.RunAsync(plan, pin.Length > 0 ? pin : null, deleteFiles); // обработчик событий сам переходит в UI-поток
        }
        catch (Exception ex)
        {
            OnCompleted(new CleanupResult { FatalError = ex.Message });
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // During a run, Cancel only asks the service to stop; the window closes when the cancelled
        // result arrives in OnCompleted.
        if (IsRunning)
        {
            _services.WorkshopCleanup.TryCancel();
            StageText = "Отменяем…";
            return;
        }
        Close();
    }

    [RelayCommand]
    private void Login(string? tab)
    {
        // Handlers are removed before the login request is raised, so this instance gets no
        // further service events.
        Close();
        SteamLoginRequested?.Invoke(tab);
    }

    private void OnProgress(CleanupProgress p)
    {
        // Прогресс шлётся на каждый Steam-колбэк — диспатч каждого залил бы UI-поток событиями и подвесил ввод.
        // Храним только последний прогресс и планируем один разбор в UI-потоке.
        System.Threading.Interlocked.Exchange(ref _pendingProgress, p);
        // If a callback is already queued, it will read the value just stored, so no second
        // dispatch is needed.
        if (System.Threading.Interlocked.Exchange(ref _pumpScheduled, 1) == 1) { return; }
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before the value is taken, so progress arriving after this point
            // queues a fresh dispatch instead of being lost.
            System.Threading.Interlocked.Exchange(ref _pumpScheduled, 0);
            CleanupProgress? last = System.Threading.Interlocked.Exchange(ref _pendingProgress, null);
            // Updates arriving after the stage has left Running, for example after an error, are
            // dropped.
            if (last != null && IsRunning) { ApplyProgress(last); }
        });
    }

    private void ApplyProgress(CleanupProgress p)
    {
        if (p.Stage == "connecting")
        {
            StageText = string.IsNullOrEmpty(p.StageMessage) ? "Подключение к Steam…" : p.StageMessage;
            CurrentTitle = null;
            Counter = $"0 / {p.Total}";
            // Connecting shows a small fixed 3 percent so the bar is not empty while the session
            // is silent.
            Pct = 3;
            return;
        }
        CurrentAction = p.Stage == "delete" ? "Удаление:" : "Отписка от:";
        CurrentTitle = string.IsNullOrEmpty(p.CurrentTitle) ? $"Мод {p.CurrentId}" : p.CurrentTitle;
        Counter = $"{p.CurrentIndex} / {p.Total}";
        StageText = "";
        // Example: index 5 of 12 gives about 41.7 percent; a zero total gives 0 rather than
        // dividing by zero.
        Pct = p.Total > 0 ? (double)p.CurrentIndex / p.Total * 100 : 0;
    }

    private void OnCompleted(CleanupResult r)
    {
        // Возможен вызов из чужого потока — UI только в его диспетчере.
        Dispatcher? ui = Application.Current?.Dispatcher;
        // Called off the UI thread, the method re-queues itself on the dispatcher and returns.
        if (ui != null && !ui.CheckAccess()) { ui.BeginInvoke(() => OnCompleted(r)); return; }
        if (r.FatalError != null)
        {
            // Ошибка семейного доступа — возвращаемся к подтверждению и просим пин-код.
            if (Regex.IsMatch(r.FatalError, "семейн|family view", RegexOptions.IgnoreCase) && _plan != null)
            {
                ShowConfirm("Требуется пин-код семейного доступа");
                return;
            }
            ErrorText = r.FatalError;
            Stage = CleanupStage.Error;
            return;
        }
        if (r.Cancelled)
        {
            // Cancellation reports partial counts with the notification's default duration.
            _toasts.ShowNotification($"Отменено\nОтписано: {r.Unsubscribed}\nУдалено папок: {r.Deleted}");
            Close();
            return;
        }
        var lines = new List<string> { "Готово", $"Всего: {r.Total}" };
        if (r.Unsubscribed > 0) { lines.Add($"Отписано: {r.Unsubscribed}"); }
        if (r.Deleted > 0) { lines.Add($"Удалено папок: {r.Deleted}"); }
        if (r.UnsubscribeFailed > 0) { lines.Add($"Не отписано: {r.UnsubscribeFailed}"); }
        if (r.DeleteFailed > 0) { lines.Add($"Не удалено: {r.DeleteFailed}"); }
        // Only the two fixed lines means every counter was zero, so the toast says there was
        // nothing to clean.
        if (lines.Count == 2) { lines.Add("Нечего было чистить"); }
        _toasts.ShowNotification(string.Join("\n", lines), TimeSpan.FromSeconds(5));
        Close();
    }

    private void Close()
    {
        _services.WorkshopCleanup.OnProgress -= OnProgress;
        _services.WorkshopCleanup.OnCompleted -= OnCompleted;
        _close(this);
    }

    /// <summary>Окно закрывается только своими кнопками.</summary>
    public bool TryClose() => false;

    /// <summary>Подставляет кадр окна <c>--demo &lt;kind&gt;</c> без Steam-сессии.</summary>
    public void ShowDemo(string kind)
    {
        // Fake plan: 12 item ids, 5 of them subscribed unless kind is "cleanup-nosubs", 7 GiB on
        // disk.
        _plan = new CleanupPlan
        {
            Ids = Enumerable.Range(1, 12).Select(i => (ulong)i).ToList(),
            SubscribedIds = kind == "cleanup-nosubs" ? [] : [.. Enumerable.Range(1, 5).Select(i => (ulong)i)],
            LocalIds = Enumerable.Range(1, 12).Select(i => (ulong)i).ToList(),
            BytesOnDisk = 7L * 1024 * 1024 * 1024,
            WorkshopDir = @"E:\SteamLibrary\steamapps\workshop\content\440900",
            Authenticated = true,
        };
        // An unknown kind leaves the stage unchanged, though _plan has already been replaced.
        switch (kind)
        {
            case "cleanup-planning":
                Stage = CleanupStage.Planning;
                break;
            case "cleanup-login":
                Stage = CleanupStage.NeedLogin;
                break;
            case "cleanup-confirm":
            case "cleanup-nosubs":
                ShowConfirm();
                break;
            case "cleanup-pin":
                ShowConfirm("Требуется пин-код семейного доступа");
                break;
            case "cleanup-running":
                Stage = CleanupStage.Running;
                ApplyProgress(new CleanupProgress
                {
                    Stage = "unsubscribe", CurrentIndex = 5, Total = 12,
                    CurrentTitle = "Pippi - User & Server Management",
                });
                break;
        }
    }
}

/// <summary>Этап окна отписки.</summary>
public enum CleanupStage
{
    /// <summary>
    /// Initial stage, also set again at the start of StartAsync.
    /// </summary>
    Planning,
    Error,
    Empty,
    /// <summary>
    /// Reached only when the plan has items but the Steam session is not authenticated.
    /// </summary>
    NeedLogin,
    Confirm,
    Running,
}
