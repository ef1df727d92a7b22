namespace ObvoTro.AutonomicMonitoring;

/// <summary>
/// Gives .NET Framework 4.8 the newer static members the shared code calls; built for net48 only.
/// </summary>
internal static class NetFrameworkExtensions
{
    extension(Math)
    {
        public static int Clamp(int value, int minimum, int maximum) =>
            value < minimum ? minimum : value > maximum ? maximum : value;
    }

    extension(File)
    {
        public static void Move(string source, string destination, bool overwrite)
        {
            if (overwrite && File.Exists(destination))
            {
                File.Delete(destination);
            }

            File.Move(source, destination);
        }
    }
}
