/*
 * Holds the agent's fixed names, registry path, interval defaults and bounds, and every file
 * location under one data directory in the machine's common application data folder.
 */
namespace ObvoTro.AutonomicMonitoring;

public static class AgentConstants
{
    public const string ProductName = "ObvoTro Autonomic Monitoring Agent";
    public const string AgentType = "autonomic";
    public const string PlatformProfile = "supermicro";
    public const string ServiceName = "ObvoTroAutonomicMonitoringAgent";
    public const string PassiveServiceName = "ObvoTroHardwareMonitoring";
    public const string RegistryPath = @"SOFTWARE\ObvoTro\AutonomicMonitoringAgent";

    /// <summary>
    /// AgentConfiguration.Empty uses these defaults, and Load falls back to them when a value is
    /// missing or not a DWORD.
    /// </summary>
    public const int DefaultMonitoringIntervalMinutes = 5;
    public const int DefaultInventoryIntervalHours = 6;
    /// <summary>
    /// The stored intervals are clamped to these bounds, and the wizard accepts no value outside them.
    /// </summary>
    public const int MinimumMonitoringIntervalMinutes = 1;
    public const int MaximumMonitoringIntervalMinutes = 60;
    public const int MinimumInventoryIntervalHours = 1;
    public const int MaximumInventoryIntervalHours = 168;

    /// <summary>
    /// It is a property, so each path below is rebuilt on every access from the current common
    /// application data folder.
    /// </summary>
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ObvoTro",
            "AutonomicMonitoringAgent");

    /// <summary>
    /// The encrypted token file; SaveTokens writes it through a ".tmp" file next to it.
    /// </summary>
    public static string TokenFilePath => Path.Combine(DataDirectory, "credentials.bin");
    public static string RuntimeStatusFilePath => Path.Combine(DataDirectory, "runtime-status.json");
    public static string LogFilePath => Path.Combine(DataDirectory, "service.log");
    public static string OutboxDirectory => Path.Combine(DataDirectory, "outbox");
    public static string ManualRequestDirectory => Path.Combine(DataDirectory, "manual-requests");
}
