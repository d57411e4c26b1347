/*
 * A modal prompt that shows a script an agent wants to run and asks the user to allow or deny it.
 * The two buttons set IsAllowed and DialogResult before closing, which requires the dialog to be
 * opened with ShowDialog. The caller reads the choice once ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;

using Selrilix.App.Helpers;

namespace Selrilix.App.Views
{
    public partial class ConfirmJsDialog : System.Windows.Window
    {
        /// <summary>
        /// False unless Allow is clicked, so any other way of closing means deny.
        /// </summary>
        public bool IsAllowed { get; private set; }

        public ConfirmJsDialog(string script, string agentName)
        {
            this.InitializeComponent();
            var title = Loc.Get("S.Confirm.JsTitle", agentName);
            this.Title = title;
            this.TitleText.Text = title;
            // Scripts over 500 characters are cut to the first 500, followed by the localized
            // truncation notice on a new line.
            this.CodePreview.Text = script.Length > 500 ? script.Substring(0, 500) + "\n" + Loc.Get("S.Confirm.Truncated") : script;

            // The Allow button is recoloured only when WarningAccent resolves to a
            // SolidColorBrush; otherwise it keeps its XAML look.
            if (this.FindResource("WarningAccent") is System.Windows.Media.SolidColorBrush warn)
            {
                this.AllowButton.Background = warn;
                this.AllowButton.BorderBrush = warn;
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1) this.DragMove();
        }

        private void Allow_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.IsAllowed = true;
            this.DialogResult = true;
            this.Close();
        }

        private void Deny_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.IsAllowed = false;
            this.DialogResult = false;
            this.Close();
        }
    }
}
