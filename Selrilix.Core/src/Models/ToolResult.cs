namespace Selrilix.Core.Models;

/// <summary>
/// Result of executing a tool.
/// </summary>
public record ToolResult(
    string ToolCallId,
    string Content,
    bool IsError = false)
{
    /// <summary>
    /// Optional BASE64-encoded image data (without the data URL prefix).
    /// When set, the image is sent back to the AI as a vision input so the
    /// model can see and describe it (e.g. for screen-reading tools).
    /// </summary>
    public string? ImageBase64 { get; init; }

    /// <summary>MIME type of <see cref="ImageBase64"/> (e.g. "image/jpeg").</summary>
    public string? ImageMimeType { get; init; }

    /// <summary>
    /// Optional hint returned with the result; null when no alternative is offered.
    /// </summary>
    public string? AlternativeSuggestion { get; init; }
}
