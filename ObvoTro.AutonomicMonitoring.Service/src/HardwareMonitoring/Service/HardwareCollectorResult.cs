using System.Text.Json;

namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// One collector's result; Data holds the collector's readings as JSON and is null when the
/// collector produced none.
/// </summary>
internal sealed record HardwareCollectorResult(
    string Kind,
    string Collector,
    string Source,
    DateTimeOffset ObservedAt,
    long DurationMs,
    string Status,
    string Completeness,
    JsonElement? Data,
    string? ErrorCode)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static HardwareCollectorResult Create(
        string kind,
        string collector,
        string source,
        DateTimeOffset observedAt,
        long durationMs,
        string status,
        string completeness,
        object? data,
        string? errorCode) =>
        new(kind, collector, source, observedAt, durationMs, status, completeness,
            data is null ? null : JsonSerializer.SerializeToElement(data, JsonOptions), errorCode);
}
