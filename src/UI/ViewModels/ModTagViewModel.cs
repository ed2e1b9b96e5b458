using CommunityToolkit.Mvvm.ComponentModel;

namespace QuataTo.UI.ViewModels;

/// <summary>A mod-pack filter tag chip with its active state.</summary>
public partial class ModTagViewModel : ObservableObject
{
    public ModTagViewModel(string tag) => Tag = tag;
    public string Tag { get; }
    /// <summary>
    /// The generated property notifies bindings whenever the chip's active state changes.
    /// </summary>
    [ObservableProperty] private bool _isActive;
}
