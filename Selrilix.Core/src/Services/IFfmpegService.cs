namespace Selrilix.Core.Services;

/// <summary>
/// FFmpeg tools (ffmpeg_*): convert media, read media info, extract audio.
/// </summary>
public interface IFfmpegService : IOfficeToolService
{
}
