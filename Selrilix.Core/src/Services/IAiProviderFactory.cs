using Selrilix.Core.Models;
using Selrilix.Core.Providers;

namespace Selrilix.Core.Services;

/// <summary>
/// Returns the AI provider to use for the current settings, or null when none is configured.
/// </summary>
public interface IAiProviderFactory
{
    IAiProvider? GetProvider();
}
