using Selrilix.Core.Services;

namespace Selrilix.App.Helpers;

/// <summary>ILocalizationService for the services: the strings that <see cref="Loc"/> reads.</summary>
public class WpfLocalizationService : ILocalizationService
{
    public string Get(string key) => Loc.Get(key);

    public string Get(string key, params object[] args) => Loc.Get(key, args);
}
