using CommunityToolkit.Mvvm.ComponentModel;

namespace QuataTo.UI.ViewModels
{
    /// <summary>Обёртка для изображения в галерее с состоянием активности.</summary>
    public partial class GalleryImageViewModel : ObservableObject
    {
        public GalleryImageViewModel(string url)
        {
            Url = url;
        }

        /// <summary>Адрес изображения.</summary>
        public string Url { get; }

        /// <summary>
        /// The toolkit generates a public IsActive property that raises change notifications, so
        /// the class must stay partial.
        /// </summary>
        [ObservableProperty] private bool _isActive;
    }
}
