/*
 * Holds the agent's runtime status in memory and saves each change as indented JSON to the runtime
 * status file. Callers pass a function that maps the current status to the next one.
 */
using System.Text.Json;

namespace ObvoTro.AutonomicMonitoring.Service;

internal sealed class AgentRuntimeStatusStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly object _sync = new();
    /// <summary>
    /// This initial status exists only in memory until the first update, and the version falls back
    /// to unknown when the assembly has none.
    /// </summary>
    private AgentRuntimeStatus _status = new(
        "starting",
        null,
        null,
        null,
        null,
        0,
        typeof(AgentRuntimeStatusStore).Assembly.GetName().Version?.ToString() ?? "unknown",
        null,
        null,
        null,
        null,
        null);

    public void Update(Func<AgentRuntimeStatus, AgentRuntimeStatus> update)
    {
        lock (_sync)
        {
            // The lock makes each read-modify-write atomic, and the timestamp set here overrides
            // any UpdatedAt the callback returned.
            _status = update(_status) with { UpdatedAt = DateTimeOffset.UtcNow };
            Directory.CreateDirectory(AgentConstants.DataDirectory);
            var tempPath = AgentConstants.RuntimeStatusFilePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(_status, JsonOptions));
            // Writing a temp file and then replacing the target avoids rewriting the status file
            // in place.
            File.Move(tempPath, AgentConstants.RuntimeStatusFilePath, true);
        }
    }
}

internal sealed record AgentRuntimeStatus(
    string State,
    DateTimeOffset? UpdatedAt,
    DateTimeOffset? LastCollectionAt,
    DateTimeOffset? LastSuccessfulConnectionAt,
    string? LastError,
    int QueuedPackages,
    string ServiceVersion,
    string? ManualOperation,
    string? ManualState,
    string? ManualMessage,
    DateTimeOffset? ManualUpdatedAt,
    string? ManualPackagePath);
