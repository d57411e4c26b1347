/*
 * Looks up text by key; the second overload also takes format arguments.
 */
namespace Selrilix.Core.Services;

public interface ILocalizationService
{
    string Get(string key);
    string Get(string key, params object[] args);
}
