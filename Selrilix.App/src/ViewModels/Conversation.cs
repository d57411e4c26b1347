/*
 * Keeps one chat tab's state in two parallel forms: History holds the messages as model objects,
 * and Bubbles holds observable bubbles for the view. FromData fills both from a ConversationData
 * in the same order. ToData and FromData carry only the persisted fields; the loading, error,
 * response, suggestion and cancellation members live for the session and are copied in neither
 * direction.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Selrilix.App.Helpers;
using Selrilix.Core.Models;

namespace Selrilix.App.ViewModels;

public partial class Conversation : ObservableObject
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes; FromData overwrites this with the stored
    /// Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [ObservableProperty] private string _title;

    public string? ContextSummary { get; set; }
    public int UserMessageCount { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastMessageAt { get; set; } = DateTime.UtcNow;
    /// <summary>The messaging channel the conversation came from, kept through FromData and ToData.</summary>
    public string? Source { get; set; }

    /// <summary>
    /// ToData spreads this into a new list, so messages added here later do not change a
    /// ConversationData that was already produced.
    /// </summary>
    public List<ChatMessage> History { get; } = [];
    public ObservableCollection<ChatBubble> Bubbles { get; } = [];

    // Per-conversation state
    public bool IsLoading { get; set; }
    public bool IsExecutingTool { get; set; }
    public string ToolStatusText { get; set; } = string.Empty;
    public bool HasError { get; set; }
    public string? ErrorMessage { get; set; }
    public string ResponseText { get; set; } = string.Empty;
    public bool HasResponse { get; set; }
    public ObservableCollection<string> Suggestions { get; } = [];
    public bool HasSuggestions { get; set; }
    public CancellationTokenSource? Cts { get; set; }
    public string? PendingFileContext { get; set; }

    public Conversation()
    {
        // The title starts as the localized new-tab label; a later assignment, as in FromData,
        // replaces it.
        _title = Loc.Get("S.Chat.NewTab");
    }

    /// <summary>
    /// Converts this conversation to a serializable data object.
    /// </summary>
    public ConversationData ToData() => new()
    {
        Id = Id,
        Title = Title,
        History = [.. History],
        ContextSummary = ContextSummary,
        UserMessageCount = UserMessageCount,
        CreatedAt = CreatedAt,
        LastMessageAt = LastMessageAt,
        Source = Source,
    };

    /// <summary>
    /// Creates a Conversation from deserialized data, populating both History and Bubbles.
    /// </summary>
    public static Conversation FromData(ConversationData data)
    {
        // The object initializer runs after the parameterless constructor, so the stored Title
        // overrides the localized default.
        var conversation = new Conversation
        {
            Id = data.Id,
            Title = data.Title,
            ContextSummary = data.ContextSummary,
            UserMessageCount = data.UserMessageCount,
            CreatedAt = data.CreatedAt,
            LastMessageAt = data.LastMessageAt,
            Source = data.Source,
        };

        foreach (var msg in data.History)
        {
            conversation.History.Add(msg);
            // Every restored bubble gets the conversation's LastMessageAt converted to local time,
            // so all of them show the same timestamp; after loading, index i of Bubbles matches
            // index i of History.
            conversation.Bubbles.Add(new ChatBubble
            {
                Role = msg.Role,
                Content = msg.Content,
                Timestamp = data.LastMessageAt.ToLocalTime(),
            });
        }

        return conversation;
    }
}

/// <summary>
/// Serializable representation of a conversation, without any WPF/UI dependencies.
/// </summary>
public class ConversationData
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public List<ChatMessage> History { get; set; } = new();
    public string? ContextSummary { get; set; }
    public int UserMessageCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastMessageAt { get; set; }
    public string? Source { get; set; }  // null unless the conversation came from a messaging channel
    public bool IsMessaging => Source is not null;
    /// <summary>
    /// Known channel ids map to display names; any other id is shown unchanged and null yields an
    /// empty string, so "sms" gives "sms".
    /// </summary>
    public string SourceLabel => Source switch
    {
        "telegram" => "Telegram",
        "discord" => "Discord",
        "signal" => "Signal",
        "whatsapp" => "WhatsApp",
        "twilio" => "Twilio",
        _ => Source ?? ""
    };
}
