namespace ObvoTro.AutonomicMonitoring.Contracts;

/// <summary>
/// Throttle state of one collection pass, as AgentSnapshot carries it.
/// </summary>
internal sealed record ThermalReading;
