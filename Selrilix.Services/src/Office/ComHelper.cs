using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Selrilix.Services.Office;

/// <summary>
/// COM automation helpers for Office and Adobe applications (Windows only).
/// Office COM objects need a single-threaded apartment, so lookups and tool work run on an STA
/// thread.
/// </summary>
public static class ComHelper
{
    private const int LaunchTimeoutSeconds = 30;
    private const int LaunchPollIntervalMs = 500;

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string lpszProgID, out Guid pclsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid rclsid, IntPtr pvReserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

    /// <summary>
    /// The running instance registered for <paramref name="progId"/>, or null when it is not
    /// running (or COM is not available).
    /// </summary>
    public static dynamic? TryGetActiveObject(string progId)
    {
        try
        {
            return InvokeOnSta<object?>(() =>
            {
                if (CLSIDFromProgID(progId, out var clsid) < 0)
                    return null;
                return GetActiveObject(ref clsid, IntPtr.Zero, out var instance) < 0 ? null : instance;
            });
        }
        catch (Exception ex) when (ex is COMException or DllNotFoundException or EntryPointNotFoundException
                                       or PlatformNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The running instance, or an InvalidOperationException naming the application.
    /// </summary>
    public static dynamic GetActiveObjectOrThrow(string progId, string appDisplayName)
    {
        return TryGetActiveObject(progId)
            ?? throw new InvalidOperationException($"{appDisplayName} is not running. Please open {appDisplayName} and try again.");
    }

    /// <summary>
    /// Runs <paramref name="func"/> on an STA thread: inline when the caller is already on one,
    /// else on a new thread that the caller waits for. Exceptions are rethrown to the caller.
    /// </summary>
    public static T InvokeOnSta<T>(Func<T> func)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            return func();

        T result = default!;
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { result = func(); }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        if (error != null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }

    public static void InvokeOnSta(Action action)
    {
        InvokeOnSta<object?>(() =>
        {
            action();
            return null;
        });
    }

    /// <summary>
    /// Starts <paramref name="exeName"/> when no instance of <paramref name="progId"/> is running
    /// and waits until it registers, at most LaunchTimeoutSeconds.
    /// </summary>
    public static async Task LaunchAndWaitAsync(string progId, string exeName, CancellationToken ct)
    {
        if (IsRunning(progId))
            return;

        Process.Start(new ProcessStartInfo(exeName) { UseShellExecute = true })?.Dispose();

        var deadline = DateTime.UtcNow.AddSeconds(LaunchTimeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(LaunchPollIntervalMs, ct);
            if (IsRunning(progId))
                return;
        }

        throw new TimeoutException($"{exeName} did not start within {LaunchTimeoutSeconds} seconds.");
    }

    /// <summary>
    /// Releases a COM object; null and non-COM objects are ignored.
    /// </summary>
    public static void ReleaseCom(object? comObject)
    {
        if (comObject != null && Marshal.IsComObject(comObject))
            Marshal.ReleaseComObject(comObject);
    }

    /// <summary>
    /// Whether the application is running; the reference taken to find out is released.
    /// </summary>
    public static bool IsRunning(string progId)
    {
        object? instance = TryGetActiveObject(progId);
        ReleaseCom(instance);
        return instance != null;
    }
}
