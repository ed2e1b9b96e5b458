/*
 * Defines the launcher's saved settings and the service that keeps them as indented JSON in the
 * user's ApplicationData folder. Load swallows read and parse errors and falls back to default
 * settings when the file is missing, unreadable or holds JSON null. Save lets IO errors reach the
 * caller. Both methods take the same instance lock, so calls on one ConfigService do not
 * interleave. GameEdition, declared here, is also the edition type of ServerData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace QuataTo.Services
{
    /// Редакция Conan Exiles. Unknown — не указана.
    public enum GameEdition { Unknown, Legacy, Enhanced }

    /// Откуда установлена Legacy-версия.
    public enum LegacySource { Unknown, Steam, Epic }

    /// Пользовательский сервер, добавленный в лаунчер вручную.
    public class CustomServerEntry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public string Host { get; set; } = "";
        public int GamePort { get; set; }
        public int? QueryPort { get; set; }
        /// "legacy" или "enhanced".
        public string? Edition { get; set; }
        public List<long> Mods { get; set; } = new();
        /// <summary>
        /// Nullable, unlike Mods, so a saved entry can hold null here.
        /// </summary>
        public List<string>? LocalMods { get; set; }
    }

    /// Настройки лаунчера (ApplicationData/QuataTo/config.json).
    public class LauncherConfig
    {
        public string? EnhancedPath { get; set; }
        public string? LegacyPath { get; set; }
        public string? DunePath { get; set; }
        public bool UseBattlEye { get; set; }
        public bool DiscordRPEnabled { get; set; }
        public bool AutoUpdateModsOnPlay { get; set; }
        public bool MinimizeOnGameLaunch { get; set; }
        public string? LaunchArgs { get; set; }
        public List<string>? ExtraModFolders { get; set; }
        public List<CustomServerEntry> CustomServers { get; set; } = new();
        public Dictionary<string, string> IgnoredMismatchBuildIds { get; set; } = new();
        public Dictionary<string, string> LastSeenServerBuildIds { get; set; } = new();
        public int LastReadNewsId { get; set; }

        /// <summary>
        /// Legacy selects LegacyPath, while Enhanced and Unknown both select EnhancedPath. An unset
        /// path comes back as an empty string, not null.
        /// </summary>
        public string GetPathForEdition(GameEdition edition)
            => (edition == GameEdition.Legacy ? LegacyPath : EnhancedPath) ?? "";
    }

    /// Читает и пишет настройки лаунчера в JSON-файл.
    public class ConfigService
    {
        /// <summary>
        /// Used only for writing, so the file stays readable by hand. Load reads with default
        /// options, which match the property names Save writes.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
        /// <summary>
        /// The lock belongs to each instance, so two ConfigService objects do not exclude each
        /// other.
        /// </summary>
        private readonly object _lock = new();

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuataTo", "config.json");

        /// Настройки из файла; без файла (или при ошибке чтения) — значения по умолчанию.
        public LauncherConfig Load()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(FilePath))
                        return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(FilePath)) ?? new LauncherConfig();
                }
                catch (Exception ex) { Debug.WriteLine($"[Config] load failed: {ex.Message}"); }
                // Reached when the file does not exist or reading it threw.
                return new LauncherConfig();
            }
        }

        public void Save(LauncherConfig config)
        {
            lock (_lock)
            {
                // Creates the QuataTo folder on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Overwrites the whole file. An exception here propagates, unlike in Load.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(config, Options));
            }
        }
    }
}
