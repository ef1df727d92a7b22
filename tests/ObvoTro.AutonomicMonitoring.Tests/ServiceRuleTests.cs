/*
 * Checks, through inline samples and tuple comparisons, how the monitoring service turns raw
 * inputs into readings. Smartctl JSON plus an exit status becomes a storage reading, display
 * device lists plus inventory records become keyed monitor components, source flags become a
 * Defender collection state, and CPU snapshots become a usage figure with its source. It also
 * checks the credential filter for raw tool JSON and the on-disk outbox queue. The outbox tests
 * belong to a shared data directory collection, so xUnit runs them one at a time with the other
 * tests in that collection.
 */
using System.Text.Json;
using ObvoTro.AutonomicMonitoring.Service;
using ObvoTro.HardwareMonitoring.Service;

namespace ObvoTro.AutonomicMonitoring.Tests;

public sealed class SmartctlParseTests
{
    /// <summary>
    /// Exit status 64 sets only bit 6, and the single warning message is expected back as one
    /// smartctl message.
    /// </summary>
    private const string AtaSample = """
        {"smartctl":{"version":[7,3],"drive_database_version":{"string":"7.3/5319"},"exit_status":64,
          "messages":[{"string":"Warning: ATA error count 3 inconsistent with error log pointer","severity":"warning"}]},
         "device":{"name":"/dev/sda","type":"sat","protocol":"ATA"},
         "model_family":"Samsung based SSDs","model_name":"Samsung SSD 870 EVO 1TB","serial_number":"S6PTNX0T123456",
         "firmware_version":"SVT02B6Q","in_smartctl_database":true,"rotation_rate":0,
         "smart_status":{"passed":true},"temperature":{"current":34},"power_on_time":{"hours":8123},"power_cycle_count":311,
         "ata_smart_attributes":{"table":[
           {"id":5,"name":"Reallocated_Sector_Ct","value":100,"worst":100,"thresh":10,"when_failed":"","flags":{"string":"PO--CK "},"raw":{"value":2,"string":"2"}},
           {"id":177,"name":"Wear_Leveling_Count","value":97,"worst":97,"thresh":0,"when_failed":"","flags":{"string":"PO--C- "},"raw":{"value":21,"string":"21"}},
           {"id":199,"name":"UDMA_CRC_Error_Count","value":100,"worst":100,"thresh":0,"when_failed":"","flags":{"string":"-O--CK "},"raw":{"value":7,"string":"7"}}]},
         "ata_smart_self_test_log":{"standard":{"table":[{"type":{"string":"Short offline"},"status":{"string":"Completed without error","passed":true}}]}}}
        """;

    private const string NvmeSample = """
        {"smartctl":{"version":[7,3],"exit_status":0},
         "device":{"name":"/dev/nvme0","type":"nvme","protocol":"NVMe"},
         "model_name":"Micron 7450 PRO","serial_number":"MTFD-0001","firmware_version":"E2MU200",
         "smart_status":{"passed":true},"temperature":{"current":41},
         "nvme_smart_health_information_log":{"critical_warning":0,"temperature":41,"available_spare":100,
           "available_spare_threshold":10,"percentage_used":3,"data_units_read":2000,"data_units_written":1000,
           "power_cycles":42,"power_on_hours":9000,"unsafe_shutdowns":5,"media_errors":0,"num_err_log_entries":12}}
        """;

    [Fact]
    public void Ata_report_gives_health_wear_and_attribute_counters()
    {
        var reading = SmartctlStorageProvider.Parse(AtaSample, 64, "/dev/sda", "sat");

        // The id is the serial behind a smartctl: prefix, and the sample's rotation_rate of 0 is
        // expected to give SSD.
        Assert.Equal(("smartctl:S6PTNX0T123456", "Samsung SSD 870 EVO 1TB", "SSD", "ATA"), (reading.Id, reading.Name, reading.MediaType, reading.BusType));
        // Exit bit 6 (error log entries) downgrades a passed drive to a warning.
        Assert.Equal(("Warning", "ok", true), (reading.HealthStatus, reading.Status, reading.SmartPassed));
        Assert.Equal((34d, 8123L, 311L), (reading.TemperatureCelsius, reading.PowerOnHours, reading.PowerCycles));
        // The reallocated and CRC counts come from the raw values of attributes 5 and 199. The
        // sample has no pending-sector attribute, so that count stays null.
        Assert.Equal((2L, 7L, (long?)null), (reading.ReallocatedSectors, reading.InterfaceCrcErrors, reading.PendingSectors));
        // Wear is 100 minus the normalized value of attribute 177, so 100 − 97 = 3 used and 97
        // remaining.
        Assert.Equal((3d, 97d, "ata_attribute_177"), (reading.WearPercent, reading.WearRemainingPercent, reading.WearSource));
        // The version array [7,3] is joined as 7.3, and the one self-test log entry marked passed
        // gives SelfTestPassed true.
        Assert.Equal(("7.3", "7.3/5319", true), (reading.SmartctlVersion, reading.DriveDatabaseVersion, reading.SelfTestPassed));
        Assert.Equal(3, reading.SmartAttributes!.Count);
        Assert.Single(reading.SmartctlMessages!);
    }

    [Fact]
    public void Nvme_report_gives_health_log_values()
    {
        var reading = SmartctlStorageProvider.Parse(NvmeSample, 0, "/dev/nvme0", "nvme");

        Assert.Equal(("SSD", "NVMe", "Healthy", "ok"), (reading.MediaType, reading.BusType, reading.HealthStatus, reading.Status));
        // Wear comes straight from percentage_used: 3 used and 100 − 3 = 97 remaining.
        Assert.Equal((3d, 97d, "nvme_percentage_used"), (reading.WearPercent, reading.WearRemainingPercent, reading.WearSource));
        Assert.Equal((9000L, 42L, 5L, 12L), (reading.PowerOnHours, reading.PowerCycles, reading.UnsafeShutdowns, reading.ErrorLogEntries));
        // Data units are scaled by 512,000 bytes, so 2000 units give 1,024,000,000 and 1000 units
        // give 512,000,000.
        Assert.Equal((1_024_000_000L, 512_000_000L), (reading.DataReadBytes, reading.DataWrittenBytes));
    }

    [Fact]
    public void Failing_or_unreadable_devices_are_marked()
    {
        // Flipping smart_status.passed to false, with exit status 8, must give Unhealthy.
        var failing = SmartctlStorageProvider.Parse(NvmeSample.Replace("\"passed\":true", "\"passed\":false"), 8, "/dev/nvme0", "nvme");
        // A report holding nothing but an exit status has no model or serial, so the name and id
        // fall back to the device path.
        var unreadable = SmartctlStorageProvider.Parse("""{"smartctl":{"exit_status":2}}""", 2, "/dev/sdb", "auto");

        Assert.Equal("Unhealthy", failing.HealthStatus);
        Assert.Equal(("error", "Unknown", "/dev/sdb", "smartctl:/dev/sdb"), (unreadable.Status, unreadable.HealthStatus, unreadable.Name, unreadable.Id));
    }
}

public sealed class MonitorDiscoveryTests
{
    [Fact]
    public void A_serial_shared_by_two_displays_is_not_used_as_identity()
    {
        // The first two displays carry serials that differ only in case and separators, yet they
        // are expected to count as one shared serial. Both therefore fall back to a PnP-based key,
        // while the third display keeps its unique serial.
        var components = MonitorDiscoveryCollector.BuildComponents(
            [new(true, @"DISPLAY\DEL4099\5&1_0"), new(true, @"DISPLAY\DEL4099\5&2_0"), new(true, @"DISPLAY\ABC0001\7&3_0")],
            [
                new(true, @"DISPLAY\DEL4099\5&1_0", "DEL", "4099", "SAME-1", "DELL P2419H", null!),
                new(true, @"DISPLAY\DEL4099\5&2_0", "DEL", "4099", "same 1", "DELL P2419H", null!),
                new(true, @"DISPLAY\ABC0001\7&3_0", "ABC", "0001", "UNIQUE9", "ABC View", null!)
            ],
            []);

        Assert.Equal(3, components.Count);
        Assert.Equal(3, components.Select(item => item.Key).Distinct().Count());
        // The PnP key is the instance path without its trailing _0, and the serial-keyed monitor
        // is expected first in the list.
        Assert.Equal(MonitorKey("pnp:" + @"DISPLAY\DEL4099\5&1"), components[1].Key);
        Assert.Equal(MonitorKey("serial:UNIQUE9"), components[0].Key);
    }

    [Fact]
    public void Glpi_record_fills_what_the_local_sources_lack()
    {
        // The GLPI record is matched to the local device by the serial UHB1234567.
        var glpi = MonitorDiscoveryCollector.ReadGlpiMonitors("""
            {"content":{"monitors":[{"caption":"Philips 243V7","manufacturer":"Philips","serial":"UHB1234567","base64":"AP///w=="}]}}
            """);

        // The local sources give only a serial and a generic name, so the name and manufacturer
        // must come from the GLPI record rather than from Generic PnP Monitor.
        var components = MonitorDiscoveryCollector.BuildComponents(
            [],
            [new(true, @"DISPLAY\PHL08C4\4&9_0", null!, null!, "UHB1234567", null!, null!)],
            [new(@"DISPLAY\PHL08C4\4&9", "Generic PnP Monitor", "(Standard monitor types)", true)],
            glpi);

        var monitor = Assert.Single(components);
        Assert.Equal(("Philips 243V7", "Philips", "monitor"), (monitor.Name, monitor.Manufacturer, monitor.Type));
    }

    /// <summary>
    /// Rebuilds the expected key: the SHA-256 of monitor| plus the stable key, hex-encoded, cut to
    /// the first 20 characters and lowercased, behind a monitor: prefix.
    /// </summary>
    private static string MonitorKey(string stableKey) =>
        "monitor:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("monitor|" + stableKey)))[..20].ToLowerInvariant();
}

public sealed class CollectionRuleTests
{
    /// <summary>
    /// Only all three sources together give ok/full. A missing Defender status source takes
    /// precedence in the error code, even when the event log was read.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, "ok", "full", null)]
    [InlineData(true, false, true, "partial", "partial", "defender_sources_partial")]
    [InlineData(true, true, false, "partial", "partial", "defender_sources_partial")]
    [InlineData(false, false, true, "partial", "partial", "defender_status_unavailable")]
    public void Defender_state_follows_which_sources_were_read(bool status, bool securityCenter, bool eventLog, string expectedStatus, string completeness, string? errorCode)
    {
        Assert.Equal(new DefenderCollectionState(expectedStatus, completeness, errorCode),
            WindowsDefenderCollector.DetermineCollectionState(status, securityCenter, eventLog));
    }

    [Fact]
    public void Cpu_usage_prefers_utility_then_processor_time_then_the_fallback()
    {
        // The utility value 137.456 is expected to be clamped to 100, and it wins over the
        // processor-time value that is also present.
        var utility = new ProcessorSnapshot(137.456, 40, 120, 3000);
        var processorTime = new ProcessorSnapshot(null, 40.123, null, null);

        Assert.Equal(100d, ProcessorPerformanceReader.SelectCpuUsagePercent(utility, 12));
        Assert.Equal(ProcessorPerformanceReader.UtilityCounterPath, ProcessorPerformanceReader.SelectCpuUsageSource(utility, 12));
        // Values are rounded to two decimals, so 40.123 gives 40.12 and the fallback 12.346 gives
        // 12.35. With no source at all, both the percentage and the source are null.
        Assert.Equal(40.12, ProcessorPerformanceReader.SelectCpuUsagePercent(processorTime, 12));
        Assert.Equal(@"\Processor Information(_Total)\% Processor Time", ProcessorPerformanceReader.SelectCpuUsageSource(processorTime, 12));
        Assert.Equal(12.35, ProcessorPerformanceReader.SelectCpuUsagePercent(ProcessorSnapshot.Unavailable, 12.346));
        Assert.Equal("GetSystemTimes", ProcessorPerformanceReader.SelectCpuUsageSource(ProcessorSnapshot.Unavailable, 12.346));
        Assert.Null(ProcessorPerformanceReader.SelectCpuUsagePercent(ProcessorSnapshot.Unavailable, null));
        Assert.Null(ProcessorPerformanceReader.SelectCpuUsageSource(ProcessorSnapshot.Unavailable, null));
    }

    [Fact]
    public void Credentials_are_dropped_from_tool_output_at_any_depth()
    {
        // Credential names in different spellings (Password, Api-Key, auth_token, client_secret)
        // are removed at every nesting level, while sibling fields such as Model and Status stay.
        var sanitized = RawJsonSanitizer.Sanitize("""
            {"Controllers":[{"Password":"p","Response Data":{"Api-Key":"k","BMC":{"auth_token":"t","Model":"X11"}},"Status":"OK"}],"client_secret":"s"}
            """);

        Assert.Equal("""{"Controllers":[{"Response Data":{"BMC":{"Model":"X11"}},"Status":"OK"}]}""", sanitized.GetRawText());
        // A serial number is not treated as a credential.
        Assert.False(RawJsonSanitizer.IsForbiddenProperty("Serial Number"));
    }
}

[Collection(DataDirectoryCollection.Name)]
public sealed class AgentOutboxTests
{
    [Fact]
    public void Packages_are_read_oldest_first_and_removed_one_by_one()
    {
        var outbox = new AgentOutbox();
        // Packages left in the shared data directory by earlier runs are cleared first, so the
        // counts below start from zero.
        foreach (var item in outbox.ReadOldestFirst()) outbox.Remove(item);

        // Enqueue returns the package's file path, which is later matched against each read item's
        // Path.
        var first = outbox.Enqueue(JsonDocument.Parse("""{"n":1}""").RootElement);
        var second = outbox.Enqueue(JsonDocument.Parse("""{"n":2}""").RootElement);
        var items = outbox.ReadOldestFirst().ToList();

        Assert.Equal([first, second], items.Select(item => item.Path));
        Assert.Equal(1, items[0].Package.GetProperty("n").GetInt32());
        // Removing one package leaves the other readable, and Count reaches 0 once both are
        // removed.
        outbox.Remove(items[0]);
        Assert.Equal(second, Assert.Single(outbox.ReadOldestFirst()).Path);
        outbox.Remove(items[1]);
        Assert.Equal(0, outbox.Count);
    }
}
