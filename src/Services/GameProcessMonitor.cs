/*
 * Polls for the game's processes by name on a timer, 3000 ms by default, and raises
 * OnGameStateChanged only when the running result flips. Start runs one check right away, so
 * IsGameRunning is current before the first tick, and IsGameRunningNow is a separate one-off
 * check.
 */
using System;
using System.Diagnostics;
using System.Timers;
using Timer = System.Timers.Timer;

namespace QuataTo.Services;

/// <summary>
/// Следит за запуском/закрытием процессов игры Conan Exiles.
/// Триггерит событие OnGameStateChanged при смене состояния.
/// </summary>
public class GameProcessMonitor : IDisposable
{
    readonly Timer _timer;
    bool _lastState;
    bool _disposed;

    public static readonly string[] ProcessNames = new[]
    {
        "ConanSandbox", "ConanSandbox_BE", "ConanSandbox-Win64-Shipping"
    };

    /// <summary>
    /// Одноразовый мгновенный снимок: игра запущена прямо сейчас.
    /// </summary>
    public static bool IsGameRunningNow()
    {
        try
        {
            foreach (var name in ProcessNames)
            {
                // Every returned Process object is disposed, matched or not, before the method
                // returns.
                var procs = Process.GetProcessesByName(name);
                var found = procs.Length > 0;
                foreach (var p in procs) p.Dispose();
                if (found) return true;
            }
        }
        catch { }
        return false;
    }

    public event Action<bool>? OnGameStateChanged;

    public bool IsGameRunning => _lastState;

    public GameProcessMonitor(double intervalMs = 3000)
    {
        _timer = new Timer(intervalMs) { AutoReset = true };
        _timer.Elapsed += (_, _) => Check();
    }

    public void Start()
    {
        Check();
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    private void Check()
    {
        // An enumeration error leaves this false, so a failure is treated as "not running" and can
        // fire a change to false.
        var running = false;
        try
        {
            foreach (var name in ProcessNames)
            {
                var procs = Process.GetProcessesByName(name);
                if (procs.Length > 0)
                    running = true;
                foreach (var p in procs) p.Dispose();
                if (running) break;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[GameMonitor] " + ex.Message);
        }

        if (running != _lastState)
        {
            _lastState = running;
            // Subscriber exceptions are swallowed; ticks raise the event on a thread-pool thread,
            // while the check inside Start raises it on the caller's thread.
            try { OnGameStateChanged?.Invoke(running); }
            catch { }
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls are ignored.
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Dispose();
    }
}
