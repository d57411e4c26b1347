/*
 * A modal prompt that shows a system action type and its detail for an agent and records whether
 * the user allows it. It can also offer a "don't ask again" checkbox. The buttons set IsAllowed
 * and DialogResult before closing, so the dialog has to be opened with ShowDialog. Afterwards the
 * caller reads IsAllowed and DontAskAgain.
 */
using System.Windows;
using System.Windows.Controls;

using Selrilix.App.Helpers;

namespace Selrilix.App.Views
{
    public partial class ConfirmSystemActionDialog : System.Windows.Window
    {
        /// <summary>
        /// False unless Allow is clicked; closing by other means counts as deny.
        /// </summary>
        public bool IsAllowed { get; private set; }
        /// <summary>
        /// Read live from the checkbox, so it stays readable after the dialog closes. It is true
        /// only if the box was shown and ticked.
        /// </summary>
        public bool DontAskAgain => this.DontAskAgainCheck.IsChecked == true;

        public ConfirmSystemActionDialog(string actionType, string detail, string agentName, bool showDontAskAgain = false)
        {
            this.InitializeComponent();
            var title = Loc.Get("S.Confirm.SystemTitle", agentName);
            this.Title = title;
            this.TitleText.Text = title;
            this.ActionTypeText.Text = actionType;
            // The action type and detail are shown exactly as passed, without truncation.
            this.ActionDetailText.Text = detail;

            // The checkbox is shown only on request; otherwise it keeps its XAML visibility.
            if (showDontAskAgain)
            {
                this.DontAskAgainCheck.Visibility = Visibility.Visible;
            }

            // The Allow button is recoloured only if WarningAccent is a SolidColorBrush.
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
