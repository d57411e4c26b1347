using CommunityToolkit.Mvvm.ComponentModel;

namespace Selrilix.App.ViewModels;

/// <summary>
/// A single chat bubble displayed in the UI. Owned by Conversation, bound to by the view.
/// </summary>
public partial class ChatBubble : ObservableObject
{
    [ObservableProperty] private string _content = string.Empty;

    public string Role { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Any role other than "user", including "system", is treated as a non-user bubble.
    /// </summary>
    public bool IsUser => Role == "user";
    public bool IsFileAttachment { get; set; }
    public string? FileName { get; set; }
}
