namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// Represents a monitor device as reported by Plug and Play (PnP) for GLPI export.
/// Encapsulates information about the monitor device instance, including its instance name,
/// friendly name, manufacturer, and presence status.
/// </summary>
/// <remarks>
/// The <c>MonitorPnpRecord</c> class is designed to hold PnP-derived data about a monitor device,
/// which is later used to merge with EDID or WMI monitor entries into the final <see cref="MonitorIdRecord"/>.
/// </remarks>
internal sealed record MonitorPnpRecord(
    string InstanceName,
    string Name, // This is the *PnP Friendly Name*, e.g., "DJCP6", "L26P2350(2)"
    string Manufacturer,
    bool IsPresent
);
