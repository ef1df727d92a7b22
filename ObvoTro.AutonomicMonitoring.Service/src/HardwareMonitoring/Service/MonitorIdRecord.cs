namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// Represents a monitor identification record containing hardware and display information collected via WMI.
/// </summary>
/// <remarks>
/// The <c>MonitorIdRecord</c> class encapsulates data obtained from scanning monitor devices,
/// including active status, instance name, manufacturer, product code, serial number, friendly name,
/// description, and optionally the EDID data encoded in Base64 format.
/// This record is typically used to aggregate monitor information retrieved from different sources.
/// </remarks>
internal sealed record MonitorIdRecord(
    bool Active,
    string InstanceName,
    string Manufacturer,
    string ProductCode, // Will be "0000" for DesktopMonitor
    string Serial,
    string FriendlyName,
    string Description,
    string? EdidBase64 = null
);
