/*
 * Backs the tray icon's commands, which are generated from the private methods as
 * ShowPanelCommand, OpenSettingsCommand and ExitCommand. Showing the panel goes through an action
 * injected after construction, settings go through a window factory, and Exit shuts down the whole
 * WPF application.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Selrilix.App.ViewModels;

public partial class TrayIconViewModel : ObservableObject
{
    private readonly Func<Window> _overlayFactory;
    private readonly Func<Window> _settingsFactory;
    /// <summary>
    /// Null until SetShowOverlayAction runs, so ShowPanel does nothing before then.
    /// </summary>
    private Action? _showOverlay;

    public TrayIconViewModel(Func<Window> overlayFactory, Func<Window> settingsFactory)
    {
        _overlayFactory = overlayFactory;
        _settingsFactory = settingsFactory;
    }

    public void SetShowOverlayAction(Action showOverlay)
    {
        _showOverlay = showOverlay;
    }

    [RelayCommand]
    private void ShowPanel()
    {
        _showOverlay?.Invoke();
    }

    [RelayCommand]
    private void OpenSettings()
    {
        var settings = _settingsFactory();
        // A window that is already visible is only activated rather than shown again.
        if (settings.IsVisible)
            settings.Activate();
        else
            settings.Show();
    }

    [RelayCommand]
    private void Exit()
    {
        System.Windows.Application.Current.Shutdown();
    }
}
