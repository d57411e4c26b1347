using Microsoft.Win32;
using Selrilix.Core;

namespace Selrilix.Services.Startup;

/// <summary>
/// Windows only: the run-at-logon entry of the app, the value Constants.AppName under the current
/// user's Constants.RegistryRunKey, holding the quoted path of the running executable.
/// </summary>
public class WindowsStartupService
{
    public bool IsEnabled
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(Constants.RegistryRunKey);
            return run?.GetValue(Constants.AppName) is string { Length: > 0 };
        }
    }

    public void Enable()
    {
        using var run = Registry.CurrentUser.CreateSubKey(Constants.RegistryRunKey);
        run.SetValue(Constants.AppName, $"\"{Environment.ProcessPath}\"");
    }

    public void Disable()
    {
        using var run = Registry.CurrentUser.OpenSubKey(Constants.RegistryRunKey, writable: true);
        run?.DeleteValue(Constants.AppName, throwOnMissingValue: false);
    }
}
