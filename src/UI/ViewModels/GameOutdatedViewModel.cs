/*
 * Shows a modal warning that the locally installed game lags behind the server build, exposing
 * both sides' build identifiers and dates for display. The view model owns no window logic; it
 * only invokes the callbacks passed to its constructor. Cancel, Launch, Update and TryClose each
 * call the close callback with this instance. Launch then starts the game, first recording an
 * ignore for the current server build when DontAskAgain is set, while Update hands the version
 * info on.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuataTo.Services;
using System;

namespace QuataTo.UI.ViewModels
{
    /// <summary>
    /// Окно-предупреждение, что игра отстала от серверной сборки.
    /// </summary>
    public partial class GameOutdatedViewModel : ObservableObject, IModal
    {
        private readonly GameVersionInfo _info;
        private readonly Action<GameOutdatedViewModel> _close;
        private readonly Action _launch;
        private readonly Action<string, string> _ignore; // key, serverBuildId
        private readonly Action<GameVersionInfo> _update;

        [ObservableProperty] private bool _dontAskAgain;

        public GameOutdatedViewModel(
            GameVersionInfo info,
            Action<GameOutdatedViewModel> close,
            Action launch,
            Action<string, string> ignore,
            Action<GameVersionInfo> update)
        {
            _update = update;
            _info = info;
            _close = close;
            _launch = launch;
            _ignore = ignore;
        }

        public string GameTitle => _info.Title;
        /// <summary>
        /// When LocalBuildId is null or empty, the label names the date instead of a build.
        /// </summary>
        public string LocalBuildLabel => string.IsNullOrEmpty(_info.LocalBuildId) ? "дата" : "сборка";
        public string LocalBuildId => _info.LocalBuildId;
        public string LocalDate => FormatDate(_info.LocalUpdatedUtc);
        public string ServerBuildId => _info.ServerBuildId;
        public string ServerDate => FormatDate(_info.ServerUpdatedUtc);

        /// <summary>
        /// Converts the UTC value to the machine's local time zone before formatting; a null value
        /// yields fallback text.
        /// </summary>
        public static string FormatDate(DateTime? utc) => utc.HasValue ? utc.Value.ToLocalTime().ToString("dd.MM.yyyy") : "дата неизвестна";

        [RelayCommand]
        private void Cancel() => _close(this);

        [RelayCommand]
        private void Launch()
        {
            if (DontAskAgain)
            {
                // Runs before closing and launching, so the skip for this server build is stored
                // before the game starts.
                _ignore(_info.Key, _info.ServerBuildId);
            }
            _close(this);
            _launch();
        }

        [RelayCommand]
        private void Update()
        {
            _close(this);
            _update(_info);
        }

        public bool TryClose()
        {
            _close(this);
            // Always returns true, so this modal never refuses to close.
            return true;
        }
    }
}
