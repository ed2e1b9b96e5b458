/*
 * Turns one load-order entry into display fields: Apply fills title, author and preview from
 * workshop info for a workshop ID, or from the path's last segment for a local .pak, while index,
 * marker and drag state stay observable for the list.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuataTo.UI.ViewModels;

/// <summary>Bindable mod row in the load order — an entry plus its metadata and drag/drop marker.</summary>
public partial class ModOrderItemViewModel : ObservableObject
{
    public ModOrderItemViewModel(string entry) => Entry = entry;

    public string Entry { get; }

    public bool IsWorkshop => ModOrderViewModel.IsWorkshopId(Entry);

    public string ToolTipText => IsWorkshop ? "Нажмите, чтобы открыть информацию о моде" : Entry;

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _author = "";
    [ObservableProperty] private string? _preview;
    [ObservableProperty] private int _index;
    [ObservableProperty] private DropMarker _marker;
    [ObservableProperty] private bool _isDragging;

    public void Apply(WorkshopInfo? info)
    {
        if (IsWorkshop)
        {
            // A null info or an empty field falls back to the entry itself, so Apply(null) still
            // gives readable text.
            Title = string.IsNullOrEmpty(info?.Title) ? "Мод " + Entry : info!.Title;
            Author = string.IsNullOrEmpty(info?.Author) ? "ID " + Entry : "от " + info!.Author;
            Preview = string.IsNullOrEmpty(info?.Preview) ? null : info!.Preview;
        }
        else
        {
            // Splitting on both separators and skipping empty parts turns "mods\x.pak" or
            // "mods/x.pak/" into "x.pak".
            var file = Entry.Split('\\', '/').LastOrDefault(s => s.Length > 0);
            // Only an entry made solely of separators leaves no name, so the raw entry is shown.
            Title = string.IsNullOrEmpty(file) ? Entry : file!;
            Author = "Локальный .pak";
        }
    }
}
