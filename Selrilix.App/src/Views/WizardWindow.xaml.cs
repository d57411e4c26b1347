using System.Windows;
using System.Windows.Controls;
using Selrilix.App.Helpers;
using Selrilix.App.ViewModels.MessagingSetup;

namespace Selrilix.App.Views;

/// <summary>
/// A messaging setup wizard: the view model builds each step's content; this window shows it with
/// Back, Next and Cancel, and closes when the wizard completes.
/// </summary>
public partial class WizardWindow : Window
{
    private readonly IWizardViewModel _wizard;

    public WizardWindow(IWizardViewModel wizard)
    {
        InitializeComponent();
        _wizard = wizard;
        Title = wizard.WizardTitle;
        // These handlers are removed on Closed, so the wizard no longer calls into a closed
        // window.
        wizard.StepChanged += OnStepChanged;
        wizard.WizardCompleted += OnWizardCompleted;
        wizard.RequestPasswordBox += OnRequestPasswordBox;
        Closed += (_, _) =>
        {
            // Cancel runs on every close, including the one that follows completion.
            wizard.Cancel();
            wizard.StepChanged -= OnStepChanged;
            wizard.WizardCompleted -= OnWizardCompleted;
            wizard.RequestPasswordBox -= OnRequestPasswordBox;
        };
        ShowStep();
    }

    private void ShowStep()
    {
        // CurrentStep is zero-based: step 0 of 3 reads as 1 of 3.
        StepText.Text = Loc.Get("S.Wizard.StepOf", _wizard.CurrentStep + 1, _wizard.TotalSteps, _wizard.GetStepName(_wizard.CurrentStep));
        StepContent.Content = _wizard.BuildStepContent(this);
        BackButton.IsEnabled = _wizard.CurrentStep > 0;
        // The last step, TotalSteps − 1, shows Finish instead of Next.
        NextButton.Content = Loc.Get(_wizard.CurrentStep == _wizard.TotalSteps - 1 ? "S.Wizard.Finish" : "S.Wizard.Next");
    }

    /// <summary>
    /// Invoke runs ShowStep on the window's thread, whichever thread raises StepChanged.
    /// </summary>
    private void OnStepChanged(object? sender, EventArgs e) => Dispatcher.Invoke(ShowStep);

    /// <summary>Setting the dialog result closes the window.</summary>
    private void OnWizardCompleted(object? sender, bool finished) => Dispatcher.Invoke(() => DialogResult = finished);

    /// <summary>
    /// The prompt is modal. The callback runs only when OK closes it, so closing it any other way
    /// passes nothing back.
    /// </summary>
    private void OnRequestPasswordBox(object? sender, (string Title, string Detail, Action<string> Callback) request) => Dispatcher.Invoke(() =>
    {
        var box = new PasswordBox { Style = (Style)FindResource("FluentPasswordBox"), Margin = new Thickness(0, 8, 0, 8) };
        var ok = new Button { Content = Loc.Get("S.Wizard.Ok"), Style = (Style)FindResource("WizardPrimaryButton"), IsDefault = true };
        var prompt = new Window
        {
            Title = request.Title,
            Owner = this,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (System.Windows.Media.Brush)FindResource("SettingsBackground"),
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Width = 360,
                Children = { new TextBlock { Text = request.Detail, Style = (Style)FindResource("WizardDescription") }, box, ok },
            },
        };
        // Only this button sets a true result. Closing the prompt any other way leaves the result
        // not true.
        ok.Click += (_, _) => prompt.DialogResult = true;
        if (prompt.ShowDialog() == true)
            request.Callback(box.Password);
    });

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while GoNextAsync runs so repeated clicks cannot advance twice.
        NextButton.IsEnabled = false;
        try
        {
            await _wizard.GoNextAsync();
        }
        finally
        {
            NextButton.IsEnabled = true;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _wizard.GoBack();

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
