/*
 * Drives a four-step Discord bot setup wizard whose page for the current step is rebuilt as new
 * WPF controls on each call to BuildStepContent. The step builders keep what the user enters and
 * what the setup service returns in private fields, so values survive when a page is rebuilt after
 * moving back and forth. GoNextAsync checks those fields before leaving each step and raises
 * StepChanged so the host rebuilds the content. On the last step it saves the protected token and
 * the user ID to settings and raises WizardCompleted. Auto-detection runs under a
 * CancellationTokenSource that both Cancel and a repeated detection cancel.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selrilix.App.Helpers;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Messaging.Setup;
using Selrilix.Services.Security;

namespace Selrilix.App.ViewModels.MessagingSetup;

/// <summary>
/// Step-by-Step Wizard for Discord Bot Setup.
/// </summary>
public class DiscordSetupViewModel : IWizardViewModel
{
    private readonly DiscordSetupService _setupService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Applied to the token in SaveSettings, so settings receive the protected form rather than
    /// _token itself.
    /// </summary>
    private readonly DpapiProtector _protector;

    /// <summary>
    /// Zero-based index in the range 0 to 3. Only GoNextAsync and GoBack change it, and
    /// BuildStepContent reads it to choose the page.
    /// </summary>
    private int _currentStep;
    /// <summary>
    /// Null until the first detection and again after Cancel. Each detection click replaces it, so
    /// it always refers to the latest detection.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Localized once in the constructor, in the same order as the BuildStepContent switch, so
    /// GetStepName(i) labels step i.
    /// </summary>
    private readonly string[] _stepNames;

    // Wizard data
    private string _token = string.Empty;
    /// <summary>
    /// A non-empty value means the current _token passed ValidateTokenAsync, and GoNextAsync then
    /// skips validating it again.
    /// </summary>
    private string _botName = string.Empty;
    /// <summary>
    /// Set by a successful auto-detection or by typing in the manual box. Step 2 cannot be left
    /// forward while it is empty.
    /// </summary>
    private string _userId = string.Empty;
    /// <summary>
    /// Last verify result text. It is restored into the status label when the token page is rebuilt
    /// and cleared after each forward move.
    /// </summary>
    private string _statusText = string.Empty;

    public string WizardTitle => "Discord Setup";
    public int CurrentStep => _currentStep;
    /// <summary>
    /// Fixed at four, matching the four step names and the four switch arms.
    /// </summary>
    public int TotalSteps => 4;
    public event EventHandler? StepChanged;
    public event EventHandler<bool>? WizardCompleted;

    // Event to request password dialog (shown outside popup context menu)
    public event EventHandler<(string Title, string Detail, Action<string> Callback)>? RequestPasswordBox;

    public DiscordSetupViewModel(
        DiscordSetupService setupService,
        ISettingsService settingsService,
        DpapiProtector protector)
    {
        _setupService = setupService;
        _settingsService = settingsService;
        _protector = protector;
        _stepNames = new[]
        {
            Loc.Get("S.Wizard.Instructions"),
            Loc.Get("S.Wizard.Token"),
            Loc.Get("S.Wizard.AutoDetect"),
            Loc.Get("S.Wizard.Test")
        };
    }

    /// <summary>
    /// Indices outside 0 to 3 throw IndexOutOfRangeException.
    /// </summary>
    public string GetStepName(int stepIndex)
        => _stepNames[stepIndex];

    /// <summary>
    /// Builds new controls on every call. Their event handlers close over those controls and the
    /// fields, so each handler updates only the page it was built with.
    /// </summary>
    public FrameworkElement BuildStepContent(Window? owner)
    {
        return _currentStep switch
        {
            0 => BuildInstructionsStep(),
            1 => BuildTokenStep(),
            2 => BuildAutoDetectStep(),
            3 => BuildTestStep(),
            _ => new TextBlock { Text = "Unknown step" }
        };
    }

    private FrameworkElement BuildInstructionsStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };

        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Discord.InstructionsTitle"),
            Style = (Style)Application.Current.FindResource("WizardStepTitle")
        });

        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Discord.InstructionsText"),
            Style = (Style)Application.Current.FindResource("WizardDescription")
        });

        var openPortalBtn = new Button
        {
            Content = Loc.Get("S.Wizard.Discord.OpenDevPortal"),
            Style = (Style)Application.Current.FindResource("WizardLinkButton"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        openPortalBtn.Click += (_, _) =>
        {
            // Opens the developer portal in the default browser through the shell. If starting it
            // throws, the exception is swallowed and the page stays as it is.
            try { Process.Start(new ProcessStartInfo("https://discord.com/developers/applications") { UseShellExecute = true }); }
            catch { }
        };
        panel.Children.Add(openPortalBtn);

        return panel;
    }

    private FrameworkElement BuildTokenStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };

        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Discord.TokenTitle"),
            Style = (Style)Application.Current.FindResource("WizardStepTitle")
        });

        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Discord.TokenHint"),
            Style = (Style)Application.Current.FindResource("WizardDescription")
        });

        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.BotToken"),
            Style = (Style)Application.Current.FindResource("WizardFieldLabel")
        });

        // PasswordBox directly in the wizard (instead of button + popup click handler)
        var passwordBox = new PasswordBox
        {
            Style = (Style)Application.Current.FindResource("FluentPasswordBox"),
            Tag = "token"
        };
        // Restores the token when the user returns to this step.
        if (!string.IsNullOrEmpty(_token))
            passwordBox.Password = _token;
        // _token is the only copy of the input. Verify, detection and the test all read it rather
        // than the control. An edited token is no longer the verified one.
        passwordBox.PasswordChanged += (s, _) => { _token = ((PasswordBox)s!).Password; _botName = string.Empty; };
        panel.Children.Add(passwordBox);

        // Verify Button
        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0)
        };

        var verifyButton = new Button
        {
            Content = Loc.Get("S.Wizard.Verify"),
            Style = (Style)Application.Current.FindResource("WizardPrimaryButton")
        };
        var statusLabel = new TextBlock
        {
            Text = _statusText,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        // Verifies the current _token and keeps the bot name only on success, so a failed check
        // also clears any name verified earlier.
        verifyButton.Click += async (_, _) =>
        {
            verifyButton.IsEnabled = false;
            statusLabel.Text = Loc.Get("S.Wizard.Verifying");
            statusLabel.Foreground = (Brush)Application.Current.FindResource("SettingsSecondaryForeground");

            var (success, botName, message) = await _setupService.ValidateTokenAsync(_token);
            if (success)
            {
                _botName = botName;
                statusLabel.Text = $"✓ {botName}";
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
            else
            {
                _botName = string.Empty;
                statusLabel.Text = $"✗ {message}";
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }
            verifyButton.IsEnabled = true;
            // Saved so the result text reappears if this page is rebuilt before a forward move.
            _statusText = statusLabel.Text;
        };

        buttonRow.Children.Add(verifyButton);
        buttonRow.Children.Add(statusLabel);
        panel.Children.Add(buttonRow);

        return panel;
    }

    private FrameworkElement BuildAutoDetectStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };

        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Discord.AutoDetectTitle"),
            Style = (Style)Application.Current.FindResource("WizardStepTitle")
        });

        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.Discord.AutoDetectHint"),
            Style = (Style)Application.Current.FindResource("WizardDescription")
        });

        var detectButton = new Button
        {
            Content = Loc.Get("S.Wizard.StartDetection"),
            Style = (Style)Application.Current.FindResource("WizardPrimaryButton")
        };

        var progress = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 4,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };

        // On a revisit with a user ID already known, the earlier result is shown as success
        // without running detection again.
        var statusLabel = new TextBlock
        {
            Text = string.IsNullOrEmpty(_userId) ? string.Empty : $"✓ User ID: {_userId}",
            Style = (Style)Application.Current.FindResource("WizardStatusText")
        };

        if (!string.IsNullOrEmpty(_userId))
        {
            statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
        }

        detectButton.Click += async (_, _) =>
        {
            detectButton.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            statusLabel.Text = Loc.Get("S.Wizard.Discord.WaitingForDM");
            statusLabel.Foreground = (Brush)Application.Current.FindResource("SettingsSecondaryForeground");

            // Any earlier detection is asked to stop and its source is disposed before a new one
            // is created, so _cts always belongs to the latest detection.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            // Waits up to 120 seconds. The outcome comes back in the returned tuple, and its
            // message is shown on failure.
            var (success, userId, message) = await _setupService.AutoDetectUserIdAsync(
                _token, TimeSpan.FromSeconds(120), _cts.Token);

            progress.Visibility = Visibility.Collapsed;

            if (success)
            {
                _userId = userId;
                statusLabel.Text = $"✓ User ID: {userId}";
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
            else
            {
                // A failure keeps any earlier _userId, so an ID detected or typed before stays
                // usable.
                statusLabel.Text = $"✗ {message}";
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }
            detectButton.IsEnabled = true;
        };

        panel.Children.Add(detectButton);
        panel.Children.Add(progress);
        panel.Children.Add(statusLabel);

        // Manual fallback
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.ManualFallback"),
            Style = (Style)Application.Current.FindResource("WizardFieldLabel"),
            Margin = new Thickness(0, 16, 0, 4)
        });

        var manualBox = new TextBox
        {
            Text = _userId,
            Style = (Style)Application.Current.FindResource("FluentTextBox"),
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Typing overwrites _userId directly. Empty text also counts, and it blocks the forward
        // move from step 2.
        manualBox.TextChanged += (s, _) => _userId = ((TextBox)s!).Text;
        panel.Children.Add(manualBox);

        return panel;
    }

    private FrameworkElement BuildTestStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };

        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("S.Wizard.TestTitle"),
            Style = (Style)Application.Current.FindResource("WizardStepTitle")
        });

        // Built once from the fields when the page is created, so it shows the values carried over
        // from the earlier steps.
        var summaryText = $"{Loc.Get("S.Wizard.BotName")}: {_botName}\nUser ID: {_userId}";
        panel.Children.Add(new TextBlock
        {
            Text = summaryText,
            Style = (Style)Application.Current.FindResource("WizardDescription")
        });

        var testButton = new Button
        {
            Content = Loc.Get("S.Wizard.SendTest"),
            Style = (Style)Application.Current.FindResource("WizardPrimaryButton")
        };

        var statusLabel = new TextBlock
        {
            Style = (Style)Application.Current.FindResource("WizardStatusText")
        };

        // Sends a test message with the same token and user ID that SaveSettings will store. Its
        // result does not decide whether the wizard can finish.
        testButton.Click += async (_, _) =>
        {
            testButton.IsEnabled = false;
            statusLabel.Text = Loc.Get("S.Wizard.Sending");
            statusLabel.Foreground = (Brush)Application.Current.FindResource("SettingsSecondaryForeground");

            var (success, message) = await _setupService.TestConnectionAsync(
                _token, _userId, Loc.Get("S.Wizard.TestMessage"));

            if (success)
            {
                statusLabel.Text = $"✓ {Loc.Get("S.Wizard.TestSuccess")}";
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
            else
            {
                statusLabel.Text = $"✗ {message}";
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }
            testButton.IsEnabled = true;
        };

        panel.Children.Add(testButton);
        panel.Children.Add(statusLabel);

        return panel;
    }

    /// <summary>
    /// Gefordert vom Wizard wenn "Weiter" geklickt wird.
    /// Validierung pro Schritt und Navigation.
    /// </summary>
    public async Task GoNextAsync()
    {
        // Each case either returns early and keeps the current step, or advances it. An early
        // return also skips StepChanged, so the page stays as it is.
        switch (_currentStep)
        {
            case 1: // Token Step → validate token
                // Example: the user enters a token but never clicks Verify, so _botName is empty.
                // Next validates here. On success it stores the name and moves to step 2; on
                // failure it stays on step 1 and shows no message.
                if (string.IsNullOrEmpty(_botName))
                {
                    // Token wurde noch nicht verifiziert → erneut prüfen
                    if (string.IsNullOrEmpty(_token)) return;
                    var (success, botName, _) = await _setupService.ValidateTokenAsync(_token);
                    if (!success) return;
                    _botName = botName;
                }
                _currentStep++;
                break;

            case 2: // Auto-Detect Step → check if User ID is set
                if (string.IsNullOrEmpty(_userId)) return;
                _currentStep++;
                break;

            // Returns before StepChanged, so finishing saves and signals completion without
            // changing _currentStep.
            case 3: // Test Step → done
                SaveSettings();
                WizardCompleted?.Invoke(this, true);
                return;

            // Step 0 only shows instructions, so there is nothing to check.
            default:
                _currentStep++;
                break;
        }

        // Cleared so that an old verify message does not reappear when the user later goes back to
        // the token step.
        _statusText = string.Empty;
        StepChanged?.Invoke(this, EventArgs.Empty);
    }

    public void GoBack()
    {
        // Stops at step 0. Unlike GoNextAsync, going back keeps _statusText.
        if (_currentStep > 0)
        {
            _currentStep--;
            StepChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Stops a pending auto-detection. A second call does nothing, because _cts is null afterwards.
    /// </summary>
    public void Cancel()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private void SaveSettings()
    {
        // Writes into the settings object the service holds and turns on both Discord and
        // messaging in general.
        var settings = _settingsService.Current;
        settings.DiscordBotToken = _protector.Protect(_token);
        settings.DiscordOwnerUserId = _userId;
        settings.DiscordEnabled = true;
        settings.EnableMessaging = true;
        // SaveAsync is started but not awaited, so GoNextAsync raises WizardCompleted before the
        // save has finished.
        _ = _settingsService.SaveAsync();
    }
}
