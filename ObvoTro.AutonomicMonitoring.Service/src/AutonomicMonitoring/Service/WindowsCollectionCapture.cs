/*
 * Immutable records that bundle a hardware collection with a legacy projection, and describe one
 * logical disk.
 */
namespace ObvoTro.AutonomicMonitoring.Service
{
    internal sealed record WindowsCollectionCapture(
        ObvoTro.HardwareMonitoring.Service.HardwareCollectorResult Collection,
        WindowsLegacyProjection Legacy);

    /// <summary>
    /// Nothing here keeps FreeBytes or AvailableBytes within TotalBytes.
    /// </summary>
    internal sealed record LogicalDiskReading(
        string Name,
        string Label,
        string DriveType,
        long TotalBytes,
        long FreeBytes,
        long AvailableBytes,
        bool IsSystem);
}
