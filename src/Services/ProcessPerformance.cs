/*
 * Opts the current process out of Windows execution-speed power throttling through the Win32
 * SetProcessInformation call. It sets the execution-speed bit in ControlMask and leaves it clear
 * in StateMask, which turns throttling off. The outcome is only logged, and failures never reach
 * the caller.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QuataTo.Services;

internal static class ProcessPerformance
{
    private const int ProcessPowerThrottlingInfo = 4;
    private const uint ProcessPowerThrottlingCurrentVersion = 1;
    private const uint ProcessPowerThrottlingExecutionSpeed = 0x1;

    /// <summary>
    /// Sequential layout of three uints matches the native structure, and its marshalled size is
    /// passed to the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    /// <summary>
    /// SetLastError is requested, but the result is only written to the debug log.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(
        IntPtr hProcess,
        int processInformationClass,
        ref PROCESS_POWER_THROTTLING_STATE processInformation,
        int processInformationSize);

    /// <summary>
    /// Any exception from the interop call, such as running where the function is unavailable, is
    /// caught and logged.
    /// </summary>
    public static void DisablePowerThrottling()
    {
        try
        {
            var state = new PROCESS_POWER_THROTTLING_STATE
            {
                Version = ProcessPowerThrottlingCurrentVersion,
                ControlMask = ProcessPowerThrottlingExecutionSpeed,
                StateMask = 0,
            };
            var ok = SetProcessInformation(
                Process.GetCurrentProcess().Handle,
                ProcessPowerThrottlingInfo,
                ref state,
                Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
            Debug.WriteLine($"[Perf] DisablePowerThrottling: {ok}");
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[Perf] DisablePowerThrottling failed: " + ex.Message);
        }
    }
}
