/*
 * GPU details with RAM and disk figures; only disk uses long.
 */
namespace Selrilix.Core.Models;

public record HardwareInfo(
    string GpuName,
    int GpuVramMb,
    string GpuBackend,
    int TotalRamMb,
    int AvailableRamMb,
    long AvailableDiskMb);
