using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace Selrilix.Services.Browser;

/// <summary>
/// The window that holds the WebView2 control the browser tools drive, with the current address
/// above it. Closing it only hides it, so the page and session survive, until SetAppShutdown is
/// called when the app exits.
/// </summary>
public class BrowserWindow : System.Windows.Window
{
    private readonly TextBox _addressBox;
    private bool _appShutdown;

    public WebView2 WebViewControl { get; }

    public BrowserWindow()
    {
        Width = 1100;
        Height = 750;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _addressBox = new TextBox { IsReadOnly = true, Padding = new Thickness(6, 4, 6, 4) };
        WebViewControl = new WebView2();

        var layout = new DockPanel();
        DockPanel.SetDock(_addressBox, Dock.Top);
        layout.Children.Add(_addressBox);
        layout.Children.Add(WebViewControl);
        Content = layout;
    }

    public void UpdateUrl(string url) => _addressBox.Text = url;

    public void SetAppShutdown() => _appShutdown = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_appShutdown)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
