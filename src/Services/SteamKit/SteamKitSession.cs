/*
 * Holds a SteamKit2 client with anonymous login and runs its CallbackManager on a background
 * thread that polls every 5 ms. The connect callback starts anonymous logon. The logon callback
 * sets IsLoggedOn and CellId and completes the task ConnectAsync waits on, while a disconnect
 * fails it. Every SteamKit call, including the pump's RunCallbacks, takes one lock, used by Invoke
 * and exposed as SyncRoot. Dispose logs off, disconnects, and stops the pump.
 */
using System.Diagnostics;
using SteamKit2;
using SteamKit2.Internal;

namespace QuataTo.Services.SteamKit;

/// <summary>
/// Сессия SteamKit2 c анонимным входом. Поток CallbackManager прогоняется в фоне.
/// Все вызовы к SteamKit-объектам (PICS, Content, Unified, Apps) выполняются через Invoke -
/// CallbackManager не потокобезопасен.
/// </summary>
public class SteamKitSession : IDisposable
{
    private readonly SteamClient _steamClient;
    private readonly CallbackManager _callbacks;

    /// <summary>
    /// Volatile because the pump thread writes these and other threads read them without the lock.
    /// </summary>
    private volatile bool _running;
    private volatile bool _isLoggedOn;
    private bool _disposed;

    private Thread? _pumpThread;
    /// <summary>
    /// Replaced on each ConnectAsync; the callbacks complete whichever instance is current.
    /// </summary>
    private TaskCompletionSource<bool>? _loginTcs;

    public SteamClient SteamClient => _steamClient;
    public SteamUser SteamUser { get; }
    public SteamApps SteamApps { get; }
    public SteamContent SteamContent { get; }
    public SteamUnifiedMessages UnifiedMessages { get; }
    public bool IsLoggedOn => _isLoggedOn;
    public uint? CellId { get; private set; }
    public object SyncRoot => _lock;

    /// <summary>
    /// Вызывать SteamKit-объекты только под этим локом и как можно короче:
    /// под ним же пампа прогоняет колбэки, и долгий вызов задерживает
    /// остальные вызовы.
    /// </summary>
    private readonly object _lock = new();

    public SteamKitSession()
    {
        Debug.WriteLine("[SteamKit] Creating SteamClient");
        _steamClient = new SteamClient();
        SteamUser = _steamClient.GetHandler<SteamUser>()!;
        SteamApps = _steamClient.GetHandler<SteamApps>()!;
        SteamContent = _steamClient.GetHandler<SteamContent>()!;
        UnifiedMessages = _steamClient.GetHandler<SteamUnifiedMessages>()!;
        _callbacks = new CallbackManager(_steamClient);

        // Колбэки пробрасываются пампой под тем же локом, что и остальные вызовы.
        _callbacks.Subscribe<SteamClient.ConnectedCallback>(_ =>
        {
            Debug.WriteLine("[SteamKit] ConnectedCallback -> LogOnAnonymous");
            lock (_lock) SteamUser.LogOnAnonymous();
        });

        _callbacks.Subscribe<SteamClient.DisconnectedCallback>(cb =>
        {
            Debug.WriteLine($"[SteamKit] DisconnectedCallback (userInitiated={cb.UserInitiated})");
            _isLoggedOn = false;
            _loginTcs?.TrySetException(new Exception("Соединение со Steam разорвано"));
        });

        _callbacks.Subscribe<SteamUser.LoggedOnCallback>(cb =>
        {
            Debug.WriteLine($"[SteamKit] LoggedOnCallback: {cb.Result} / {cb.ExtendedResult}, CellID={cb.CellID}");
            if (cb.Result == EResult.OK)
            {
                _isLoggedOn = true;
                // CellId используется при запросе списка CDN-серверов.
                if (cb.CellID != 0)
                    CellId = cb.CellID;
                _loginTcs?.TrySetResult(true);
            }
            else
            {
                _loginTcs?.TrySetException(new Exception($"Не удалось войти в Steam: {cb.Result} / {cb.ExtendedResult}"));
            }
        });
    }

    /// <summary>Синхронный вызов SteamKit-объекта под локом пампы колбэков.</summary>
    public T Invoke<T>(Func<T> submit)
    {
        // The lock covers only creating the request; an async job returned here is awaited after
        // release, leaving the pump free to deliver its result.
        lock (_lock) return submit();
    }

    public void Invoke(Action submit)
    {
        lock (_lock) submit();
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        if (_isLoggedOn) return;
        if (_disposed) throw new ObjectDisposedException(nameof(SteamKitSession));

        // RunContinuationsAsynchronously keeps the awaiting caller from continuing on the pump
        // thread while it holds the lock.
        _loginTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        StartPump();
        Debug.WriteLine("[SteamKit] Calling SteamClient.Connect()");
        lock (_lock) _steamClient.Connect();
        // Throws TimeoutException after 30 seconds, throws on cancellation, and throws when a
        // disconnect or failed logon sets an exception.
        await _loginTcs.Task.WaitAsync(TimeSpan.FromSeconds(30), ct);
    }

    private void StartPump()
    {
        // Started only once; later ConnectAsync calls reuse the same thread.
        if (_pumpThread != null) return;
        _running = true;
        _pumpThread = new Thread(() =>
        {
            Debug.WriteLine("[SteamKit] Pump thread started");
            while (_running)
            {
                try
                {
                    // Пампим под тем же локом, что и вызовы SteamKit-объектов:
                    // CallbackManager не потокобезопасен.
                    lock (_lock) _callbacks.RunCallbacks();
                }
                catch (Exception e) { Debug.WriteLine("[SteamKit] Pump error: " + e.Message); }
                // Sleeping outside the lock gives Invoke callers a chance to take it between
                // polls.
                Thread.Sleep(5);
            }
            Debug.WriteLine("[SteamKit] Pump thread exiting");
        })
        {
            // Background thread, so it does not keep the process alive.
            IsBackground = true,
            Name = "SteamKit-CallbackPump"
        };
        _pumpThread.Start();
    }

    public void Disconnect()
    {
        try
        {
            lock (_lock)
            {
                // LogOff is sent only when logged on; errors are swallowed and the flag is cleared
                // regardless.
                if (_isLoggedOn) SteamUser.LogOff();
            }
        }
        catch { }
        _isLoggedOn = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Order: log off, disconnect the client under the lock, then stop the pump loop and wait
        // up to 2 seconds for the thread.
        _disposed = true;
        try { Disconnect(); } catch { }
        try { lock (_lock) _steamClient.Disconnect(); } catch { }
        _running = false;
        try { _pumpThread?.Join(TimeSpan.FromSeconds(2)); } catch { }
    }
}
