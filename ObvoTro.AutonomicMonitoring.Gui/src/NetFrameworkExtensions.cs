using System.Diagnostics;

namespace ObvoTro.AutonomicMonitoring.Gui;

/// <summary>
/// Gives .NET Framework 4.8 the newer static members the wizard calls.
/// </summary>
internal static class NetFrameworkExtensions
{
    extension(Environment)
    {
        /// <summary>
        /// The path of the executable that started this process, as .NET's own member gives it.
        /// </summary>
        public static string? ProcessPath => Process.GetCurrentProcess().MainModule?.FileName;
    }
}
