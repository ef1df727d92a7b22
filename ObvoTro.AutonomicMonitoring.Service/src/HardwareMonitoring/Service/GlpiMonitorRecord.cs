namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// Represents a monitor record for GLPI export, containing details about the monitor's properties
/// such as name, manufacturer, description, serial numbers, and EDID data encoded in Base64.
/// </summary>
/// <remarks>
/// This record is used to encapsulate monitor information for integration with GLPI.
/// The <c>AlternateSerial</c> is derived from EDID data if available, otherwise falls back to the WMI serial.
/// The <c>EdidBase64</c> contains the raw EDID blob encoded in Base64 format.
/// </remarks>
internal sealed record GlpiMonitorRecord(
    string Name,
    string Manufacturer,
    string Description,
    string Serial,            // This will be from WMI's UserFriendlyName
    string AlternateSerial,   // This will be decoded from EDID
    string EdidBase64         // The raw EDID blob encoded in Base64
);
