namespace Selrilix.Core.Models;

/// <summary>
/// Represents the status and metadata of a locally installed model from the Ollama engine.
/// </summary>
/// <param name="Tag">The local tag / name (e.g. qwen3:8b).</param>
/// <param name="SizeBytes">Disk footprint of the model in bytes.</param>
/// <param name="ModifiedAt">The local timestamp when it was pulled.</param>
public record OllamaModelStatus(string Tag, long SizeBytes, DateTime ModifiedAt);
