/*
 * Immutable record of the agent's settings; IsConfigured needs a portal URL that PortalAddress
 * accepts and a non-blank username and device id.
 */
namespace ObvoTro.AutonomicMonitoring;

public sealed record AgentConfiguration(
    string PortalUrl,
    string Username,
    string? DisplayName,
    string? OrganizationName,
    string DeviceId,
    int MonitoringIntervalMinutes,
    int InventoryIntervalHours,
    DateTimeOffset? LastAuthenticatedAt)
{
    public bool IsConfigured =>
        PortalAddress.TryNormalize(PortalUrl, out _) &&
        !string.IsNullOrWhiteSpace(Username) &&
        !string.IsNullOrWhiteSpace(DeviceId);

    /// <summary>
    /// This is a property, so each access builds a new record with a new random device id; its
    /// empty portal URL means it is never configured.
    /// </summary>
    public static AgentConfiguration Empty => new(
        PortalUrl: string.Empty,
        Username: string.Empty,
        DisplayName: null,
        OrganizationName: null,
        DeviceId: $"autonomic-{Guid.NewGuid():N}",
        MonitoringIntervalMinutes: AgentConstants.DefaultMonitoringIntervalMinutes,
        InventoryIntervalHours: AgentConstants.DefaultInventoryIntervalHours,
        LastAuthenticatedAt: null);
}
