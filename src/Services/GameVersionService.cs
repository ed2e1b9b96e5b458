/*
 * Finds which game build Steam publishes for a branch and which build is installed in a given
 * folder, so the two can be compared. GetServerVersionAsync opens a new SteamKitSession on each
 * call and reads the branch's buildid and timeupdated from PICS product info. ReadLocalVersion
 * combines the Steam appmanifest two folders above the install with the launcher's own record,
 * preferring the later one. GameVersionStorage keeps those records in installed_games.json, one
 * per app id, branch and normalized folder. Read failures on both sides are logged and turned into
 * null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuataTo.Services.SteamKit;
using SteamKit2;

namespace QuataTo.Services
{
    /// Билд, который Steam сейчас публикует для ветки.
    public sealed class GameServerVersionInfo
    {
        public string BuildId { get; set; } = "";
        /// MinValue — неизвестно.
        public DateTime LastUpdatedUtc { get; set; } = DateTime.MinValue;
    }

    /// Установленный локально билд и откуда он известен.
    public sealed class GameLocalVersionInfo
    {
        public string? BuildId { get; set; }
        /// "appmanifest" или "launcher".
        public string? Source { get; set; }
        public DateTime LastUpdatedUtc { get; set; } = DateTime.MinValue;
    }

    /// Билд, который лаунчер сам скачал в папку игры.
    public sealed class InstalledGameRecord
    {
        public uint AppId { get; set; }
        public string Branch { get; set; } = "";
        public string BuildId { get; set; } = "";
        public string GamePath { get; set; } = "";
        /// <summary>
        /// Compared against the appmanifest's LastUpdated in ReadLocalVersion, so it must be UTC.
        /// </summary>
        public DateTime SavedUtc { get; set; }
    }

    /// Записи об установленных лаунчером билдах (ApplicationData/QuataTo/installed_games.json).
    public sealed class GameVersionStorage
    {
        /// <summary>
        /// Static, so every storage instance in the process shares it. Save calls LoadAll while
        /// holding it, which works because the lock is reentrant.
        /// </summary>
        private static readonly object Lock = new();

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuataTo", "installed_games.json");

        /// <summary>
        /// Reads and parses the file on every call; nothing is cached.
        /// </summary>
        public List<InstalledGameRecord> LoadAll()
        {
            lock (Lock)
            {
                try
                {
                    if (File.Exists(FilePath))
                        return JsonSerializer.Deserialize<List<InstalledGameRecord>>(File.ReadAllText(FilePath)) ?? new();
                }
                catch (Exception ex) { Debug.WriteLine($"[GameVersionStorage] load failed: {ex.Message}"); }
                return new List<InstalledGameRecord>();
            }
        }

        /// <summary>
        /// Save replaces matching records, so normally at most one matches. An invalid path throws
        /// from GetFullPath, and this method does not catch it.
        /// </summary>
        public InstalledGameRecord? Find(uint appId, string branch, string gamePath)
            => LoadAll().FirstOrDefault(r => r.AppId == appId && r.Branch == branch && SamePath(r.GamePath, gamePath));

        public void Save(InstalledGameRecord record)
        {
            lock (Lock)
            {
                var all = LoadAll();
                // Drops any earlier record for the same app, branch and folder, so saving again
                // replaces it rather than adding a duplicate.
                all.RemoveAll(r => r.AppId == record.AppId && r.Branch == record.Branch && SamePath(r.GamePath, record.GamePath));
                all.Add(record);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Rewrites the whole list. If LoadAll could not parse the old file, the new file
                // holds only this record.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
            }
        }

        /// <summary>
        /// GetFullPath resolves relative parts, and trailing separators are trimmed. For example,
        /// "C:\Games\Conan\" and "c:\games\conan" compare as the same folder.
        /// </summary>
        private static bool SamePath(string a, string b)
            => string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
    }

    /// Версии игры: опубликованная в Steam (PICS, анонимно) и установленная локально.
    public sealed class GameVersionService
    {
        private readonly GameVersionStorage _storage;

        public GameVersionService(GameVersionStorage storage)
        {
            _storage = storage;
        }

        /// depots/branches/&lt;branch&gt;/buildid из PICS; null — нет данных.
        public async Task<GameServerVersionInfo?> GetServerVersionAsync(uint appId, string branch, CancellationToken ct = default)
        {
            try
            {
                // Disposed when the method returns, so each call connects afresh.
                using var session = new SteamKitSession();
                await session.ConnectAsync(ct);
                var pics = await session.Invoke(() => session.SteamApps.PICSGetProductInfo(new SteamApps.PICSRequest(appId), null));
                var info = pics.Results?.FirstOrDefault();
                // The app missing from the PICS result yields null.
                if (info is null || !info.Apps.TryGetValue(appId, out var app)) return null;

                // A missing branch or key yields an empty node rather than an exception, so an
                // unknown branch ends in the null return below.
                var kv = app.KeyValues["depots"]["branches"][branch];
                string? buildId = kv["buildid"].AsString();
                if (string.IsNullOrEmpty(buildId)) return null;
                // A missing or unparsable timeupdated reads as 0, which becomes DateTime.MinValue.
                ulong updated = kv["timeupdated"].AsUnsignedLong();
                return new GameServerVersionInfo
                {
                    BuildId = buildId,
                    LastUpdatedUtc = updated == 0 ? DateTime.MinValue : DateTimeOffset.FromUnixTimeSeconds((long)updated).UtcDateTime,
                };
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation through ct, is logged and reported as null.
                Debug.WriteLine($"[GameVersion] PICS {appId}/{branch} failed: {ex.Message}");
                return null;
            }
        }

        /// Локальный билд: appmanifest Steam (если он про эту ветку и папку) или запись лаунчера,
        /// что новее. null — неизвестно.
        public GameLocalVersionInfo? ReadLocalVersion(string gamePath, uint appId, string branch)
        {
            // Precedence: with no launcher record, the manifest result is used, even if it is
            // null. With both present, the manifest wins only if it is strictly newer. A manifest
            // with no LastUpdated has MinValue, so the record wins, and a tie also goes to the
            // record.
            GameLocalVersionInfo? manifest = ReadAppManifest(gamePath, appId, branch);
            var record = _storage.Find(appId, branch, gamePath);
            if (record is null) return manifest;
            if (manifest is not null && manifest.LastUpdatedUtc > record.SavedUtc) return manifest;
            return new GameLocalVersionInfo { BuildId = record.BuildId, Source = "launcher", LastUpdatedUtc = record.SavedUtc };
        }

        // <lib>/steamapps/common/<installdir> → <lib>/steamapps/appmanifest_<appId>.acf
        private static GameLocalVersionInfo? ReadAppManifest(string gamePath, uint appId, string branch)
        {
            try
            {
                // Trimming the trailing separator makes GetParent return the folder that contains
                // the game folder, not the game folder itself.
                string gameDir = Path.GetFullPath(gamePath).TrimEnd('\\', '/');
                var common = Directory.GetParent(gameDir);
                // Takes the folder two levels up, without checking its name. For example,
                // "...\steamapps\common\Conan Exiles" gives
                // "...\steamapps\appmanifest_440900.acf". The installdir check below rejects a
                // manifest that belongs to another folder.
                var steamapps = common?.Parent;
                // A path too shallow to have two parents, such as a drive root, yields null.
                if (steamapps is null) return null;
                var acf = Path.Combine(steamapps.FullName, $"appmanifest_{appId}.acf");
                if (!File.Exists(acf)) return null;

                string text = File.ReadAllText(acf);
                // Takes the first occurrence of the quoted key anywhere in the file, ignoring
                // section nesting. The keys passed are plain words, so they need no regex
                // escaping.
                string? Value(string key)
                {
                    var m = Regex.Match(text, "\"" + key + "\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);
                    return m.Success ? m.Groups[1].Value : null;
                }

                string? installDir = Value("installdir");
                // The check is skipped when the manifest has no installdir.
                if (installDir != null && !string.Equals(installDir, Path.GetFileName(gameDir),
                        StringComparison.OrdinalIgnoreCase))
                    return null;
                string betaKey = Value("BetaKey") ?? "";
                // An empty or missing BetaKey means the public branch. For example, a request for
                // "conan-exiles-legacy" against a manifest with an empty BetaKey compares "public"
                // with it and returns null.
                if (!string.Equals(betaKey.Length == 0 ? "public" : betaKey, branch, StringComparison.OrdinalIgnoreCase))
                    return null;

                string? buildId = Value("buildid");
                if (string.IsNullOrEmpty(buildId)) return null;
                // A missing or unparsable LastUpdated leaves 0, which gives MinValue and lets a
                // launcher record win in ReadLocalVersion.
                long.TryParse(Value("LastUpdated"), out long updated);
                return new GameLocalVersionInfo
                {
                    BuildId = buildId,
                    Source = "appmanifest",
                    LastUpdatedUtc = updated > 0 ? DateTimeOffset.FromUnixTimeSeconds(updated).UtcDateTime : DateTime.MinValue,
                };
            }
            catch (Exception ex)
            {
                // Any IO or parse error gives null, so ReadLocalVersion falls back to the launcher
                // record.
                Debug.WriteLine($"[GameVersion] appmanifest read failed: {ex.Message}");
                return null;
            }
        }
    }
}
