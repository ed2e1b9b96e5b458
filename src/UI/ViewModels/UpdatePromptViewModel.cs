/*
 * Holds the state behind the launcher-update modal. The constructor turns the release info into
 * display strings. Start downloads the new exe through UpdateService, feeding a throttled progress
 * handler that updates the bound properties and raises TaskbarProgress. It then spawns the swap
 * process and shuts the WPF application down. On failure it drops back to a retry state with an
 * error message, and Skip closes the modal through the supplied callback only for an optional
 * update that is not downloading.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuataTo.Services;

namespace QuataTo.UI.ViewModels
{
    /// <summary>
    /// Модалка «Доступно обновление лаунчера».
    /// По «Обновить» скачивает новый exe, затем UpdateService.SpawnSwap подменяет
    /// текущий exe, и лаунчер закрывается. Прогресс показывается в окне и на панели задач.
    /// </summary>
    public partial class UpdatePromptViewModel : ObservableObject, IModal
    {
        private readonly UpdateService _update;
        private readonly LauncherReleaseInfo _release;
        private readonly System.Action<IModal> _close;
        /// <summary>
        /// Time of the last progress pushed to the UI; it starts at DateTime.MinValue, so the first
        /// report always passes the throttle.
        /// </summary>
        private DateTime _lastProgressUi;

        public UpdatePromptViewModel(UpdateService update, LauncherReleaseInfo release, System.Action<IModal> close)
        {
            _update = update;
            _release = release;
            _close = close;
            CurrentVersion = ShortVersion(update.CurrentVersion);
            NewVersion = ShortVersion(release.Version);
            Notes = (release.Notes ?? "").Trim();
            var vt = (release.VirusTotalUrl ?? "").Trim();
            // Only an http or https address is kept; anything else becomes null, which leaves
            // OpenVirusTotal with nothing to open.
            VirusTotalUrl = vt.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                            || vt.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? vt : null;
            IsRequired = release.Required;
        }

        public string CurrentVersion { get; }
        public string NewVersion { get; }
        public string Notes { get; }
        public bool HasNotes => Notes.Length > 0;
        public string? VirusTotalUrl { get; }
        public bool IsRequired { get; }
        /// <summary>
        /// Carries a 0–1 fraction while the total size is known, and null when there is no fraction
        /// or the download has ended.
        /// </summary>
        public event Action<double?>? TaskbarProgress;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowSkip), nameof(StartText))]
        [NotifyCanExecuteChangedFor(nameof(StartCommand))]
        private bool isDownloading;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StartText))]
        private bool failed;

        [ObservableProperty] private string progressText = "Скачивание...";
        [ObservableProperty] private string progressBytes = "";
        [ObservableProperty] private double progressPct;
        [ObservableProperty] private string? error;

        public bool ShowSkip => !IsRequired && !IsDownloading;
        public string StartText => IsDownloading ? "Скачивание…" : Failed ? "Попробовать снова" : "Обновить";

        [RelayCommand(CanExecute = nameof(CanStart))]
        private async Task Start()
        {
            IsDownloading = true;
            Error = null;
            ProgressText = "Скачивание...";
            ProgressBytes = "";
            ProgressPct = 0;
            // Progress<T> runs its callback on the synchronization context captured here. An
            // unknown total is passed as 0, which OnProgress treats as a size-less download.
            var progress = new Progress<(long received, long? total)>(p => OnProgress(p.received, p.total ?? 0));
            try
            {
                var exe = await _update.DownloadAsync(_release, progress);
                System.Diagnostics.Debug.WriteLine($"[Update] Downloaded: {exe}");
                // The swap process must be spawned before Shutdown, because the application exits
                // right after.
                UpdateService.SpawnSwap(exe, UpdateService.CurrentExePath);
                TaskbarProgress?.Invoke(null);
                System.Windows.Application.Current?.Shutdown();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Update] Download failed: {ex}");
                TaskbarProgress?.Invoke(null);
                // Clearing IsDownloading re-enables StartCommand and setting Failed turns the
                // button text into the retry label; a blank exception message falls back to a
                // generic text.
                IsDownloading = false;
                Failed = true;
                Error = string.IsNullOrWhiteSpace(ex.Message) ? "Ошибка обновления" : ex.Message;
            }
        }

        private bool CanStart() => !IsDownloading;

        private void OnProgress(long received, long total)
        {
            var now = DateTime.UtcNow;
            // Reports arriving within 100 ms of the last shown one are dropped, except the final
            // one (received at or past a known total), so the bar still reaches 100%.
            if ((now - _lastProgressUi).TotalMilliseconds < 100 && !(total > 0 && received >= total))
                return;
            _lastProgressUi = now;
            // For example, 23,400,000 of 61,200,000 bytes gives about 38.2%, shown as 38%;
            // Math.Min caps the value at 100 if more bytes arrive than announced.
            var pct = total > 0 ? Math.Min(100, (double)received * 100.0 / total) : 0;
            ProgressPct = pct;
            ProgressBytes = total > 0
                ? TextUtil.FormatBytes(received) + " / " + TextUtil.FormatBytes(total)
                : TextUtil.FormatBytes(received);
            ProgressText = total > 0 ? $"Скачивание… {Math.Round(pct)}%" : "Скачивание…";
            TaskbarProgress?.Invoke(total > 0 ? pct / 100.0 : null);
        }

        [RelayCommand]
        private void Skip()
        {
            // The command has no CanExecute, so this guard makes Skip do nothing for a required
            // update or during a download.
            if (!ShowSkip) return;
            _close(this);
        }

        [RelayCommand]
        private void OpenVirusTotal()
        {
            if (VirusTotalUrl is null) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(VirusTotalUrl) { UseShellExecute = true }); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[Update] open VirusTotal failed: " + ex.Message); }
        }

        /// <summary>
        /// Every close request through IModal is refused here; Skip calling the close callback is
        /// the path shown for dismissing the modal.
        /// </summary>
        public bool TryClose() => false;

        /// <summary>
        /// Puts the modal into preview states without any network call; the progress case goes
        /// through OnProgress so the texts are formatted as in a real download.
        /// </summary>
        public void ShowDemo(string kind)
        {
            switch (kind)
            {
                case "update-progress":
                    IsDownloading = true;
                    OnProgress(23_400_000, 61_200_000);
                    break;
                case "update-error":
                    Failed = true;
                    Error = "Не удалось скачать обновление: сайт не ответил вовремя";
                    break;
            }
        }

        private static string ShortVersion(Version v) => $"{v.Major}.{v.Minor}.{v.Build}";
    }
}
