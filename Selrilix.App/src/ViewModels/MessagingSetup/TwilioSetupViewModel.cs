/*
 * Runs a four-step wizard that collects Twilio voice credentials, a phone number, a webhook port
 * and call options, then writes them into the application settings. BuildStepContent creates the
 * controls for the current step afresh on each call, and each control's change handler copies its
 * input straight into a private field, so the entered values survive moving between steps.
 * GoNextAsync decides for each step whether the user may move on, raises StepChanged so the host
 * rebuilds the content, and on the last step saves the settings and raises WizardCompleted. The
 * Verify and Test buttons call TwilioSetupService, and a successful credentials check records the
 * account name so that Next can skip a second check.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selrilix.App.Helpers;
using Selrilix.Core.Services;
using Selrilix.Services.Messaging.Setup;
using Selrilix.Services.Security;

namespace Selrilix.App.ViewModels.MessagingSetup;

public class TwilioSetupViewModel : IWizardViewModel
{
    private readonly TwilioSetupService _setupService;
    private readonly ISettingsService _settingsService;
    private readonly DpapiProtector _protector;

    /// <summary>
    /// Index of the visible step, from 0 to 3. Only GoNextAsync and GoBack change it.
    /// </summary>
    private int _currentStep;
    private CancellationTokenSource? _cts;

    // Step state
    private string _accountSid = string.Empty;
    /// <summary>
    /// Held as plain text until SaveSettings passes it through _protector.
    /// </summary>
    private string _authToken = string.Empty;
    private string _phoneNumber = string.Empty;
    /// <summary>
    /// A successful credentials check sets this, and any edit to the SID or the token clears it. A
    /// non-empty value means the current pair has been verified.
    /// </summary>
    private string _accountName = string.Empty;
    /// <summary>
    /// Default that stays in use until the port box holds a valid number.
    /// </summary>
    private int _webhookPort = 5060;
    private bool _allowOutgoing;
    private string _allowedCallers = string.Empty;
    private bool _autoTunnel = true;
    /// <summary>
    /// Last status text from the credentials step, put back into the label when that step is
    /// rebuilt.
    /// </summary>
    private string _statusText = string.Empty;

    /// <summary>
    /// Raised after each step change so the host can call BuildStepContent again.
    /// </summary>
    public event EventHandler? StepChanged;
    /// <summary>
    /// Raised with true once the last step has saved the settings.
    /// </summary>
    public event EventHandler<bool>? WizardCompleted;
    public event EventHandler<(string Title, string Detail, Action<string> Callback)>? RequestPasswordBox;

    public string WizardTitle => "Twilio Voice Setup";
    public int CurrentStep => _currentStep;
    public int TotalSteps => 4;

    public TwilioSetupViewModel(
        TwilioSetupService setupService,
        ISettingsService settingsService,
        DpapiProtector protector)
    {
        _setupService = setupService;
        _settingsService = settingsService;
        _protector = protector;
    }

    /// <summary>
    /// Field initialisers run before the constructor body, so these names are looked up through
    /// Loc.Get once per instance. Their order matches the cases in BuildStepContent.
    /// </summary>
    private readonly string[] _stepNames = new[]
    {
        Loc.Get("S.Wizard.Instructions"),
        Loc.Get("S.Wizard.Twilio.Credentials"),
        Loc.Get("S.Wizard.Twilio.PhoneNumber"),
        Loc.Get("S.Wizard.Twilio.Options"),
    };

    /// <summary>
    /// Any index outside 0 to 3 throws IndexOutOfRangeException.
    /// </summary>
    public string GetStepName(int stepIndex) => _stepNames[stepIndex];

    /// <summary>
    /// Every call builds new controls, so the private fields are the only state that carries over
    /// between visits to a step.
    /// </summary>
    public FrameworkElement BuildStepContent(Window owner)
    {
        return _currentStep switch
        {
            0 => BuildInstructionsStep(),
            1 => BuildCredentialsStep(),
            2 => BuildPhoneNumberStep(),
            3 => BuildOptionsStep(),
            _ => new TextBlock { Text = "Unknown step" }
        };
    }

    private FrameworkElement BuildInstructionsStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Twilio.InstructionsTitle"),
            Style = (Style)Application.Current.FindResource("WizardStepTitle")
        });
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Twilio.InstructionsText"),
            Style = (Style)Application.Current.FindResource("WizardDescription")
        });
        var consoleButton = new Button
        {
            Content = Loc.Get("S.Wizard.Twilio.OpenConsole"),
            Style = (Style)Application.Current.FindResource("WizardLinkButton"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        consoleButton.Click += (_, _) =>
        {
            // Opening the browser may fail, and any exception is swallowed so the wizard stays
            // open.
            try { Process.Start(new ProcessStartInfo("https://console.twilio.com/") { UseShellExecute = true }); } catch { }
        };
        panel.Children.Add(consoleButton);
        return panel;
    }

    private FrameworkElement BuildCredentialsStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Twilio.CredentialsTitle"),
            Style = (Style)Application.Current.FindResource("WizardStepTitle")
        });

        panel.Children.Add(new TextBlock { Text = "Account SID", Style = (Style)Application.Current.FindResource("WizardFieldLabel") });
        var accountSidBox = new TextBox
        {
            Text = _accountSid,
            Style = (Style)Application.Current.FindResource("FluentTextBox"),
            Width = 350,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Edited credentials are no longer the verified ones.
        accountSidBox.TextChanged += (s, _) => { _accountSid = ((TextBox)s).Text; _accountName = string.Empty; };
        panel.Children.Add(accountSidBox);

        panel.Children.Add(new TextBlock { Text = "Auth Token", Style = (Style)Application.Current.FindResource("WizardFieldLabel") });
        var passwordBox = new PasswordBox
        {
            Style = (Style)Application.Current.FindResource("FluentPasswordBox"),
            Tag = "token"
        };
        // The password is set before the PasswordChanged handler is attached. This keeps the
        // restored token from clearing _accountName each time the step is rebuilt.
        if (!string.IsNullOrEmpty(_authToken))
            passwordBox.Password = _authToken;
        passwordBox.PasswordChanged += (s, _) => { _authToken = ((PasswordBox)s).Password; _accountName = string.Empty; };
        panel.Children.Add(passwordBox);

        var verifyButton = new Button
        {
            Content = Loc.Get("S.Wizard.Verify"),
            Style = (Style)Application.Current.FindResource("WizardPrimaryButton")
        };
        // Starts with the saved status text so that a rebuilt step shows the last verification
        // result.
        var statusLabel = new TextBlock
        {
            Text = _statusText,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };

        // The button stays disabled during the await so that checks cannot overlap. The result
        // sets or clears _accountName, which GoNextAsync reads on step 1.
        verifyButton.Click += async (_, _) =>
        {
            verifyButton.IsEnabled = false;
            statusLabel.Text = Loc.Get("S.Wizard.Verifying");
            statusLabel.Foreground = (Brush)Application.Current.FindResource("SettingsSecondaryForeground");

            var (success, name, error) = await _setupService.ValidateCredentialsAsync(_accountSid, _authToken);
            if (success)
            {
                _accountName = name;
                statusLabel.Text = "✓ " + name;
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            }
            else
            {
                _accountName = string.Empty;
                statusLabel.Text = "✗ " + error;
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
            }

            verifyButton.IsEnabled = true;
            // Only the text is kept, so a rebuilt label shows it in its default brush rather than
            // in this colour.
            _statusText = statusLabel.Text;
        };

        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        btnPanel.Children.Add(verifyButton);
        btnPanel.Children.Add(statusLabel);
        panel.Children.Add(btnPanel);

        return panel;
    }

    private FrameworkElement BuildPhoneNumberStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Twilio.PhoneNumberTitle"),
            Style = (Style)Application.Current.FindResource("WizardStepTitle")
        });
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Twilio.PhoneNumberHint"),
            Style = (Style)Application.Current.FindResource("WizardDescription")
        });

        panel.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.Twilio.PhoneNumberLabel"), Style = (Style)Application.Current.FindResource("WizardFieldLabel") });
        var phoneBox = new TextBox
        {
            Text = _phoneNumber,
            Style = (Style)Application.Current.FindResource("FluentTextBox"),
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Next on this step only needs this text to be non-empty. The Verify button below is
        // optional.
        phoneBox.TextChanged += (s, _) => _phoneNumber = ((TextBox)s).Text;
        panel.Children.Add(phoneBox);

        panel.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.Twilio.PortLabel"), Style = (Style)Application.Current.FindResource("WizardFieldLabel") });
        var portBox = new TextBox
        {
            Text = _webhookPort.ToString(),
            Style = (Style)Application.Current.FindResource("FluentTextBox"),
            Width = 100,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Text that is not a port number (1 to 65535) leaves the previous port in place, so
        // clearing the box keeps the last valid value.
        portBox.TextChanged += (s, _) =>
        {
            // For example, "8080" sets the port, while "0", "70000" or "abc" leave the old value
            // unchanged.
            if (int.TryParse(((TextBox)s).Text, out int p) && p is > 0 and <= 65535) _webhookPort = p;
        };
        panel.Children.Add(portBox);

        var verifyButton = new Button
        {
            Content = Loc.Get("S.Wizard.Verify"),
            Style = (Style)Application.Current.FindResource("WizardPrimaryButton")
        };
        var statusLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };

        verifyButton.Click += async (_, _) =>
        {
            verifyButton.IsEnabled = false;
            statusLabel.Text = Loc.Get("S.Wizard.Verifying");
            statusLabel.Foreground = (Brush)Application.Current.FindResource("SettingsSecondaryForeground");

            // Checks the number against the account given by the current SID and token. The result
            // is only shown on screen and is not stored.
            var (success, label, error) = await _setupService.ValidatePhoneNumberAsync(_accountSid, _authToken, _phoneNumber);
            if (success)
            {
                statusLabel.Text = "✓ " + label;
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            }
            else
            {
                statusLabel.Text = "✗ " + error;
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
            }
            verifyButton.IsEnabled = true;
        };

        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        btnPanel.Children.Add(verifyButton);
        btnPanel.Children.Add(statusLabel);
        panel.Children.Add(btnPanel);

        return panel;
    }

    private FrameworkElement BuildOptionsStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Twilio.OptionsTitle"),
            Style = (Style)Application.Current.FindResource("WizardStepTitle")
        });

        // IsChecked is set in the initialiser before the Checked and Unchecked handlers are
        // attached, so building the step does not fire them.
        var autoTunnelCheck = new CheckBox
        {
            Content = Loc.Get("S.Wizard.Twilio.AutoTunnel"),
            IsChecked = _autoTunnel,
            Style = (Style)Application.Current.FindResource("FluentCheckBox"),
            Margin = new Thickness(0, 8, 0, 4)
        };
        autoTunnelCheck.Checked += (_, _) => _autoTunnel = true;
        autoTunnelCheck.Unchecked += (_, _) => _autoTunnel = false;
        panel.Children.Add(autoTunnelCheck);
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Twilio.AutoTunnelHint"),
            Style = (Style)Application.Current.FindResource("WizardDescription"),
            Margin = new Thickness(24, 0, 0, 8)
        });

        var outgoingCheck = new CheckBox
        {
            Content = Loc.Get("S.Wizard.Twilio.AllowOutgoing"),
            IsChecked = _allowOutgoing,
            Style = (Style)Application.Current.FindResource("FluentCheckBox"),
            Margin = new Thickness(0, 8, 0, 4)
        };
        outgoingCheck.Checked += (_, _) => _allowOutgoing = true;
        outgoingCheck.Unchecked += (_, _) => _allowOutgoing = false;
        panel.Children.Add(outgoingCheck);
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Twilio.AllowOutgoingHint"),
            Style = (Style)Application.Current.FindResource("WizardDescription"),
            Margin = new Thickness(24, 0, 0, 8)
        });

        panel.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.Twilio.AllowedCallersLabel"), Style = (Style)Application.Current.FindResource("WizardFieldLabel") });
        var callerBox = new TextBox
        {
            Text = _allowedCallers,
            Style = (Style)Application.Current.FindResource("FluentTextBox"),
            Width = 350,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Kept exactly as typed. SaveSettings writes the raw text without parsing it.
        callerBox.TextChanged += (s, _) => _allowedCallers = ((TextBox)s).Text;
        panel.Children.Add(callerBox);
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Twilio.AllowedCallersHint"),
            Style = (Style)Application.Current.FindResource("WizardDescription"),
            Margin = new Thickness(0, 4, 0, 0)
        });

        var testButton = new Button
        {
            Content = Loc.Get("S.Wizard.Twilio.TestConnection"),
            Style = (Style)Application.Current.FindResource("WizardPrimaryButton"),
            Margin = new Thickness(0, 16, 0, 0)
        };
        var statusLabel = new TextBlock { Style = (Style)Application.Current.FindResource("WizardStatusText") };

        testButton.Click += async (_, _) =>
        {
            testButton.IsEnabled = false;
            statusLabel.Text = Loc.Get("S.Wizard.Verifying");
            statusLabel.Foreground = (Brush)Application.Current.FindResource("SettingsSecondaryForeground");

            // Only the SID and token are tested here. The phone number, the port and the options
            // take no part in this call.
            var (success, error) = await _setupService.TestConnectionAsync(_accountSid, _authToken);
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
        panel.Children.Add(testButton);
        panel.Children.Add(statusLabel);

        return panel;
    }

    /// <summary>
    /// An early return leaves the step unchanged and raises no event, so a failed check on Next
    /// gives the user no message. Step 0 always advances.
    /// </summary>
    public async Task GoNextAsync()
    {
        switch (_currentStep)
        {
            // A successful Verify click sets _accountName, so Next skips a second network check.
            // Editing the SID or token afterwards clears _accountName, so Next checks them again.
            case 1:
                // If the pair is already verified, the network call is skipped and the step
                // advances at once.
                if (string.IsNullOrEmpty(_accountName))
                {
                    // An empty SID or token blocks the step without making a network call.
                    if (string.IsNullOrEmpty(_accountSid) || string.IsNullOrEmpty(_authToken))
                        return;
                    var (ok, name, _) = await _setupService.ValidateCredentialsAsync(_accountSid, _authToken);
                    // The error text is dropped here, unlike on the Verify button, which shows it.
                    if (!ok) return;
                    _accountName = name;
                }
                break;
            case 2:
                if (string.IsNullOrEmpty(_phoneNumber))
                    return;
                break;
            // The last step completes instead of advancing, so this method never moves
            // _currentStep past 3.
            case 3:
                SaveSettings();
                WizardCompleted?.Invoke(this, true);
                return;
        }
        _currentStep++;
        // Clearing the text means that a later return to the credentials step shows an empty
        // status label.
        _statusText = string.Empty;
        StepChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// _accountName is left as it is, so credentials stay verified when the user goes back and
    /// forth without editing them.
    /// </summary>
    public void GoBack()
    {
        if (_currentStep > 0)
        {
            _currentStep--;
            StepChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Cancels and disposes any token source and then clears the field, so calls after the first do
    /// nothing.
    /// </summary>
    public void Cancel()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Writes into the settings object that the service holds. The SID and the token pass through
    /// _protector, the other values are stored as entered, and both the Twilio and the messaging
    /// flags are turned on.
    /// </summary>
    private void SaveSettings()
    {
        var settings = _settingsService.Current;
        settings.TwilioAccountSid = _protector.Protect(_accountSid);
        settings.TwilioAuthToken = _protector.Protect(_authToken);
        settings.TwilioPhoneNumber = _phoneNumber;
        settings.TwilioWebhookPort = _webhookPort;
        settings.TwilioAllowOutgoing = _allowOutgoing;
        settings.TwilioAllowedCallers = _allowedCallers;
        settings.TwilioAutoTunnel = _autoTunnel;
        settings.TwilioEnabled = true;
        settings.EnableMessaging = true;
        _ = _settingsService.SaveAsync();
    }
}
