using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using QuataTo.Services;
using QuataTo.UI;
using QuataTo.UI.Shell;

namespace QuataTo;

public partial class App : Application
{
    /// <summary>
    /// Returns before any window is created when this process was started only to swap the
    /// executable.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Вторая половина UpdateService.SpawnSwap: без окна подменяем exe и перезапускаем.
        if (ArgAfter(e.Args, "--update-swap") is { } target)
        {
            RunUpdateSwap(target, ArgAfter(e.Args, "--wait-pid"));
            // Shutdown is required here because the swap process has no window and would otherwise
            // keep running.
            Shutdown();
            return;
        }

        ProcessPerformance.DisablePowerThrottling();
        // Настройки только сохраняют флаг; применяется он до первого окна.
        if (!UiPrefs.Load().HardwareAcceleration)
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        if (ArgAfter(e.Args, "--demo") is { } demo)
            window.Vm.ShowDemo(demo);
        else
            _ = window.Vm.StartAsync();
    }

    private static string? ArgAfter(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        // Null when the flag is absent or is the last argument, so a bare "--update-swap" falls
        // through to a normal start.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>
    /// Ждём выхода старого процесса, копируем себя (новую сборку) поверх
    /// <paramref name="target"/>, пока файл занят - повторяем, затем запускаем его.
    /// </summary>
    private static void RunUpdateSwap(string target, string? waitPid)
    {
        if (int.TryParse(waitPid, out int pid))
        {
            try
            {
                using var old = Process.GetProcessById(pid);
                // Waits at most 30 s for the old process. The copy loop below covers any lock that
                // is still held after that.
                old.WaitForExit(30_000);
            }
            catch (ArgumentException) { /* уже завершился */ }
            catch (Exception ex) { Debug.WriteLine("[Update] wait-pid: " + ex.Message); }
        }

        string? self = Environment.ProcessPath;
        // Without its own path there is nothing to copy, so the restart is skipped as well.
        if (string.IsNullOrEmpty(self)) return;
        // Up to 50 tries 200 ms apart, about 10 s in total. If every try fails, the loop ends
        // without an error and the old target is started unchanged.
        for (int attempt = 0; attempt < 50; attempt++)
        {
            try
            {
                File.Copy(self, target, overwrite: true);
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // exe ещё заблокирован завершающимся процессом
                Thread.Sleep(200);
            }
        }

        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Debug.WriteLine("[Update] restart failed: " + ex.Message); }
    }
}
