/*
 * A modal prompt that shows an email an agent wants to send: recipient, subject and a body
 * preview, each placed in localized text. Allow_Click and Deny_Click set DialogResult, which WPF
 * permits only when the dialog was opened with ShowDialog, then close it. The caller reads
 * IsAllowed afterwards.
 */
using System.Windows;
using System.Windows.Controls;

using Selrilix.App.Helpers;

namespace Selrilix.App.Views
{
    public partial class ConfirmEmailDialog : System.Windows.Window
    {
        /// <summary>
        /// Stays false unless Allow is clicked, so closing the dialog any other way counts as a
        /// denial.
        /// </summary>
        public bool IsAllowed { get; private set; }

        public ConfirmEmailDialog(string to, string subject, string body, string agentName)
        {
            this.InitializeComponent();
            var title = Loc.Get("S.Confirm.EmailTitle", agentName);
            this.Title = title;
            this.TitleText.Text = title;
            this.RecipientText.Text = Loc.Get("S.Confirm.EmailTo", to);
            this.SubjectText.Text = Loc.Get("S.Confirm.EmailSubject", subject);
            // Bodies over 3000 characters show only the first 3000, followed by a line with the
            // localized truncation notice; a 5000-character body shows 3000.
            this.ContentPreview.Text = body.Length > 3000 ? body.Substring(0, 3000) + "\n" + Loc.Get("S.Confirm.Truncated") : body;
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
