namespace Selrilix.Core.Services;

/// <summary>
/// VLC media player tools (vlc_*).
/// </summary>
public interface IVlcService : IOfficeToolService
{
}
