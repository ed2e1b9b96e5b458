/*
 * Decides, for each configured game install, whether its local build differs from the build Steam
 * publishes for the branch it is compared against. CheckAsync refuses to run when not logged on or
 * while another check is in progress. CheckCoreAsync then walks a fixed target list:
 * GameVersionService supplies the server build and the local build, and when no local build is
 * found a key binary is hash-compared through GameVerifyService. Last-seen server builds and
 * ignored mismatches live in the config from ConfigService. Last-seen ids are saved once at the
 * end of a run, only if one changed, while IgnoreMismatch saves at once.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using QuataTo.Services.Steam;

namespace QuataTo.Services;

/// <summary>
/// Compares each of the launcher's games with the build Steam currently
/// publishes for its branch. The local build id comes from Steam's
/// appmanifest; without one, a key binary is hash-checked against the
/// branch's depot instead.
/// </summary>
public sealed class GameVersionChecker
{
    public const string KeyEnhanced = "conan-enhanced";
    public const string KeyLegacy = "conan-legacy";
    public const string KeyDune = "dune";

    private readonly ConfigService _config;
    private readonly SteamAuthService _auth;
    private readonly GameVerifyService _verify;
    /// <summary>
    /// A single storage instance, passed to each GameVersionService that CheckCoreAsync creates.
    /// </summary>
    private readonly GameVersionStorage _storage = new();

    // Set while a check runs so that two checks never overlap.
    private int _running;

    public GameVersionChecker(ConfigService config, SteamAuthService auth,
        GameVerifyService verify)
    {
        _config = config;
        _auth = auth;
        _verify = verify;
    }

    /// <summary>
    /// Null when another check is already in flight. An empty list when not
    /// logged on, or when there was nothing to compare.
    /// </summary>
    public async Task<List<GameVersionInfo>?> CheckAsync()
    {
        // Checked before the running flag is taken, so a not-logged-on call neither blocks nor
        // waits for another check.
        if (_auth.Snapshot.State != SteamAuthState.LoggedOn)
        {
            // Log why the compare did not happen.
            Debug.WriteLine($"[GameVersion] Skipped: not logged on ({_auth.Snapshot.State})");
            return new List<GameVersionInfo>();
        }
        // Exchange sets the flag to 1 and returns the old value; an old value of 1 means another
        // check holds it, so this call returns null without waiting.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            Debug.WriteLine("[GameVersion] Skipped: already running");
            return null;
        }
        try
        {
            return await CheckCoreAsync();
        }
        finally
        {
            // Resets in finally so that an exception thrown by CheckCoreAsync cannot leave every
            // later call returning null.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>
    /// Stores the server build to ignore for this game key, replacing any earlier one.
    /// CheckCoreAsync treats a mismatch as ignored only while the server build still equals this
    /// id, so the next server build ends the ignore on its own.
    /// </summary>
    public void IgnoreMismatch(string key, string serverBuildId)
    {
        var cfg = _config.Load();
        cfg.IgnoredMismatchBuildIds[key] = serverBuildId;
        _config.Save(cfg);
    }

    // Game-relative path of the binary the deep check hash-compares.
    private static string? TargetFileFor(uint appId, string gamePath)
    {
        // For app 440900 the shipping binary is preferred, the other exe is the fallback, and null
        // means neither exists. The slash-form path is returned unchanged; it is converted to the
        // platform separator only for the existence checks.
        if (appId == 440900)
        {
            const string shipping = "ConanSandbox/Binaries/Win64/ConanSandbox-Win64-Shipping.exe";
            const string dev = "ConanSandbox/Binaries/Win64/ConanSandbox.exe";
            if (File.Exists(Path.Combine(gamePath, shipping.Replace('/', Path.DirectorySeparatorChar))))
                return shipping;
            if (File.Exists(Path.Combine(gamePath, dev.Replace('/', Path.DirectorySeparatorChar))))
                return dev;
            return null;
        }
        // Returned without checking that the file exists.
        if (appId == 1172710) return "DuneSandbox.exe";
        return null;
    }

    private async Task<List<GameVersionInfo>?> CheckCoreAsync()
    {
        var config = _config.Load();
        var svc = new GameVersionService(_storage);

        // Key, display name, app id, install path and the branch each
        // build is compared against.
        var targets = new List<(string Key, string Display, uint AppId, string GamePath, string Branch)>
        {
            (KeyEnhanced, "Conan Exiles Enhanced", 440900, config.EnhancedPath, "public"),
            (KeyLegacy, "Conan Exiles Legacy", 440900, config.LegacyPath, "conan-exiles-legacy"),
            (KeyDune, "Dune Awakening", 1172710, config.DunePath, "public"),
        };

        bool configChanged = false;
        var results = new List<GameVersionInfo>();
        foreach (var (key, display, appId, path, branch) in targets)
        {
            // Games with no configured path are left out of the results entirely.
            if (string.IsNullOrEmpty(path)) continue;

            var server = await svc.GetServerVersionAsync(appId, branch);
            // When no server build is available the game is skipped, and its last-seen id is not
            // touched.
            if (server is null)
            {
                Debug.WriteLine($"[GameVersion] {key}: PICS returned null, skip");
                continue;
            }

            var local = svc.ReadLocalVersion(path, appId, branch);

            bool outdated;
            if (local is not null)
            {
                // Ordinal comparison: any difference in the id string, not only a higher number,
                // counts as outdated.
                outdated = !string.Equals(local.BuildId, server.BuildId, StringComparison.Ordinal);
            }
            else
            {
                string? targetFile = TargetFileFor(appId, path);
                // Without a local build and without a known binary to hash, the game cannot be
                // judged and is skipped.
                if (targetFile is null) continue;

                bool? matches;
                try
                {
                    matches = await _verify.IsFileMatchingBranchAsync(appId, branch, path, targetFile);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[GameVersion] {key}: deep-check exception: {ex.Message}");
                    // A failing deep check skips only this game; the loop goes on with the next
                    // one.
                    continue;
                }
                // A null result means the verifier could not decide, which is treated like a
                // failure and skipped.
                if (matches is null)
                    continue;

                outdated = !matches.Value;
            }

            // "New" = the server build differs from the last one seen for
            // this game.
            bool newServerBuild = !config.LastSeenServerBuildIds.TryGetValue(key, out var seen)
                || seen != server.BuildId;
            if (newServerBuild)
            {
                config.LastSeenServerBuildIds[key] = server.BuildId;
                configChanged = true;
            }

            // Matches only the exact build id stored by IgnoreMismatch.
            bool ignored = config.IgnoredMismatchBuildIds.TryGetValue(key, out var ignoredAt)
                && ignoredAt == server.BuildId;

            Debug.WriteLine($"[GameVersion] {key}: local={local?.BuildId ?? "?"} ({local?.Source ?? "deep-check"}), " +
                $"server={server.BuildId}, outdated={outdated}, ignored={ignored}");

            // LocalBuildId and LocalSource stay null when the outcome came from the deep check.
            results.Add(new GameVersionInfo(
                Key: key,
                Title: display,
                LocalBuildId: local?.BuildId,
                LocalUpdatedUtc: NullIfMin(local?.LastUpdatedUtc),
                ServerBuildId: server.BuildId,
                ServerUpdatedUtc: NullIfMin(server.LastUpdatedUtc),
                Outdated: outdated,
                NewServerBuild: newServerBuild,
                IgnoredForLaunch: ignored,
                LocalSource: local?.Source));
        }

        // Saved once after the loop so that several changed games cost one write.
        if (configChanged) _config.Save(config);
        return results;
    }

    /// <summary>
    /// DateTime.MinValue is treated as "no time known" and turned into null, like a missing value.
    /// </summary>
    private static DateTime? NullIfMin(DateTime? d)
        => d is null || d == DateTime.MinValue ? null : d;
}

public record GameVersionInfo(
    string Key,
    string Title,
    string? LocalBuildId,
    DateTime? LocalUpdatedUtc,
    string ServerBuildId,
    DateTime? ServerUpdatedUtc,
    bool Outdated,
    bool NewServerBuild,
    bool IgnoredForLaunch,
    string? LocalSource = null);
