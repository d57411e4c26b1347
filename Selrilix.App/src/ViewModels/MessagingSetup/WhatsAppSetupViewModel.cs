/*
 * Runs a five-step wizard that collects WhatsApp credentials and webhook settings, builds each
 * step's WPF controls in code, checks them through WhatsAppSetupService and finally writes them
 * into the settings. All entered values live in private fields rather than in the controls.
 * BuildStepContent creates fresh controls for the current step and fills them from those fields,
 * so input survives moving back and forth. GoNextAsync and GoBack change _currentStep and raise
 * StepChanged. Completion goes through GoNextAsync on the last step, which saves the settings and
 * raises WizardCompleted.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selrilix.App.Helpers;
using Selrilix.Core.Services;
using Selrilix.Services.Messaging.Setup;
using Selrilix.Services.Security;

namespace Selrilix.App.ViewModels.MessagingSetup;

public class WhatsAppSetupViewModel : IWizardViewModel
{
    private readonly WhatsAppSetupService _setupService;
    private readonly ISettingsService _settingsService;
    private readonly DpapiProtector _protector;
    private int _currentStep;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Indexed by step number, so its five entries must stay in the same order as the switch in
    /// BuildStepContent and agree with TotalSteps.
    /// </summary>
    private readonly string[] _stepNames = new[]
    {
        Loc.Get("S.Wizard.Instructions"),
        Loc.Get("S.Wizard.WhatsApp.Credentials"),
        Loc.Get("S.Wizard.WhatsApp.Webhook"),
        Loc.Get("S.Wizard.WhatsApp.WebhookVerify"),
        Loc.Get("S.Wizard.Test")
    };

    public string WizardTitle => "WhatsApp Setup";

    public int CurrentStep => _currentStep;
    /// <summary>
    /// Hard-coded; it must match both the length of _stepNames and the highest case in
    /// BuildStepContent plus one.
    /// </summary>
    public int TotalSteps => 5;

    public event EventHandler? StepChanged;
    public event EventHandler<bool>? WizardCompleted;
    public event EventHandler<(string Title, string Detail, Action<string> Callback)>? RequestPasswordBox;

    private string _accessToken = string.Empty;
    private string _phoneNumberId = string.Empty;
    /// <summary>
    /// Serves as the "credentials verified" flag: it is set only from a successful validation and
    /// cleared whenever the token or phone number id is edited, and GoNextAsync skips revalidation
    /// while it is non-empty.
    /// </summary>
    private string _phoneDisplay = string.Empty;
    /// <summary>
    /// Generated once per wizard instance in the constructor, then shown in step 2, sent in the
    /// step 3 test and persisted by SaveSettings, so all three use the same value.
    /// </summary>
    private string _verifyToken = string.Empty;
    private int _webhookPort = 5050;
    private string _ownerNumber = string.Empty;

    public WhatsAppSetupViewModel(
        WhatsAppSetupService setupService,
        ISettingsService settingsService,
        DpapiProtector protector)
    {
        _setupService = setupService;
        _settingsService = settingsService;
        _protector = protector;
        _verifyToken = _setupService.GenerateVerifyToken();
    }

    /// <summary>
    /// No bounds check: any index outside 0 to 4 throws IndexOutOfRangeException from the array
    /// access.
    /// </summary>
    public string GetStepName(int stepIndex) => _stepNames[stepIndex];

    /// <summary>
    /// Returns a new control tree on every call, so handlers from earlier builds stay attached only
    /// to discarded controls. Steps outside 0 to 4 produce a placeholder text instead of throwing.
    /// </summary>
    public FrameworkElement BuildStepContent(Window owner)
    {
        return _currentStep switch
        {
            0 => BuildInstructionsStep(),
            1 => BuildCredentialsStep(),
            2 => BuildWebhookConfigStep(),
            3 => BuildWebhookVerifyStep(),
            4 => BuildTestStep(),
            _ => new TextBlock { Text = "Unknown step" }
        };
    }

    // ── STEP 0: Instructions ─────────────────────────────────────────

    private FrameworkElement BuildInstructionsStep()
    {
        var sp = new StackPanel { Margin = new Thickness(8) };
        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.InstructionsTitle"), Style = (Style)Application.Current.FindResource("WizardStepTitle") });
        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.InstructionsText"), Style = (Style)Application.Current.FindResource("WizardDescription") });

        var linkBtn = new Button { Content = Loc.Get("S.Wizard.WhatsApp.OpenMetaConsole"), Style = (Style)Application.Current.FindResource("WizardLinkButton"), Margin = new Thickness(0, 8, 0, 0) };
        linkBtn.Click += (_, _) =>
        {
            // UseShellExecute is required to open a URL through the default browser. Any launch
            // failure is swallowed, so the wizard keeps running without the page.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://developers.facebook.com/apps/") { UseShellExecute = true }); } catch { }
        };
        sp.Children.Add(linkBtn);

        return sp;
    }

    // ── STEP 1: Credentials ──────────────────────────────────────────

    private FrameworkElement BuildCredentialsStep()
    {
        var sp = new StackPanel { Margin = new Thickness(8) };
        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.CredentialsTitle"), Style = (Style)Application.Current.FindResource("WizardStepTitle") });

        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.AccessToken"), Style = (Style)Application.Current.FindResource("WizardFieldLabel") });
        var tokenBox = new PasswordBox { Style = (Style)Application.Current.FindResource("FluentPasswordBox"), Tag = "token" };
        // The stored token is assigned before PasswordChanged is subscribed. Restoring it
        // therefore does not clear _phoneDisplay. Subscribing first would make every rebuild of
        // this step discard the earlier verification.
        if (!string.IsNullOrEmpty(_accessToken))
            tokenBox.Password = _accessToken;
        // Edited credentials are no longer the verified ones.
        tokenBox.PasswordChanged += (s, _) => { _accessToken = ((PasswordBox)s).Password; _phoneDisplay = string.Empty; };
        sp.Children.Add(tokenBox);

        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.PhoneNumberId"), Style = (Style)Application.Current.FindResource("WizardFieldLabel") });
        // The Text initializer runs before TextChanged is attached, which keeps the verified state
        // intact when the step is rebuilt.
        var phoneBox = new TextBox { Style = (Style)Application.Current.FindResource("FluentTextBox"), Text = _phoneNumberId, Width = 250, HorizontalAlignment = HorizontalAlignment.Left };
        phoneBox.TextChanged += (s, _) => { _phoneNumberId = ((TextBox)s).Text; _phoneDisplay = string.Empty; };
        sp.Children.Add(phoneBox);

        var verifyBtnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var verifyButton = new Button { Content = Loc.Get("S.Wizard.Verify"), Style = (Style)Application.Current.FindResource("WizardPrimaryButton") };
        // Starts from _statusText so a previous verify result is shown again when this step is
        // rebuilt without a forward move in between.
        var statusLabel = new TextBlock { Text = _statusText, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };

        // Disabling the button for the duration of the await prevents overlapping validation
        // requests. No cancellation token is passed, so a slow request runs to completion even if
        // the user navigates away.
        verifyButton.Click += async (_, _) =>
        {
            verifyButton.IsEnabled = false;
            statusLabel.Text = Loc.Get("S.Wizard.Verifying");
            statusLabel.Foreground = (SolidColorBrush)Application.Current.FindResource("SettingsSecondaryForeground");
            var (success, phone, error) = await _setupService.ValidateCredentialsAsync(_accessToken, _phoneNumberId, CancellationToken.None);
            if (success)
            {
                // Storing the phone here lets GoNextAsync advance from step 1 without calling the
                // service a second time.
                _phoneDisplay = phone;
                statusLabel.Text = "✓ " + phone;
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            }
            else
            {
                _phoneDisplay = string.Empty;
                statusLabel.Text = "✗ " + error;
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
            }
            verifyButton.IsEnabled = true;
            // Captures the final label text, success or failure, so a rebuild of this step can
            // show it.
            _statusText = statusLabel.Text;
        };

        verifyBtnRow.Children.Add(verifyButton);
        verifyBtnRow.Children.Add(statusLabel);
        sp.Children.Add(verifyBtnRow);

        return sp;
    }

    private string _statusText = string.Empty;

    // ── STEP 2: Webhook Configuration ────────────────────────────────

    private FrameworkElement BuildWebhookConfigStep()
    {
        var sp = new StackPanel { Margin = new Thickness(8) };
        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.WebhookTitle"), Style = (Style)Application.Current.FindResource("WizardStepTitle") });
        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.WebhookHint"), Style = (Style)Application.Current.FindResource("WizardDescription") });

        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.VerifyTokenLabel"), Style = (Style)Application.Current.FindResource("WizardFieldLabel") });
        var tokenRow = new StackPanel { Orientation = Orientation.Horizontal };
        var tokenText = new TextBox { Style = (Style)Application.Current.FindResource("FluentTextBox"), Text = _verifyToken, Width = 300, IsReadOnly = true };
        var copyBtn = new Button { Content = Loc.Get("S.Wizard.Copy"), Style = (Style)Application.Current.FindResource("FluentButton"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 6, 12, 6) };
        copyBtn.Click += (_, _) =>
        {
            try { Clipboard.SetText(_verifyToken); } catch { }
        };
        tokenRow.Children.Add(tokenText);
        tokenRow.Children.Add(copyBtn);
        sp.Children.Add(tokenRow);

        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.PortLabel"), Style = (Style)Application.Current.FindResource("WizardFieldLabel") });
        var portBox = new TextBox { Style = (Style)Application.Current.FindResource("FluentTextBox"), Text = _webhookPort.ToString(), Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        // Only values that parse and fall in 1 to 65535 are stored; anything else leaves the
        // previous port. For example, typing "70000" keeps 5050, while "8080" sets 8080.
        // Intermediate keystrokes also count, so typing "8080" passes through ports 8 and 80 on
        // the way.
        portBox.TextChanged += (s, _) => { if (int.TryParse(((TextBox)s).Text, out int p) && p is > 0 and <= 65535) _webhookPort = p; };
        sp.Children.Add(portBox);

        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.WebhookUrl"), Style = (Style)Application.Current.FindResource("WizardFieldLabel") });
        // Interpolated when the step is built, so the URL shows the port as it was at that moment;
        // edits in the port box are reflected only after the step is built again.
        sp.Children.Add(new TextBlock { Text = $"http://YOUR_PUBLIC_IP:{_webhookPort}/webhook", FontFamily = new FontFamily("Consolas"), FontSize = 13, Foreground = (SolidColorBrush)Application.Current.FindResource("SettingsForeground"), Margin = new Thickness(0, 4, 0, 0) });
        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.PortForwardHint"), Style = (Style)Application.Current.FindResource("WizardDescription"), Margin = new Thickness(0, 8, 0, 0) });

        return sp;
    }

    // ── STEP 3: Webhook Verification Test ────────────────────────────

    private FrameworkElement BuildWebhookVerifyStep()
    {
        var sp = new StackPanel { Margin = new Thickness(8) };
        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.WebhookVerifyTitle"), Style = (Style)Application.Current.FindResource("WizardStepTitle") });
        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.WebhookVerifyHint"), Style = (Style)Application.Current.FindResource("WizardDescription") });

        var testButton = new Button { Content = Loc.Get("S.Wizard.WhatsApp.TestWebhook"), Style = (Style)Application.Current.FindResource("WizardPrimaryButton") };
        var progress = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        var statusLabel = new TextBlock { Style = (Style)Application.Current.FindResource("WizardStatusText") };

        testButton.Click += async (_, _) =>
        {
            testButton.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            statusLabel.Text = Loc.Get("S.Wizard.WhatsApp.TestingWebhook");
            statusLabel.Foreground = (SolidColorBrush)Application.Current.FindResource("SettingsSecondaryForeground");

            // Uses the current port and the same verify token shown in step 2, with a ten-second
            // limit. The result is display-only: GoNextAsync does not require this test to pass.
            var (success, message) = await _setupService.TestWebhookAsync(_webhookPort, _verifyToken, TimeSpan.FromSeconds(10), CancellationToken.None);

            progress.Visibility = Visibility.Collapsed;
            if (success)
            {
                statusLabel.Text = "✓ " + Loc.Get("S.Wizard.WhatsApp.WebhookOk");
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            }
            else
            {
                statusLabel.Text = "✗ " + message;
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
            }
            testButton.IsEnabled = true;
        };

        sp.Children.Add(testButton);
        sp.Children.Add(progress);
        sp.Children.Add(statusLabel);

        return sp;
    }

    // ── STEP 4: Full Test ────────────────────────────────────────────

    private FrameworkElement BuildTestStep()
    {
        var sp = new StackPanel { Margin = new Thickness(8) };
        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.TestTitle"), Style = (Style)Application.Current.FindResource("WizardStepTitle") });

        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.OwnerNumber"), Style = (Style)Application.Current.FindResource("WizardFieldLabel") });
        var ownerBox = new TextBox { Style = (Style)Application.Current.FindResource("FluentTextBox"), Text = _ownerNumber, Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        // Unlike the credential fields, editing the owner number clears no state, because nothing
        // is verified against it.
        ownerBox.TextChanged += (s, _) => _ownerNumber = ((TextBox)s).Text;
        sp.Children.Add(ownerBox);
        sp.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.WhatsApp.OwnerHint"), Style = (Style)Application.Current.FindResource("WizardDescription"), Margin = new Thickness(0, 4, 0, 8) });

        var testButton = new Button { Content = Loc.Get("S.Wizard.SendTest"), Style = (Style)Application.Current.FindResource("WizardPrimaryButton") };
        var statusLabel = new TextBlock { Style = (Style)Application.Current.FindResource("WizardStatusText") };

        testButton.Click += async (_, _) =>
        {
            testButton.IsEnabled = false;
            statusLabel.Text = Loc.Get("S.Wizard.Sending");
            statusLabel.Foreground = (SolidColorBrush)Application.Current.FindResource("SettingsSecondaryForeground");
            // Sends a real test message using whatever token and phone number id are currently in
            // the fields, independent of the step 1 verification flag.
            var (success, error) = await _setupService.TestConnectionAsync(
                _accessToken, _phoneNumberId, _ownerNumber, Loc.Get("S.Wizard.TestMessage"), CancellationToken.None);
            if (success)
            {
                statusLabel.Text = "✓ " + Loc.Get("S.Wizard.TestSuccess");
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            }
            else
            {
                statusLabel.Text = "✗ " + error;
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
            }
            testButton.IsEnabled = true;
        };

        sp.Children.Add(testButton);
        sp.Children.Add(statusLabel);

        return sp;
    }

    // ── Navigation ───────────────────────────────────────────────────

    public async Task GoNextAsync()
    {
        // Only steps 1 and 4 have gates; steps 0, 2 and 3 always advance.
        switch (_currentStep)
        {
            case 1:
                // Already verified, either by the Verify button or by an earlier pass through
                // here, so no network call is needed.
                if (!string.IsNullOrEmpty(_phoneDisplay)) { _currentStep++; break; }
                // With either credential empty the call returns without a message, and the step
                // stays where it is.
                if (string.IsNullOrEmpty(_accessToken) || string.IsNullOrEmpty(_phoneNumberId)) return;
                var (success, phone, _) = await _setupService.ValidateCredentialsAsync(_accessToken, _phoneNumberId, CancellationToken.None);
                // A failed validation also returns silently; the error text appears only when the
                // Verify button is used.
                if (!success) return;
                _phoneDisplay = phone;
                _currentStep++;
                break;

            case 4:
                // The last step finishes only once an owner number is present; it does not check
                // that the test message was sent.
                if (string.IsNullOrEmpty(_ownerNumber)) return;
                SaveSettings();
                // Returns instead of breaking, so _currentStep stays at 4 and StepChanged is not
                // raised on completion.
                WizardCompleted?.Invoke(this, true);
                return;

            default:
                _currentStep++;
                break;
        }
        // Cleared only after a forward move, so the step 1 status survives a rebuild in place but
        // not an advance.
        _statusText = string.Empty;
        StepChanged?.Invoke(this, EventArgs.Empty);
    }

    public void GoBack()
    {
        // Step 0 is the lower bound. GoBack does not clear _statusText, so returning to step 1
        // shows the last verify result again.
        if (_currentStep > 0)
        {
            _currentStep--;
            StepChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Cancel()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Writes into the live settings object from ISettingsService.Current. Only the access token is
    /// passed through the DPAPI protector; the phone number id, owner number, port and verify token
    /// are stored as entered.
    /// </summary>
    private void SaveSettings()
    {
        var settings = _settingsService.Current;
        settings.WhatsAppAccessToken = _protector.Protect(_accessToken);
        settings.WhatsAppPhoneNumberId = _phoneNumberId;
        settings.WhatsAppOwnerNumber = _ownerNumber;
        settings.WhatsAppWebhookPort = _webhookPort;
        settings.WhatsAppVerifyToken = _verifyToken;
        // Turns on both the WhatsApp channel and messaging in general.
        settings.WhatsAppEnabled = true;
        settings.EnableMessaging = true;
        // The save task is discarded, so GoNextAsync raises WizardCompleted without waiting for
        // the write to finish.
        _ = _settingsService.SaveAsync();
    }
}
