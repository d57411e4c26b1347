namespace Selrilix.Core.Models;

/// <summary>
/// Represents the metadata and hardware requirements of a local AI model.
/// </summary>
/// <param name="OllamaTag">The official Ollama registry tag (e.g. llama3.3:70b).</param>
/// <param name="DisplayName">Human-readable name (e.g. Llama 3.3 70B).</param>
/// <param name="Family">Model family (e.g. Llama).</param>
/// <param name="ParameterCount">Total parameter count.</param>
/// <param name="RequiredVramMb">Estimated VRAM required when loaded.</param>
/// <param name="RequiredRamMb">Estimated system RAM required for fallback/CPU.</param>
/// <param name="DiskSizeMb">Disk footprint (e.g., Q4_K_M).</param>
/// <param name="SupportsToolCalling">Whether the model natively supports tools/functions.</param>
/// <param name="IsReasoning">Whether the model features chain-of-thought reasoning.</param>
public record LocalAiModelInfo(
    string OllamaTag,
    string DisplayName,
    string Family,
    long ParameterCount,
    int RequiredVramMb,
    int RequiredRamMb,
    int DiskSizeMb,
    bool SupportsToolCalling,
    bool IsReasoning);

/// <summary>
/// Catalog of supported local models.
/// </summary>
public static class LocalAiModelCatalog
{
    /// <summary>
    /// Entries are grouped by family and ordered by size within each group. Sizes are in megabytes,
    /// so 3072 VRAM MB is 3 GB; RAM is always set higher than VRAM for each entry. ParameterCount
    /// is the raw count (4_000_000_000 for a "4B" tag), not billions. The two flags only mirror
    /// what each model supports. Qwen 3 is the only family here with both tools and reasoning.
    /// Gemma has neither, and Mistral and Llama have tools only.
    /// </summary>
    public static IReadOnlyList<LocalAiModelInfo> All { get; } =
    [
        // ── Gemma 3 ──
        new("gemma3:4b", "Gemma 3 4B", "Gemma", 4_000_000_000L, 3072, 5120, 3000, false, false),
        new("gemma3:12b", "Gemma 3 12B", "Gemma", 12_000_000_000L, 8192, 10240, 7000, false, false),
        new("gemma3:27b", "Gemma 3 27B", "Gemma", 27_000_000_000L, 17408, 20480, 15000, false, false),

        // ── Qwen 3 (tools + thinking) ──
        new("qwen3:8b", "Qwen 3 8B", "Qwen", 8_000_000_000L, 5120, 7168, 4500, true, true),
        new("qwen3:14b", "Qwen 3 14B", "Qwen", 14_000_000_000L, 9216, 12288, 8000, true, true),
        new("qwen3:30b-a3b", "Qwen 3 30B MoE", "Qwen", 30_000_000_000L, 19456, 22528, 17000, true, true),
        new("qwen3:32b", "Qwen 3 32B", "Qwen", 32_000_000_000L, 20480, 23552, 18000, true, true),

        // ── Mistral (tools) ──
        new("mistral-small3.1:24b", "Mistral Small 3.1 24B", "Mistral", 24_000_000_000L, 15360, 18432, 14000, true, false),

        // ── Llama 3.3 (tools) ──
        new("llama3.3:70b", "Llama 3.3 70B", "Llama", 70_000_000_000L, 40960, 45056, 39000, true, false),
    ];
}
