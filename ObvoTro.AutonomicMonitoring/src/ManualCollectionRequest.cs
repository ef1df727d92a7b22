/*
 * Records one manual collection request: its id, kind and time.
 */
namespace ObvoTro.AutonomicMonitoring;

public sealed record ManualCollectionRequest(
    Guid RequestId,
    ManualCollectionKind Kind,
    DateTimeOffset RequestedAt);
