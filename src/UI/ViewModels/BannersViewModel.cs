using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuataTo.Services;

namespace QuataTo.UI.ViewModels
{
    /// Баннеры под хедером и счётчик непрочитанного для таба «Уведомления».
    /// Источники — API сайта: новости, опросы, розыгрыши.
    /// Семантика счётчика:
    ///   • news — число новостей с id > LastReadNewsId;
    ///   • опросы/розыгрыши — +1 за каждый ещё не просмотренный текущий id.
    public partial class BannersViewModel : ObservableObject
    {
        private readonly AppServices _services;
        public IReadOnlyList<NewsItem> News { get; private set; } = Array.Empty<NewsItem>();
        private int _newsMaxId, _newsLastReadId;
        private string? _pollUrl;
        private string? _giveawayUrl;
        private int _pollId, _giveawayId;
        [ObservableProperty] private string? _newsTitle;
        [ObservableProperty] private bool _hasUnreadNews;
        [ObservableProperty] private string? _pollTitle;
        [ObservableProperty] private string? _giveawayTitle;
        [ObservableProperty] private string _giveawayPrize = "";
        [ObservableProperty] private int _notificationCount;

        public BannersViewModel(AppServices services) { _services = services; }

        /// id самой свежей прочитанной новости (для кнопки «Список» в модалке новостей).
        public int LastReadNewsId => _newsLastReadId;

        /// Попросить окно открыть модальное «лента новостей» (баннер в хедере).
        public event Action? OpenNewsRequested;

        public async Task LoadAsync()
        {
            await Task.WhenAll(LoadNewsAsync(), LoadPollsAsync(), LoadGiveawaysAsync());
            Recount();
        }

        /// Пересчёт бейджа: непрочитанные новости плюс непросмотренные опрос и розыгрыш.
        private void Recount()
        {
            var ui = UiPrefs.Load();
            int count = News.Count(x => x.Id > _newsLastReadId);
            if (PollTitle != null && _pollId > ui.LastSeenPollId) count++;
            if (GiveawayTitle != null && _giveawayId > ui.LastSeenGiveawayId) count++;
            NotificationCount = count;
        }

        /// Зафиксировать, что показанные опрос и розыгрыш просмотрены; сохраняет только при изменении.
        public void MarkSeen()
        {
            var ui = UiPrefs.Load();
            bool changed = false;
            if (PollTitle != null && _pollId > ui.LastSeenPollId) { ui.LastSeenPollId = _pollId; changed = true; }
            if (GiveawayTitle != null && _giveawayId > ui.LastSeenGiveawayId) { ui.LastSeenGiveawayId = _giveawayId; changed = true; }
            if (changed) ui.Save();
            Recount();
        }

        private async Task LoadNewsAsync()
        {
            try
            {
                News = await _services.News.GetLatestAsync(15);
                _newsLastReadId = _services.Config.Load().LastReadNewsId;
                _newsMaxId = News.Count == 0 ? 0 : News.Max(n => n.Id);
                RefreshNews();
            }
            catch (Exception ex) { Debug.WriteLine($"[Banners] news failed: {ex.Message}"); }
        }

        private void RefreshNews()
        {
            HasUnreadNews = _newsMaxId > _newsLastReadId;
            NewsTitle = HasUnreadNews && News.Count > 0 ? News[0].Title : null;
        }

        [RelayCommand]
        public void MarkNewsRead()
        {
            if (_newsMaxId > _newsLastReadId)
            {
                _newsLastReadId = _newsMaxId;
                var cfg = _services.Config.Load();
                if (_newsMaxId > cfg.LastReadNewsId) { cfg.LastReadNewsId = _newsMaxId; _services.Config.Save(cfg); }
            }
            RefreshNews();
            Recount();
        }

        [RelayCommand]
        private void OpenNews() => OpenNewsRequested?.Invoke();

        private async Task LoadPollsAsync()
        {
            try
            {
                var poll = (await _services.Polls.GetActiveAsync(5)).FirstOrDefault(x => x.IsOpen);
                _pollUrl = poll?.Url;
                _pollId = poll?.Id ?? 0;
                PollTitle = (poll != null && !string.IsNullOrEmpty(poll.Url)) ? poll.Title : null;
            }
            catch (Exception ex) { Debug.WriteLine($"[Banners] polls failed: {ex.Message}"); }
            // НЕ Recount(): показ баннера ≠ прочтение (прочтение = открытие окна = MarkSeen()).
        }

        private async Task LoadGiveawaysAsync()
        {
            try
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var giveaway = (await _services.Giveaways.GetActiveAsync(5)).FirstOrDefault(x =>
                    x.Status == "active"
                    && x.DrawnAt == null
                    && !string.IsNullOrEmpty(x.Url)
                    && (x.Deadline == null || x.Deadline.Value > now));
                _giveawayUrl = giveaway?.Url;
                _giveawayId = giveaway?.Id ?? 0;
                GiveawayTitle = giveaway?.Title;
                GiveawayPrize = giveaway == null ? "" : FormatPrize(giveaway);
            }
            catch (Exception ex) { Debug.WriteLine($"[Banners] giveaways failed: {ex.Message}"); }
        }

        /// Короткая строка-снипет для баннера в хедере: «· 2000 × бонус · N уч.».
        /// Только фрагменты с данными; нет данных → пустая строка.
        private static string FormatPrize(GiveawayItem g)
        {
            var parts = new List<string>();
            if (g.PrizeType == "manual")
            {
                var note = (g.PrizeNote ?? "").Trim();
                if (note.Length > 0) parts.Add(note);
            }
            else if (g.PrizeAmount is > 0 && !string.IsNullOrEmpty(g.PrizeType))
            {
                var typeRu = g.PrizeType == "wargm_bonus" ? "бонус wargm" : "приз";
                parts.Add($"{g.PrizeAmount} × {typeRu}");
            }
            if (g.ParticipantsCount is int n) parts.Add($"{n} уч.");
            return parts.Count > 0 ? "· " + string.Join(" · ", parts) : "";
        }

        [RelayCommand]
        private void OpenPoll() => OpenUrl(_pollUrl);

        [RelayCommand]
        private void OpenGiveaway() => OpenUrl(_giveawayUrl);

        private static void OpenUrl(string? url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Debug.WriteLine($"[Banners] open url failed: {ex.Message}"); }
        }
    }
}
