/*
 * Takes a snapshot of Microsoft Defender health and packs it into one HardwareCollectorResult.
 * CollectAsync runs three reads one after another on a thread-pool task: Defender status over WMI,
 * antivirus product entries from Security Center over WMI, and recent events from the Defender
 * operational log. Each read catches and logs its own failures and returns whatever it gathered
 * along with a Succeeded flag. DetermineCollectionState turns the three flags into a status, a
 * completeness and an error code. Of the three reads, only the event read lets an exception out,
 * and only for cancellation.
 */
using System.Management;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;

namespace ObvoTro.HardwareMonitoring.Service;

internal sealed class WindowsDefenderCollector
{
    private const string OperationalLog = "Microsoft-Windows-Windows Defender/Operational";
    /// <summary>
    /// These IDs build the XPath filter in ReadEvents and are checked again for each record it
    /// returns.
    /// </summary>
    private static readonly HashSet<int> RelevantEventIds = [
        1116, 1117, 1118, 1119, 1123, 1127, 5000, 5001, 5010, 5012, 5013];

    public Task<HardwareCollectorResult> CollectAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            long stopwatch = Stopwatch.GetTimestamp();
            DateTimeOffset observedUtc = DateTimeOffset.UtcNow;
            DefenderStatusRead status = ReadDefenderStatus();
            SecurityCenterRead products = ReadSecurityCenter();
            DefenderEventsRead events = ReadEvents(cancellationToken);
            DefenderCollectionState state = DetermineCollectionState(status.Succeeded, products.Succeeded, events.Succeeded);
            // The elapsed time is cut down to whole milliseconds. EventCursor holds the highest
            // RecordId among the kept events, or null when none were kept.
            return HardwareCollectorResult.Create("monitoring", "windows-defender", "Microsoft Defender/Windows Security Center", observedUtc, (long)Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds, state.Status, state.Completeness, new
            {
                MpComputerStatus = status.Values,
                SecurityCenter = new { Products = products.Products },
                Events = events.Events,
                EventCursor = events.Events.Count == 0 ? null : new { MaximumObservedRecordId = events.Events.Max(x => x.RecordId) },
                Reads = new { DefenderStatus = status.Succeeded, SecurityCenter = products.Succeeded, EventLog = events.Succeeded }
            }, state.ErrorCode);
        }, cancellationToken);
    }

    /// <summary>
    /// If both status sources fail, the result is defender_status_unavailable even when the event
    /// log was read. Any other single failure gives defender_sources_partial. For example, (true,
    /// false, true) returns "partial", "partial", "defender_sources_partial", and only (true, true,
    /// true) gives "ok" and "full".
    /// </summary>
    internal static DefenderCollectionState DetermineCollectionState(
        bool defenderStatusSucceeded,
        bool securityCenterSucceeded,
        bool eventLogSucceeded)
    {
        bool statusAvailable = defenderStatusSucceeded || securityCenterSucceeded;
        if (!statusAvailable)
        {
            return new DefenderCollectionState("partial", "partial", "defender_status_unavailable");
        }

        if (!defenderStatusSucceeded || !securityCenterSucceeded || !eventLogSucceeded)
        {
            return new DefenderCollectionState("partial", "partial", "defender_sources_partial");
        }

        return new DefenderCollectionState("ok", "full", null);
    }

    private static DefenderStatusRead ReadDefenderStatus()
    {
        Dictionary<string, object?> values = new(StringComparer.Ordinal);
        try
        {
            ManagementScope scope = new("root\\Microsoft\\Windows\\Defender");
            ObjectQuery query = new("SELECT AMRunningMode,AntivirusEnabled,RealTimeProtectionEnabled,BehaviorMonitorEnabled,IoavProtectionEnabled,NISEnabled,AntivirusSignatureLastUpdated,AntivirusSignatureAge,QuickScanAge,FullScanAge FROM MSFT_MpComputerStatus");
            using ManagementObjectSearcher searcher = new(scope, query);
            // Only the first returned instance is read, because the loop breaks after it.
            foreach (ManagementObject item in searcher.Get())
            {
                using (item)
                {
                    foreach (string name in new[] { "AMRunningMode", "AntivirusEnabled", "RealTimeProtectionEnabled", "BehaviorMonitorEnabled", "IoavProtectionEnabled", "NISEnabled", "AntivirusSignatureLastUpdated", "AntivirusSignatureAge", "QuickScanAge", "FullScanAge" })
                    {
                        // WMI hands a CIM datetime over as a DMTF string; it is parsed here so
                        // Normalize exports it as a UTC value.
                        values[ToCamelCase(name)] = Normalize(item.Properties[name].Type == CimType.DateTime && item[name] is string dmtf ? ManagementDateTimeConverter.ToDateTime(dmtf) : item[name]);
                    }
                    break;
                }
            }

            // A query that returns no instance still counts as a success, with an empty
            // dictionary.
            return new DefenderStatusRead(values, true);
        }
        catch (Exception exception)
        {
            TechnicalLog.Write("Microsoft Defender status collection failed.", exception);
        }

        // After a failure, values may still hold the properties that were set before the
        // exception.
        return new DefenderStatusRead(values, false);
    }

    private static SecurityCenterRead ReadSecurityCenter()
    {
        List<object> products = [];
        try
        {
            ManagementScope scope = new("root\\SecurityCenter2");
            ObjectQuery query = new("SELECT displayName,productState,timestamp FROM AntiVirusProduct");
            using ManagementObjectSearcher searcher = new(scope, query);
            foreach (ManagementObject item in searcher.Get())
            {
                using (item)
                {
                    // Unlike the status read, every returned product is added.
                    products.Add(new { DisplayName = Normalize(item["displayName"]), ProductState = Normalize(item["productState"]), Timestamp = Normalize(item["timestamp"]) });
                }
            }

            return new SecurityCenterRead(products, true);
        }
        catch (Exception exception)
        {
            TechnicalLog.Write("Windows Security Center collection failed.", exception);
        }

        return new SecurityCenterRead(products, false);
    }

    private static DefenderEventsRead ReadEvents(CancellationToken cancellationToken)
    {
        List<DefenderEventRecord> records = [];
        try
        {
            // The window starts 30 days before now. The "o" format writes the UTC time as ISO
            // 8601, which the XPath TimeCreated comparison can use.
            DateTime startUtc = DateTime.UtcNow.AddDays(-30);
            string since = startUtc.ToString("o");
            string ids = string.Join(" or ", RelevantEventIds.Select(id => $"EventID={id}"));
            // With ReverseDirection the newest events come first, so the 256-record cap keeps the
            // most recent ones.
            EventLogQuery query = new(OperationalLog, PathType.LogName, $"*[System[({ids}) and TimeCreated[@SystemTime>='{since}']]]") { ReverseDirection = true };
            using EventLogReader reader = new(query);
            while (records.Count < 256)
            {
                using EventRecord? record = reader.ReadEvent();
                if (record is null)
                {
                    break;
                }
                // Cancellation is checked after each read and surfaces as
                // OperationCanceledException. It is rethrown below so that it is not turned into a
                // partial result.
                cancellationToken.ThrowIfCancellationRequested();
                // This is a second check beside the XPath filter, so only IDs from the set are
                // kept.
                if (!RelevantEventIds.Contains(record.Id))
                {
                    continue;
                }
                // A missing RecordId is stored as 0. TimeCreated is converted to UTC before the
                // offset is built.
                records.Add(new DefenderEventRecord(record.RecordId ?? 0, record.Id, record.TimeCreated.HasValue ? new DateTimeOffset(record.TimeCreated.Value.ToUniversalTime()) : null, ReadEventData(record)));
            }

            return new DefenderEventsRead(records, true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            TechnicalLog.Write("Windows Defender event collection failed.", exception);
        }

        return new DefenderEventsRead(records, false);
    }

    private static Dictionary<string, string> ReadEventData(EventRecord record)
    {
        Dictionary<string, string> data = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Data elements are matched by local name, so the event XML namespace does not matter.
            XDocument document = XDocument.Parse(record.ToXml());
            foreach (XElement element in document.Descendants().Where(x => x.Name.LocalName == "Data"))
            {
                string? name = element.Attribute("Name")?.Value;
                // Unnamed fields and names rejected by RawJsonSanitizer are dropped.
                if (string.IsNullOrWhiteSpace(name) || RawJsonSanitizer.IsForbiddenProperty(name))
                {
                    continue;
                }
                string value = element.Value.Trim();
                // Values are cut to 2048 characters. Names are compared case-insensitively, so
                // when a name repeats, the last value wins.
                data[name] = value.Length <= 2048 ? value : value[..2048];
            }
        }
        catch
        {
            // Unstructured event fields are intentionally omitted instead of exporting raw event XML.
        }
        // If parsing fails partway, the fields added before the failure are still returned.
        return data;
    }

    /// <summary>
    /// Any DateTime becomes a UTC DateTimeOffset, and other values pass through unchanged.
    /// </summary>
    private static object? Normalize(object? value) => value is DateTime dateTime ? new DateTimeOffset(dateTime.ToUniversalTime()) : value;
    /// <summary>
    /// This expects a non-empty string and is only called with the fixed property names.
    /// </summary>
    private static string ToCamelCase(string value) => char.ToLowerInvariant(value[0]) + value[1..];
}

internal sealed record DefenderCollectionState(string Status, string Completeness, string? ErrorCode);

internal sealed record DefenderStatusRead(IReadOnlyDictionary<string, object?> Values, bool Succeeded);

internal sealed record SecurityCenterRead(IReadOnlyList<object> Products, bool Succeeded);

internal sealed record DefenderEventsRead(IReadOnlyList<DefenderEventRecord> Events, bool Succeeded);

/// <summary>
/// RecordId is 0 when the event log supplied none.
/// </summary>
internal sealed record DefenderEventRecord(long RecordId, int EventId, DateTimeOffset? TimeCreated, IReadOnlyDictionary<string, string> Data);
