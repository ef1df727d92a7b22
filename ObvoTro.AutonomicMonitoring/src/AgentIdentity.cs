/*
 * Carries the portal user's id, login and optional names.
 */
namespace ObvoTro.AutonomicMonitoring;

public sealed record AgentIdentity(
    long UserId,
    string Username,
    string? DisplayName,
    string? OrganizationName);
