using System.Windows;
using Selrilix.App.Helpers;
using Selrilix.Core.Services;
using Selrilix.Services.Security;

namespace Selrilix.App.Views;

/// <summary>
/// Shown before anything else when the licence is not valid: the key is entered, saved protected
/// and checked with the licence server, as the settings' key change does. DialogResult is true
/// only when the server accepts the key.
/// </summary>
public partial class LicenseWindow : Window
{
    private readonly ILicenseService _licenseService;
    private readonly ISettingsService _settingsService;
    private readonly DpapiProtector _protector;

    public LicenseWindow(ILicenseService licenseService, ISettingsService settingsService, DpapiProtector protector, string? message)
    {
        InitializeComponent();
        _licenseService = licenseService;
        _settingsService = settingsService;
        _protector = protector;
        MessageText.Text = message ?? Loc.Get("S.License.NotActivated");
        // Prefilled with the saved key, so a rejected key can be corrected rather than retyped.
        KeyBox.Text = protector.Unprotect(settingsService.Current.LicenseKey);
        HwidBox.Text = licenseService.GetHardwareId();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (string.IsNullOrEmpty(key))
        {
            ErrorText.Text = Loc.Get("S.License.EmptyKey");
            return;
        }

        // The button is disabled so a second activation cannot start while this one is checking.
        // finally re-enables it on every path.
        ActivateButton.IsEnabled = false;
        ErrorText.Text = Loc.Get("S.License.Checking");
        try
        {
            // ValidateAsync takes no key, so the key has to be saved before validation for the
            // check to see it.
            _settingsService.Current.LicenseKey = _protector.Protect(key);
            await _settingsService.SaveAsync();
            var result = await _licenseService.ValidateAsync();
            if (result.IsValid)
            {
                DialogResult = true;
                return;
            }
            // Unknown error codes fall back to the server's message, or to the generic invalid
            // text.
            ErrorText.Text = result.Error switch
            {
                "not_found" or "hwid_mismatch" => Loc.Get("S.License.Invalid"),
                "expired" => Loc.Get("S.License.Expired"),
                "network_error" => result.Message ?? Loc.Get("S.License.NetworkError"),
                _ => result.Message ?? Loc.Get("S.License.Invalid"),
            };
        }
        catch (Exception)
        {
            // Any exception, not only a network failure, is shown as a network error.
            ErrorText.Text = Loc.Get("S.License.NetworkError");
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void CopyHwid_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard access can fail while another process holds the clipboard open; the copy is
        // then skipped.
        try { Clipboard.SetText(HwidBox.Text); } catch { }
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
