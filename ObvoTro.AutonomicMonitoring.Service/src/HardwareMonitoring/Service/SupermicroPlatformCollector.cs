using System.Diagnostics;
using System.Text.Json;
using ObvoTro.AutonomicMonitoring.Common;

namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// Supermicro platform readings: SuperDoctor 5 sensors and StorCLI controllers, each tool's JSON
/// kept after RawJsonSanitizer.
/// </summary>
internal sealed class SupermicroPlatformCollector
{
    /// <summary>
    /// Each tool run gets its own 120-second limit, and the two runs happen one after the other, so
    /// one collection can wait roughly 240 seconds.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);

    public Task<HardwareCollectorResult> CollectAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var stopwatch = Stopwatch.GetTimestamp();
            var observedAt = DateTimeOffset.UtcNow;
            var superDoctor = ReadTool("sdc", "-j");
            // The token is not passed to ToolRunner, so cancellation takes effect only between the
            // two tool runs, never during one.
            cancellationToken.ThrowIfCancellationRequested();
            var storCli = ReadTool("storcli64", "/call show all J");
            // One success out of two gives "partial", and none gives "unavailable". The per-tool
            // error codes stay in the payload.
            var succeeded = (superDoctor.Succeeded ? 1 : 0) + (storCli.Succeeded ? 1 : 0);
            var (status, completeness, errorCode) = succeeded switch
            {
                2 => ("ok", "full", (string?)null),
                1 => ("partial", "partial", "supermicro_tools_partial"),
                _ => ("unavailable", "none", "supermicro_tools_unavailable")
            };
            return HardwareCollectorResult.Create("monitoring", "supermicro", "SuperDoctor 5/StorCLI", observedAt,
                (long)Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds, status, completeness,
                new { SuperDoctor = superDoctor, StorCli = storCli }, errorCode);
        }, cancellationToken);
    }

    private static SupermicroToolRead ReadTool(string fileName, string arguments)
    {
        var run = ToolRunner.Run(fileName, arguments, Timeout);
        if (!run.Found || run.TimedOut)
        {
            TechnicalLog.Write($"{fileName} {(run.Found ? "timed out" : "not found")}. {run.Error}".Trim());
            // A tool that is missing and a tool that timed out get different error codes, and
            // neither keeps any output.
            return new SupermicroToolRead(false, run.ExitCode, null, run.Found ? "timeout" : "not_found");
        }

        try
        {
            // A nonzero exit still keeps the sanitized output but marks the read failed. Output
            // that is not JSON makes Sanitize throw, which is caught below.
            return new SupermicroToolRead(run.ExitCode == 0, run.ExitCode, RawJsonSanitizer.Sanitize(run.Output),
                run.ExitCode == 0 ? null : "exit_code");
        }
        catch (JsonException exception)
        {
            TechnicalLog.Write($"{fileName} returned output that is not JSON.", exception);
            return new SupermicroToolRead(false, run.ExitCode, null, "invalid_json");
        }
    }
}

internal sealed record SupermicroToolRead(bool Succeeded, int? ExitCode, JsonElement? Output, string? ErrorCode);
