namespace Selrilix.Services.Window;

/// <summary>
/// The foreground window's process name and title; either is null when it cannot be read.
/// </summary>
public record ActiveWindowInfo(string? ProcessName, string? WindowTitle);
