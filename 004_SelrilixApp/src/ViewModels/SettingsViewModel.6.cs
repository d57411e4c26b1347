using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selrilix.App.Helpers;
using Selrilix.App.Services;
using Selrilix.Core;
using Selrilix.Core.Abstractions;
using Selrilix.Core.Models;
using Selrilix.Core.ValueObjects;

namespace Selrilix.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Defaults to true so file writes need user confirmation until the user turns it off. Each
    /// [ObservableProperty] field generates a public property that raises PropertyChanged and calls
    /// its partial On...Changed handler only when the value actually changes.
    /// </summary>
    [ObservableProperty] private bool _requireConfirmationBeforeWrite = true;
    [ObservableProperty] private bool _enableActiveWindowContext;
    [ObservableProperty] private bool _enableOfficeIntegration;
    /// <summary>
    /// Email sending, like writes and system actions, starts out requiring confirmation.
    /// </summary>
    [ObservableProperty] private bool _requireConfirmationBeforeEmail = true;
    [ObservableProperty] private string? _selectedAllowedFolder;
    [ObservableProperty] private bool _enableBrowserIntegration;
    [ObservableProperty] private string _browserEngine = "Default";
    [ObservableProperty] private string _defaultSearchEngine = "Google";
    [ObservableProperty] private bool _browserRequireConfirmationForJs;
    [ObservableProperty] private bool _enableSystemManagement;
    [ObservableProperty] private bool _requireConfirmationBeforeSystemAction = true;
    [ObservableProperty] private bool _enableContextMenu;
    [ObservableProperty] private bool _enableLongTermMemory;
    /// <summary>
    /// Starts at 30 days; nothing here bounds the value, so zero or negative input is not rejected
    /// at this point.
    /// </summary>
    [ObservableProperty] private int _conversationRetentionDays = 30;
    /// <summary>
    /// Starts as an empty string rather than null, so bindings see no selection without a null
    /// value.
    /// </summary>
    [ObservableProperty] private string? _selectedMemoryPreference = string.Empty;
    [ObservableProperty] private string? _selectedMemoryFact = string.Empty;
    [ObservableProperty] private string? _selectedMemoryProject = string.Empty;
    [ObservableProperty] private bool _isRegeneratingMemory;
    /// <summary>
    /// Shown as text, so "Never" is displayed until a timestamp string replaces it.
    /// </summary>
    [ObservableProperty] private string _memoryLastUpdated = "Never";
    [ObservableProperty] private bool _enableAppsIntegration;
    [ObservableProperty] private bool _vlcEnabled;
    [ObservableProperty] private bool _sevenZipEnabled;
    [ObservableProperty] private bool _ffmpegEnabled;
    [ObservableProperty] private bool _vsCodeEnabled;
    [ObservableProperty] private bool _photoshopEnabled;
    [ObservableProperty] private bool _illustratorEnabled;
    [ObservableProperty] private bool _microsoftToDoEnabled;
    [ObservableProperty] private bool _teamsEnabled;
    [ObservableProperty] private string _microsoftGraphToken = string.Empty;
    [ObservableProperty] private string _vlcPath = string.Empty;
    [ObservableProperty] private string _sevenZipPath = string.Empty;
    [ObservableProperty] private string _ffmpegPath = string.Empty;
    [ObservableProperty] private bool _isOllamaInstalled;
    [ObservableProperty] private bool _isOllamaRunning;
}
