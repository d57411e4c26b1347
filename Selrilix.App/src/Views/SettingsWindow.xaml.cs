using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Selrilix.App.ViewModels;
using Selrilix.App.ViewModels.MessagingSetup;
using Selrilix.Core.Models;

namespace Selrilix.App.Views;

/// <summary>
/// The settings: a section list on the left and the chosen section's controls, bound to
/// SettingsViewModel, on the right. The code here does what the view model leaves to the view:
/// pickers, password boxes, the setup wizards and the plugin buttons.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _viewModel;

    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // ??= keeps a section chosen before load. Otherwise the first one is selected, which needs
        // Sections to be non-empty.
        Loaded += (_, _) => SectionList.SelectedItem ??= viewModel.Sections[0];
    }

    /// <summary>Shows the settings and the onboarding chat over them (the --onboarding start).</summary>
    public void StartOnboarding()
    {
        var services = ((App)Application.Current).Services;
        var onboarding = services.GetRequiredService<OnboardingChatViewModel>();
        // Invoke runs the reload on this window's thread, whichever thread raises the callback.
        onboarding.OnSettingsChanged = () => Dispatcher.Invoke(_viewModel.ReloadFromSettings);
        new OnboardingChatWindow(onboarding) { Owner = this }.Show();
    }

    private void SectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SectionList.SelectedItem is not SettingsSection section)
            return;
        // Each child of Pages carries its section key as a string Tag. A page whose key matches no
        // section stays hidden.
        foreach (var page in Pages.Children.OfType<FrameworkElement>())
            page.Visibility = (string)page.Tag == section.Key ? Visibility.Visible : Visibility.Collapsed;
        _viewModel.OnSectionShown(section.Key);
        // The licence details belong to the general section.
        if (section.Key == "general")
            _viewModel.OnSectionShown("license");
        // Refilled every time the voice section is shown, so the picker follows a TTS provider
        // changed meanwhile.
        if (section.Key == "voice")
            FillVoicePicker();
    }

    // ── Keys and tokens: PasswordBox has no bindable password; Tag names the property ──

    private void Secret_Loaded(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        // Tag names a string property of the view model. A missing property or a null value gives
        // an empty box.
        box.Password = typeof(SettingsViewModel).GetProperty((string)box.Tag)?.GetValue(_viewModel) as string ?? "";
    }

    private void Secret_PasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        var property = typeof(SettingsViewModel).GetProperty((string)box.Tag);
        // Skips the write when the view model already holds this text, as after Secret_Loaded
        // fills the box and PasswordChanged fires.
        if (property is not null && !Equals(property.GetValue(_viewModel), box.Password))
            property.SetValue(_viewModel, box.Password);
    }

    // ── Folders, voice, memory ───────────────────────────────────────────

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        // The WinForms folder dialog is disposable, hence using.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog();
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            _viewModel.AddFolderCommand.Execute(dialog.SelectedPath);
    }

    /// <summary>OpenAI's voices are a fixed list; for ElevenLabs the voice id is typed.</summary>
    private void FillVoicePicker()
    {
        VoicePicker.ItemsSource = _viewModel.TtsProvider == "openai" ? TtsVoiceInfo.OpenAiVoices : null;
        VoicePicker.DisplayMemberPath = nameof(TtsVoiceInfo.Name);
        VoicePicker.Text = _viewModel.TtsVoiceId;
    }

    private void SetVoice_Click(object sender, RoutedEventArgs e)
    {
        // A listed voice supplies both id and name. Typed text is used as both.
        if (VoicePicker.SelectedItem is TtsVoiceInfo voice)
            _viewModel.SetVoice(voice.Id, voice.Name);
        else if (!string.IsNullOrWhiteSpace(VoicePicker.Text))
            _viewModel.SetVoice(VoicePicker.Text.Trim(), VoicePicker.Text.Trim());
    }

    private async void AddMemory_Click(object sender, RoutedEventArgs e)
    {
        var text = MemoryText.Text.Trim();
        // Any tag other than preference or fact is handled as a project entry.
        switch ((string)((Button)sender).Tag)
        {
            case "preference":
                await _viewModel.AddMemoryPreferenceAsync(text);
                break;
            case "fact":
                await _viewModel.AddMemoryFactAsync(text);
                break;
            default:
                // The fields are cleared only after the add completes, so an exception leaves the
                // typed text in place.
                await _viewModel.AddMemoryProjectAsync(MemoryProjectName.Text.Trim(), text);
                MemoryProjectName.Clear();
                break;
        }
        MemoryText.Clear();
    }

    // ── Messaging ────────────────────────────────────────────────────────

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        var services = ((App)Application.Current).Services;
        // Any tag not listed opens the Twilio wizard.
        IWizardViewModel wizard = (string)((Button)sender).Tag switch
        {
            "telegram" => services.GetRequiredService<TelegramSetupViewModel>(),
            "discord" => services.GetRequiredService<DiscordSetupViewModel>(),
            "signal" => services.GetRequiredService<SignalSetupViewModel>(),
            "whatsapp" => services.GetRequiredService<WhatsAppSetupViewModel>(),
            _ => services.GetRequiredService<TwilioSetupViewModel>(),
        };
        // Modal, so statuses are refreshed only after the wizard closes, whether it was completed
        // or cancelled.
        new WizardWindow(wizard) { Owner = this }.ShowDialog();
        _viewModel.RefreshMessagingStatuses();
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        switch ((string)((Button)sender).Tag)
        {
            case "telegram": _viewModel.DisconnectTelegram(); break;
            case "discord": _viewModel.DisconnectDiscord(); break;
            case "signal": _viewModel.DisconnectSignal(); break;
            case "whatsapp": _viewModel.DisconnectWhatsApp(); break;
            default: _viewModel.DisconnectTwilio(); break;
        }
    }

    // ── Plugins and credentials ──────────────────────────────────────────

    private async void PluginTrust_Click(object sender, RoutedEventArgs e)
    {
        var box = (CheckBox)sender;
        await _viewModel.TogglePluginTrustAsync((string)box.Tag, box.IsChecked == true);
    }

    private async void PluginRebuild_Click(object sender, RoutedEventArgs e)
    {
        var (ok, error) = await _viewModel.RebuildPluginWithResultAsync((string)((Button)sender).Tag);
        // A failure with no error text shows an empty message.
        MessageBox.Show(this, ok ? Helpers.Loc.Get("S.Settings.RebuildOk") : error ?? "", Title);
        // The list is refreshed after the message is dismissed, so it reflects the rebuild.
        await _viewModel.RefreshPluginsCommand.ExecuteAsync(null);
    }

    private async void PluginTest_Click(object sender, RoutedEventArgs e)
    {
        var (buildOk, pingOk, message) = await _viewModel.RebuildOrTestPluginAsync((string)((Button)sender).Tag);
        MessageBox.Show(this, buildOk && pingOk ? Helpers.Loc.Get("S.Settings.TestOk", message ?? "") : message ?? "", Title);
    }

    private void AddCredential_Click(object sender, RoutedEventArgs e)
    {
        // An empty name and no existing credentials open the dialog as a blank editor for a new
        // credential.
        var editor = new CredentialPickerDialog("", []) { Owner = this };
        if (editor.ShowDialog() == true && editor.Result is { } credential)
            _viewModel.SaveCredential(credential);
    }
}
