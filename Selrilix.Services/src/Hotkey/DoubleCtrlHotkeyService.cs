/*
 * Start installs a global keyboard hook through the dispatcher, and OnKey runs for each key event
 * until Stop removes the hook. OnKey keeps two pieces of state: whether Ctrl is held and when the
 * first tap of a possible pair happened. It raises HotkeyTriggered only after a matching second
 * tap. Calling Start again while a hook exists does nothing. Stop clears both hook fields, so
 * Start can install the hook again, and Dispose simply calls Stop.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Selrilix.Core;
using Selrilix.Core.Services;

namespace Selrilix.Services.Hotkey;

/// <summary>
/// Windows only: a low-level keyboard hook, installed on the dispatcher's thread, that raises
/// HotkeyTriggered there when Ctrl is tapped twice, the second press coming within
/// AppSettings.DoubleCtrlIntervalMs of the first with no other key between them. Holding Ctrl
/// (auto-repeat) is one press.
/// </summary>
public class DoubleCtrlHotkeyService : IHotkeyService, IDisposable
{
    /// <summary>
    /// This is the hook type for low-level keyboard hooks, passed to SetWindowsHookEx.
    /// </summary>
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100, WmKeyUp = 0x0101, WmSysKeyDown = 0x0104, WmSysKeyUp = 0x0105;
    /// <summary>
    /// These are the generic Ctrl virtual-key code and the codes for the left and right Ctrl keys.
    /// </summary>
    private const int VkControl = 0x11, VkLControl = 0xA2, VkRControl = 0xA3;

    private readonly Dispatcher _dispatcher;
    private readonly ISettingsService? _settingsService;
    private LowLevelKeyboardProc? _proc;
    private IntPtr _hook;
    /// <summary>
    /// This is true from a Ctrl key-down until its key-up, so the auto-repeated key-downs of a held
    /// key are not counted as new presses.
    /// </summary>
    private bool _ctrlDown;
    /// <summary>
    /// This holds the tick count of the first tap of a pending pair. It is null when no pair is
    /// pending: at the start, after any other key is pressed, or after the hotkey fires.
    /// </summary>
    private long? _lastCtrlPress;

    public event EventHandler? HotkeyTriggered;

    /// <summary>Without settings the interval is Constants.DoubleCtrlMaxIntervalMs, AppSettings' default.</summary>
    public DoubleCtrlHotkeyService(Dispatcher dispatcher, ISettingsService? settingsService = null)
    {
        _dispatcher = dispatcher;
        _settingsService = settingsService;
    }

    public void Start()
    {
        // Invoke runs the lambda synchronously on the dispatcher thread, so the hook is installed
        // on that thread and its callbacks arrive there.
        _dispatcher.Invoke(() =>
        {
            if (_hook != IntPtr.Zero) return;
            // Kept in a field: the hook calls the delegate long after this method returns.
            _proc = OnKey;
            using var module = Process.GetCurrentProcess().MainModule;
            // A thread id of 0 hooks keyboard input for all threads. The module handle is the
            // handle of this process's main module.
            _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(module?.ModuleName), 0);
        });
    }

    public void Stop()
    {
        _dispatcher.Invoke(() =>
        {
            // Without an installed hook, Stop does nothing, so calling Stop or Dispose twice is
            // harmless.
            if (_hook == IntPtr.Zero) return;
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
            _proc = null;
        });
    }

    private IntPtr OnKey(int code, IntPtr message, IntPtr data)
    {
        // A negative code means the event must only be passed on, which the final CallNextHookEx
        // does.
        if (code >= 0)
        {
            // The first field of the hook data is the virtual-key code.
            var key = Marshal.ReadInt32(data);
            var isCtrl = key is VkControl or VkLControl or VkRControl;
            var msg = (int)message;
            if (msg is WmKeyDown or WmSysKeyDown)
            {
                // Pressing any other key cancels a pending first tap, so Ctrl, A, Ctrl does not
                // trigger the hotkey.
                if (!isCtrl)
                    _lastCtrlPress = null;
                else if (!_ctrlDown)
                {
                    _ctrlDown = true;
                    var now = Environment.TickCount64;
                    // The interval is read on each press, so a change in the settings applies at
                    // once.
                    var interval = _settingsService?.Current.DoubleCtrlIntervalMs ?? Constants.DoubleCtrlMaxIntervalMs;
                    // For example, with an interval of 400 ms, a first tap at tick 1000 and a
                    // second at tick 1300 gives 300 ≤ 400, so the hotkey fires. A second tap at
                    // tick 1500 gives 500, which is too late, so that tap becomes a new first tap.
                    if (_lastCtrlPress is { } last && now - last <= interval)
                    {
                        // Clearing this makes a third quick tap start a new pair instead of firing
                        // again.
                        _lastCtrlPress = null;
                        // BeginInvoke queues the handlers, so they run after this hook callback
                        // has returned rather than inside it.
                        _dispatcher.BeginInvoke(() => HotkeyTriggered?.Invoke(this, EventArgs.Empty));
                    }
                    else
                    {
                        _lastCtrlPress = now;
                    }
                }
            }
            else if (isCtrl && msg is WmKeyUp or WmSysKeyUp)
            {
                // Releasing Ctrl ends the hold, so the next Ctrl key-down counts as a new tap.
                _ctrlDown = false;
            }
        }
        // Every event is passed on, Ctrl included, so keys still reach other hooks and
        // applications.
        return CallNextHookEx(_hook, code, message, data);
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int hookId, LowLevelKeyboardProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);
}
