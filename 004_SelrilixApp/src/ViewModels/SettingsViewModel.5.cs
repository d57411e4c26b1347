using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Selrilix.Core;
using Selrilix.Services.Ai;

namespace Selrilix.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Each [ObservableProperty] field becomes a generated public property named without the
    /// underscore, which raises PropertyChanged only when the assigned value differs; the settings
    /// screen binds to those properties, not to the fields.
    /// </summary>
    [ObservableProperty] private bool _enableVoiceOutput;
    [ObservableProperty] private string _ttsProvider = "WinSpeech";
    [ObservableProperty] private string _ttsVoiceId = "";
    [ObservableProperty] private string _ttsVoiceName = "";
    [ObservableProperty] private string _voiceLanguage = "de-DE";
    [ObservableProperty] private bool _autoSubmitAfterVoice;

    [ObservableProperty] private string _whisperLocalModelPath = "";
    [ObservableProperty] private bool _whisperUseGpu;
    [ObservableProperty] private WhisperModelOption? _selectedWhisperModel;
    [ObservableProperty] private bool _enableWakeWord;
    [ObservableProperty] private string _voicePushToTalkHotkey = "";

    [ObservableProperty] private bool _preventSleep;
    [ObservableProperty] private bool _enableRequestCategorization;
    [ObservableProperty] private bool _enableApiLogging;

    /// <summary>
    /// Progress is a double so partial download fractions can be shown.
    /// </summary>
    [ObservableProperty] private bool _isDownloadingWhisperModel;
    [ObservableProperty] private double _whisperDownloadProgress;

    // UI-Einstellungen
    [ObservableProperty] private string _chatFontFamily = "Segoe UI";
    [ObservableProperty] private int _chatFontSize = 13;
    [ObservableProperty] private string _preferredUiMode = "Chat";
    [ObservableProperty] private string _overlayAccentColor = "#7C6AF7";
    [ObservableProperty] private int _overlayFontSize = 13;
    /// <summary>
    /// Milliseconds, so the default 4000 is four seconds.
    /// </summary>
    [ObservableProperty] private int _overlayHideDelayMs = 4000;
    [ObservableProperty] private int _overlayWidth = 340;
    /// <summary>
    /// Fraction from 0 to 1, where 0.97 leaves the overlay almost fully opaque.
    /// </summary>
    [ObservableProperty] private double _overlayOpacity = 0.97;

    // Lizenz-Felder
    [ObservableProperty] private string _licenseStatus = "–";
    [ObservableProperty] private string _licenseTier = "–";
    [ObservableProperty] private string _licenseHwid = "–";
    [ObservableProperty] private string _licenseExpiryDate = "";

    // Lizenzkey-Verwaltung
    [ObservableProperty] private string _maskedLicenseKey = "";       // Anzeige
    [ObservableProperty] private bool _isChangingLicenseKey;          // Bearbeitungsmodus
    [ObservableProperty] private string _newLicenseKey = "";          // Eingabefeld im Bearbeitungsmodus
    [ObservableProperty] private string _licenseChangeError = "";     // Fehlermeldung
    [ObservableProperty] private bool _isLicenseChangeSaving;

    // App-Version
    [ObservableProperty] private string _appVersion = "1.0.0";
}
