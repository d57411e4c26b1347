/*
 * Asks the user to allow or deny a write by the named agent, showing the path and a preview of the
 * content. The constructor fills the texts from localized strings, and the Allow and Deny buttons
 * set IsAllowed and DialogResult, then close the window.
 */
using System.Windows;

using Selrilix.App.Helpers;

namespace Selrilix.App.Views
{
    public partial class ConfirmWriteDialog : System.Windows.Window
    {
        /// <summary>
        /// Stays false unless Allow is clicked, so closing the window any other way counts as a
        /// denial.
        /// </summary>
        public bool IsAllowed { get; private set; }

        /// <summary>
        /// Asks whether the content may be written to the path (for Office writes, the app and the
        /// tool's arguments). Only the first 500 characters are shown, then a truncation note.
        /// </summary>
        public ConfirmWriteDialog(string path, string content, string agentName)
        {
            this.InitializeComponent();
            var title = Loc.Get("S.Confirm.WriteTitle", agentName);
            this.Title = title;
            this.TitleText.Text = title;
            this.PathText.Text = path;
            // For example, 1200 characters show as the first 500, a line break, then the
            // truncation note; 500 or fewer show whole.
            this.ContentPreview.Text = content.Length > 500 ? content.Substring(0, 500) + "\n" + Loc.Get("S.Confirm.Truncated") : content;

            // The allow button takes the warning colour only when that resource is a solid brush;
            // otherwise it keeps its style.
            if (this.FindResource("WarningAccent") is System.Windows.Media.SolidColorBrush warn)
            {
                this.AllowButton.Background = warn;
                this.AllowButton.BorderBrush = warn;
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a single click starts a drag, so a double click does not move the window.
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
