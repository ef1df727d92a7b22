/*
 * Immutable row for one WMI monitor connection entry and whether it is active.
 */
namespace ObvoTro.HardwareMonitoring.Service;

internal sealed record MonitorConnectionRecord(bool Active, string? InstanceName);
