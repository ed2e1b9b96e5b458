/*
 * Keeps a Discord Rich Presence status in step with the launcher. SetIdle and SetServer build a
 * RichPresence and store it in _lastPresence, and TryApply sends it only while the service is
 * enabled and a client exists. Enabling starts a 30-second timer whose ticks call SyncConnection,
 * which looks for Discord's IPC pipes and then creates or drops the DiscordRpcClient. The stored
 * presence outlives disconnects, so a new client sends it again from Connect and from its OnReady
 * handler. The logging flags reduce repeated waiting and failure messages to a single line each.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;
using DiscordRPC;
using System.Text.Json;
using QuataTo.Models;
using Timer = System.Timers.Timer;

namespace QuataTo.Services;

public class DiscordRPService : IDisposable
{
    private const string AppId = "YOUR_DISCORD_APP_ID";

    // Дефолт, если у сервера не задана своя иконка
    private const string DefaultLargeKey = "fendedex";

    private const string DuneImageKey = "dune";
    private const string ConanImageKey = "";

    /// <summary>
    /// Poll period for SyncConnection, 30 000 ms, so Discord starting or closing is noticed within
    /// about 30 seconds.
    /// </summary>
    private const double WatchIntervalMs = 30_000;

    /// <summary>
    /// Lock taken by SetEnabled, the timer callback, TryApply and Dispose; TryApply re-enters it
    /// when called from inside SetEnabled, which a C# lock allows on the same thread.
    /// </summary>
    private readonly object _sync = new();
    private DiscordRpcClient? _client;
    private Timer? _watchTimer;
    private bool _enabled;
    /// <summary>
    /// Start time shown as elapsed time in every presence; it is reset on each enable, so the
    /// counter runs from the moment of enabling.
    /// </summary>
    private DateTime _startedUtc = DateTime.UtcNow;

    // Последнее состояние, чтобы переподключиться без потери
    private RichPresence? _lastPresence;

    // Троттлинг: пишем факт ожидания Discord только первый раз
    private bool _loggedNotRunning;
    /// <summary>
    /// Cleared on every Connect and Disconnect, so at most one connection-failure line is logged
    /// per client instance.
    /// </summary>
    private bool _loggedConnectFailure;

    public bool IsEnabled => _enabled;

    public void SetEnabled(bool enabled)
    {
        lock (_sync)
        {
            Debug.WriteLine($"[DiscordRP] SetEnabled({enabled}), current={_enabled}");
            // A call with the current value does nothing, so the timer is not recreated and a live
            // connection is not dropped.
            if (enabled == _enabled) return;

            _enabled = enabled;

            if (enabled)
            {
                _startedUtc = DateTime.UtcNow;

                // With no stored presence the idle one is built first, so there is something to
                // send once connected; the client is not yet created here, so this TryApply sends
                // nothing.
                if (_lastPresence == null)
                    SetIdle();

                StartWatch();
                // Syncing right after starting the timer connects at once instead of waiting for
                // the first 30-second tick.
                SyncConnection();
            }
            else
            {
                StopWatch();
                Disconnect();
                // Reset so that the next enable logs the "Discord not running" notice again.
                _loggedNotRunning = false;
            }
        }
    }

    /// <summary>
    /// Обычное состояние лаунчера — без конкретного сервера.
    /// </summary>
    public void SetIdle()
    {
        _lastPresence = new RichPresence
        {
            Details = "В лаунчере Nordvale",
            State = "Выбирает сервер",
            Timestamps = new Timestamps { Start = _startedUtc },
            Assets = new Assets
            {
                LargeImageKey = DefaultLargeKey,
                LargeImageText = "Nordvale — nordvale.example"
            },
            Buttons = new[]
            {
                new Button { Label = "Скачать лаунчер", Url = "https://nordvale.example/downloads/launcher.exe" }
            }
        };

        TryApply();
    }

    /// <summary>
    /// Состояние выбранного сервера.
    /// Вызывать при выборе сервера в UI.
    /// </summary>
    public void SetServer(string serverName, string? edition, string? gameKind,
                          string? iconKey, string? endpoint,
                          int players, int maxPlayers)
    {
        // A null game kind becomes empty and matching is case-insensitive, so "Dune" and "dune"
        // map alike; any other kind gets an empty small image key and text.
        var gk = (gameKind ?? "").ToLowerInvariant();

        var smallKey = gk switch
        {
            "conan" => ConanImageKey,
            "dune" => DuneImageKey,
            _ => ""
        };

        var smallText = gk switch
        {
            "conan" => "Conan Exiles" + (string.IsNullOrEmpty(edition) ? "" : $" ({edition})"),
            "dune" => "Dune Awakening",
            _ => ""
        };

        // Falls back to DefaultLargeKey when the server has no icon key of its own.
        var largeKey = string.IsNullOrEmpty(iconKey) ? DefaultLargeKey : iconKey;

        var endpointParts = new List<string>();
        if (!string.IsNullOrEmpty(serverName)) endpointParts.Add(serverName);
        if (!string.IsNullOrEmpty(endpoint)) endpointParts.Add(endpoint);
        var largeText = endpointParts.Count > 0
            ? string.Join(" — ", endpointParts)
            : "Nordvale — nordvale.example";

        // The player count is shown only when maxPlayers is positive, e.g. 12 and 40 give "12/40
        // игроков"; with maxPlayers 0 the State line stays empty.
        var stateLine = maxPlayers > 0
            ? $"{players}/{maxPlayers} игроков"
            : "";

        _lastPresence = new RichPresence
        {
            Details = string.IsNullOrEmpty(serverName) ? "Сервер Nordvale" : serverName,
            State = stateLine,
            Timestamps = new Timestamps { Start = _startedUtc },
            Assets = new Assets
            {
                LargeImageKey = largeKey,
                LargeImageText = largeText,
                SmallImageKey = smallKey,
                SmallImageText = smallText
            },
            Buttons = new[]
            {
                new Button { Label = "Сайт Nordvale", Url = "https://nordvale.example" }
            }
        };

        TryApply();
    }

    /// <summary>
    /// Вызывать при сбросе выбора сервера — возврат к обычному состоянию.
    /// </summary>
    public void ClearServer() => SetIdle();


    private void StartWatch()
    {
        if (_watchTimer != null) return;
        _watchTimer = new Timer(WatchIntervalMs) { AutoReset = true };
        // Ticks run on a thread-pool thread, so the handler takes _sync and rechecks _enabled; a
        // tick that fires just after disabling does nothing.
        _watchTimer.Elapsed += (_, _) =>
        {
            lock (_sync)
            {
                if (_enabled) SyncConnection();
            }
        };
        _watchTimer.Start();
    }

    private void StopWatch()
    {
        // Stop and Dispose errors are swallowed so that SetEnabled(false) and Dispose still go on
        // to Disconnect.
        try
        {
            _watchTimer?.Stop();
            _watchTimer?.Dispose();
        }
        catch { }
        _watchTimer = null;
    }

    /// <summary>
    /// Проверяет наличие Discord и синхронизирует соединение:
    /// нет Discord – отключаемся; появился – подключаемся сами.
    /// </summary>
    private void SyncConnection()
    {
        // Cases: running with no client connects; not running with a client disconnects; not
        // running without a client logs the wait notice once; running with a client changes
        // nothing.
        var discordRunning = IsDiscordRunning();

        if (discordRunning && _client == null)
        {
            Debug.WriteLine("[DiscordRP] Discord запущен - подключаемся");
            Connect();
        }
        else if (!discordRunning && _client != null)
        {
            Debug.WriteLine("[DiscordRP] Discord закрыт - отключаемся и ждём его запуска");
            Disconnect();
        }
        else if (!discordRunning && !_loggedNotRunning)
        {
            Debug.WriteLine("[DiscordRP] Discord не запущен - Rich Presence ждёт его появления");
            _loggedNotRunning = true;
        }

        // Clearing the flag once Discord is seen means a later shutdown of Discord is logged
        // again.
        if (discordRunning) _loggedNotRunning = false;
    }

    private void Connect()
    {
        try
        {
            _loggedConnectFailure = false;
            _client = new DiscordRpcClient(AppId);
            // On ready the stored presence is sent again, so every new connection shows the status
            // no matter how the TryApply below fared.
            _client.OnReady += (_, e) =>
            {
                Debug.WriteLine("[DiscordRP] Ready: " + e.User.Username);
                if (_lastPresence != null)
                {
                    try { _client?.SetPresence(_lastPresence); }
                    catch (Exception ex) { Debug.WriteLine("[DiscordRP] SetPresence-onReady failed: " + ex.Message); }
                }
            };
            _client.OnError += (_, e) =>
                Debug.WriteLine($"[DiscordRP] Error: code={e.Code} msg={e.Message}");
            _client.OnConnectionEstablished += (_, e) =>
                Debug.WriteLine("[DiscordRP] Connection established");
            _client.OnConnectionFailed += (_, e) =>
            {
                if (_loggedConnectFailure) return;
                _loggedConnectFailure = true;
                Debug.WriteLine($"[DiscordRP] Connection failed: {e.Type} (дальнейшие попытки в лог не пишем)");
            };
            _client.OnPresenceUpdate += (_, e) =>
                Debug.WriteLine("[DiscordRP] Presence updated: details=" + e.Presence?.Details);

            // The result is only logged; _client stays set even if it is false, so SyncConnection
            // creates no new client until Discord disappears and Disconnect runs.
            var inited = _client.Initialize();
            Debug.WriteLine($"[DiscordRP] Initialize returned: {inited}");

            TryApply();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[DiscordRP] Init failed: {ex}");
        }
    }

    private void Disconnect()
    {
        // The presence is cleared before the client is disposed; each step swallows its own
        // exception so that _client is still set to null.
        try { _client?.ClearPresence(); } catch { }
        try { _client?.Dispose(); } catch { }
        _client = null;
        _loggedConnectFailure = false;
    }

    /// <summary>
    /// Проверяет наличие сокета Discord IPC (discord-ipc-*).
    /// Lightweight: только чтение именованных каналов.
    /// </summary>
    private static bool IsDiscordRunning()
    {
        try
        {
            // Discord's IPC endpoints are named pipes called discord-ipc-N; listing \\.\pipe\
            // finds them without inspecting processes, and the first match returns true.
            foreach (var entry in Directory.EnumerateFileSystemEntries(@"\\.\pipe\"))
            {
                var name = Path.GetFileName(entry);
                if (name.StartsWith("discord-ipc-", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[DiscordRP] Pipe enumeration failed: " + ex.Message);
            // If the pipe listing throws, a process-name check decides instead.
            return IsDiscordProcessRunning();
        }
    }

    /// <summary>
    /// Фоллбэк - ищем процессы Discord напрямую.
    /// Вызывается только при ошибке доступа к IPC-сокетам.
    /// </summary>
    private static bool IsDiscordProcessRunning()
    {
        // Each name is tried in turn; the returned Process objects are disposed in finally, which
        // also runs on the early return.
        string[] names = [ "Discord", "DiscordPTB", "DiscordCanary", "DiscordDevelopment" ];
        foreach (var name in names)
        {
            Process[]? procs = null;
            try
            {
                procs = Process.GetProcessesByName(name);
                if (procs.Length > 0) return true;
            }
            catch { }
            finally
            {
                if (procs != null)
                    foreach (var p in procs) p.Dispose();
            }
        }
        return false;
    }

    private void TryApply()
    {
        lock (_sync)
        {
            // While disabled, unconnected or with nothing stored, nothing is sent; the presence
            // stays in _lastPresence and goes out later from OnReady or the next TryApply.
            if (!_enabled || _client == null || _lastPresence == null)
                return;
            try
            {
                _client.SetPresence(_lastPresence);
                Debug.WriteLine($"[DiscordRP] SetPresence: details='{_lastPresence.Details}' state='{_lastPresence.State}' large='{_lastPresence.Assets?.LargeImageKey}'");
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[DiscordRP] SetPresence failed: " + ex.Message);
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // The flag is cleared first, so a timer tick waiting on _sync sees the service as
            // disabled.
            _enabled = false;
            StopWatch();
            Disconnect();
        }
    }
}
