namespace ObvoTro.AutonomicMonitoring.Gui;

/// <summary>
/// What .NET's WinForms generator writes for this project's settings; net48 has no generator.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
