/*
 * Builds and tears down the application's service graph, and keeps two small JSON stores in a
 * QuataTo folder under the user's application-data directory. AppServices creates dependency-free
 * services in property initializers, then wires the dependent ones in its constructor; Dispose
 * stops, cancels or disposes services in turn. WorkshopInfoCache is a static, lock-guarded
 * dictionary loaded from disk on first use and rewritten in full on every Put. UiPrefs loads and
 * saves a flat preferences object, falling back to defaults when its file is missing or
 * unreadable.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using QuataTo.Services;
using QuataTo.Services.Steam;

namespace QuataTo.UI
{
    /// Сервисы приложения; окно владеет экземпляром и освобождает его при закрытии.
    public sealed class AppServices : IDisposable
    {
        public ConfigService Config { get; } = new();
        public ServerMonitorService Monitor { get; }
        public ModStatusService ModStatus { get; }
        public ModUpdateService ModUpdate { get; }
        public SteamWebApiService SteamWebApi { get; } = new();
        public SteamPlayerService SteamPlayers { get; } = new();
        public SteamAuthService SteamAuth { get; }
        public GameVerifyService GameVerify { get; }
        public GameVersionChecker GameVersions { get; }
        public GameProcessMonitor GameMonitor { get; } = new(3000);
        public WorkshopBrowseService WorkshopBrowse { get; } = new();
        public WorkshopCleanupService WorkshopCleanup { get; }
        public NewsService News { get; } = new();
        public PollService Polls { get; } = new();
        public GiveawayService Giveaways { get; } = new();
        public DiscordRPService DiscordRp { get; } = new();
        public UpdateService Update { get; } = new();

        /// <summary>
        /// Property initializers run before this body, so Config, SteamWebApi and SteamPlayers
        /// already exist when passed in. The assignment order matters: SteamAuth must be built
        /// before GameVerify, GameVersions and WorkshopCleanup receive it, and GameVerify before
        /// GameVersions.
        /// </summary>
        public AppServices()
        {
            Monitor = new ServerMonitorService(Config);
            ModStatus = new ModStatusService(SteamWebApi);
            ModUpdate = new ModUpdateService(SteamPlayers);
            SteamAuth = new SteamAuthService(SteamPlayers);
            GameVerify = new GameVerifyService(SteamAuth);
            GameVersions = new GameVersionChecker(Config, SteamAuth, GameVerify);
            WorkshopCleanup = new WorkshopCleanupService(SteamAuth, SteamWebApi);
            // Applies the saved Discord presence setting once, at construction; later config
            // changes are not read here.
            DiscordRp.SetEnabled(Config.Load().DiscordRPEnabled);
        }

        public void Dispose()
        {
            // Each call has its own try, so one failing service does not stop the rest from being
            // released; errors are discarded. Monitoring, mod update and cleanup are stopped or
            // cancelled before the Steam services passed to them are disposed.
            try { Monitor.Stop(); } catch { }
            try { ModUpdate.TryCancel(); } catch { }
            try { WorkshopCleanup.TryCancel(); } catch { }
            try { GameMonitor.Dispose(); } catch { }
            try { SteamWebApi.Dispose(); } catch { }
            try { SteamPlayers.Dispose(); } catch { }
            try { SteamAuth.Dispose(); } catch { }
            try { News.Dispose(); } catch { }
            try { WorkshopBrowse.Dispose(); } catch { }
            try { Polls.Dispose(); } catch { }
            try { Giveaways.Dispose(); } catch { }
            try { DiscordRp.Dispose(); } catch { }
            try { Update.Dispose(); } catch { }
        }
    }

    /// Инфо-строка кэша: имя/превью/автор (id — ключ словаря).
    public record WorkshopInfo(string Title, string Preview, string Author);

    /// Disk-кэш инфо-строк воркшопа. Плоский словарь, ключ = workshop id.
    /// Зачем: списки модов показываются сразу при входе в раздел, без
    /// Steam API round-trip. TTL 7 дней — устаревшая запись считается отсутствующей.
    public static class WorkshopInfoCache
    {
        /// <summary>
        /// A mutable class with setters so System.Text.Json can rebuild it; SavedUtc is what the
        /// TTL check in Get compares against.
        /// </summary>
        private sealed class Entry
        {
            public string Title { get; set; } = "";
            public string Preview { get; set; } = "";
            public string Author { get; set; } = "";
            public DateTime SavedUtc { get; set; }
        }

        private static readonly TimeSpan Ttl = TimeSpan.FromDays(7);
        private static readonly object Lock = new();
        /// <summary>
        /// Stays null until Entries is first read; Get and Put only touch it while holding Lock.
        /// </summary>
        private static Dictionary<string, Entry>? _entries;

        private static string FilePath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuataTo", "workshop_info_cache.json");

        private static Dictionary<string, Entry> Entries
        {
            get
            {
                // Loaded at most once per process, so later edits to the file by anything else are
                // not seen.
                if (_entries != null) return _entries;
                try
                {
                    // A file holding JSON null deserializes to null and is replaced by an empty
                    // dictionary.
                    _entries = System.IO.File.Exists(FilePath)
                        ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Entry>>(System.IO.File.ReadAllText(FilePath)) ?? new()
                        : new Dictionary<string, Entry>();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[WorkshopInfoCache] load failed: {ex.Message}");
                    // A corrupt or unreadable file leaves an empty cache, and the next Put
                    // overwrites that file.
                    _entries = new Dictionary<string, Entry>();
                }
                return _entries;
            }
        }

        public static WorkshopInfo? Get(string id)
        {
            lock (Lock)
            {
                if (!Entries.TryGetValue(id, out var e)) return null;
                // The check uses a strict greater-than: an entry saved 7 days ago is still
                // returned, one saved 8 days ago gives null. Expired entries are not removed; they
                // stay in memory and on disk until a later Put replaces them.
                if (DateTime.UtcNow - e.SavedUtc > Ttl) return null;
                return new WorkshopInfo(e.Title, e.Preview, e.Author);
            }
        }

        public static void Put(IEnumerable<KeyValuePair<string, WorkshopInfo>> items)
        {
            lock (Lock)
            {
                // Every item in one batch gets the same timestamp, so they expire together; a
                // repeated id within items keeps its last value.
                var now = DateTime.UtcNow;
                foreach (var (id, info) in items)
                {
                    Entries[id] = new Entry { Title = info.Title, Preview = info.Preview, Author = info.Author, SavedUtc = now };
                }
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                    // Serializes the whole dictionary, expired entries included; if the write
                    // fails, memory is already updated but the file stays stale.
                    System.IO.File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(Entries));
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[WorkshopInfoCache] save failed: {ex.Message}");
                }
            }
        }
    }

    /// Локальные UI-предпочтения между сессиями: какие баннеры уже «прочитаны».
    /// Ключ = id записи данных (опрос, розыгрыш); при появлении нового id
    /// он снова «непрочитан». Храним в ApplicationData/QuataTo/ui_prefs.json.
    public sealed class UiPrefs
    {
        public int LastSeenPollId { get; set; }
        public int LastSeenGiveawayId { get; set; }

        /// Режим таба «Существующие моды» — "list" или "graphic". Сохраняется между перезапусками.
        public string ModSourceView { get; set; } = "list";
        /// Размер страницы пагинации. Дефолт 30.
        public int ModSourcePageSize { get; set; } = 30;

        /// Аппаратное ускорение рендера. Дефолт вкл.
        public bool HardwareAcceleration { get; set; } = true;

        private static string FilePath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuataTo", "ui_prefs.json");

        /// <summary>
        /// A missing file or any failure gives defaults (list view, page size 30, acceleration on);
        /// properties absent from the JSON keep those initializer values too.
        /// </summary>
        public static UiPrefs Load()
        {
            try
            {
                if (System.IO.File.Exists(FilePath))
                    return System.Text.Json.JsonSerializer.Deserialize<UiPrefs>(System.IO.File.ReadAllText(FilePath)) ?? new UiPrefs();
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[UiPrefs] load failed: {ex.Message}"); }
            return new UiPrefs();
        }

        public void Save()
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                // Overwrites the whole file with this object; failures are only logged, so the
                // caller cannot tell the save was lost.
                System.IO.File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this));
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[UiPrefs] save failed: {ex.Message}"); }
        }
    }
}
