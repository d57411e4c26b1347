using Microsoft.Win32;
using Selrilix.Core;

namespace Selrilix.Services.SystemManagement;

/// <summary>
/// Windows only: the Explorer entry "Send to Selrilix" on every file, for the current user
/// (Software\Classes\*\shell\Selrilix), which starts the app with --file "%1"; a running app
/// receives the path from the second instance (App.HandleFileArgument).
/// </summary>
public static class ContextMenuService
{
    private static readonly string ShellKey = $@"Software\Classes\*\shell\{Constants.AppName}";

    public static bool IsRegistered()
    {
        using var command = Registry.CurrentUser.OpenSubKey(ShellKey + @"\command");
        return command?.GetValue(null) is string { Length: > 0 };
    }

    public static void Register()
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("The app's executable is not known.");
        using var shell = Registry.CurrentUser.CreateSubKey(ShellKey);
        shell.SetValue(null, $"Send to {Constants.AppName}");
        shell.SetValue("Icon", $"\"{exe}\"");
        using var command = shell.CreateSubKey("command");
        command.SetValue(null, $"\"{exe}\" --file \"%1\"");
    }

    public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(ShellKey, throwOnMissingSubKey: false);
}
