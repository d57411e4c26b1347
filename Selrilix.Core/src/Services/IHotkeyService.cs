/*
 * Hotkey contract with Start, Stop and a HotkeyTriggered event.
 */
namespace Selrilix.Core.Services;

public interface IHotkeyService
{
    void Start();
    void Stop();
    event EventHandler HotkeyTriggered;
}
