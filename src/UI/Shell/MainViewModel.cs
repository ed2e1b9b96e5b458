using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuataTo.Models;
using QuataTo.Services;
using QuataTo.Services.Steam;
using QuataTo.UI.ViewModels;

namespace QuataTo.UI.Shell;

/// <summary>
/// Главный экран: список серверов, панель запуска, шапка и стек модальных окон.
/// Здесь сходятся все события моделей представления.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Captured at construction, so this view model must be built on the UI thread. Monitor and
    /// Steam events are marshalled through it.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    // Открытые окна, которым шлём обновления (null - окно закрыто).
    private SettingsViewModel? _settings;
    private SteamLoginViewModel? _login;

    private ServerCardViewModel? _current;   // выбор, уже переданный PlayPanel и Discord
    private bool _syncing;                    // пересборка карточек: ListBox временно сбрасывает выбор
    private string? _selectAfterUpdate;       // карточка сохранённого сервера, выбрать после обновления
    /// <summary>
    /// Lets OnAuthState react only to the transition into LoggedOn.
    /// </summary>
    private bool _wasLoggedOn;

    public AppServices Services { get; }
    public ToastsViewModel Toasts { get; } = new();
    public PlayPanelViewModel PlayPanel { get; }
    public BannersViewModel Banners { get; }
    public SteamAccountViewModel SteamAccount { get; }

    public ObservableCollection<ServerCardViewModel> Servers { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditServerCommand))]
    private ServerCardViewModel? _selectedServer;

    /// <summary>Ошибка загрузки списка и/или пометка «список из кэша».</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLoadNotice))]
    private string? _loadNotice;
    public bool HasLoadNotice => !string.IsNullOrEmpty(LoadNotice);

    [ObservableProperty] private bool _isNewsOpen;

    /// <summary>Стек модалок; показывается только верхняя.</summary>
    public ObservableCollection<object> Modals { get; } = new();
    /// <summary>
    /// The most recently pushed modal is on top.
    /// </summary>
    public object? TopModal => Modals.Count > 0 ? Modals[^1] : null;
    public bool HasModal => Modals.Count > 0;

    /// <summary>Прогресс для значка на панели задач: 0..1 или null (убрать).</summary>
    public event Action<double?>? TaskbarProgress;

    public MainViewModel(AppServices services)
    {
        Services = services;
        PlayPanel = new PlayPanelViewModel(services, Toasts);
        Banners = new BannersViewModel(services);
        SteamAccount = new SteamAccountViewModel(services.SteamAuth);

        // TopModal and HasModal are computed, so they need explicit notification on every stack
        // change.
        Modals.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(TopModal));
            OnPropertyChanged(nameof(HasModal));
        };

        PlayPanel.OpenSettingsRequested += target => OpenSettingsAt(target);
        PlayPanel.ShowOutdatedRequested += OpenGameOutdated;
        PlayPanel.UpdateGameRequested += UpdateGame;
        SteamAccount.LoginRequested += OpenLogin;
        Banners.OpenNewsRequested += () =>
        {
            IsNewsOpen = true;
            Banners.MarkSeen();
        };
    }

    // ===== Запуск =====

    /// <summary>Последовательность старта.</summary>
    public async Task StartAsync()
    {
        try
        {
            // Сохранённый профиль опубликован до подписки - читаем Snapshot один раз.
            Services.SteamAuth.OnStateChanged += OnAuthState;
            SteamAccount.Apply(Services.SteamAuth.Snapshot);
            // Runs off the UI thread. Its outcome arrives through OnAuthState.
            _ = Task.Run(() => Services.SteamAuth.TrySilentReauthAsync());

            Services.Monitor.OnServersUpdated += (_, list) => _ui.BeginInvoke(() => SyncServers(list));
            // Not awaited. LoadServersAsync catches its own errors into LoadNotice.
            _ = LoadServersAsync();

            Services.GameMonitor.Start();
            _ = Banners.LoadAsync();

            // A failed check returns null, so no prompt appears.
            var release = await Services.Update.CheckAsync();
            if (release != null && Services.Update.IsNewer(release))
                OpenUpdatePrompt(release);

            await CheckGameVersionsAsync();
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[Shell] start failed: " + ex);
        }
    }

    private async Task LoadServersAsync()
    {
        try
        {
            var list = await Services.Monitor.LoadConfigAsync();
            var m = Services.Monitor;
            var notes = new List<string>();
            if (!string.IsNullOrEmpty(m.LastLoadError)) notes.Add(m.LastLoadError);
            if (m.IsFromCache)
                notes.Add(m.CacheSavedAt is { } at
                    ? $"Список серверов из кэша от {at:dd.MM.yyyy HH:mm}"
                    : "Список серверов из встроенной копии");
            LoadNotice = notes.Count > 0 ? string.Join("\n", notes) : null;
            SyncServers(list.ToList());
            // Monitoring starts only after the first sync. If LoadConfigAsync throws, it is never
            // started.
            m.StartMonitoring();
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[Shell] server list failed: " + ex);
            LoadNotice = "Не удалось загрузить список серверов: " + ex.Message;
        }
    }

    /// <summary>Кадр модалки для разработки: <c>--demo &lt;kind&gt;</c>, без Steam и без списка серверов.</summary>
    public void ShowDemo(string kind)
    {
        // Kinds are dispatched by prefix. An unmatched kind opens nothing.
        if (kind.StartsWith("cleanup-"))
            OpenCleanup().ShowDemo(kind);
        else if (kind.StartsWith("update-"))
            OpenUpdatePrompt(new LauncherReleaseInfo { Version = new Version(9, 9, 9) }).ShowDemo(kind); // версия для демо
        else if (kind.StartsWith("verify-") || kind.StartsWith("download-") || kind.StartsWith("install-"))
            OpenVerify("enhanced", autoDownload: false).ShowDemo(kind);
    }

    private async Task CheckGameVersionsAsync()
    {
        try
        {
            // null - проверка уже идёт; пустой список - Steam не подключён
            var versions = await Services.GameVersions.CheckAsync();
            if (versions != null) PlayPanel.SetGameVersions(versions);
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[Shell] game version check failed: " + ex.Message);
        }
    }

    // Приходит из потока Steam.
    private void OnAuthState(SteamAuthStateSnapshot s) => _ui.BeginInvoke(() =>
    {
        bool loggedOn = s.State == SteamAuthState.LoggedOn;
        SteamAccount.Apply(s);
        _login?.OnState(s);
        _settings?.SetSteamAuthed(loggedOn);
        // Game versions are rechecked only when the state first turns LoggedOn, not on every
        // LoggedOn snapshot.
        if (loggedOn && !_wasLoggedOn) _ = CheckGameVersionsAsync();
        _wasLoggedOn = loggedOn;
    });

    // ===== Список серверов =====

    /// <summary>
    /// Карточки по Id: новые добавляем, пропавшие убираем, карточку с новым
    /// экземпляром ServerData пересоздаём (её текст неизменен, а PlayPanel
    /// запускает по card.Model). Выбор сохраняется.
    /// </summary>
    private void SyncServers(List<ServerData> list)
    {
        // Taken from _current, because the ListBox may clear SelectedServer while cards are
        // replaced.
        string? keepId = _current?.Id;
        _syncing = true;
        try
        {
            // Null ids are treated as "" on both sides of the comparison.
            var ids = list.Select(d => d.Id ?? "").ToHashSet();
            // Iterating backwards keeps RemoveAt from skipping the next card.
            for (int i = Servers.Count - 1; i >= 0; i--)
                if (!ids.Contains(Servers[i].Id)) Servers.RemoveAt(i);

            for (int i = 0; i < list.Count; i++)
            {
                var data = list[i];
                var card = Servers.FirstOrDefault(c => c.Id == (data.Id ?? ""));
                if (card == null)
                {
                    card = new ServerCardViewModel(data);
                    // New cards take their list position, capped at the current count. Example:
                    // list [A, B, C] against cards [A, C] inserts B at index 1.
                    Servers.Insert(Math.Min(i, Servers.Count), card);
                }
                else if (!ReferenceEquals(card.Model, data))
                {
                    int at = Servers.IndexOf(card);
                    card = new ServerCardViewModel(data);
                    // This is a Replace in place, so the card keeps its position.
                    Servers[at] = card;
                }
                card.ApplyStatus(data);
            }
        }
        finally
        {
            _syncing = false;
        }

        // The saved-server id is consumed only once its card exists. Otherwise it waits for a
        // later update.
        ServerCardViewModel? saved = _selectAfterUpdate == null ? null
            : Servers.FirstOrDefault(c => c.Id == _selectAfterUpdate);
        if (saved != null) _selectAfterUpdate = null;
        SelectedServer = saved ?? Servers.FirstOrDefault(c => c.Id == keepId);
        // Called explicitly, because selection changes during _syncing were skipped and assigning
        // an equal value raises no change.
        ApplySelection();
        if (_current != null) UpdateDiscord(); // свежий онлайн в статусе
    }

    partial void OnSelectedServerChanged(ServerCardViewModel? value) => ApplySelection();

    private void ApplySelection()
    {
        // When the selected instance is already _current, nothing is resent to PlayPanel or
        // Discord.
        if (_syncing || ReferenceEquals(_current, SelectedServer)) return;
        if (_current != null) _current.IsSelected = false;
        _current = SelectedServer;
        if (_current != null) _current.IsSelected = true;
        PlayPanel.SetServer(_current);
        UpdateDiscord();
    }

    private void UpdateDiscord()
    {
        var c = _current;
        if (c == null) Services.DiscordRp.ClearServer();
        else Services.DiscordRp.SetServer(c.Name, c.EditionBadge, c.Kind, null, c.Address, c.Players, c.MaxPlayers);
    }

    // ===== Стек модалок =====

    private void Push(object modal) => Modals.Add(modal);

    /// <summary>Закрытие по колбэку: убираем именно этот экземпляр (он может быть не сверху).</summary>
    private void Close(IModal modal) => Modals.Remove(modal);

    /// <summary>Окно подтверждения: показать, дождаться ответа, убрать.</summary>
    private async Task<bool> ConfirmAsync(string message, string title, IReadOnlyList<string>? items)
    {
        var confirm = new ConfirmViewModel(message, title, items);
        Push(confirm);
        // The finally removes the confirmation even if awaiting Result throws.
        try { return await confirm.Result; }
        finally { Modals.Remove(confirm); }
    }

    /// <summary>Esc: верхняя модалка решает сама (TryClose), подтверждение = «Отмена», иначе закрыть ленту новостей.</summary>
    [RelayCommand]
    private void Escape()
    {
        switch (TopModal)
        {
            // ConfirmViewModel is matched before IModal, so Esc on a confirmation always means
            // "Cancel".
            case ConfirmViewModel confirm: confirm.CancelCommand.Execute(null); break;
            case IModal modal: modal.TryClose(); break;
            default: IsNewsOpen = false; break;
        }
    }

    [RelayCommand]
    private void CloseNews() => IsNewsOpen = false;

    // ===== Настройки =====

    [RelayCommand]
    private void OpenSettings() => ShowSettings();

    private void OpenSettingsAt(string target) => ShowSettings().ShowPath(target);

    private SettingsViewModel ShowSettings()
    {
        // Only one settings window exists. Repeated opens, including OpenSettingsAt, reuse it.
        if (_settings != null) return _settings;
        var vm = new SettingsViewModel(Services, Toasts, (m, t) => ConfirmAsync(m, t, null), Close,
            Services.SteamAuth.Snapshot.State == SteamAuthState.LoggedOn);
        vm.InstallRequested += (key, folder) => OpenVerify(key, autoDownload: false, folder).Start();
        vm.WorkshopCleanupRequested += () => _ = OpenCleanup().StartAsync();
        vm.SteamLoginRequested += OpenLogin;
        vm.Closed += pathsChanged =>
        {
            _settings = null;
            // Paths and versions are rechecked only when settings reports changed paths.
            if (!pathsChanged) return;
            PlayPanel.Recheck();
            _ = CheckGameVersionsAsync();
        };
        _settings = vm;
        Push(vm);
        return vm;
    }

    // ===== Steam =====

    private void OpenLogin(string? tab)
    {
        if (_login != null) return; // окно входа уже открыто
        _login = new SteamLoginViewModel(Services.SteamAuth, tab ?? "credentials", vm =>
        {
            Modals.Remove(vm);
            // The reference check keeps a callback from an older window from clearing a newer
            // _login.
            if (ReferenceEquals(_login, vm)) _login = null;
        });
        Push(_login);
    }

    private WorkshopCleanupViewModel OpenCleanup()
    {
        var vm = new WorkshopCleanupViewModel(Services, Toasts, Close);
        vm.SteamLoginRequested += OpenLogin; // окно отписки к этому моменту уже закрылось
        Push(vm);
        return vm;
    }

    // ===== Игра =====

    /// <summary>Ключ версии → редакция для проверки файлов; у Dune её нет (null).</summary>
    private static string? EditionOf(GameVersionInfo info) => info.Key switch
    {
        GameVersionChecker.KeyLegacy => "legacy",
        GameVersionChecker.KeyEnhanced => "enhanced",
        _ => null,
    };

    /// <summary>«Обновить игру»: проверка и дозагрузка файлов редакции; для Dune - только ошибка.</summary>
    private void UpdateGame(GameVersionInfo info)
    {
        // Only editions mapped by EditionOf can be verified. Any other key ends in an error toast.
        if (EditionOf(info) is { } edition) OpenVerify(edition, autoDownload: true).Start();
        else Toasts.ShowError("Неизвестная редакция игры: " + info.Key);
    }

    private VerifyGameViewModel OpenVerify(string edition, bool autoDownload, string? installPath = null)
    {
        var vm = new VerifyGameViewModel(Services, Toasts, edition, autoDownload, Close, installPath);
        vm.PathChanged += () =>
        {
            _settings?.ReloadPaths();
            PlayPanel.Recheck();
        };
        vm.Finished += () =>
        {
            _ = CheckGameVersionsAsync();
            PlayPanel.Recheck();
        };
        vm.TaskbarProgress += p => TaskbarProgress?.Invoke(p);
        Push(vm);
        return vm;
    }

    private void OpenGameOutdated(GameVersionInfo info)
    {
        Push(new GameOutdatedViewModel(info, Close,
            launch: () =>
            {
                // The version is marked ignored before launching, so the launch does not raise the
                // outdated prompt again.
                PlayPanel.MarkVersionIgnored(info.Key);
                PlayPanel.LaunchNow();
            },
            ignore: (key, build) => Services.GameVersions.IgnoreMismatch(key, build),
            update: UpdateGame));
    }

    private UpdatePromptViewModel OpenUpdatePrompt(LauncherReleaseInfo release)
    {
        var vm = new UpdatePromptViewModel(Services.Update, release, Close);
        vm.TaskbarProgress += p => TaskbarProgress?.Invoke(p);
        Push(vm);
        return vm;
    }

    // ===== Свои серверы =====

    [RelayCommand]
    private void AddServer() => OpenCustomServer(null);

    /// <summary>
    /// Runs only while CanEditServer holds, i.e. the selected card is custom.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditServer))]
    private void EditServer()
    {
        // Карточка "custom:<id>" → запись конфига с этим id.
        var id = SelectedServer!.Id["custom:".Length..];
        // The config is reloaded on each edit. If no entry has that id, nothing opens.
        var entry = Services.Config.Load().CustomServers.Find(e => e.Id == id);
        if (entry != null) OpenCustomServer(entry);
    }

    private bool CanEditServer() => SelectedServer?.IsCustom == true;

    private void OpenCustomServer(CustomServerEntry? entry)
    {
        var vm = new CustomServerViewModel(Services, Toasts, Close, entry);
        // Карточка появится со следующим OnServersUpdated - тогда и выберем её.
        vm.Saved += id => _selectAfterUpdate = id;
        vm.ModOrderRequested += OpenModOrder;
        Push(vm);
    }

    private void OpenModOrder(CustomServerViewModel server)
    {
        var vm = new ModOrderViewModel(Services,
            CustomServerViewModel.ParseMods(server.ModsText),
            server.IsLegacy ? "legacy" : "enhanced",
            list => server.ModsText = string.Join("\n", list),
            Close);
        vm.DetailsRequested += (order, id, fromOrder) =>
            Push(new ModDetailsViewModel(Services, order, id, fromOrder, ConfirmAsync, Close) { Toasts = Toasts });
        Push(vm);
        // Started after Push so the window is already on the stack.
        vm.Start();
    }
}
