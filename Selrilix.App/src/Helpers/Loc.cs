using System.Globalization;
using System.Windows;

namespace Selrilix.App.Helpers;

/// <summary>
/// The app's strings: the S.* entries of the Strings dictionary that App.ApplyLanguage merges into
/// the application's resources. A key with no entry comes back as the key itself. Read on the UI
/// thread; other threads wait for it.
/// </summary>
public static class Loc
{
    public static string Get(string key)
    {
        var app = Application.Current;
        if (app is null)
            return key;
        return app.Dispatcher.CheckAccess()
            ? app.TryFindResource(key) as string ?? key
            : app.Dispatcher.Invoke(() => app.TryFindResource(key) as string ?? key);
    }

    /// <summary>The string with {0}, {1} ... filled in from the arguments.</summary>
    public static string Get(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
