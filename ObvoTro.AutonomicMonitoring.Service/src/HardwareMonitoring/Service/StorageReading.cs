namespace ObvoTro.HardwareMonitoring.Service
{
    /// <summary>One parsed disk reading. Immutable.</summary>
    internal sealed record StorageReading(
        string Id,
        string Name,
        string MediaType,
        string BusType,
        string HealthStatus,
        double? TemperatureCelsius,
        double? WearPercent,
        long? PowerOnHours,
        long? ReadErrorsTotal,
        long? WriteErrorsTotal,
        string Source,
        string Status,
        // Richer SMART / NVMe counters (raw values). Null when unavailable.
        long? ReallocatedSectors = null,
        long? PendingSectors = null,
        long? UncorrectableSectors = null,
        long? InterfaceCrcErrors = null,
        long? CriticalWarning = null,
        double? AvailableSparePercent = null,
        long? MediaErrors = null,
        long? ErrorLogEntries = null,
        long? UnsafeShutdowns = null,
        long? PowerCycles = null,
        double? AvailableSpareThresholdPercent = null,
        long? DataReadBytes = null,
        long? DataWrittenBytes = null,
        long? SpinRetryCount = null,
        long? CommandTimeoutCount = null,
        int? SmartctlExitStatus = null,
        bool? SmartPassed = null,
        bool? SelfTestPassed = null,
        // Disk-wear semantics
        double? WearRemainingPercent = null,
        string? WearSource = null,
        string? WearConfidence = null,
        string? ModelFamily = null,
        bool? InSmartctlDatabase = null,
        string? SmartctlVersion = null,
        string? DriveDatabaseVersion = null,
        // Bridge observation fields
        IReadOnlyList<string>? HealthReasons = null,
        IReadOnlyList<string>? SmartctlMessages = null,
        IReadOnlyList<SmartAttributeReading>? SmartAttributes = null,
        // Bridge identity fields
        int? PhysicalDriveIndex = null,
        string? SmartctlDevicePath = null,
        string? SmartctlDeviceType = null,
        string? DiscoverySource = null,
        string? IdentityConfidence = null,
        IReadOnlyList<string>? CollectionReasons = null,
        // Bridge self-test / firmware fields
        string? SelfTestStatus = null,
        string? FirmwareVersion = null,
        // smartctl --json payload
        string? SmartctlJson = null,
        bool SmartctlJsonOmitted = false);
}
