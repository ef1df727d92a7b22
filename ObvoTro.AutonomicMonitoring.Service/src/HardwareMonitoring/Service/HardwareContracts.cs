/*
 * Immutable records carrying one hardware capture: a snapshot of temperature range, throttle
 * state, status and timing, holding per-device reading lists.
 */
namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// Nullable temperatures let a value be absent instead of zero.
/// </summary>
internal sealed record HardwareSnapshot(
    DateTimeOffset CapturedAt,
    double? TemperatureAverageCelsius,
    double? TemperatureMinimumCelsius,
    double? TemperatureMaximumCelsius,
    string Source,
    bool ThrottleSupported,
    bool ThrottleActive,
    bool ThrottleObserved,
    string ThrottleReason,
    string Status,
    string ServiceStatus,
    string ServiceVersion,
    long CollectionDurationMilliseconds,
    IReadOnlyList<GpuReading> GpuAdapters,
    double? ChipsetTemperatureCelsius,
    string ChipsetTemperatureSource,
    IReadOnlyList<FanReading> Fans,
    IReadOnlyList<StorageReading> StorageDevices
);

/// <summary>
/// An adapter can be listed without a temperature.
/// </summary>
internal sealed record GpuReading(
    string Id,
    string Name,
    string Vendor,
    double? TemperatureCelsius,
    string Source,
    string Status
);

/// <summary>
/// A fan can be listed without a measured speed.
/// </summary>
internal sealed record FanReading(
    string Id,
    string Name,
    int? RevolutionsPerMinute,
    string Source,
    string Status
);
