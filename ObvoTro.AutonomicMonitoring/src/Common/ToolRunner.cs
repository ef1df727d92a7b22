using System.ComponentModel;
using System.Diagnostics;

namespace ObvoTro.AutonomicMonitoring.Common;

/// <summary>
/// Outcome of one external tool run; Found is false when the tool could not be started at all.
/// </summary>
public sealed record ToolRunResult(bool Found, int? ExitCode, string Output, string Error, bool TimedOut);

/// <summary>
/// Starts a vendor tool (SuperDoctor, StorCLI, smartctl) with a timeout and collects its output.
/// </summary>
public static class ToolRunner
{
    public static ToolRunResult Run(string fileName, string arguments, TimeSpan timeout)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        try
        {
            process.Start();
        }
        catch (Win32Exception exception)
        {
            return new ToolRunResult(false, null, string.Empty, exception.Message, false);
        }

        // Both streams are drained while waiting so a chatty tool cannot block on a full pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        {
            try { process.Kill(); } catch (InvalidOperationException) { /* It exited meanwhile. */ }
            process.WaitForExit();
            return new ToolRunResult(true, null, output.Result, error.Result, true);
        }

        process.WaitForExit();
        return new ToolRunResult(true, process.ExitCode, output.Result, error.Result, false);
    }
}
