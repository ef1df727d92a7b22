/*
 * Holds one outbox entry: a file path and its JSON package.
 */
using System.Text.Json;

namespace ObvoTro.AutonomicMonitoring.Service;

internal sealed record OutboxItem(string Path, JsonElement Package);
