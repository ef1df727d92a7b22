/*
 * Builds setup's readiness rows by running each vendor tool for its version. A tool counts as
 * present only if it runs, exits with code 0 and yields a version; anything else counts as
 * missing. Check probes the three tools once each and turns every result into a row through Item.
 * The two Get methods run the same probes again for display and give the NotInstalled text in
 * place of null.
 */
using System.Text.Json;
using ObvoTro.AutonomicMonitoring.Common;

namespace ObvoTro.AutonomicMonitoring.Gui;

/// <summary>
/// Checks the vendor tools the service runs: SuperDoctor 5 and StorCLI (setup cannot go on
/// without them) and smartctl beside the program. A missing tool gives a row, not an exception.
/// </summary>
internal static class SupermicroReadiness
{
    private const string NotInstalled = "не установлен";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public static IReadOnlyList<ReadinessItem> Check() =>
    [
        Item("SuperDoctor 5 (sdc)", ReadSuperDoctorVersion(), blocking: true, "Установите SuperDoctor 5: служба читает датчики платформы через sdc."),
        Item("StorCLI (storcli64)", ReadStorCliVersion(), blocking: true, "Установите StorCLI: служба читает состояние RAID-контроллеров через storcli64."),
        Item("smartctl", ReadSmartctlVersion(), blocking: false, "smartctl не найден рядом с программой; SMART-данные дисков собираться не будут.")
    ];

    public static string GetSuperDoctorVersion() => ReadSuperDoctorVersion() ?? NotInstalled;

    public static string GetStorCliVersion() => ReadStorCliVersion() ?? NotInstalled;

    /// <summary>
    /// A found tool is never blocking, and its version takes the place where a missing tool shows
    /// its hint, so the blocking flag only matters for a missing tool.
    /// </summary>
    private static ReadinessItem Item(string name, string? version, bool blocking, string missing) =>
        version is null
            ? new ReadinessItem(name, "не найден", missing, blocking)
            : new ReadinessItem(name, "готово", version, false);

    private static string? ReadSuperDoctorVersion() => FirstLine(ToolRunner.Run("sdc", "-v", Timeout));

    private static string? ReadSmartctlVersion()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "smartctl", "smartctl.exe");
        // smartctl is looked up only in the smartctl folder under the program's base directory;
        // when the file is absent, it is not run at all.
        return File.Exists(path) ? FirstLine(ToolRunner.Run(path, "--version", Timeout)) : null;
    }

    /// <summary>
    /// The version is the first controller entry's "CLI Version", present even when no controller
    /// is found.
    /// </summary>
    private static string? ReadStorCliVersion()
    {
        var run = ToolRunner.Run("storcli64", "/call show all J", Timeout);
        if (run is not { Found: true, ExitCode: 0 }) return null;
        try
        {
            using var document = JsonDocument.Parse(run.Output);
            // GetProperty on a missing name, [0] on an empty array and GetString on a non-string
            // value throw the exceptions caught below, so any other output shape gives null.
            return document.RootElement.GetProperty("Controllers")[0].GetProperty("Command Status").GetProperty("CLI Version").GetString();
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or IndexOutOfRangeException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Trimming drops a trailing carriage return from each line; output made only of blank lines
    /// gives null.
    /// </summary>
    private static string? FirstLine(ToolRunResult run) =>
        run is { Found: true, ExitCode: 0 }
            ? run.Output.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0)
            : null;
}
