using System.Text.Json;
using ObvoTro.AutonomicMonitoring.Common;

namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// Disk health from smartctl beside the service: a scan, then "-x --json" for each device found.
/// </summary>
internal sealed class SmartctlStorageProvider
{
    /// <summary>
    /// Each smartctl run may take up to this long, so Read can last about a minute per device plus
    /// the scan.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    private static readonly int[] WearAttributeIds = [231, 233, 177, 202];

    /// <summary>
    /// The tool is looked up only beside the service binaries, never on PATH.
    /// </summary>
    internal static string ExecutablePath => Path.Combine(AppContext.BaseDirectory, "smartctl", "smartctl.exe");

    public IReadOnlyList<StorageReading> Read(CancellationToken cancellationToken)
    {
        var scan = ToolRunner.Run(ExecutablePath, "--scan --json", Timeout);
        // Only a missing tool or a timeout aborts; a nonzero scan exit code still goes on to
        // parsing.
        if (!scan.Found || scan.TimedOut)
        {
            throw new InvalidOperationException($"smartctl could not scan for devices: {scan.Error}".Trim());
        }

        using var document = JsonDocument.Parse(scan.Output);
        var readings = new List<StorageReading>();
        foreach (var device in Find(document.RootElement, "devices")?.EnumerateArray() ?? default)
        {
            // The token is checked only between devices; a running smartctl call is not
            // interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            // A device without a name is still queried with an empty name; a missing type falls
            // back to "auto".
            var name = Text(device, "name") ?? string.Empty;
            var type = Text(device, "type") ?? "auto";
            var run = ToolRunner.Run(ExecutablePath, $"-x --json -d {type} {name}", Timeout);
            // Every scanned device yields one reading whatever its exit code; output that is not
            // valid JSON throws and ends the whole Read.
            readings.Add(Parse(run.Output, run.ExitCode, name, type));
        }

        return readings;
    }

    /// <summary>
    /// Turns one "smartctl -x --json" document into a reading. Exit status bits 0-1 mean the device
    /// could not be read, bit 2 that some SMART command failed, bit 3 that the drive reports
    /// failing and bits 4-7 that thresholds or logs show past trouble.
    /// </summary>
    internal static StorageReading Parse(string json, int? exitCode, string devicePath, string deviceType)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // The process exit code takes precedence over exit_status in the JSON, and 0 is used when
        // neither is present.
        var exit = exitCode ?? Long(root, "smartctl", "exit_status") ?? 0;
        var nvme = Find(root, "nvme_smart_health_information_log");
        var attributes = (Find(root, "ata_smart_attributes", "table")?.EnumerateArray() ?? default)
            .Select(item => new SmartAttributeReading(
                (int)(Long(item, "id") ?? 0), Text(item, "name") ?? string.Empty, $"ata:{Long(item, "id")}",
                Long(item, "raw", "value"), Text(item, "raw", "string") ?? string.Empty,
                (int?)Long(item, "value"), (int?)Long(item, "worst"), (int?)Long(item, "thresh"),
                Text(item, "when_failed") ?? string.Empty, Text(item, "flags", "string") ?? string.Empty))
            .ToList();
        // When ids repeat, the first attribute wins; null when the id is absent or has no raw
        // value.
        long? Raw(int id) => attributes.FirstOrDefault(item => item.Id == id)?.RawValue;

        var protocol = Text(root, "device", "protocol") ?? deviceType;
        var rotation = Long(root, "rotation_rate");
        var smartPassed = Bool(root, "smart_status", "passed");
        var criticalWarning = Long(nvme, "critical_warning");
        double? wearPercent = null, wearRemaining = null;
        string? wearSource = null, wearConfidence = null;
        // NVMe percentage_used can exceed 100, so remaining is floored at 0: 120 used gives 0
        // remaining.
        if (Long(nvme, "percentage_used") is { } used)
        {
            (wearPercent, wearRemaining, wearSource, wearConfidence) = (used, Math.Max(0, 100 - used), "nvme_percentage_used", "high");
        }
        else if (WearAttributeIds.Select(id => attributes.FirstOrDefault(item => item.Id == id)).FirstOrDefault(item => item?.NormalizedValue is not null) is { } wear)
        {
            // Ids are tried in WearAttributeIds order and the first with a normalized value wins;
            // that value is read as life remaining, so 97 gives 3% wear.
            var remaining = Math.Clamp(wear.NormalizedValue!.Value, 0, 100);
            (wearPercent, wearRemaining, wearSource, wearConfidence) = (100 - remaining, remaining, $"ata_attribute_{wear.Id}", "medium");
        }

        // Order matters: failure beats warning, so exit 0x48 with passed true is Unhealthy while
        // 0x40 is Warning; a null critical warning is not greater than 0.
        var health = smartPassed == false || (exit & 8) != 0 ? "Unhealthy"
            : (exit & 0xF0) != 0 || criticalWarning > 0 ? "Warning"
            : smartPassed == true ? "Healthy"
            : "Unknown";
        // Only the first entry of the self-test table is used.
        var selfTest = Find(root, "ata_smart_self_test_log", "standard", "table") is { ValueKind: JsonValueKind.Array } tests && tests.GetArrayLength() > 0
            ? tests[0]
            : (JsonElement?)null;
        var serial = Text(root, "serial_number");
        // A version array such as [7, 4] becomes "7.4".
        var version = Find(root, "smartctl", "version") is { ValueKind: JsonValueKind.Array } parts
            ? string.Join(".", parts.EnumerateArray().Select(part => part.ToString()))
            : null;
        // The serial keeps the id stable when the device path changes; exit 4 gives status
        // "partial"; 1,000 NVMe data units give 512,000,000 bytes, and a missing count stays null.
        return new StorageReading(
            "smartctl:" + (serial ?? devicePath),
            Text(root, "model_name") ?? devicePath,
            protocol == "NVMe" || rotation == 0 ? "SSD" : rotation > 0 ? "HDD" : "Unspecified",
            protocol,
            health,
            Number(root, "temperature", "current") ?? Number(nvme, "temperature"),
            wearPercent,
            Long(root, "power_on_time", "hours") ?? Long(nvme, "power_on_hours"),
            Long(root, "scsi_error_counter_log", "read", "total_uncorrected_errors"),
            Long(root, "scsi_error_counter_log", "write", "total_uncorrected_errors"),
            "smartctl",
            (exit & 3) != 0 ? "error" : (exit & 4) != 0 ? "partial" : "ok",
            ReallocatedSectors: Raw(5),
            PendingSectors: Raw(197),
            UncorrectableSectors: Raw(198),
            InterfaceCrcErrors: Raw(199),
            CriticalWarning: criticalWarning,
            AvailableSparePercent: Number(nvme, "available_spare"),
            MediaErrors: Long(nvme, "media_errors"),
            ErrorLogEntries: Long(nvme, "num_err_log_entries"),
            UnsafeShutdowns: Long(nvme, "unsafe_shutdowns"),
            PowerCycles: Long(root, "power_cycle_count") ?? Long(nvme, "power_cycles"),
            AvailableSpareThresholdPercent: Number(nvme, "available_spare_threshold"),
            // NVMe data units are thousands of 512-byte blocks.
            DataReadBytes: Long(nvme, "data_units_read") * 512_000,
            DataWrittenBytes: Long(nvme, "data_units_written") * 512_000,
            SpinRetryCount: Raw(10),
            CommandTimeoutCount: Raw(188),
            SmartctlExitStatus: (int)exit,
            SmartPassed: smartPassed,
            SelfTestPassed: selfTest is { } last ? Bool(last, "status", "passed") : null,
            WearRemainingPercent: wearRemaining,
            WearSource: wearSource,
            WearConfidence: wearConfidence,
            ModelFamily: Text(root, "model_family"),
            InSmartctlDatabase: Bool(root, "in_smartctl_database"),
            SmartctlVersion: version,
            DriveDatabaseVersion: Text(root, "smartctl", "drive_database_version", "string"),
            SmartctlMessages: (Find(root, "smartctl", "messages")?.EnumerateArray() ?? default)
                .Select(message => Text(message, "string")).OfType<string>().ToList(),
            SmartAttributes: attributes,
            SmartctlDevicePath: devicePath,
            SmartctlDeviceType: deviceType,
            DiscoverySource: "smartctl_scan",
            SelfTestStatus: selfTest is { } status ? Text(status, "status", "string") : null,
            FirmwareVersion: Text(root, "firmware_version"));
    }

    private static JsonElement? Find(JsonElement? element, params string[] path)
    {
        foreach (var name in path)
        {
            // A null start, a missing step or a non-object part of the path all give null.
            if (element is not { ValueKind: JsonValueKind.Object } current || !current.TryGetProperty(name, out var next))
            {
                return null;
            }

            element = next;
        }

        return element;
    }

    private static string? Text(JsonElement? element, params string[] path) =>
        Find(element, path) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    private static long? Long(JsonElement? element, params string[] path) =>
        Find(element, path) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var number) ? number : null;

    private static double? Number(JsonElement? element, params string[] path) =>
        Find(element, path) is { ValueKind: JsonValueKind.Number } value ? value.GetDouble() : null;

    private static bool? Bool(JsonElement? element, params string[] path) =>
        Find(element, path) is { ValueKind: JsonValueKind.True or JsonValueKind.False } value ? value.GetBoolean() : null;
}
