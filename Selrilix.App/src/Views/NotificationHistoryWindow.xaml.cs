using System.Windows;
using System.Windows.Controls;
using Selrilix.Core.Services;

namespace Selrilix.App.Views;

/// <summary>
/// The notification history, newest first; opening it marks everything read, and a notification
/// still waiting for an answer offers its action buttons here as on the toast.
/// </summary>
public partial class NotificationHistoryWindow : Window
{
    private readonly INotificationService _notifications;

    public NotificationHistoryWindow(INotificationService notifications)
    {
        InitializeComponent();
        _notifications = notifications;
        notifications.HistoryChanged += OnHistoryChanged;
        Closed += (_, _) => notifications.HistoryChanged -= OnHistoryChanged;
        Refresh();
        notifications.MarkAllRead();
    }

    private void OnHistoryChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(Refresh);

    private void Refresh()
    {
        HistoryList.ItemsSource = _notifications.History;
        EmptyText.Visibility = _notifications.History.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        _notifications.ResolveAction((string)button.Tag, (string)button.Content);
    }
}
