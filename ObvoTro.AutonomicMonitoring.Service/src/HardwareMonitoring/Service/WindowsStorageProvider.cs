using System.Management;

namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// Physical disks and their reliability counters from the Windows storage WMI namespace.
/// </summary>
internal sealed class WindowsStorageProvider
{
    private const string StorageNamespace = @"root\Microsoft\Windows\Storage";
    /// <summary>
    /// Indexed by the numeric BusType, so the order must not change; 11 maps to "SATA" and 17 to
    /// "NVMe". Any value outside 0 to 17 becomes "Unknown".
    /// </summary>
    private static readonly string[] BusTypes =
    [
        "Unknown", "SCSI", "ATAPI", "ATA", "1394", "SSA", "Fibre Channel", "USB", "RAID", "iSCSI",
        "SAS", "SATA", "SD", "MMC", "Virtual", "File Backed Virtual", "Storage Spaces", "NVMe"
    ];

    public IReadOnlyList<StorageReading> Read()
    {
        // Reliability counters carry the DeviceId of the physical disk they belong to.
        var counters = Query("SELECT DeviceId, Temperature, Wear, PowerOnHours, ReadErrorsTotal, WriteErrorsTotal FROM MSFT_StorageReliabilityCounter")
            .GroupBy(item => item["DeviceId"]?.ToString() ?? string.Empty)
            .ToDictionary(group => group.Key, group => group.First());
        // Counters are grouped by DeviceId, keeping the first per ID. A disk with no matching
        // counter gets null readings and status "partial", and a missing HealthStatus defaults to
        // 5, which reads as "Unknown".
        return Query("SELECT DeviceId, FriendlyName, MediaType, BusType, HealthStatus FROM MSFT_PhysicalDisk")
            .Select(disk =>
            {
                // A missing DeviceId becomes "", so such a disk can match a counter that also
                // lacks a DeviceId.
                var deviceId = disk["DeviceId"]?.ToString() ?? string.Empty;
                counters.TryGetValue(deviceId, out var counter);
                return new StorageReading(
                    "physicaldisk:" + deviceId,
                    disk["FriendlyName"]?.ToString() ?? deviceId,
                    Convert.ToInt32(disk["MediaType"] ?? 0) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Unspecified" },
                    Convert.ToInt32(disk["BusType"] ?? 0) is var bus && bus >= 0 && bus < BusTypes.Length ? BusTypes[bus] : "Unknown",
                    Convert.ToInt32(disk["HealthStatus"] ?? 5) switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Unknown" },
                    ToDouble(counter?["Temperature"]),
                    ToDouble(counter?["Wear"]),
                    ToLong(counter?["PowerOnHours"]),
                    ToLong(counter?["ReadErrorsTotal"]),
                    ToLong(counter?["WriteErrorsTotal"]),
                    "MSFT_PhysicalDisk",
                    counter is null ? "partial" : "ok",
                    PhysicalDriveIndex: int.TryParse(deviceId, out var index) ? index : null,
                    DiscoverySource: "wmi");
            })
            .ToList();
    }

    private static List<ManagementBaseObject> Query(string query)
    {
        using var searcher = new ManagementObjectSearcher(StorageNamespace, query);
        // The results are copied into a list before the searcher is disposed.
        return searcher.Get().Cast<ManagementBaseObject>().ToList();
    }

    /// <summary>
    /// Convert throws on a non-numeric value, and that exception leaves Read without any result.
    /// </summary>
    private static double? ToDouble(object? value) => value is null ? null : Convert.ToDouble(value);

    private static long? ToLong(object? value) => value is null ? null : Convert.ToInt64(value);
}
