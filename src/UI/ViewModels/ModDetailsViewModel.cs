/*
 * Shows one workshop mod's details in a modal and lets the user add it, optionally with its
 * missing dependencies, to the mod order. The constructor starts LoadAsync, which fetches the item
 * through the workshop browse service and fills the gallery, author, stats, tags, description and
 * dependency list, then fetches dependency titles in a second batch request. Each load takes a new
 * value of the shared sequence counter, so a response that arrives after a newer load or after
 * Close is dropped. Prev/Next and dependency links reload the same modal in place, and navigation
 * uses the order's navigation list.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuataTo.Services;

namespace QuataTo.UI.ViewModels;

/// <summary>Полноэкранный просмотр информации о моде.</summary>
public partial class ModDetailsViewModel : ObservableObject, IModal
{
    private readonly AppServices _services;
    private readonly ModOrderViewModel _order;
    /// <summary>
    /// Confirmation callback that takes a message, a caption and a list of item names, and yields
    /// whether the user agreed.
    /// </summary>
    private readonly Func<string, string, IReadOnlyList<string>, Task<bool>> _confirm;
    private readonly Action<IModal> _close;
    /// <summary>
    /// Selects which navigation list GetNavList returns for Prev/Next; opening a dependency sets it
    /// to false.
    /// </summary>
    private bool _fromOrder;
    /// <summary>
    /// Load generation counter: LoadAsync and Close both increment it, and async continuations
    /// compare their captured value so stale results are ignored.
    /// </summary>
    private int _seq;

    [ObservableProperty] private string _id = "";
    [ObservableProperty] private string _title = "Мод";
    /// <summary>
    /// Starts true, so AddCommand stays disabled until the first load has filled the view.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(AddCommand))] private bool _isLoading = true;
    [ObservableProperty] private string? _mainImage;
    [ObservableProperty] private bool _hasGallery;
    public ObservableCollection<GalleryImageViewModel> Gallery { get; } = new();

    [ObservableProperty] private string? _authorName;
    [ObservableProperty] private string? _authorAvatar;
    [ObservableProperty] private string? _authorSteamId;

    [ObservableProperty] private string _sizeText = "—";
    [ObservableProperty] private string _updatedText = "—";
    [ObservableProperty] private string _subsText = "—";

    public ObservableCollection<ModTag> Tags { get; } = new();
    [ObservableProperty] private bool _hasTags;

    public ObservableCollection<ModDependencyViewModel> Dependencies { get; } = new();
    [ObservableProperty] private bool _hasDependencies;

    [ObservableProperty] private string? _description;

    /// <summary>
    /// Drives both the button caption and AddCommand's enabled state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AddText))]
    [NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private bool _alreadyInOrder;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(PrevCommand))] private bool _canPrev;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(NextCommand))] private bool _canNext;

    private string _url = "";

    public ModDetailsViewModel(AppServices services, ModOrderViewModel order, string id, bool fromOrder,
        Func<string, string, IReadOnlyList<string>, Task<bool>> confirm, Action<IModal> close)
    {
        _services = services;
        _order = order;
        _confirm = confirm;
        _close = close;
        // Fire-and-forget: the modal is shown at once in the loading state while the details
        // request runs.
        _ = LoadAsync(id, fromOrder);
    }

    public string AddText => AlreadyInOrder ? "Уже в модлисте" : "Добавить в модлист";

    private async Task LoadAsync(string id, bool fromOrder)
    {
        int seq = ++_seq;
        _fromOrder = fromOrder;
        Id = id;
        IsLoading = true;
        UpdateNav();

        (bool ok, WorkshopDetailsResult? data, string? error) = await _services.WorkshopBrowse.GetDetailsAsync(new[] { id });
        // A newer load or a Close happened during the await, so this result must not overwrite the
        // current view.
        if (seq != _seq) return;

        WorkshopDetailsItem? it = data != null ? data.Items.FirstOrDefault(x => x.Id == id) : null;
        if (!ok || it == null)
        {
            // Toasts is assigned after construction, so the notification only appears if it has
            // been set by then.
            Toasts?.ShowNotification(error ?? "Не удалось загрузить информацию о моде");
            Close();
            return;
        }

        // кешируем инфумацию о моде
        WorkshopInfoCache.Put(new[] { new KeyValuePair<string, WorkshopInfo>(it.Id, new WorkshopInfo(it.Title, it.PreviewUrl, it.CreatorName ?? "")) });

        Title = string.IsNullOrEmpty(it.Title) ? "Мод" : it.Title;

        // галерея
        Gallery.Clear();
        var images = new List<string>();
        if (!string.IsNullOrEmpty(it.PreviewUrl)) images.Add(it.PreviewUrl);
        images.AddRange(it.AdditionalPreviews.Where(u => !string.IsNullOrEmpty(u)));
        foreach (string u in images) Gallery.Add(new GalleryImageViewModel(u));
        // The first image starts highlighted to match MainImage; with no images MainImage stays
        // null.
        if (Gallery.Count > 0) Gallery[0].IsActive = true;
        MainImage = images.FirstOrDefault();
        // The thumbnail strip is only needed when there is something to switch between, i.e. two
        // or more images.
        HasGallery = Gallery.Count > 1;

        // автор
        AuthorSteamId = string.IsNullOrEmpty(it.Creator) ? null : it.Creator;
        AuthorName = string.IsNullOrEmpty(it.CreatorName) ? null : it.CreatorName;
        AuthorAvatar = string.IsNullOrEmpty(it.CreatorAvatar) ? null : it.CreatorAvatar;

        // статы
        SizeText = it.FileSize > 0 ? ModOrderViewModel.HumanBytes(it.FileSize) : "—";
        // TimeUpdated is Unix seconds; for example 0 or less gives the dash placeholder instead of
        // the 1970 epoch.
        UpdatedText = it.TimeUpdated > 0
            ? DateTimeOffset.FromUnixTimeSeconds(it.TimeUpdated).ToLocalTime().ToString("dd.MM.yyyy HH:mm",
                System.Globalization.CultureInfo.InvariantCulture)
            : "—";
        // Groups thousands with a no-break space, e.g. 1234567 becomes "1 234 567" without line
        // wrapping inside the number.
        SubsText = it.Subscriptions.ToString("#,0", new System.Globalization.NumberFormatInfo { NumberGroupSeparator = "\u00A0" });

        // теги
        Tags.Clear();
        foreach (string t in it.Tags) Tags.Add(new ModTag(t));
        HasTags = Tags.Count > 0;

        // описание
        Description = it.Description;

        _url = string.IsNullOrEmpty(it.Url) ? $"https://steamcommunity.com/sharedfiles/filedetails/?id={it.Id}" : it.Url;
        AlreadyInOrder = _order.Contains(it.Id);

        // зависимости
        Dependencies.Clear();
        // Only ids that pass IsWorkshopId become dependency rows, and each row records whether it
        // is already in the order.
        foreach (string depId in it.Dependencies.Where(ModOrderViewModel.IsWorkshopId))
            Dependencies.Add(new ModDependencyViewModel(depId) { InOrder = _order.Contains(depId) });
        HasDependencies = Dependencies.Count > 0;

        IsLoading = false;
        // Recomputed after loading because the mod's membership in the order may have changed the
        // navigation result.
        UpdateNav();

        // имя/превью зависимсотей
        if (Dependencies.Count > 0) await LoadDependenciesAsync(seq);
    }

    private async Task LoadDependenciesAsync(int seq)
    {
        // подтягиваем заголовки зависимостей тем же batch-запросом
        try
        {
            (bool ok, WorkshopDetailsResult? data, string? _) = await _services.WorkshopBrowse.GetDetailsAsync(
                Dependencies.Select(d => d.Id).ToList());
            // Returning here also skips the title fallback below; that fallback only runs after
            // success or a caught exception.
            if (seq != _seq || !ok || data == null) return;
            var pairs = new List<KeyValuePair<string, WorkshopInfo>>();
            foreach (WorkshopDetailsItem item in data.Items)
            {
                pairs.Add(new KeyValuePair<string, WorkshopInfo>(item.Id, new WorkshopInfo(item.Title, item.PreviewUrl, item.CreatorName ?? "")));
                ModDependencyViewModel? dep = Dependencies.FirstOrDefault(d => d.Id == item.Id);
                if (dep != null)
                {
                    dep.Title = string.IsNullOrEmpty(item.Title) ? $"Мод {item.Id}" : item.Title;
                    dep.Preview = string.IsNullOrEmpty(item.PreviewUrl) ? null : item.PreviewUrl;
                }
            }
            WorkshopInfoCache.Put(pairs);
        }
        catch (Exception ex) { Debug.WriteLine("[ModDetails] deps failed: " + ex.Message); }
        // Rows that never received a title keep their loading placeholder; this replaces them with
        // a name built from the id.
        foreach (ModDependencyViewModel d in Dependencies.Where(d => d.Title.StartsWith("Загрузка", StringComparison.Ordinal))) d.Title = $"Мод {d.Id}";
    }

    public ToastsViewModel? Toasts { get; set; }

    [RelayCommand]
    private void SelectImage(GalleryImageViewModel img)
    {
        foreach (GalleryImageViewModel g in Gallery) g.IsActive = g == img;
        MainImage = img.Url;
    }

    private void UpdateNav()
    {
        // Example: nav [a, b, c] with Id b gives idx 1, so both directions are enabled; Id c
        // disables Next, and an Id not in the list gives -1 and disables both.
        List<string> nav = _order.GetNavList(_fromOrder);
        int idx = nav.IndexOf(Id);
        CanPrev = idx > 0;
        CanNext = idx >= 0 && idx < nav.Count - 1;
    }

    [RelayCommand(CanExecute = nameof(CanPrev))] private void Prev() => Step(-1);
    [RelayCommand(CanExecute = nameof(CanNext))] private void Next() => Step(1);

    private void Step(int dir)
    {
        // The list is fetched again because the order may have changed since UpdateNav ran.
        List<string> nav = _order.GetNavList(_fromOrder);
        int idx = nav.IndexOf(Id);
        if (idx < 0) return;
        int next = idx + dir;
        if (next < 0 || next >= nav.Count) return;
        _ = LoadAsync(nav[next], _fromOrder);
    }

    [RelayCommand]
    private void OpenDependency(ModDependencyViewModel dep) => _ = LoadAsync(dep.Id, fromOrder: false);

    /// <summary>
    /// Disabled while loading and when the mod is already in the order.
    /// </summary>
    private bool CanAdd() => !AlreadyInOrder && !IsLoading;

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private async Task Add()
    {
        // The order may have gained the mod after AlreadyInOrder was set, so this closes without
        // adding it twice.
        if (_order.Contains(Id)) { Close(); return; }

        // есть зависимости не в модлисте
        List<ModDependencyViewModel> missing = Dependencies.Where(d => !_order.Contains(d.Id)).ToList();
        bool withDeps = false;
        if (missing.Count > 0)
        {
            // The noun form follows the count: 1 uses the first form, 2 to 4 the second, and 5 or
            // more the third.
            withDeps = await _confirm(
                $"У мода есть {missing.Count} {(missing.Count == 1 ? "зависимость" : (missing.Count < 5 ? "зависимости" : "зависимостей"))}." +
                    "\nДобавить их перед этим модом?",
                "Требуемые моды",
                missing.Select(d => d.Title.StartsWith("Загрузка", StringComparison.Ordinal) ? $"Мод {d.Id}" : d.Title).ToList());
        }

        if (withDeps)
        {
            // Dependencies are added before the mod itself so they come earlier in the order.
            foreach (ModDependencyViewModel d in missing) _order.Add(d.Id);
        }
        _order.Add(Id);
        // The info refresh is started but not awaited, so the modal closes right away.
        _order.LoadOrderInfoAsync();
        Close();
    }

    [RelayCommand] private void OpenInSteam() => OpenUrl(_url);
    [RelayCommand] private void OpenAuthor() { if (!string.IsNullOrEmpty(AuthorSteamId)) OpenUrl($"https://steamcommunity.com/profiles/{AuthorSteamId}"); }

    private static void OpenUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // UseShellExecute is needed so the URL opens with the system's default handler instead of
        // being run as an executable; failures are only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Debug.WriteLine("[ModDetails] open url failed: " + ex.Message); }
    }

    /// <summary>
    /// Incrementing _seq first makes any load still in flight discard its result once it completes.
    /// </summary>
    [RelayCommand] private void Close() { ++_seq; _close(this); }
    /// <summary>
    /// Closing can never be refused, so this always reports success.
    /// </summary>
    public bool TryClose() { Close(); return true; }
}
