/*
 * Runs the settings wizard only when the process has administrator rights; otherwise it relaunches
 * its own executable through the shell with the "runas" verb and exits. In the elevated instance
 * it runs the main form, and if that throws, it appends the exception to a log in the agent data
 * directory before showing the error.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace ObvoTro.AutonomicMonitoring.Gui;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // The identity is disposed when Main ends, after the role check and any form run.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            try
            {
                var processPath = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(processPath))
                    throw new InvalidOperationException("Не удалось определить путь к мастеру настроек.");

                // The non-elevated instance does not wait for the elevated copy; it returns
                // immediately after starting it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = processPath,
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppContext.BaseDirectory,
                });
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                // Native error 1223 means the user declined the elevation prompt, so this is
                // reported as information rather than as an error.
                MessageBox.Show("Запуск отменён. Для настройки агента требуются права администратора.", AgentConstants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show("Не удалось запросить права администратора: " + exception.Message, AgentConstants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // This instance never shows the main form, whether or not the relaunch succeeded.
            return;
        }

        try
        {
            Application.Run(new MainForm());
        }
        catch (Exception exception)
        {
            try
            {
                Directory.CreateDirectory(AgentConstants.DataDirectory);
                // Each failure appends one line with a round-trip timestamp, and the log is never
                // truncated here.
                File.AppendAllText(Path.Combine(AgentConstants.DataDirectory, "gui-error.log"), $"[{DateTimeOffset.Now:O}] {exception}\r\n");
            }
            catch
            {
                // Ignore logging failures.
            }

            MessageBox.Show("Мастер настроек завершился с ошибкой: " + exception.Message, AgentConstants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
