using System.Windows;
using System.Windows.Controls;
using Selrilix.App.Helpers;
using Selrilix.Core.Models;

namespace Selrilix.App.Views;

/// <summary>
/// The credential for a name: one of the existing credentials, or a new one of any type (the
/// settings' credential editor opens it with no name and none existing). Result is null when the
/// user cancels.
/// </summary>
public partial class CredentialPickerDialog : Window
{
    private string? _jsonContent;
    private string? _jsonFileName;

    public Credential? Result { get; private set; }

    public CredentialPickerDialog(string credentialName, IReadOnlyList<Credential> existing)
    {
        InitializeComponent();
        // An empty name, as the settings editor passes, leaves the prompt blank.
        PromptText.Text = string.IsNullOrEmpty(credentialName) ? "" : Loc.Get("S.Credential.Needed", credentialName);
        ExistingList.ItemsSource = existing;
        // The existing list is hidden when there is nothing to pick.
        ExistingPanel.Visibility = existing.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NameBox.Text = credentialName;
        DisplayNameBox.Text = credentialName;
        TypeBox.ItemsSource = Enum.GetValues<CredentialType>();
        // Secret is preselected so TypeBox always has a selection for the unchecked casts in the
        // handlers below.
        TypeBox.SelectedItem = CredentialType.Secret;
    }

    private void Type_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var type = (CredentialType)TypeBox.SelectedItem;
        SecretPanel.Visibility = type == CredentialType.Secret ? Visibility.Visible : Visibility.Collapsed;
        UserPassPanel.Visibility = type == CredentialType.UserPass ? Visibility.Visible : Visibility.Collapsed;
        JsonFilePanel.Visibility = type == CredentialType.JsonFile ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChooseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "JSON|*.json|All files|*.*" };
        if (dialog.ShowDialog(this) != true)
            return;
        // The whole file is read into memory here. Choosing another file replaces both the content
        // and the name.
        _jsonContent = File.ReadAllText(dialog.FileName);
        _jsonFileName = Path.GetFileName(dialog.FileName);
        JsonFileText.Text = _jsonFileName;
    }

    private void UseExisting_Click(object sender, RoutedEventArgs e)
    {
        if (ExistingList.SelectedItem is not Credential chosen)
            return;
        Result = chosen;
        DialogResult = true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var type = (CredentialType)TypeBox.SelectedItem;
        // && binds tighter than ||. A name is always required, and a chosen file is required only
        // for JsonFile.
        if (string.IsNullOrWhiteSpace(NameBox.Text) || type == CredentialType.JsonFile && _jsonContent is null)
        {
            ErrorText.Text = Loc.Get("S.Credential.Incomplete");
            return;
        }
        // Only the fields of the chosen type are filled. Anything typed into another type's panel
        // before switching is dropped as null.
        Result = new Credential
        {
            Name = NameBox.Text.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(DisplayNameBox.Text) ? NameBox.Text.Trim() : DisplayNameBox.Text.Trim(),
            Type = type,
            Value = type == CredentialType.Secret ? ValueBox.Password : null,
            Username = type == CredentialType.UserPass ? UsernameBox.Text : null,
            Password = type == CredentialType.UserPass ? PasswordBox.Password : null,
            JsonContent = type == CredentialType.JsonFile ? _jsonContent : null,
            JsonFileName = type == CredentialType.JsonFile ? _jsonFileName : null,
        };
        DialogResult = true;
    }
}
