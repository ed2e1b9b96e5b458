using CommunityToolkit.Mvvm.ComponentModel;

namespace QuataTo.UI.ViewModels
{
    /// <summary>
    /// Зависимость мода (другой мод или базовая игра), предлагаемая к загрузке.
    /// </summary>
    public partial class ModDependencyViewModel : ObservableObject
    {
        public ModDependencyViewModel(string id)
        {
            Id = id;
            // Placeholder title until the real one is set. Assigning the field directly raises no
            // change notification.
            _title = $"Загрузка… ({id})";
        }

        public string Id { get; }

        [ObservableProperty] private string _title;
        [ObservableProperty] private string? _preview;
        [ObservableProperty] private bool _inOrder;
    }
}
