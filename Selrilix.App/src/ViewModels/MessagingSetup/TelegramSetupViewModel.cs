/*
 * Runs a four-step Telegram bot setup wizard that builds fresh WPF controls for the current step
 * each time BuildStepContent is called. Values gathered along the way (token, verified bot name,
 * chat id, last verify message) live in private fields so they survive those rebuilds, and the
 * controls' event handlers write into them. GoNextAsync decides whether the wizard may advance:
 * step 1 needs a token the setup service validates, step 2 needs a non-empty chat id, and the last
 * step saves settings and raises WizardCompleted instead of advancing. StepChanged is raised after
 * every move so listeners can request new content, and Cancel stops a pending chat-id detection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selrilix.Core.Services;
using Selrilix.Services.Messaging.Setup;
using Selrilix.Services.Security;

namespace Selrilix.App.ViewModels.MessagingSetup;

/// <summary>
/// ViewModel for the Telegram setup wizard. Builds UI dynamically per step.
/// </summary>
public class TelegramSetupViewModel : IWizardViewModel
{
    /// <summary>
    /// Does the network work: validates the token, detects the chat id and sends the test message.
    /// </summary>
    private readonly TelegramSetupService _setupService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Its Protect output is what gets written to settings in place of the raw token.
    /// </summary>
    private readonly DpapiProtector _protector;
    /// <summary>
    /// Index 0 to 3 into the step builders and _stepNames. Only GoNextAsync and GoBack change it.
    /// </summary>
    private int _currentStep;
    /// <summary>
    /// Cancels the running chat-id detection. It is replaced on every detect click, and it is null
    /// before the first detection and after Cancel.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Order must match the cases in BuildStepContent, since both are indexed by _currentStep.
    /// </summary>
    private readonly string[] _stepNames;

    public string WizardTitle => "Telegram Setup";
    public int CurrentStep => _currentStep;
    /// <summary>
    /// Fixed to match the four step builders, so adding a step means changing this, the switch and
    /// _stepNames together.
    /// </summary>
    public int TotalSteps => 4;

    public event EventHandler StepChanged;
    public event EventHandler<bool> WizardCompleted;
    public event EventHandler<(string Title, string Detail, Action<string> Callback)> RequestPasswordBox;

    // State shared across steps
    private string _token = string.Empty;
    /// <summary>
    /// Non-empty only after the current token validated successfully. GoNextAsync uses it to skip a
    /// second validation, and the test step shows it.
    /// </summary>
    private string _botName = string.Empty;
    private string _chatId = string.Empty;
    /// <summary>
    /// Last verify result, kept so a rebuilt token step shows it again. Cleared whenever
    /// GoNextAsync advances.
    /// </summary>
    private string _statusText = string.Empty;

    public TelegramSetupViewModel(
        TelegramSetupService setupService,
        ISettingsService settingsService,
        DpapiProtector protector)
    {
        _setupService = setupService;
        _settingsService = settingsService;
        _protector = protector;
        _stepNames = new[]
        {
            Helpers.Loc.Get("S.Wizard.Instructions"),
            Helpers.Loc.Get("S.Wizard.Token"),
            Helpers.Loc.Get("S.Wizard.AutoDetect"),
            Helpers.Loc.Get("S.Wizard.Test")
        };
    }

    /// <summary>
    /// No range check: an index outside 0 to 3 throws IndexOutOfRangeException.
    /// </summary>
    public string GetStepName(int stepIndex) => _stepNames[stepIndex];

    /// <summary>
    /// Every call creates new controls, so any input not copied into a field is lost when the user
    /// navigates away.
    /// </summary>
    public FrameworkElement BuildStepContent(Window owner) => _currentStep switch
    {
        0 => BuildInstructionsStep(),
        1 => BuildTokenStep(),
        2 => BuildAutoDetectStep(),
        3 => BuildTestStep(),
        _ => new TextBlock { Text = "Unknown step" }
    };

    private FrameworkElement BuildInstructionsStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock
        {
            Text = Helpers.Loc.Get("S.Wizard.Telegram.InstructionsTitle"),
            Style = (Style)Application.Current.FindResource("WizardStepTitle")
        });
        panel.Children.Add(new TextBlock
        {
            Text = Helpers.Loc.Get("S.Wizard.Telegram.InstructionsText"),
            Style = (Style)Application.Current.FindResource("WizardDescription")
        });
        var openButton = new Button
        {
            Content = Helpers.Loc.Get("S.Wizard.Telegram.OpenBotFather"),
            Style = (Style)Application.Current.FindResource("WizardLinkButton"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        // UseShellExecute lets the operating system open the address with its default handler. Any
        // exception is caught, so a failed launch leaves the wizard as it was.
        openButton.Click += (_, _) =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://t.me/BotFather") { UseShellExecute = true }); }
            catch { /* ignore */ }
        };
        panel.Children.Add(openButton);
        return panel;
    }

    private FrameworkElement BuildTokenStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock
        {
            Text = Helpers.Loc.Get("S.Wizard.Telegram.TokenTitle"),
            Style = (Style)Application.Current.FindResource("WizardStepTitle")
        });
        panel.Children.Add(new TextBlock
        {
            Text = Helpers.Loc.Get("S.Wizard.Telegram.TokenHint"),
            Style = (Style)Application.Current.FindResource("WizardDescription")
        });
        panel.Children.Add(new TextBlock
        {
            Text = Helpers.Loc.Get("S.Wizard.BotToken"),
            Style = (Style)Application.Current.FindResource("WizardFieldLabel")
        });
        var passwordBox = new PasswordBox
        {
            Style = (Style)Application.Current.FindResource("FluentPasswordBox"),
            Tag = "token"
        };
        if (!string.IsNullOrEmpty(_token))
            passwordBox.Password = _token;
        // The token lives only in this field. The step is rebuilt each time it is shown, so the
        // saved value is written back into the new box above. An edited token is no longer the
        // verified one.
        passwordBox.PasswordChanged += (s, _) => { _token = ((PasswordBox)s).Password; _botName = string.Empty; };
        panel.Children.Add(passwordBox);

        var verifyPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var verifyButton = new Button
        {
            Content = Helpers.Loc.Get("S.Wizard.Verify"),
            Style = (Style)Application.Current.FindResource("WizardPrimaryButton")
        };
        // A stored bot name means the last verification succeeded, so a rebuilt step keeps the
        // success brush. Otherwise the secondary brush is used, even when the stored text is an
        // error.
        var statusLabel = new TextBlock
        {
            Text = _statusText,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Foreground = string.IsNullOrEmpty(_botName) ? (Brush)Application.Current.FindResource("SettingsSecondaryForeground") : new SolidColorBrush(Color.FromRgb(76, 175, 80))
        };
        verifyButton.Click += async (_, _) =>
        {
            // Disabling the button blocks a second validation while one is awaited. It is enabled
            // again after either outcome.
            verifyButton.IsEnabled = false;
            statusLabel.Text = Helpers.Loc.Get("S.Wizard.Verifying");
            statusLabel.Foreground = (Brush)Application.Current.FindResource("SettingsSecondaryForeground");
            // This validates whatever _token holds at the moment of the click. Editing the box
            // afterwards clears _botName, so a later Next checks the edited token.
            var (success, botName, error) = await _setupService.ValidateTokenAsync(_token);
            if (success)
            {
                _botName = botName;
                statusLabel.Text = $"✓ {botName}";
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
            else
            {
                // A failed check clears the name, so GoNextAsync has to validate again before it
                // leaves step 1.
                _botName = string.Empty;
                statusLabel.Text = $"✗ {error}";
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }
            verifyButton.IsEnabled = true;
            // Saved so the message reappears if the user goes back and forth without advancing.
            _statusText = statusLabel.Text;
        };
        verifyPanel.Children.Add(verifyButton);
        verifyPanel.Children.Add(statusLabel);
        panel.Children.Add(verifyPanel);
        return panel;
    }

    private FrameworkElement BuildAutoDetectStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock
        {
            Text = Helpers.Loc.Get("S.Wizard.Telegram.AutoDetectTitle"),
            Style = (Style)Application.Current.FindResource("WizardStepTitle")
        });
        panel.Children.Add(new TextBlock
        {
            Text = Helpers.Loc.Get("S.Wizard.Telegram.AutoDetectHint"),
            Style = (Style)Application.Current.FindResource("WizardDescription")
        });
        var detectButton = new Button
        {
            Content = Helpers.Loc.Get("S.Wizard.StartDetection"),
            Style = (Style)Application.Current.FindResource("WizardPrimaryButton")
        };
        var progress = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        // A chat id already found or typed is shown at once when the step is rebuilt.
        var statusLabel = new TextBlock
        {
            Text = string.IsNullOrEmpty(_chatId) ? string.Empty : $"✓ Chat ID: {_chatId}",
            Style = (Style)Application.Current.FindResource("WizardStatusText")
        };
        if (!string.IsNullOrEmpty(_chatId))
            statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
        detectButton.Click += async (_, _) =>
        {
            detectButton.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            statusLabel.Text = Helpers.Loc.Get("S.Wizard.Telegram.WaitingForMessage");
            statusLabel.Foreground = (Brush)Application.Current.FindResource("SettingsSecondaryForeground");

            // Any earlier detection is cancelled before a new one starts. The same source is the
            // one Cancel acts on.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            // Waits up to 60 seconds for the service to report a chat id for the current token.
            var (success, chatId, error) = await _setupService.AutoDetectChatIdAsync(
                _token, TimeSpan.FromSeconds(60), _cts.Token);

            progress.Visibility = Visibility.Collapsed;
            if (success)
            {
                _chatId = chatId;
                statusLabel.Text = $"✓ Chat ID: {chatId}";
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
            else
            {
                // _chatId is left unchanged on failure, so an earlier detected or manually typed
                // id still counts for GoNextAsync.
                statusLabel.Text = $"✗ {error}";
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }
            detectButton.IsEnabled = true;
        };
        panel.Children.Add(detectButton);
        panel.Children.Add(progress);
        panel.Children.Add(statusLabel);

        panel.Children.Add(new TextBlock
        {
            Text = Helpers.Loc.Get("S.Wizard.ManualFallback"),
            Style = (Style)Application.Current.FindResource("WizardFieldLabel"),
            Margin = new Thickness(0, 16, 0, 4)
        });
        var chatIdBox = new TextBox
        {
            Text = _chatId,
            Style = (Style)Application.Current.FindResource("FluentTextBox"),
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Every keystroke overwrites _chatId directly. GoNextAsync only checks that it is
        // non-empty, not its format.
        chatIdBox.TextChanged += (s, _) => _chatId = ((TextBox)s).Text;
        panel.Children.Add(chatIdBox);
        return panel;
    }

    private FrameworkElement BuildTestStep()
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock
        {
            Text = Helpers.Loc.Get("S.Wizard.TestTitle"),
            Style = (Style)Application.Current.FindResource("WizardStepTitle")
        });
        // Built once from the stored fields when the step is created. A bot name validated by
        // GoNextAsync shows up here too.
        var summary = $"{Helpers.Loc.Get("S.Wizard.BotName")}: {_botName}\nChat ID: {_chatId}";
        panel.Children.Add(new TextBlock
        {
            Text = summary,
            Style = (Style)Application.Current.FindResource("WizardDescription")
        });
        var testButton = new Button
        {
            Content = Helpers.Loc.Get("S.Wizard.SendTest"),
            Style = (Style)Application.Current.FindResource("WizardPrimaryButton")
        };
        var statusLabel = new TextBlock
        {
            Style = (Style)Application.Current.FindResource("WizardStatusText")
        };
        testButton.Click += async (_, _) =>
        {
            testButton.IsEnabled = false;
            statusLabel.Text = Helpers.Loc.Get("S.Wizard.Sending");
            statusLabel.Foreground = (Brush)Application.Current.FindResource("SettingsSecondaryForeground");
            // The outcome is only displayed. Finishing the wizard does not depend on a successful
            // test.
            var (success, error) = await _setupService.TestConnectionAsync(
                _token, _chatId, Helpers.Loc.Get("S.Wizard.TestMessage"));
            if (success)
            {
                statusLabel.Text = $"✓ {Helpers.Loc.Get("S.Wizard.TestSuccess")}";
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
            else
            {
                statusLabel.Text = $"✗ {error}";
                statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }
            testButton.IsEnabled = true;
        };
        panel.Children.Add(testButton);
        panel.Children.Add(statusLabel);
        return panel;
    }

    /// <summary>
    /// Each case either returns early, keeping the current step, or breaks to advance. Step 0 has
    /// no case and always advances.
    /// </summary>
    public async Task GoNextAsync()
    {
        switch (_currentStep)
        {
            case 1:
                // A token verified with the button is not checked again. Otherwise it is validated
                // here, and an empty token or a failed check returns silently.
                if (string.IsNullOrEmpty(_botName))
                {
                    if (string.IsNullOrEmpty(_token)) return;
                    var (success, botName, _) = await _setupService.ValidateTokenAsync(_token);
                    if (!success) return;
                    _botName = botName;
                }
                break;
            case 2:
                // Accepts a detected or typed id alike, as long as it is not empty.
                if (string.IsNullOrEmpty(_chatId)) return;
                break;
            case 3:
                // The last step finishes instead of advancing: _currentStep stays at 3 and
                // StepChanged is not raised.
                SaveSettings();
                WizardCompleted?.Invoke(this, true);
                return;
        }
        _currentStep++;
        _statusText = string.Empty;
        StepChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops at step 0. Stored values are kept, so the rebuilt earlier step shows them again.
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
    /// Cancels then disposes the detection source. Setting it to null lets the null-conditional
    /// calls here and in the detect handler treat it as absent until a new detection creates one.
    /// </summary>
    public void Cancel()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Changes the current settings object in place. The token is stored protected and the chat id
    /// as plain text, both enable flags are switched on, and then SaveAsync is called.
    /// </summary>
    private void SaveSettings()
    {
        var settings = _settingsService.Current;
        settings.TelegramBotToken = _protector.Protect(_token);
        settings.TelegramOwnerChatId = _chatId;
        settings.TelegramEnabled = true;
        settings.EnableMessaging = true;
        _settingsService.SaveAsync();
    }
}
