namespace Selrilix.Core.Models;

/// <summary>
/// A single tool to dispatch directly from the classifier output, bypassing the main LLM.
/// </summary>
public record DirectToolAction(string Tool, string ArgumentsJson);
