// Stand-in for System.ServiceProcess.ServiceController under Mono, whose own ServiceController
// throws NotImplementedException. It controls the agent as a plain process: Start runs the command
// in the OBVOTRO_SERVICE_COMMAND environment variable and keeps its pid in a file, Status is
// Running while that process lives, Stop sends it SIGTERM and waits for it to end.
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7
}

public sealed class ServiceController : IDisposable
{
    public const string CommandVariable = "OBVOTRO_SERVICE_COMMAND";
    private readonly string _pidFile;

    public ServiceController(string name) => _pidFile = Path.Combine(Path.GetTempPath(), name + ".pid");

    public ServiceControllerStatus Status => FindProcess() is null ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;

    public void Refresh()
    {
    }

    public void Start()
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(CommandVariable)))
        {
            throw new InvalidOperationException($"Не задана команда запуска службы ({CommandVariable}).");
        }

        // exec makes the service itself the process whose pid is kept.
        using var process = Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"eval exec \\\"${CommandVariable}\\\"\"")
        {
            UseShellExecute = false
        })!;
        File.WriteAllText(_pidFile, process.Id.ToString());
    }

    public void Stop()
    {
        using var process = FindProcess();
        if (process is null) return;
        using (var kill = Process.Start("kill", "-TERM " + process.Id)!)
        {
            kill.WaitForExit();
        }

        process.WaitForExit(30_000);
        File.Delete(_pidFile);
    }

    public void Dispose()
    {
    }

    private Process? FindProcess()
    {
        try
        {
            var process = Process.GetProcessById(int.Parse(File.ReadAllText(_pidFile).Trim()));
            if (!process.HasExited) return process;
            process.Dispose();
        }
        catch (Exception exception) when (exception is IOException or FormatException or ArgumentException or InvalidOperationException)
        {
            // No pid file, or its process is gone.
        }

        return null;
    }
}
