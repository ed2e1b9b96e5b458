/*
 * Holds a mod load-order list and a picker that fills it from three sources: Steam Workshop
 * catalogue pages, the local Steam Workshop folder, and extra folders from the config. Every
 * change to the order goes through RefreshOrder. It renumbers the cards, fills in the cached
 * title, preview and author, and marks source tiles that are already in the order. Workshop pages
 * load asynchronously, and a sequence counter drops replies that a newer request has overtaken.
 * The local and extra sources are scanned once, on first switch to them, and kept in memory. Apply
 * hands the ordered entries back to the caller, and Close discards any reply still in flight.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuataTo.Services;

namespace QuataTo.UI.ViewModels;

/// <summary>
/// Порядок подключения модов запуска + выбор из источников (каталог мастерской Steam, локальная папка Steam Workshop,
/// дополнительные папки).
/// </summary>
public partial class ModOrderViewModel : ObservableObject, IModal
{
    /// <summary>
    /// Steam app id passed to the workshop query and the local folder scan.
    /// </summary>
    private const int ConanAppId = 440900;

    private readonly AppServices _services;
    private readonly UiPrefs _prefs = UiPrefs.Load();
    private readonly Action<IModal> _close;
    private readonly Action<List<string>> _apply;
    private readonly DispatcherTimer _searchDebounce;
    // ID мода → данные плитки (название/превью/автор).
    private readonly Dictionary<string, WorkshopInfo> _info = new();
    // Источники — списки уже готовых плиток; монотонный счётчик отбрасывает ответы, обогнанные новым запросом.
    private List<ModSourceItemViewModel> _localItems = null!;
    private List<ModSourceItemViewModel> _extraItems = null!;
    /// <summary>
    /// Per-source loading flags, kept because IsSourceLoading is one shared indicator and must be
    /// restored when the user switches sources.
    /// </summary>
    private bool _localLoading;
    private bool _extraLoading;
    private bool _workshopLoading;
    /// <summary>
    /// Raised by every workshop request and by Close. A reply whose captured value no longer
    /// matches is ignored.
    /// </summary>
    private int _seq;

    public ModOrderViewModel(AppServices services, IEnumerable<string> entries, string edition,
        Action<List<string>> apply, Action<IModal> close)
    {
        _services = services;
        _apply = apply;
        _close = close;

        SortOptions =
        [
            new SelectOption("trend",       "Популярное за неделю"),
            new SelectOption("subscribed",  "По подпискам"),
            new SelectOption("lastupdated", "По обновлению"),
            new SelectOption("mostrecent",  "Новые"),
        ];
        CountOptions = [new SelectOption("30","30"), new SelectOption("50","50"), new SelectOption("70","70"), new SelectOption("100","100")];

        // Размер страницы и вид — из сохранённых настроек
        _sort = SortOptions[0];
        // A saved page size outside 30/50/70/100 falls back to 30, so the First lookup below
        // always finds a matching option.
        int size = new[] { 30, 50, 70, 100 }.Contains(_prefs.ModSourcePageSize) ? _prefs.ModSourcePageSize : 30;
        // Assigning the backing fields rather than the properties skips OnSortChanged and
        // OnCountChanged, so nothing loads during construction. Start does the first load.
        _count = CountOptions.First(o => o.Value == size.ToString());
        
        // Set through the field so the constructor does not write the same value back to the
        // preferences.
        _isGridView = _prefs.ModSourceView == "grid";

        Tags = new ObservableCollection<ModTagViewModel>(ConanTags.Select(t => new ModTagViewModel(t)));
        // The edition name is matched to a tag case-insensitively, so "legacy" activates "Legacy".
        // An edition with no matching tag simply leaves every tag off.
        var editionTag = Tags.FirstOrDefault(t => string.Equals(t.Tag, edition, StringComparison.OrdinalIgnoreCase));
        if (editionTag != null) editionTag.IsActive = true;

        // Дебаунс поиска.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // The timer stops itself before loading, so each pause in typing produces exactly one
        // query.
        _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); LoadWorkshopPageAsync(reset: true); };

        // Entries are added as given, without the Contains check that Add uses, so duplicates in
        // the incoming list are kept.
        foreach (var e in entries)
            Order.Add(new ModOrderItemViewModel(e));
        foreach (var o in Order.Where(o => o.IsWorkshop))
        {
            // Only the cache is consulted here. Entries it does not know are fetched later by
            // LoadOrderInfoAsync.
            var info = WorkshopInfoCache.Get(o.Entry);
            if (info != null)
                _info[o.Entry] = info;
        }
        RefreshOrder();
    }
    

    // Порядок подключения
    public ObservableCollection<ModOrderItemViewModel> Order { get; } = new();
    public string OrderCountText => $"({Order.Count})";
    public bool IsOrderEmpty => Order.Count == 0;

    [ObservableProperty] private bool _isOrderLoading;

    /// <summary>
    /// True only for non-empty strings of ASCII digits: "12345" passes, while "" and "12a" do not.
    /// </summary>
    public static bool IsWorkshopId(string s) => s.Length > 0 && s.All(char.IsAsciiDigit);

    /// <summary>
    /// Must run after every change to Order. Index is 1-based, and entries without known info get
    /// Apply(null).
    /// </summary>
    private void RefreshOrder()
    {
        for (int i = 0; i < Order.Count; i++)
        {
            Order[i].Index = i + 1;
            _info.TryGetValue(Order[i].Entry, out var info);
            Order[i].Apply(info);
        }
        OnPropertyChanged(nameof(OrderCountText));
        OnPropertyChanged(nameof(IsOrderEmpty));
        // «В порядке!» на источниках — вместо кнопки «Добавить»
        var inOrder = new HashSet<string>(Order.Select(o => o.Entry));
        // Keeps the "already added" state of visible tiles in sync, since RenderSource only sets
        // it when tiles are rebuilt.
        foreach (var s in SourceItems) s.InOrder = inOrder.Contains(s.Id);
    }

    public bool Contains(string entry) => Order.Any(o => o.Entry == entry);

    [RelayCommand]
    private void Remove(ModOrderItemViewModel? item)
    {
        if (item == null) return;
        Order.Remove(item);
        RefreshOrder();
    }

    public void Add(string entry)
    {
        if (Contains(entry)) return;
        Order.Add(new ModOrderItemViewModel(entry));
        RefreshOrder();
    }

    /// <summary>Перетаскивание карточки внутри порядка. insertAt — индекс до удаления.</summary>
    public void Move(ModOrderItemViewModel item, int insertAt)
    {
        // An item not in Order is ignored, but RefreshOrder is skipped too.
        int from = Order.IndexOf(item);
        if (from < 0) return;
        if (from < insertAt) insertAt--;          // Вытащили сверху — остальное съехало вверх
        // Example: five cards, dragging index 1 to insertAt 4 (above the last card). Because from
        // < insertAt, the target becomes 3, and Move(1, 3) places it just before the former index
        // 4. Dropping below the last card (insertAt 5) becomes 4, the end of the list.
        insertAt = Math.Clamp(insertAt, 0, Order.Count - 1);
        if (from != insertAt) Order.Move(from, insertAt);
        RefreshOrder();
    }

    /// <summary>Перетащили карточку источника в порядок.</summary>
    public void Insert(ModSourceItemViewModel source, int insertAt)
    {
        if (Contains(source.Id)) return;
        // Unlike Move, nothing is removed first, so the valid range is 0..Count, where Count
        // appends.
        Order.Insert(Math.Clamp(insertAt, 0, Order.Count), new ModOrderItemViewModel(source.Id));
        RefreshOrder();
    }

    /// <summary>Сбросить полоски-индикаторы.</summary>
    public void ClearMarkers()
    {
        foreach (var o in Order) o.Marker = DropMarker.None;
    }

    /// <summary>Куда сейчас встанет перетаскиваемая карточка ВНЕ порядка: индекс вставки (как у Move/Insert) или null.</summary>
    public int? MarkerInsertIndex()
    {
        for (int i = 0; i < Order.Count; i++)
        {
            // The first card carrying a marker decides the result. Above gives its own index and
            // Below gives the next one, matching Insert's convention.
            if (Order[i].Marker == DropMarker.Above) return i;
            if (Order[i].Marker == DropMarker.Below) return i + 1;
        }
        return null;
    }

    /// <summary>Поставить полоску-индикатор на одну карточку, с остальных снять.</summary>
    public void SetMarker(ModOrderItemViewModel item, DropMarker marker)
    {
        // Assigns only where the value differs, so cards that keep their marker are not written.
        foreach (var o in Order) { var m = ReferenceEquals(o, item) ? marker : DropMarker.None; if (o.Marker != m) o.Marker = m; }
    }

    

    public async Task LoadOrderInfoAsync()
    {
        // Догружаем только отсутствующие
        var need = Order.Where(o => o.IsWorkshop && !_info.ContainsKey(o.Entry)).Select(o => o.Entry).ToList();
        if (need.Count == 0) return;
        IsOrderLoading = true;
        try { await FetchInfoAsync(need); }
        finally { IsOrderLoading = false; }
        // Runs after the fetch whether it succeeded or not, so loaded names appear and cards stay
        // correctly numbered.
        RefreshOrder();
    }

    /// <summary>Догрузить данные модов в _info через GetPublishedFileDetails чанками по 100.</summary>
    private async Task FetchInfoAsync(List<string> ids)
    {
        var fetched = new Dictionary<string, WorkshopInfo>();
        // Each chunk is handled independently. A failure in one chunk, including an id that
        // long.Parse rejects, loses only that chunk's results.
        foreach (var chunk in ids.Chunk(100))
        {
            try
            {
                var longIds = chunk.Select(long.Parse).ToList();
                var details = await _services.SteamWebApi.GetPublishedFileDetailsAsync(longIds, CancellationToken.None);
                var creators = details.Values.Select(d => d.CreatorSteamId)
                    .Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
                // Creator names are requested concurrently, one task per distinct creator. If any
                // of these tasks fails, WhenAll throws and the chunk is dropped.
                var names = creators.ToDictionary(s => s, s => _services.SteamPlayers.GetPlayerNameAsync(s, CancellationToken.None));
                await Task.WhenAll(names.Values);

                foreach (var id in longIds)
                {
                    if (!details.TryGetValue(id, out var d)) continue;
                    // After WhenAll every task has completed, so Result does not block. A missing
                    // creator id yields an empty author.
                    string author = string.IsNullOrEmpty(d.CreatorSteamId) || !names.TryGetValue(d.CreatorSteamId, out var n)
                        ? "" : n.Result ?? "";
                    fetched[id.ToString()] = new WorkshopInfo(d.Title ?? "", d.PreviewUrl ?? "", author);
                }
            }
            catch (Exception ex) { Debug.WriteLine("[ModOrder] info fetch failed: " + ex.Message); }
        }
        // Results are merged into _info only after all chunks have run, and the shared cache is
        // written only when something was fetched.
        foreach (var (id, info) in fetched) _info[id] = info;

        if (fetched.Count > 0)
            WorkshopInfoCache.Put(fetched);
    }

    // Источники.

    public bool IsWorkshopSource => Source == "workshop";
    public bool IsLocalSource  => Source == "local";
    public bool IsExtraSource  => Source == "extra";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsWorkshopSource), nameof(IsLocalSource),
        nameof(IsExtraSource), nameof(ShowPager))]
    private string _source = "workshop";

    public ObservableCollection<ModSourceItemViewModel> SourceItems { get; } = new();

    [ObservableProperty] private string _sourceLoadingText = "Загрузка…";
    [ObservableProperty]
    private bool _isSourceLoading;
    /// <summary>
    /// CanPrev and CanNext read IsSourceLoading but are not listed in its attribute, so they are
    /// raised by hand.
    /// </summary>
    partial void OnIsSourceLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanPrev));
        OnPropertyChanged(nameof(CanNext));
    }
    [ObservableProperty] private string? _sourceStatus;

    /// <summary>Вид источника: плитка / список.</summary>
    [ObservableProperty] private bool _isGridView;
    partial void OnIsGridViewChanged(bool value)
    {
        _prefs.ModSourceView = value ? "grid" : "list";
        _prefs.Save();
    }
    [RelayCommand] private void SetView(string view) => IsGridView = view == "grid";

    [ObservableProperty] private string _search = "";
    /// <summary>
    /// Each keystroke restarts the 350 ms timer. Five characters typed 100 ms apart therefore
    /// produce one query, 350 ms after the last one.
    /// </summary>
    partial void OnSearchChanged(string value)
    {
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }
    public IReadOnlyList<SelectOption> SortOptions { get; }
    [ObservableProperty] private SelectOption _sort = null!;
    partial void OnSortChanged(SelectOption value) => LoadWorkshopPageAsync(reset: true);
    public IReadOnlyList<SelectOption> CountOptions { get; }
    [ObservableProperty] private SelectOption _count = null!;
    /// <summary>
    /// A value that parses is saved as the preferred page size. The catalogue then reloads from
    /// page 1 in any case.
    /// </summary>
    partial void OnCountChanged(SelectOption value)
    {
        if (int.TryParse(value.Value, out int n))
        {
            _prefs.ModSourcePageSize = n;
            _prefs.Save();
        }
        LoadWorkshopPageAsync(reset: true);
    }

    public ObservableCollection<ModTagViewModel> Tags { get; }
    public bool HasActiveTags => Tags.Any(t => t.IsActive);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PageText), nameof(ShowPager), nameof(CanPrev), nameof(CanNext))]
    private int _pageIdx;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalPagesText), nameof(ShowPager), nameof(CanPrev), nameof(CanNext))]
    private int _totalPages = 1;
    private string? _workshopError;
    private string? _localError;
    private string? _extraError;

    /// <summary>Номер страницы для показа (с единицы).</summary>
    public string PageText => (PageIdx + 1).ToString();

    public string TotalPagesText => TotalPages.ToString();
    /// <summary>
    /// The pager shows on the workshop source when there is more than one page, or when the current
    /// page is not the first.
    /// </summary>
    public bool ShowPager => IsWorkshopSource && (TotalPages > 1 || PageIdx != 0);
    public bool CanPrev => !IsSourceLoading && PageIdx > 0;
    public bool CanNext => !IsSourceLoading && PageIdx + 1 < TotalPages;

    [RelayCommand]
    private void ToggleTag(ModTagViewModel tag)
    {
        tag.IsActive = !tag.IsActive;
        OnPropertyChanged(nameof(HasActiveTags));
        LoadWorkshopPageAsync(reset: true);
    }

    [RelayCommand]
    private void ClearTags()
    {
        if (!HasActiveTags) return;
        foreach (var t in Tags) t.IsActive = false;
        OnPropertyChanged(nameof(HasActiveTags));
        LoadWorkshopPageAsync(reset: true);
    }

    [RelayCommand] private void PrevPage() { if (!CanPrev) return; PageIdx--; LoadWorkshopPageAsync(reset: false); }
    [RelayCommand] private void NextPage() { if (!CanNext) return; PageIdx++; LoadWorkshopPageAsync(reset: false); }

    /// <summary>Ввод номера страницы — переход если в границах.</summary>
    public void GoToPage(string text)
    {
        if (!IsWorkshopSource || _workshopLoading) return;
        // On unparsable input, PageText is re-raised so the box reverts to the current page
        // number.
        if (!int.TryParse(text, out int n)) { OnPropertyChanged(nameof(PageText)); return; }
        // Input is clamped to 1..TotalPages. With 3 pages, "0" goes to page 1 and "99" goes to
        // page 3, stored as the 0-based index 2.
        int idx = Math.Clamp(n, 1, Math.Max(1, TotalPages)) - 1;
        if (idx == PageIdx) { OnPropertyChanged(nameof(PageText)); return; }
        PageIdx = idx;
        LoadWorkshopPageAsync(reset: false);
    }

    private List<ModSourceItemViewModel> _workshopItems = new();

    public async Task LoadWorkshopPageAsync(bool reset)
    {
        // Каждый новый запрос отменяет предыдущий: печатание в поле поиска не копит ответы.
        if (reset)
        {
            PageIdx = 0;
            TotalPages = 1;
            _workshopItems = new List<ModSourceItemViewModel>();
            if (IsWorkshopSource) RenderSource();
        }
        int seq = ++_seq;
        _workshopLoading = true;
        _workshopError = null;
        // Loading text and indicator are touched only when the workshop source is visible, because
        // the indicator is shared with the other sources.
        if (IsWorkshopSource)
        {
            SourceLoadingText = "Загрузка страницы…";
            IsSourceLoading = true;
            SourceStatus = null;
        }

        string tags = string.Join(",", Tags.Where(t => t.IsActive).Select(t => t.Tag));
        int count = int.TryParse(Count.Value, out int c) ? c : 30;
        var (ok, result, error) = await _services.WorkshopBrowse.QueryAsync(
            ConanAppId, Search.Trim(), Sort.Value, tags, "*", count, page: PageIdx + 1, CancellationToken.None);
        // A newer request or a Close has happened since this one started, so this reply is
        // discarded without touching any state.
        if (seq != _seq) return;
        _workshopLoading = false;
        if (IsWorkshopSource) IsSourceLoading = false;

        if (!ok || result == null)
        {
            _workshopError = error ?? "Не удалось загрузить каталог мастерской";
            _workshopItems = new List<ModSourceItemViewModel>();
            if (IsWorkshopSource) RenderSource();
            return;
        }

        // Prefers the page count the service returns. Otherwise it is derived from the total: 125
        // results at 50 per page gives ceil(2.5) = 3, and 0 results gives 1.
        TotalPages = result.TotalPages > 0 ? result.TotalPages : Math.Max(1, (int)Math.Ceiling((double)result.Total / count));
        // A page number reported by the service replaces the requested one.
        if (result.Page is >= 1)
            PageIdx = result.Page.Value - 1;
        var fetched = new Dictionary<string, WorkshopInfo>();
        _workshopItems = result.Items.Select(it =>
        {
            // Catalogue results also feed _info and the shared cache, so order cards for these
            // mods show names without a separate fetch.
            fetched[it.Id] = new WorkshopInfo(it.Title, it.PreviewUrl, it.CreatorName ?? "");
            return new ModSourceItemViewModel(it.Id,
                string.IsNullOrEmpty(it.Title) ? "Без названия" : it.Title,
                it.PreviewUrl, it.CreatorName ?? "", BuildWorkshopSub(it), noDetails: false);
        }).ToList();

        foreach (var (id, info) in fetched) _info[id] = info;
        WorkshopInfoCache.Put(fetched);
        if (IsWorkshopSource) RenderSource();
    }

    /// <summary>
    /// Builds the tile subtitle from the parts that are present, for example "5.0 МБ · 12 345
    /// подписок · Weapons, Map". It returns "" when no part applies.
    /// </summary>
    private static string BuildWorkshopSub(WorkshopBrowseItem it)
    {
        var parts = new List<string>();
        if (it.FileSize > 0) parts.Add(HumanBytes(it.FileSize));
        if (it.Subscriptions > 0) parts.Add(it.Subscriptions.ToString("#,0", RuNumbers) + " подписок");
        if (it.Tags.Count > 0) parts.Add(string.Join(", ", it.Tags.Take(2)));
        return string.Join(" · ", parts);
    }

    /// <summary>Размер в байтах в человекочитаемом виде.</summary>
    public static string HumanBytes(long n)
    {
        if (n <= 0) return "0 Б";
        string[] u = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
        double v = n; int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        // Divides by 1024 until the value is below 1024 or the unit is ТБ. Bytes and КБ are shown
        // without decimals, so 2048 gives "2 КБ", and larger units get one decimal, so 5,242,880
        // gives "5.0 МБ". InvariantCulture makes the separator a dot.
        return v.ToString(i < 2 ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + u[i];
    }
    
    private async Task LoadLocalAsync()
    {
        _localLoading = true;
        SourceLoadingText = "Сканирование папки Steam Workshop…";
        IsSourceLoading = true;
        SourceStatus = null;
        try
        {
            // The folder scan runs on the thread pool to keep the UI thread free.
            var mods = await Task.Run(() => LocalWorkshopService.Enumerate(ConanAppId));
            _localError = null;
            // Имя/превью/автор тянутся через общий кэш мастерской.
            var ids = mods.Where(m => !_info.ContainsKey(m.Id)).Select(m => m.Id).ToList();
            // Iterates over a copy because matching ids are removed from the list inside the loop.
            // What remains goes to the network fetch.
            foreach (var id in ids.ToList())
            {
                var cached = WorkshopInfoCache.Get(id);
                if (cached != null) { _info[id] = cached; ids.Remove(id); }
            }
            if (ids.Count > 0) await FetchInfoAsync(ids);

            // Подписи строим по уже полученным данным
            _localItems = mods.Select(m =>
            {
                _info.TryGetValue(m.Id, out var info);
                return new ModSourceItemViewModel(m.Id,
                    string.IsNullOrEmpty(info?.Title) ? "Мод " + m.Id : info!.Title,
                    info?.Preview, info?.Author ?? "", m.Id + " · " + HumanBytes(m.SizeBytes), noDetails: false);
            }).ToList();
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[ModOrder] local scan failed: " + ex.Message);
            _localError = "Не удалось прочитать папку Steam Workshop";
            _localItems = new List<ModSourceItemViewModel>();
        }
        finally
        {
            _localLoading = false;
            // Cleared in finally, so a failed scan still ends the loading indicator. The error
            // text is shown by RenderSource.
            IsSourceLoading = false;
        }
        if (IsLocalSource) RenderSource();
        // The fetch may have added info for mods that are also in the order, so the order cards
        // are refreshed too.
        RefreshOrder();
    }

    private async Task LoadExtraAsync()
    {
        _extraLoading = true;
        SourceLoadingText = "Сканирование дополнительных папок…";
        IsSourceLoading = true;
        SourceStatus = null;
        try
        {
            // A missing folder list in the config is treated as empty.
            var folders = _services.Config.Load().ExtraModFolders ?? new List<string>();
            var mods = await Task.Run(() => ExtraFoldersService.EnumerateAll(folders));
            _extraError = null;
            // Extra-folder tiles use the file path as their id and are flagged to have no details
            // page. An empty name falls back to the file name.
            _extraItems = mods.Select(m => new ModSourceItemViewModel(m.Path,
                    string.IsNullOrEmpty(m.Name) ? Path.GetFileName(m.Path) : m.Name, null, "",
                    HumanBytes(m.SizeBytes) + " · " + m.Path, noDetails: true)).ToList();
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[ModOrder] extra scan failed: " + ex.Message);
            _extraError = "Не удалось прочитать дополнительные папки";
            _extraItems = new List<ModSourceItemViewModel>();
        }
        finally
        {
            _extraLoading = false;
            IsSourceLoading = false;
        }
        if (IsExtraSource) RenderSource();
    }

    [RelayCommand]
    private void SwitchSource(string src)
    {
        if (src == Source) return;
        Source = src;
        // Restores the shared indicator from the per-source flag of the source being shown.
        IsSourceLoading = src == "workshop" ? _workshopLoading : src == "local" ? _localLoading : _extraLoading;
        if (src == "workshop")
        {
            RenderSource();
            // The catalogue is queried again only when it holds no items and no request is
            // running. This includes a page that came back empty or failed.
            if (_workshopItems.Count == 0 && !_workshopLoading) LoadWorkshopPageAsync(true);
        }
        else if (src == "local")
        {
            // Scans only on the first visit. Afterwards the kept list is shown, and while a scan
            // is running the indicator alone is shown until the scan renders.
            if (_localItems == null && !_localLoading) _ = LoadLocalAsync();
            else RenderSource();
        }
        else
        {
            if (_extraItems == null && !_extraLoading) _ = LoadExtraAsync();
            else RenderSource();
        }
    }

    /// <summary>Наполняет плитки выбранным источником и выставляет <see cref="SourceStatus"/>.</summary>
    private void RenderSource()
    {
        var items = Source switch
        {
            "workshop" => _workshopItems,
            "local" => _localItems ?? new List<ModSourceItemViewModel>(),
            _ => _extraItems ?? new List<ModSourceItemViewModel>(),
        };
        // The list is rebuilt in full, and each tile's InOrder flag is recomputed against the
        // current order.
        SourceItems.Clear();
        var inOrder = new HashSet<string>(Order.Select(o => o.Entry));
        foreach (var it in items)
        {
            it.InOrder = inOrder.Contains(it.Id);
            SourceItems.Add(it);
        }

        SourceStatus = null;
        if (items.Count == 0)
        {
            // The status for an empty list is chosen in this order: for the workshop, no status
            // while loading, then "empty" or "not found" depending on the search text, then the
            // error. For local and extra, a status appears only once their scan has run.
            if (IsWorkshopSource && !_workshopLoading && _workshopError == null)
                SourceStatus = string.IsNullOrEmpty(Search) ? "Каталог пуст" : "Ничего не найдено";
            else if (IsWorkshopSource && _workshopError != null)
                SourceStatus = _workshopError;
            else if (IsLocalSource && _localItems != null)
                SourceStatus = _localError ?? "В папке Steam Workshop нет модов для этой игры";
            else if (IsExtraSource && _extraItems != null)
                SourceStatus = _extraError ?? ((_services.Config.Load().ExtraModFolders?.Count ?? 0) == 0
                    ? "Не добавлено ни одной папки. Настройки → Приложение → Дополнительные папки с модами"
                    : "В указанных папках не найдено ни одного .pak-файла");
        }
        OnPropertyChanged(nameof(ShowPager));
        // Each render starts at the top. The stored offset is reset, and the view is asked to
        // scroll.
        SourceOffset = 0;
        SourceScrollToTop?.Invoke();
    }

    /// <summary>Попросить VIEW прокрутить список источника вверх (после смены источника/перезагрузки каталога).</summary>
    public event Action? SourceScrollToTop;

    // Смещения прокрутки списков.
    public double SourceOffset { get; set; }
    public double OrderOffset { get; set; }

    // Детали.

    /// <summary>Запрос окна деталей: модель, ID мода и признак «открыто из порядка подключения».</summary>
    public event Action<ModOrderViewModel, string, bool>? DetailsRequested;

    [RelayCommand]
    private void OpenDetails(ModSourceItemViewModel? item)
    {
        // Tiles from the extra folders have no details page, and a null item is ignored.
        if (item == null || item.NoDetails) return;
        DetailsRequested?.Invoke(this, item.Id, false);
    }

    [RelayCommand]
    private void OpenOrderDetails(ModOrderItemViewModel? item)
    {
        // Only workshop entries open details, and they are flagged as coming from the order.
        if (item == null || !item.IsWorkshop) return; // Блокировка локальных страниц.
        DetailsRequested?.Invoke(this, item.Entry, true);
    }

    /// <summary>Список для навигации деталей: <paramref name="fromOrder"/> — порядок подключения, иначе плитки источника.</summary>
    public List<string> GetNavList(bool fromOrder)
        => fromOrder
            ? Order.Where(o => o.IsWorkshop).Select(o => o.Entry).ToList()
            : SourceItems.Where(s => !s.NoDetails).Select(s => s.Id).ToList();

    // Применение / закрытие.

    [RelayCommand]
    private void Apply()
    {
        // The caller receives a new list with the entries in their current order.
        _apply(Order.Select(o => o.Entry).ToList());
        Close();
    }

    [RelayCommand]
    private void Close()
    {
        _searchDebounce.Stop();
        // No reply that arrives after this point can still update the closed view model.
        _seq++; // Отбросить ответы, которые ещё в пути
        _close(this);
    }

    /// <summary>
    /// Closing always succeeds.
    /// </summary>
    public bool TryClose() { Close(); return true; }

    /// <summary>Стартовая загрузка: данные порядка и первая страница мастерской.</summary>
    public void Start()
    {
        // Both loads start without awaiting and run concurrently. Each handles its own loading
        // state.
        _ = LoadOrderInfoAsync();
        _ = LoadWorkshopPageAsync(reset: true);
    }

    /// <summary>
    /// The group separator is a non-breaking space, so "#,0" formats 12345 as "12 345" without
    /// breaking the line.
    /// </summary>
    private static readonly NumberFormatInfo RuNumbers = new() { NumberGroupSeparator = "\u00A0" };

    /// <summary>
    /// Source of the tag chips. Active tags are sent to the catalogue query joined by commas.
    /// </summary>
    private static readonly string[] ConanTags =
    {
        "Enhanced", "Legacy", "Roleplaying", "Buildings", "Cosmetic", "Weapons",
        "Armors", "Map", "NPCs", "Features", "Balance", "Interface", "Total Conversion"
    };
}
