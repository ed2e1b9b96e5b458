/*
 * Runs SteamKit2 callback dispatch on its own background thread. Start launches a loop that calls
 * RunCallbacks on the shared Manager every 5 ms and logs any exception without stopping. The loop
 * runs until Stop clears the flag.
 */
using SteamKit2;

namespace QuataTo.Services.Steam
{
    /// <summary>
    /// Фоновый поток, который периодически вызывает SteamKit2 CallbackManager.RunCallbacks.
    /// Нужен, т.к. колбэки SteamKit2 не диспатчатся сами.
    /// </summary>
    internal class CallbackPump
    {
        public CallbackManager Manager { get; }
        /// <summary>
        /// Volatile so the pump thread sees the write from Stop without any other synchronization.
        /// </summary>
        private volatile bool _running;
        private Thread? _thread;

        public CallbackPump(SteamClient client)
        {
            Manager = new CallbackManager(client);
        }

        public void Start()
        {
            // A second Start while a thread exists does nothing; only Stop clears the field.
            if (_thread != null) return;
            _running = true;
            _thread = new Thread(() =>
            {
                while (_running)
                {
                    try { Manager.RunCallbacks(); }
                    catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Pump] {ex.Message}"); }
                    Thread.Sleep(5);
                }
            })
            { IsBackground = true, Name = "SteamAuth-Pump" };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            try { _thread?.Join(TimeSpan.FromSeconds(1)); } catch { }
            _thread = null;
        }
    }
}
