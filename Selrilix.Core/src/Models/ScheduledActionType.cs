namespace Selrilix.Core.Models;

/// <summary>
/// What a ScheduledTask does when it fires. The payload meaning depends on this value.
/// </summary>
public enum ScheduledActionType
{
    /// <summary>Show a desktop notification — payload = notification content</summary>
    Notify,
    /// <summary>Send a prompt to AI — payload = user message text</summary>
    AiPrompt,
    /// <summary>Execute a tool by name — payload = tool argument JSON</summary>
    ToolCall,
    /// <summary>Daily productivity suggestion from AI</summary>
    Suggestion
}
