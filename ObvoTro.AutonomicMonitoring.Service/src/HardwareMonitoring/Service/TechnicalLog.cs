/*
 * Appends timestamped lines to one log file under a process-wide lock and rotates the file once it
 * reaches 2 MiB. Any failure is swallowed, so callers never see logging errors.
 */
using ObvoTro.AutonomicMonitoring;
using System.Text;
namespace ObvoTro.HardwareMonitoring.Service;

static class TechnicalLog
{
    private static readonly object Sync = new();
    private const long MaximumBytes = 2 * 1024 * 1024;

    public static void Write(string message, Exception? exception = null)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(AgentConstants.DataDirectory);
                var path = AgentConstants.LogFilePath;
                // At 2 MiB or more, the current file replaces any older .previous copy. At most
                // one rotated file is kept, and the next append starts a new file.
                if (File.Exists(path) && new FileInfo(path).Length >= MaximumBytes) File.Move(path, path + ".previous", true);
                var line = $"{DateTimeOffset.Now:O} {message}";
                if (exception is not null) line += $" {exception.GetType().Name}: {exception.Message}";
                File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
            }
        }
        catch { /* Logging must never affect monitoring collection. */ }
    }
}
