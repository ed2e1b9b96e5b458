using System.Diagnostics;
using System.IO;
using SteamKit2;

namespace QuataTo.Services.Steam;

/// <summary>
/// Глобальная сессия от имени текущего залогиненного лаунчером пользователя.
/// Живёт до закрытия лаунчера или явного Disconnect.
///
/// Используется для вызовов, которым нужна authed session.
/// </summary>
public class AuthedSteamSession : IDisposable
{
    /// <summary>
    /// The two completion sources are recreated on every ConnectAsync, and the callbacks complete
    /// whichever pair is current. TrySet* makes a late or repeated callback on an already finished
    /// task a no-op.
    /// </summary>
    private readonly SteamClient _client;
    private readonly CallbackManager _callbacks;
    private volatile bool _running;
    private volatile bool _isLoggedOn;
    private bool _disposed;
    private Thread? _pumpThread;
    private TaskCompletionSource<bool>? _connectedTcs;
    private TaskCompletionSource<EResult>? _loginTcs;

    public SteamClient SteamClient => _client;
    public SteamUser SteamUser { get; }
    public SteamApps SteamApps { get; }
    public SteamContent SteamContent { get; }
    public SteamFriends SteamFriends { get; }
    public SteamUnifiedMessages UnifiedMessages { get; }

    /// <summary>
    /// CellID of the Steam CM that accepted our login.
    /// </summary>
    public uint? CellId { get; private set; }

    /// <summary>
    /// CallbackManager сессии - для подписки на callback'и извне.
    /// </summary>
    public CallbackManager Callbacks => _callbacks;

    /// <summary>True после успешного LogOn (EResult.OK в LoggedOnCallback).</summary>
    public bool IsLoggedOn => _isLoggedOn;

    /// <summary>
    /// Выполняет action под тем же локом, что и внутренняя pump-loop. SteamKit2
    /// packet dispatcher не любит параллельные writes и строит свой hashmap
    /// обработчиков не thread-safe.
    /// </summary>
    public void Invoke(Action fn)
    {
        // The pump needs this same lock to dispatch callbacks. If fn blocks waiting for a
        // callback, the callback can never arrive and both sides hang.
        lock (_lock)
        {
            fn();
        }
    }

    /// <summary>
    /// Returns T from a function executed under the same lock the pump uses.
    /// </summary>
    public T Invoke<T>(Func<T> fn)
    {
        lock (_lock)
        {
            return fn();
        }
    }

    /// <summary>
    /// This is the same object as _lock, so outside code that locks SyncRoot is serialised with the
    /// pump.
    /// </summary>
    public object SyncRoot => _lock;

    private readonly object _lock = new object();

    public AuthedSteamSession()
    {
        // FileStorageServerListProvider persists the CM server list between runs.
        var cachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuataTo", "steam_cm_cache.bin");
        // A failure here is ignored and the session is still built.
        try { Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!); } catch { }

        var config = SteamConfiguration.Create(b =>
        {
            b.WithProtocolTypes(ProtocolTypes.WebSocket)
             .WithCellID(SteamAuthService.CellIdEuropeanRussia)
             .WithServerListProvider(new SteamKit2.Discovery.FileStorageServerListProvider(cachePath));
        });

        _client = new SteamClient(config);
        SteamUser = _client.GetHandler<SteamUser>()!;
        SteamApps = _client.GetHandler<SteamApps>()!;
        SteamContent = _client.GetHandler<SteamContent>()!;
        SteamFriends = _client.GetHandler<SteamFriends>()!;
        UnifiedMessages = _client.GetHandler<SteamUnifiedMessages>()!;
        _callbacks = new CallbackManager(_client);

        _callbacks.Subscribe<SteamClient.ConnectedCallback>(_ =>
        {
            Debug.WriteLine("[AuthedSteam] ConnectedCallback");
            // This can fire again on a reconnect after the task has completed, so only the first
            // signal counts.
            _connectedTcs?.TrySetResult(true);
        });
        _callbacks.Subscribe<SteamClient.DisconnectedCallback>(cb =>
        {
            Debug.WriteLine($"[AuthedSteam] DisconnectedCallback (user={cb.UserInitiated})");
            // Both pending waits fail right away, so ConnectAsync throws on a dropped connection
            // instead of sitting out its 15 s timeout.
            _isLoggedOn = false;
            _connectedTcs?.TrySetException(new Exception("Соединение со Steam разорвано"));
            _loginTcs?.TrySetException(new Exception("Соединение со Steam разорвано во время логина"));
        });
        _callbacks.Subscribe<SteamUser.LoggedOnCallback>(cb =>
        {
            Debug.WriteLine($"[AuthedSteam] LoggedOnCallback: {cb.Result}, CellID={cb.CellID}");
            _isLoggedOn = cb.Result == EResult.OK;
            // A failed logon, or one with CellID 0, leaves any earlier CellId unchanged.
            if (cb.Result == EResult.OK && cb.CellID != 0)
            {
                CellId = cb.CellID;
            }
            _loginTcs?.TrySetResult(cb.Result);
        });
    }

    /// <summary>
    /// Connects to a Steam CM, logs on via refresh token,
    /// and waits for LoggedOnCallback. Starts the callback pump if not already.
    /// </summary>
    public async Task ConnectAsync(string accountName, string refreshToken, CancellationToken ct = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(AuthedSteamSession));
        // Only a completed logon returns early. An attempt that failed halfway is restarted with
        // fresh completion sources.
        if (_isLoggedOn) return;

        // These are completed on the pump thread while it holds _lock. Without
        // RunContinuationsAsynchronously, the awaiting code would continue inline under that lock.
        _connectedTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _loginTcs = new TaskCompletionSource<EResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The pump must already be running, or ConnectedCallback is never dispatched and the wait
        // below always times out.
        StartPump();

        Debug.WriteLine("[AuthedSteam] Connect()");
        lock (_lock) { _client.Connect(); }
        // A timeout throws TimeoutException and cancellation throws OperationCanceledException. In
        // both cases the client and pump are left for Dispose to stop.
        await _connectedTcs.Task.WaitAsync(TimeSpan.FromSeconds(15), ct);

        Debug.WriteLine("[AuthedSteam] LogOn with refresh token");
        lock (_lock)
        {
            // The refresh token is passed in the AccessToken field.
            SteamUser.LogOn(new SteamUser.LogOnDetails
            {
                Username = accountName,
                AccessToken = refreshToken,
                // Persistent session.
                ShouldRememberPassword = true,
                LoginID = SteamAuthService.FendeDexLoginId,
            });
        }
        var r = await _loginTcs.Task.WaitAsync(TimeSpan.FromSeconds(15), ct);
        // A rejected token throws, but the pump stays alive until Dispose.
        if (r != EResult.OK)
            throw new Exception($"Steam отклонил refresh token: {r} (возможно нужно войти заново)");
    }

    private void StartPump()
    {
        // The pump starts at most once per instance. After Dispose, ConnectAsync throws, so it is
        // never restarted.
        if (_pumpThread != null) return;
        _running = true;
        _pumpThread = new Thread(() =>
        {
            Debug.WriteLine("[AuthedSteam] Pump start");
            while (_running)
            {
                try
                {
                    lock (_lock) { _callbacks.RunCallbacks(); }
                }
                catch (Exception ex)
                {
                    // A throwing handler is logged, and dispatch continues for later callbacks.
                    Debug.WriteLine($"[AuthedSteam] pump: {ex.Message}");
                }
                // Callbacks are polled every 5 ms, so each callback waits at most that long before
                // it is handled.
                Thread.Sleep(5);
            }
            Debug.WriteLine("[AuthedSteam] Pump exit");
        }) { IsBackground = true, Name = "AuthedSteam-Pump" };
        _pumpThread.Start();
    }

    /// <summary>
    /// Gracefully logs off. Does NOT revoke the refresh token.
    /// </summary>
    public void Disconnect()
    {
        try
        {
            lock (_lock)
            {
                if (_isLoggedOn) SteamUser.LogOff();
            }
        }
        catch { /* manual logoff is best-effort */ }
        // The flag is cleared even when LogOff threw.
        _isLoggedOn = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The order is logoff, then transport disconnect, then stopping the pump. The pump can
        // still dispatch DisconnectedCallback before it exits.
        try { Disconnect(); } catch { }
        try
        {
            lock (_lock) { _client.Disconnect(); }
        }
        catch { /* ignore */ }
        _running = false;
        // The wait is bounded at 2 s. A pump stuck inside a handler is left running as a
        // background thread.
        try { _pumpThread?.Join(TimeSpan.FromSeconds(2)); } catch { }
    }
}
