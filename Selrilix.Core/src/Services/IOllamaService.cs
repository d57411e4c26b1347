/*
 * Manages a local Ollama runtime and its models. Installation accepts optional string status
 * reporting, and every async method except StopAsync takes a cancellation token. Models are pulled
 * and deleted by Ollama tag, with pull progress reported as a double.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

public interface IOllamaService
{
    bool IsInstalled { get; }
    bool IsRunning { get; }

    Task<bool> CheckInstalledAsync(CancellationToken ct = default);
    Task<bool> CheckRunningAsync(CancellationToken ct = default);
    Task InstallAsync(IProgress<string>? status = null, CancellationToken ct = default);
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync();
    Task<List<OllamaModelStatus>> ListInstalledModelsAsync(CancellationToken ct = default);
    Task PullModelAsync(string ollamaTag, IProgress<double>? progress = null, CancellationToken ct = default);
    Task DeleteModelAsync(string ollamaTag, CancellationToken ct = default);
    IReadOnlyList<LocalAiModelInfo> GetModelCatalog();
    /// <summary>
    /// Combines a catalog LocalAiModelInfo with a HardwareInfo to yield a ModelCompatibility
    /// verdict.
    /// </summary>
    ModelCompatibility CheckCompatibility(LocalAiModelInfo model, HardwareInfo hardware);
}
