/*
 * Sets up a Windows-service host running at below-normal priority, with singleton collectors and a
 * hosted monitoring worker. With --capture-once PATH, it instead runs one hardware collection,
 * writes the result as indented web-style JSON to PATH, prints that path and exits. Otherwise the
 * host runs as the service. The capture can require the SYSTEM account through --require-system
 * and add inventory through --include-inventory.
 */
using ObvoTro.AutonomicMonitoring;
using ObvoTro.HardwareMonitoring.Service;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using ObvoTro.AutonomicMonitoring.Service;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; } catch { /* Host policy can deny priority changes. */ }
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = AgentConstants.ServiceName);
builder.Services.AddSingleton<AgentConfigurationStore>();
builder.Services.AddSingleton<AgentOutbox>();
builder.Services.AddSingleton<AgentRuntimeStatusStore>();
builder.Services.AddSingleton<WindowsStorageProvider>();
builder.Services.AddSingleton<SmartctlStorageProvider>();
builder.Services.AddSingleton<MonitorDiscoveryCollector>();
builder.Services.AddSingleton<WindowsDefenderCollector>();
builder.Services.AddSingleton<WindowsSystemCollector>();
builder.Services.AddSingleton<SupermicroPlatformCollector>();
builder.Services.AddSingleton<AutonomicHardwareCollector>();
builder.Services.AddHostedService<AutonomicMonitoringWorker>();
// FindIndex returns -1 when the flag is absent. The match ignores case, and the argument right
// after the flag is taken as the output path.
var captureIndex = Array.FindIndex(args, argument => string.Equals(argument, "--capture-once", StringComparison.OrdinalIgnoreCase));
if (captureIndex >= 0)
{
    // A missing or blank path fails before any host is built. For example, args ending with
    // --capture-once give captureIndex + 1 equal to args.Length.
    if (captureIndex + 1 >= args.Length || string.IsNullOrWhiteSpace(args[captureIndex + 1]))
        throw new ArgumentException("--capture-once requires an output JSON path.");
    if (args.Any(argument => string.Equals(argument, "--require-system", StringComparison.OrdinalIgnoreCase)) && !System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem)
        throw new InvalidOperationException("The diagnostic capture must run as NT AUTHORITY\\SYSTEM.");
    using var captureHost = builder.Build();
    var collector = captureHost.Services.GetRequiredService<AutonomicHardwareCollector>();
    var batch = await collector.CollectAsync(includeInventory: args.Any(argument => string.Equals(argument, "--include-inventory", StringComparison.OrdinalIgnoreCase)), CancellationToken.None);
    // A relative path is resolved against the current directory, and the full path is what gets
    // printed.
    var outputPath = Path.GetFullPath(args[captureIndex + 1]);
    Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? Environment.CurrentDirectory);
    // Writing a sibling .tmp file and then moving it over the target keeps a partly written file
    // from ever appearing at the output path.
    var temporaryPath = outputPath + ".tmp";
    try
    {
        var result = new
        {
            SchemaVersion = 1,
            batch.CapturedAt,
            Metadata = new
            {
                Diagnostic = true,
                Hostname = Environment.MachineName,
                Identity = System.Security.Principal.WindowsIdentity.GetCurrent().Name,
                IsSystem = System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem
            },
            batch.Collections
        };
        var json = JsonSerializer.Serialize(result, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
        await File.WriteAllTextAsync(temporaryPath, json, new UTF8Encoding(false));
        File.Move(temporaryPath, outputPath, true);
        Console.WriteLine(outputPath);
        return;
    }
    finally
    {
        // Runs on both success and failure. After a successful move the temp file is gone, so this
        // only removes leftovers from a failed write or move.
        try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { /* A failed cleanup must not hide the capture's own result. */ }
    }
}
// Reached only without --capture-once, because the capture branch either returns or throws.
await builder.Build().RunAsync();
