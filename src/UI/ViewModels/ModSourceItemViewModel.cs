using CommunityToolkit.Mvvm.ComponentModel;

namespace QuataTo.UI.ViewModels;

/// <summary>Bindable mod-pack row for the picker — one source item with its "already in the order" state.</summary>
public partial class ModSourceItemViewModel : ObservableObject
{
    public ModSourceItemViewModel(string id, string title, string? preview, string author, string sub, bool noDetails)
    {
        // An empty preview is stored as null, so bindings deal with one "no image" value.
        Id = id; Title = title; Preview = string.IsNullOrEmpty(preview) ? null : preview; Author = author; Sub = sub; NoDetails = noDetails;
    }

    public string Id { get; }
    public string Title { get; }
    public string? Preview { get; }
    public string Author { get; }
    public string Sub { get; }
    public bool NoDetails { get; }

    /// <summary>
    /// Only these two change after construction; the other properties are read-only.
    /// </summary>
    [ObservableProperty] private bool _inOrder;
    [ObservableProperty] private bool _isDragging;
}
