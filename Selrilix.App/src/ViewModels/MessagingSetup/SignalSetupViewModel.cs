/*
 * Runs a three-step WPF wizard that installs signal-cli, links a Signal account by QR code or a
 * typed number, then sends a test message and saves the numbers to settings. BuildStepContent
 * rebuilds the current step's controls in code each time it is called. Button handlers call
 * SignalSetupService and store their results in fields, and GoNextAsync checks those fields before
 * it advances. StepChanged asks the host to rebuild, and WizardCompleted fires after the last step
 * saves. The install and link handlers share one cancellation source and the linking process,
 * which Cancel tears down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selrilix.App.Helpers;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Messaging.Setup;

namespace Selrilix.App.ViewModels.MessagingSetup;

/// <summary>
/// 3-step wizard for Signal setup:
/// 1. Install signal-cli
/// 2. QR code linking
/// 3. Send test message
/// </summary>
public class SignalSetupViewModel : IWizardViewModel
{
    private readonly SignalSetupService _setupService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Index of the visible step, from 0 to 2; GoNextAsync raises it only after that step's check
    /// passes, and GoBack never lowers it below 0.
    /// </summary>
    private int _currentStep;
    /// <summary>
    /// Shared by the install and link handlers; starting either one cancels whatever the other left
    /// running, and Cancel disposes it and sets it to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set only between a successful StartLinkingAsync and the end of the scan wait, so that Cancel
    /// can kill a link that is still pending.
    /// </summary>
    private System.Diagnostics.Process? _linkProcess;
    /// <summary>
    /// Set only by a successful install and kept across rebuilds, so returning to step 0 shows the
    /// installed state with the button hidden.
    /// </summary>
    private bool _cliReady;

    private static readonly SolidColorBrush GreenBrush = new(Color.FromRgb(76, 175, 80));
    private static readonly SolidColorBrush RedBrush = new(Color.FromRgb(244, 67, 54));
    /// <summary>
    /// Filled once in the constructor; GetStepName throws IndexOutOfRangeException for any index
    /// outside 0 to 2.
    /// </summary>
    private readonly string[] _stepNames;
    /// <summary>
    /// Set by a successful link or by the manual box; step 1 cannot be left while it is empty, and
    /// the test uses it as the sender.
    /// </summary>
    private string _phoneNumber = string.Empty;
    /// <summary>
    /// Recipient of the test message; it must be non-empty to finish the wizard.
    /// </summary>
    private string _ownerNumber = string.Empty;

    public string WizardTitle => "Signal Setup";
    public int CurrentStep => _currentStep;
    public int TotalSteps => 3;

    public event EventHandler? StepChanged;
    public event EventHandler<bool>? WizardCompleted;
    public event EventHandler<(string Title, string Detail, Action<string> Callback)>? RequestPasswordBox;

    public SignalSetupViewModel(
        SignalSetupService setupService,
        ISettingsService settingsService)
    {
        _setupService = setupService;
        _settingsService = settingsService;
        _stepNames = [Loc.Get("S.Wizard.Signal.InstallSignalCli"), Loc.Get("S.Wizard.Signal.QRLinking"), Loc.Get("S.Wizard.Test")];
    }

    public string GetStepName(int stepIndex) => _stepNames[stepIndex];

    public FrameworkElement BuildStepContent(Window owner)
    {
        // Controls are new on every call and hold no state of their own; anything that must
        // survive a step change lives in the fields, which the builders read back as initial text
        // and visibility.
        return _currentStep switch
        {
            0 => BuildInstallStep(),
            1 => BuildQrLinkingStep(),
            2 => BuildTestStep(),
            _ => new TextBlock { Text = "Unknown step" }
        };
    }

    /// <summary>
    /// Looked up in application resources on every access, so a missing key throws at the point of
    /// use.
    /// </summary>
    private SolidColorBrush SecondaryBrush => (SolidColorBrush)Application.Current.FindResource("SettingsSecondaryForeground");

    private FrameworkElement BuildInstallStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };

        panel.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.Signal.InstallTitle"), Style = (Style)Application.Current.FindResource("WizardStepTitle") });
        panel.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.Signal.InstallDescription"), Style = (Style)Application.Current.FindResource("WizardDescription") });

        var installButton = new Button { Content = Loc.Get("S.Wizard.Signal.InstallButton"), Style = (Style)Application.Current.FindResource("WizardPrimaryButton"), Visibility = _cliReady ? Visibility.Collapsed : Visibility.Visible };
        var progress = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        var statusLabel = new TextBlock { Style = (Style)Application.Current.FindResource("WizardStatusText"), Text = _cliReady ? "✓ " + Loc.Get("S.Wizard.Signal.Installed") : string.Empty, Foreground = _cliReady ? GreenBrush : SecondaryBrush };

        installButton.Click += async (_, _) =>
        {
            installButton.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            statusLabel.Foreground = SecondaryBrush;

            // Cancels any install or link still running before replacing the token source.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();

            // Progress text goes through the dispatcher so the service can report from any thread.
            var (success, error) = await _setupService.EnsureSignalCliAsync(
                text => Application.Current.Dispatcher.Invoke(() => statusLabel.Text = text), _cts.Token);

            // The await resumes on the UI thread, so the controls below are touched directly.
            progress.Visibility = Visibility.Collapsed;
            if (success)
            {
                _cliReady = true;
                statusLabel.Text = "✓ " + Loc.Get("S.Wizard.Signal.Installed");
                statusLabel.Foreground = GreenBrush;
                installButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                statusLabel.Text = "✗ " + error;
                statusLabel.Foreground = RedBrush;
                // A failure re-enables the button so the user can retry; a success hides it
                // instead.
                installButton.IsEnabled = true;
            }
        };

        panel.Children.Add(installButton);
        panel.Children.Add(progress);
        panel.Children.Add(statusLabel);

        return panel;
    }

    private FrameworkElement BuildQrLinkingStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };

        panel.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.Signal.QRTitle"), Style = (Style)Application.Current.FindResource("WizardStepTitle") });
        panel.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.Signal.QRHint"), Style = (Style)Application.Current.FindResource("WizardDescription") });

        var qrImage = new Image { Width = 250, Height = 250, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 8) };
        var progress = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        var statusLabel = new TextBlock { Style = (Style)Application.Current.FindResource("WizardStatusText") };
        var linkButton = new Button { Content = Loc.Get("S.Wizard.Signal.GenerateQR"), Style = (Style)Application.Current.FindResource("WizardPrimaryButton") };

        linkButton.Click += async (_, _) =>
        {
            linkButton.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            statusLabel.Text = Loc.Get("S.Wizard.Signal.GeneratingQR");
            statusLabel.Foreground = SecondaryBrush;

            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            // Kept, because closing the wizard sets _cts to null while the link is awaited.
            var token = _cts.Token;

            var (success, qrLink, process, error) = await _setupService.StartLinkingAsync("Selrilix", token);

            // A call that reports success but returns an empty link falls through to the error
            // branch and shows the error text.
            if (success && !string.IsNullOrEmpty(qrLink))
            {
                _linkProcess = process;

                // Generate QR code image
                try
                {
                    // OnLoad decodes every pixel during EndInit, so the stream can be disposed at
                    // the end of this scope; Freeze makes the bitmap immutable and usable from any
                    // thread.
                    var qrBytes = _setupService.GenerateQrCodePng(qrLink);
                    using var ms = new MemoryStream(qrBytes);
                    var qrBitmap = new System.Windows.Media.Imaging.BitmapImage();
                    qrBitmap.BeginInit();
                    qrBitmap.StreamSource = ms;
                    qrBitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    qrBitmap.EndInit();
                    qrBitmap.Freeze();
                    qrImage.Source = qrBitmap;
                }
                catch
                {
                    // Leave the image empty if the QR code cannot be rendered
                }

                statusLabel.Text = Loc.Get("S.Wizard.Signal.ScanQR");

                // Wait for user to scan
                var (linked, phone, linkError) = await _setupService.WaitForLinkingCompleteAsync(
                    process, TimeSpan.FromMinutes(2), token);

                // Cleared whatever the outcome, so a later Cancel does not try to kill a process
                // whose wait has already ended.
                _linkProcess = null;
                progress.Visibility = Visibility.Collapsed;

                if (linked)
                {
                    // Replaces any number typed by hand; the phone box shows the new value only
                    // once the step is rebuilt.
                    _phoneNumber = phone!;
                    statusLabel.Text = "✓ " + Loc.Get("S.Wizard.Signal.Linked") + ": " + phone;
                    statusLabel.Foreground = GreenBrush;
                }
                else
                {
                    statusLabel.Text = "✗ " + linkError;
                    statusLabel.Foreground = RedBrush;
                }
            }
            else
            {
                progress.Visibility = Visibility.Collapsed;
                statusLabel.Text = "✗ " + error;
                statusLabel.Foreground = RedBrush;
            }

            // Re-enabled after every outcome, so the user can generate a new QR code.
            linkButton.IsEnabled = true;
        };

        panel.Children.Add(linkButton);
        panel.Children.Add(qrImage);
        panel.Children.Add(progress);
        panel.Children.Add(statusLabel);

        // Manual phone input as alternative
        panel.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.Signal.ManualPhoneLabel"), Style = (Style)Application.Current.FindResource("WizardFieldLabel"), Margin = new Thickness(0, 16, 0, 4) });
        // Each keystroke writes straight to _phoneNumber, which meets the step 1 check without any
        // linking.
        var phoneBox = new TextBox { Style = (Style)Application.Current.FindResource("FluentTextBox"), Text = _phoneNumber, Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        phoneBox.TextChanged += (s, _) => _phoneNumber = ((TextBox)s).Text;
        panel.Children.Add(phoneBox);

        return panel;
    }

    private FrameworkElement BuildTestStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };

        panel.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.TestTitle"), Style = (Style)Application.Current.FindResource("WizardStepTitle") });
        panel.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.Signal.OwnerHint"), Style = (Style)Application.Current.FindResource("WizardDescription") });

        panel.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.Signal.OwnerNumberLabel"), Style = (Style)Application.Current.FindResource("WizardFieldLabel") });
        var ownerBox = new TextBox { Style = (Style)Application.Current.FindResource("FluentTextBox"), Text = _ownerNumber, Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        ownerBox.TextChanged += (s, _) => _ownerNumber = ((TextBox)s).Text;
        panel.Children.Add(ownerBox);

        panel.Children.Add(new TextBlock { Text = Loc.Get("S.Wizard.Signal.PhoneFormat"), Style = (Style)Application.Current.FindResource("WizardDescription"), Margin = new Thickness(0, 4, 0, 12) });

        var testButton = new Button { Content = Loc.Get("S.Wizard.SendTest"), Style = (Style)Application.Current.FindResource("WizardPrimaryButton") };
        var statusLabel = new TextBlock { Style = (Style)Application.Current.FindResource("WizardStatusText") };

        testButton.Click += async (_, _) =>
        {
            // An empty owner number makes the click do nothing, and no status text is shown.
            if (string.IsNullOrEmpty(_ownerNumber)) return;
            testButton.IsEnabled = false;
            statusLabel.Text = Loc.Get("S.Wizard.Sending");
            statusLabel.Foreground = SecondaryBrush;

            // Sends from the step 1 number to the owner number.
            var (success, error) = await _setupService.TestConnectionAsync(_phoneNumber, _ownerNumber, Loc.Get("S.Wizard.TestMessage"));

            if (success)
            {
                statusLabel.Text = "✓ " + Loc.Get("S.Wizard.TestSuccess");
                statusLabel.Foreground = GreenBrush;
            }
            else
            {
                statusLabel.Text = "✗ " + error;
                statusLabel.Foreground = RedBrush;
            }

            testButton.IsEnabled = true;
        };

        panel.Children.Add(testButton);
        panel.Children.Add(statusLabel);

        return panel;
    }

    /// <summary>
    /// Each case returns without advancing while its requirement is unmet and shows no message; for
    /// example, on step 1 with an empty phone number the call returns and _currentStep stays 1.
    /// Step 2 never increments: once the owner number is non-empty it saves and raises
    /// WizardCompleted with true, whether or not a test was sent or succeeded.
    /// </summary>
    public Task GoNextAsync()
    {
        switch (_currentStep)
        {
            case 0:
                if (!_cliReady) return Task.CompletedTask;
                break;
            case 1:
                if (string.IsNullOrEmpty(_phoneNumber)) return Task.CompletedTask;
                break;
            case 2:
                if (string.IsNullOrEmpty(_ownerNumber)) return Task.CompletedTask;
                SaveSettings();
                WizardCompleted?.Invoke(this, true);
                return Task.CompletedTask;
        }

        _currentStep++;
        StepChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Going back keeps every field, so a rebuilt earlier step shows its previous state.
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
    /// Kill throws if the process has already exited; that exception is swallowed so that disposal
    /// still runs. Cancel does not raise WizardCompleted.
    /// </summary>
    public void Cancel()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        if (_linkProcess != null)
        {
            try { _linkProcess.Kill(); } catch { }
            _linkProcess.Dispose();
            _linkProcess = null;
        }
    }

    /// <summary>
    /// Changes the shared Current settings object in place, turns on both Signal and messaging in
    /// general, and starts SaveAsync without awaiting it, so this method returns before the save
    /// finishes.
    /// </summary>
    private void SaveSettings()
    {
        var s = _settingsService.Current;
        s.SignalPhoneNumber = _phoneNumber;
        s.SignalOwnerNumber = _ownerNumber;
        s.SignalEnabled = true;
        s.EnableMessaging = true;
        _settingsService.SaveAsync();
    }
}
