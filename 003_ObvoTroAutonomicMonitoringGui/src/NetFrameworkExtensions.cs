using System.Reflection;

namespace ObvoTro.AutonomicMonitoring.Gui;

/// <summary>
/// Gives .NET Framework 4.8 the newer static members the wizard calls.
/// </summary>
internal static class NetFrameworkExtensions
{
    extension(Environment)
    {
        /// <summary>
        /// The path of the wizard's own executable.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
