/*
 * Describes the foreground window. The required members must be set when the object is created,
 * while the optional text sources may stay null.
 */
namespace Selrilix.Core.Models;

public class ActiveWindowContext
{
    public required string ProcessName { get; init; }
    public required string WindowTitle { get; init; }
    public string? ExecutablePath { get; init; }
    public required string AppCategory { get; init; }
    public string? ClipboardText { get; init; }
    public string? UiAutomationText { get; init; }
}
