using System.Windows;

namespace Selrilix.App.Views;

/// <summary>
/// A plugin's ask_user question: one of its options, or free text when it gives none. Answer is
/// null when the user cancels.
/// </summary>
public partial class PluginInputDialog : Window
{
    public string? Answer { get; private set; }

    public PluginInputDialog(string question, string[] options)
    {
        InitializeComponent();
        QuestionText.Text = question;
        if (options.Length > 0)
        {
            OptionList.ItemsSource = options;
            OptionList.SelectedIndex = 0;
            OptionList.Visibility = Visibility.Visible;
            AnswerBox.Visibility = Visibility.Collapsed;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Answer = OptionList.Visibility == Visibility.Visible ? OptionList.SelectedItem as string : AnswerBox.Text;
        DialogResult = Answer is not null;
    }
}
