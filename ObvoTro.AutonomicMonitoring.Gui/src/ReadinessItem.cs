/*
 * Immutable record pairing a readiness check's name, status and details with a Blocking flag.
 */
namespace ObvoTro.AutonomicMonitoring.Gui;

internal sealed record ReadinessItem(string Name, string Status, string Details, bool Blocking);
