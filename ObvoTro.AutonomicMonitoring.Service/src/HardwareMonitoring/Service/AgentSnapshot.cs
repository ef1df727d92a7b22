/*
 * Immutable record grouping one collection pass's timestamp, raw sensor JSON, agent status details
 * and storage readings.
 */
using ObvoTro.AutonomicMonitoring.Contracts;

namespace ObvoTro.HardwareMonitoring.Service;

sealed record AgentSnapshot(
    DateTimeOffset CapturedAt,
    string LibreJson,
    ThermalReading Throttle,
    string AgentStatus,
    string AgentVersion,
    long CollectionDurationMilliseconds,
    IReadOnlyList<StorageReading> StorageDevices);
