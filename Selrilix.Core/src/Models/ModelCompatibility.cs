/*
 * Verdict returned by IOllamaService.CheckCompatibility: Recommended, CpuOnly or NotEnough.
 */
using Selrilix.Core.Providers;

namespace Selrilix.Core.Models;

public enum ModelCompatibility
{
    Recommended,
    CpuOnly,
    NotEnough
}
