/*
 * Builds a deduplicated list of monitor inventory components by merging three Windows sources: WMI
 * connection parameters, WMI monitor identity data with registry EDID bytes, and Plug and Play
 * monitor devices. Collect runs the three reads, then BuildComponents merges them by normalized
 * DISPLAY instance path into MonitorCandidate accumulators. Records parsed from the glpiJson
 * document only fill gaps or replace weaker values for candidates they match by serial or EDID;
 * they never add monitors. Each result gets an identifier hashed from a unique serial or, failing
 * that, the instance path, so the same inputs give the same identifier.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ObvoTro.HardwareMonitoring.Service;

internal sealed partial class MonitorDiscoveryCollector
{
    public IReadOnlyList<InventoryComponent> Collect(string glpiJson)
    {
        try
        {
            var connections = ReadConnections();
            var ids = ReadIds();
            var pnp = ReadPnpMonitors();
            var result = BuildComponents(connections, ids, pnp, ReadGlpiMonitors(glpiJson));
            TechnicalLog.Write(
                $"Monitor discovery: connection={connections.Count}, id={ids.Count}, " +
                $"pnp={pnp.Count}, final={result.Count}.", null);
            return result;
        }
        catch (Exception exception)
        {
            TechnicalLog.Write("Dedicated monitor discovery failed; GLPI monitor fallback will be used.", exception);
            return Array.Empty<InventoryComponent>();
        }
    }

    internal static IReadOnlyList<InventoryComponent> BuildComponents(
        IReadOnlyList<MonitorConnectionRecord> connections,
        IReadOnlyList<MonitorIdRecord> ids,
        IReadOnlyList<MonitorPnpRecord> pnp,
        IReadOnlyList<GlpiMonitorRecord>? glpi = null)
    {
        // Keys are normalized instance paths compared case-insensitively, so the same monitor
        // reported by different sources with different casing merges into one candidate.
        var candidates = new Dictionary<string, MonitorCandidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in connections.Where(item => item.Active))
        {
            var instance = NormalizeInstance(item.InstanceName);
            if (instance is not null) candidates.TryAdd(instance, new MonitorCandidate(instance));
        }
        // Present PnP devices can add candidates not seen as active connections; their name and
        // manufacturer go into separate Pnp fields so the WMI identity values win later.
        foreach (var item in pnp.Where(item => item.IsPresent))
        {
            var instance = NormalizeInstance(item.InstanceName);
            if (instance is null) continue;
            var candidate = GetOrAdd(candidates, instance);
            candidate.PnpName = Clean(item.Name);
            candidate.PnpManufacturer = CleanStandardManufacturer(item.Manufacturer);
        }
        // Identity records only enrich candidates already created above; an active ID row with no
        // matching connection or PnP device is ignored. A later duplicate row for the same
        // instance overwrites earlier values.
        foreach (var item in ids.Where(item => item.Active))
        {
            var instance = NormalizeInstance(item.InstanceName);
            if (instance is null || !candidates.TryGetValue(instance, out var candidate)) continue;
            candidate.Name = Clean(item.FriendlyName);
            candidate.Manufacturer = Clean(item.Manufacturer);
            candidate.ProductCode = Clean(item.ProductCode);
            candidate.Serial = Clean(item.Serial);
            candidate.Description = Clean(item.Description);
            candidate.EdidBase64 = CleanBase64(item.EdidBase64);
        }

        var glpiRecords = glpi ?? Array.Empty<GlpiMonitorRecord>();
        // For a matched record: a longer name or description wins, a non-blank manufacturer
        // replaces the current one, the first meaningful serial among local, serial and alternate
        // serial is kept, and EDID is only filled when missing.
        foreach (var candidate in candidates.Values)
        {
            var fallback = MatchGlpi(candidate, glpiRecords);
            if (fallback is null) continue;
            candidate.Name = Prefer(candidate.Name, fallback.Name);
            candidate.Manufacturer = PreferManufacturer(candidate.Manufacturer, fallback.Manufacturer);
            candidate.Description = Prefer(candidate.Description, fallback.Description);
            candidate.Serial = PreferMeaningfulSerial(candidate.Serial, fallback.Serial, fallback.AlternateSerial);
            candidate.EdidBase64 ??= CleanBase64(fallback.EdidBase64);
        }

        // Counts normalized serials across candidates so a serial shared by two monitors (for
        // example two both reporting 12345) is not used as an identity key.
        var serialCounts = candidates.Values
            .Select(candidate => NormalizeSerial(candidate.Serial))
            .Where(serial => serial is not null)
            .Select(serial => serial!)
            .GroupBy(serial => serial, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        return candidates.Values.OrderBy(candidate => candidate.InstanceName, StringComparer.OrdinalIgnoreCase).Select(candidate =>
        {
            var serial = NormalizeSerial(candidate.Serial);
            // The lookup cannot miss: serial is computed with the same NormalizeSerial as the
            // dictionary keys and is non-null here.
            var stableKey = serial is not null && serialCounts[serial] == 1
                ? "serial:" + serial
                : "pnp:" + candidate.InstanceName.ToUpperInvariant();
            // SHA-256 of the prefixed key as uppercase hex, truncated to the first 20 characters
            // (80 bits) and lowercased.
            var displayId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("monitor|" + stableKey)))[..20].ToLowerInvariant();
            // Name falls back from the WMI friendly name to the PnP name, then to the generic
            // label, with the product code appended when one exists.
            var name = candidate.Name ?? candidate.PnpName ??
                (candidate.ProductCode is null ? "Монитор" : "Монитор " + candidate.ProductCode);
            var manufacturer = candidate.Manufacturer ?? candidate.PnpManufacturer;
            // When the description equals the name ignoring case, only one copy appears in the
            // details text.
            var details = JoinDistinct(name, candidate.Description);
            return new InventoryComponent("monitor:" + displayId, "monitor", name, manufacturer, details, null);
        }).ToArray();
    }

    /// <summary>
    /// Each WMI query result collection and searcher is disposed after the list is materialized.
    /// </summary>
    private static List<MonitorConnectionRecord> ReadConnections()
    {
        using var searcher = new ManagementObjectSearcher("root\\wmi",
            "SELECT Active, InstanceName FROM WmiMonitorConnectionParams");
        using var results = searcher.Get();
        return results.Cast<ManagementObject>().Select(item => new MonitorConnectionRecord(
            ReadBool(item["Active"]), item["InstanceName"]?.ToString())).ToList();
    }

    private static List<MonitorIdRecord> ReadIds()
    {
        using var searcher = new ManagementObjectSearcher("root\\wmi",
            "SELECT Active, InstanceName, ManufacturerName, ProductCodeID, SerialNumberID, " +
            "UserFriendlyName, WeekOfManufacture, YearOfManufacture FROM WmiMonitorID");
        using var results = searcher.Get();
        var output = new List<MonitorIdRecord>();
        foreach (var item in results.Cast<ManagementObject>())
        {
            // Manufacture date text is produced only when both week and year are positive, for
            // example week 12 and year 2020 give 12/2020.
            var week = ReadInt(item["WeekOfManufacture"]);
            var year = ReadInt(item["YearOfManufacture"]);
            output.Add(new MonitorIdRecord(
                ReadBool(item["Active"]), item["InstanceName"]?.ToString(),
                DecodeCharacters(item["ManufacturerName"]), DecodeCharacters(item["ProductCodeID"]),
                DecodeCharacters(item["SerialNumberID"]), DecodeCharacters(item["UserFriendlyName"]),
                week > 0 && year > 0 ? $"{week}/{year}" : null,
                ReadRegistryEdidBase64(item["InstanceName"]?.ToString())));
        }
        return output;
    }

    /// <summary>
    /// A PnP monitor counts as present only when its Status is OK and ConfigManagerErrorCode is 0;
    /// a missing error code reads as 0.
    /// </summary>
    private static List<MonitorPnpRecord> ReadPnpMonitors()
    {
        using var searcher = new ManagementObjectSearcher("root\\cimv2",
            "SELECT Name, Manufacturer, PNPDeviceID, Status, ConfigManagerErrorCode " +
            "FROM Win32_PnPEntity WHERE PNPClass='Monitor'");
        using var results = searcher.Get();
        return results.Cast<ManagementObject>().Select(item => new MonitorPnpRecord(
            item["PNPDeviceID"]?.ToString(), item["Name"]?.ToString(),
            item["Manufacturer"]?.ToString(),
            string.Equals(item["Status"]?.ToString(), "OK", StringComparison.OrdinalIgnoreCase) &&
            ReadInt(item["ConfigManagerErrorCode"]) == 0)).ToList();
    }

    /// <summary>
    /// Looks in the Device Parameters key under the Enum entry named by the normalized instance
    /// path, preferring EDID_OVERRIDE over EDID; a missing key or empty value yields null.
    /// </summary>
    private static string? ReadRegistryEdidBase64(string? instanceName)
    {
        var normalized = NormalizeInstance(instanceName);
        if (normalized is null) return null;
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Enum\" + normalized + @"\Device Parameters");
        var bytes = key?.GetValue("EDID_OVERRIDE") as byte[] ?? key?.GetValue("EDID") as byte[];
        return bytes is { Length: > 0 } ? Convert.ToBase64String(bytes) : null;
    }

    /// <summary>
    /// Expects an object with content.monitors as an array; any other shape, non-object array items
    /// and malformed JSON give an empty result. The caption property is preferred over name.
    /// </summary>
    internal static IReadOnlyList<GlpiMonitorRecord> ReadGlpiMonitors(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("content", out var content) ||
                !content.TryGetProperty("monitors", out var monitors) ||
                monitors.ValueKind != JsonValueKind.Array)
                return Array.Empty<GlpiMonitorRecord>();
            return monitors.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object)
                .Select(item => new GlpiMonitorRecord(
                    First(item, "caption", "name"), First(item, "manufacturer"),
                    First(item, "description"), First(item, "serial"),
                    First(item, "altserial"), First(item, "base64"))).ToArray();
        }
        catch (JsonException)
        {
            return Array.Empty<GlpiMonitorRecord>();
        }
    }

    /// <summary>
    /// A serial match, on either serial or alternate serial, is used only when exactly one record
    /// matches; zero or several matches fall through to an exact ordinal EDID comparison, which
    /// takes the first hit.
    /// </summary>
    private static GlpiMonitorRecord? MatchGlpi(MonitorCandidate candidate, IReadOnlyList<GlpiMonitorRecord> glpi)
    {
        var serial = NormalizeSerial(candidate.Serial);
        if (serial is not null)
        {
            var matches = glpi.Where(item =>
                string.Equals(NormalizeSerial(item.Serial), serial, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(NormalizeSerial(item.AlternateSerial), serial, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length == 1) return matches[0];
        }
        var edid = CleanBase64(candidate.EdidBase64);
        return edid is null ? null : glpi.FirstOrDefault(item =>
            string.Equals(CleanBase64(item.EdidBase64), edid, StringComparison.Ordinal));
    }

    private static MonitorCandidate GetOrAdd(IDictionary<string, MonitorCandidate> candidates, string instance)
    {
        if (!candidates.TryGetValue(instance, out var candidate))
        {
            candidate = new MonitorCandidate(instance);
            candidates[instance] = candidate;
        }
        return candidate;
    }

    /// <summary>
    /// Returns null unless the path starts with DISPLAY\ after slashes become backslashes, then
    /// strips a trailing underscore-and-digits suffix: DISPLAY\ABC1234\5&amp;1a&amp;0&amp;UID4352_0
    /// becomes DISPLAY\ABC1234\5&amp;1a&amp;0&amp;UID4352.
    /// </summary>
    internal static string? NormalizeInstance(string? value)
    {
        var clean = Clean(value)?.Replace('/', '\\');
        if (clean is null || !clean.StartsWith(@"DISPLAY\", StringComparison.OrdinalIgnoreCase)) return null;
        return WmiSuffix().Replace(clean, string.Empty);
    }

    /// <summary>
    /// Keeps only letters and digits and uppercases them, so sn-00 12 becomes SN0012; empty,
    /// all-zero (such as 0000-0000), UNKNOWN and DEFAULT values become null.
    /// </summary>
    private static string? NormalizeSerial(string? value)
    {
        var clean = Clean(value);
        if (clean is null) return null;
        var normalized = new string(clean.Where(char.IsLetterOrDigit).ToArray());
        return normalized.Length == 0 || normalized.All(character => character == '0') ||
            normalized.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase)
            ? null : normalized.ToUpperInvariant();
    }

    private static string? PreferMeaningfulSerial(params string?[] values) =>
        values.Select(NormalizeSerial).FirstOrDefault(value => value is not null);

    /// <summary>
    /// WMI monitor strings arrive as arrays of numeric character codes; decoding stops at the first
    /// zero code.
    /// </summary>
    private static string? DecodeCharacters(object? value)
    {
        if (value is not Array array) return null;
        var characters = array.Cast<object>().Select(item => Convert.ToUInt16(item))
            .TakeWhile(item => item != 0).Select(item => (char)item).ToArray();
        return Clean(new string(characters));
    }

    /// <summary>
    /// Anything other than a boxed true, including null, reads as false.
    /// </summary>
    private static bool ReadBool(object? value) => value is bool result && result;
    private static int ReadInt(object? value) => value is null ? 0 : Convert.ToInt32(value);

    /// <summary>
    /// Trims, drops control characters and caps the length at 256 characters; null or whitespace
    /// input gives null.
    /// </summary>
    private static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var cleaned = new string(value.Trim().Where(character => !char.IsControl(character)).ToArray());
        return cleaned.Length <= 256 ? cleaned : cleaned[..256];
    }

    /// <summary>
    /// Removes all whitespace but does not check Base64 validity; values over 2048 characters are
    /// rejected as null.
    /// </summary>
    private static string? CleanBase64(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var cleaned = new string(value.Where(character => !char.IsWhiteSpace(character)).ToArray());
        return cleaned.Length is > 0 and <= 2048 ? cleaned : null;
    }

    /// <summary>
    /// Manufacturer text containing Standard monitor describes the generic driver rather than the
    /// device, so it is discarded.
    /// </summary>
    private static string? CleanStandardManufacturer(string? value) =>
        value?.Contains("Standard monitor", StringComparison.OrdinalIgnoreCase) == true ? null : Clean(value);
    /// <summary>
    /// The current value is kept unless the candidate is non-blank and either the current value is
    /// blank or the candidate is strictly longer: current P24 and candidate P24 Monitor give P24
    /// Monitor.
    /// </summary>
    private static string? Prefer(string? current, string? candidate) => string.IsNullOrWhiteSpace(candidate) ||
        !string.IsNullOrWhiteSpace(current) && candidate.Length <= current.Length ? current : candidate;
    private static string? PreferManufacturer(string? current, string? candidate) => string.IsNullOrWhiteSpace(candidate) ? current : candidate;
    private static string? JoinDistinct(params string?[] values) =>
        string.Join(" · ", values.Select(Clean).Where(value => value is not null).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first listed property holding a string that is non-blank after Clean; non-string
    /// values are skipped.
    /// </summary>
    private static string? First(JsonElement element, params string[] properties) =>
        properties.Select(property => element.TryGetProperty(property, out var value) &&
            value.ValueKind == JsonValueKind.String ? Clean(value.GetString()) : null).FirstOrDefault(value => value is not null);

    [GeneratedRegex("_\\d+$", RegexOptions.CultureInvariant)]
    private static partial Regex WmiSuffix();

    /// <summary>
    /// Mutable accumulator for one instance path, filled in stages by BuildComponents.
    /// </summary>
    private sealed class MonitorCandidate(string instanceName)
    {
        public string InstanceName { get; } = instanceName;
        public string? Name { get; set; }
        public string? Manufacturer { get; set; }
        public string? ProductCode { get; set; }
        public string? Serial { get; set; }
        public string? Description { get; set; }
        public string? EdidBase64 { get; set; }
        public string? PnpName { get; set; }
        public string? PnpManufacturer { get; set; }
    }
}
