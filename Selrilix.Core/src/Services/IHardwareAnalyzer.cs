/*
 * Produces a HardwareInfo asynchronously, the type that IOllamaService.CheckCompatibility takes.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

public interface IHardwareAnalyzer
{
    Task<HardwareInfo> AnalyzeAsync(CancellationToken ct = default);
}
