/*
 * Exposes AppSettings through Current, loaded and saved asynchronously, with a SettingsChanged
 * event.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

public interface ISettingsService
{
    AppSettings Current { get; }
    Task LoadAsync();
    Task SaveAsync();
    event EventHandler SettingsChanged;
}
