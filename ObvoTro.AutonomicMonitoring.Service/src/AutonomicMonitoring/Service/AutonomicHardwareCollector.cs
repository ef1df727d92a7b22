/*
 * Builds one collection batch by running the system, storage, Supermicro and Defender collectors
 * in turn, then the monitor collector when inventory is asked for. Each call goes through
 * RunAsync, which times it and turns a failure into an error result unless cancellation was
 * requested. The system collector's lambda also stores its legacy projection in a local, which
 * becomes the batch's Legacy field. Storage combines two providers and grades the result by how
 * many of them answered.
 */
using System.Diagnostics;
using ObvoTro.HardwareMonitoring.Service;

namespace ObvoTro.AutonomicMonitoring.Service;

/// <summary>
/// One collection pass: every collector's result plus the legacy projection of the system
/// readings (null when the system collector failed).
/// </summary>
internal sealed record HardwareCollectionBatch(
    DateTimeOffset CapturedAt,
    IReadOnlyList<HardwareCollectorResult> Collections,
    WindowsLegacyProjection? Legacy);

/// <summary>
/// Runs the collectors one after another; a collector that throws becomes a result with status
/// "error", so one failure never loses the batch.
/// </summary>
internal sealed class AutonomicHardwareCollector(
    WindowsSystemCollector systemCollector,
    WindowsStorageProvider windowsStorage,
    SmartctlStorageProvider smartctlStorage,
    SupermicroPlatformCollector supermicroCollector,
    WindowsDefenderCollector defenderCollector,
    MonitorDiscoveryCollector monitorCollector)
{
    public async Task<HardwareCollectionBatch> CollectAsync(bool includeInventory, CancellationToken cancellationToken)
    {
        // This is taken before any collector runs, so CapturedAt marks the start of the pass.
        var capturedAt = DateTimeOffset.UtcNow;
        // This is set only inside the system collector's lambda and stays null when that collector
        // throws.
        WindowsLegacyProjection? legacy = null;
        // Each await finishes before the next element is created, so the collectors never overlap.
        var collections = new List<HardwareCollectorResult>
        {
            await RunAsync("monitoring", "system", "Windows API", () => Task.Run(() =>
            {
                var capture = systemCollector.Collect(cancellationToken);
                legacy = capture.Legacy;
                return capture.Collection;
            }, cancellationToken), cancellationToken),
            await RunAsync("monitoring", "storage", "Windows Storage/smartctl", () => Task.Run(() => CollectStorage(cancellationToken), cancellationToken), cancellationToken),
            await RunAsync("monitoring", "supermicro", "SuperDoctor 5/StorCLI", () => supermicroCollector.CollectAsync(cancellationToken), cancellationToken),
            await RunAsync("monitoring", "windows-defender", "Microsoft Defender/Windows Security Center", () => defenderCollector.CollectAsync(cancellationToken), cancellationToken)
        };
        if (includeInventory)
        {
            collections.Add(await RunAsync("inventory", "monitors", "WMI/PnP", () => Task.Run(() => CollectMonitors(), cancellationToken), cancellationToken));
        }

        return new HardwareCollectionBatch(capturedAt, collections, legacy);
    }

    private static async Task<HardwareCollectorResult> RunAsync(string kind, string collector, string source,
        Func<Task<HardwareCollectorResult>> collect, CancellationToken cancellationToken)
    {
        // Timing covers the whole delegate, so the duration includes any wait for a thread-pool
        // thread.
        var stopwatch = Stopwatch.GetTimestamp();
        var observedAt = DateTimeOffset.UtcNow;
        try
        {
            return await collect();
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Once cancellation is requested, the exception is not caught here, and the whole
            // batch is abandoned instead of being recorded.
            TechnicalLog.Write($"Collector {collector} failed.", exception);
            // The error result has completeness "none", no data, and the exception's type name as
            // its error code.
            return HardwareCollectorResult.Create(kind, collector, source, observedAt,
                (long)Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds, "error", "none", null, exception.GetType().Name);
        }
    }

    private HardwareCollectorResult CollectStorage(CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.GetTimestamp();
        var observedAt = DateTimeOffset.UtcNow;
        // Both reads run on the calling thread, one after the other. A failing source gives null,
        // while an empty list still counts as a success.
        var windows = TryRead("Windows storage", windowsStorage.Read);
        var smartctl = TryRead("smartctl", () => smartctlStorage.Read(cancellationToken));
        var succeeded = (windows is null ? 0 : 1) + (smartctl is null ? 0 : 1);
        // Example: Windows storage answers and smartctl throws, so succeeded is 1 and the result
        // is partial with code storage_sources_partial.
        var (status, completeness, errorCode) = succeeded switch
        {
            2 => ("ok", "full", (string?)null),
            1 => ("partial", "partial", "storage_sources_partial"),
            _ => ("unavailable", "none", "storage_sources_unavailable")
        };
        return HardwareCollectorResult.Create("monitoring", "storage", "Windows Storage/smartctl", observedAt,
            (long)Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds, status, completeness, new
            {
                Devices = (windows ?? []).Concat(smartctl ?? []).ToList(),
                Reads = new { WindowsStorage = windows is not null, Smartctl = smartctl is not null }
            }, errorCode);
    }

    /// <summary>
    /// Cancellation is rethrown so that CollectStorage stops; any other failure is logged and
    /// reported as null.
    /// </summary>
    private static IReadOnlyList<StorageReading>? TryRead(string source, Func<IReadOnlyList<StorageReading>> read)
    {
        try
        {
            return read();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            TechnicalLog.Write($"{source} storage collection failed.", exception);
            return null;
        }
    }

    /// <summary>
    /// No GLPI inventory reaches this agent, so discovery runs without the GLPI monitor fallback.
    /// </summary>
    private HardwareCollectorResult CollectMonitors()
    {
        var stopwatch = Stopwatch.GetTimestamp();
        var observedAt = DateTimeOffset.UtcNow;
        var components = monitorCollector.Collect("{}");
        // Finding no monitors gives a partial result rather than an error, with code
        // monitors_not_found.
        var found = components.Count > 0;
        return HardwareCollectorResult.Create("inventory", "monitors", "WMI/PnP", observedAt,
            (long)Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds, found ? "ok" : "partial",
            found ? "full" : "partial", new { Components = components }, found ? null : "monitors_not_found");
    }
}
