using CommunityToolkit.Mvvm.ComponentModel;

namespace Selrilix.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Runs only when the property's value actually changes. It copies the value into the saved
    /// settings and starts a save that is not awaited, so the handler returns before the write
    /// finishes.
    /// </summary>
    partial void OnEnableSchedulerChanged(bool value)
    {
        _settingsService.Current.EnableScheduler = value;
        _settingsService.SaveAsync();
    }

    partial void OnRequireConfirmationForScheduledActionsChanged(bool value)
    {
        _settingsService.Current.RequireConfirmationForScheduledActions = value;
        _settingsService.SaveAsync();
    }

    partial void OnEnableProactiveAssistantChanged(bool value)
    {
        _settingsService.Current.EnableProactiveAssistant = value;
        _settingsService.SaveAsync();
    }

    partial void OnEnablePluginsChanged(bool value)
    {
        _settingsService.Current.EnablePlugins = value;
        _settingsService.SaveAsync();
    }

    /// <summary>
    /// Receives the selected option's tag rather than its label.
    /// </summary>
    partial void OnPluginCreationAgentChanged(string value)
    {
        _settingsService.Current.PluginCreationAgent = value;
        _settingsService.SaveAsync();
    }

    partial void OnWatchPluginCreationChanged(bool value)
    {
        _settingsService.Current.WatchPluginCreation = value;
        _settingsService.SaveAsync();
    }
}
