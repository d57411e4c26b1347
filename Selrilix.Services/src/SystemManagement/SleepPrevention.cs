using System.Runtime.InteropServices;

namespace Selrilix.Services.SystemManagement;

/// <summary>
/// Windows only: keeps the machine from going to sleep while the app runs (SetThreadExecutionState
/// holds while the calling thread, the app's UI thread, lives), and lets it sleep again.
/// </summary>
public static class SleepPrevention
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;

    public static void PreventSleep() => SetThreadExecutionState(EsContinuous | EsSystemRequired);

    public static void AllowSleep() => SetThreadExecutionState(EsContinuous);

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
