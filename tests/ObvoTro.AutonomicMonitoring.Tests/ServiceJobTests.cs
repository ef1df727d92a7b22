using System.Reflection;
using System.Text.Json;
using ObvoTro.AutonomicMonitoring.Common;
using ObvoTro.AutonomicMonitoring.Service;
using ObvoTro.HardwareMonitoring.Service;

namespace ObvoTro.AutonomicMonitoring.Tests;

/// <summary>
/// The service's two jobs: the diagnostic capture through the program's own entry point, and the
/// service loop's tick against the portal stand-in. stubs/bin must be on PATH (build.sh does it).
/// </summary>
[Collection(DataDirectoryCollection.Name)]
public sealed class ServiceJobTests
{
    [Fact]
    public void Capture_once_writes_one_result_per_collector_and_inventory_only_when_asked()
    {
        var path = Path.Combine(Path.GetTempPath(), $"capture-{Guid.NewGuid():N}.json");
        try
        {
            Assert.Equal(["system", "storage", "supermicro", "windows-defender"], Capture(path));
            Assert.Equal(["system", "storage", "supermicro", "windows-defender", "monitors"], Capture(path, "--include-inventory"));

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            Assert.Equal(1, root.GetProperty("schemaVersion").GetInt32());
            Assert.Equal(Environment.MachineName, root.GetProperty("metadata").GetProperty("hostname").GetString());
            var supermicro = root.GetProperty("collections")[2];
            Assert.Equal("ok", supermicro.GetProperty("status").GetString());
            Assert.Equal(JsonValueKind.Array, supermicro.GetProperty("data").GetProperty("superDoctor").GetProperty("output").GetProperty("sensors").ValueKind);
            Assert.Equal("unavailable", root.GetProperty("collections")[0].GetProperty("data").GetProperty("memoryStatus").GetString());

            var error = Assert.Throws<TargetInvocationException>(() => RunProgram("--capture-once"));
            Assert.IsType<ArgumentException>(error.InnerException);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task A_tick_uploads_the_outbox_and_a_refused_upload_keeps_the_package_and_sets_lastError()
    {
        var outbox = new AgentOutbox();
        foreach (var item in outbox.ReadOldestFirst()) outbox.Remove(item);
        while (ManualCollectionRequestStore.TakeNext() is not null) { }
        var worker = new AutonomicMonitoringWorker(new AgentConfigurationStore(), outbox, new AgentRuntimeStatusStore(),
            new AutonomicHardwareCollector(new WindowsSystemCollector(), new WindowsStorageProvider(), new SmartctlStorageProvider(),
                new SupermicroPlatformCollector(), new WindowsDefenderCollector(), new MonitorDiscoveryCollector()));
        using var client = new PortalApiClient(PortalApiClientTests.PortalUrl);
        var tokens = (await client.LoginAsync(PortalApiClientTests.Username, PortalApiClientTests.Password, CancellationToken.None)).Tokens;
        var configuration = AgentConfiguration.Empty with { PortalUrl = PortalApiClientTests.PortalUrl, Username = PortalApiClientTests.Username };
        ManualCollectionRequestStore.Enqueue(ManualCollectionKind.Monitoring);

        await worker.RunTickAsync(configuration, tokens, CancellationToken.None);

        Assert.Equal(0, outbox.Count);
        var status = ReadStatus();
        Assert.Equal("running", status.GetProperty("state").GetString());
        Assert.Equal("sent", status.GetProperty("manualState").GetString());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("lastError").ValueKind);

        var package = outbox.Enqueue(JsonDocument.Parse("""{"schemaVersion":1}""").RootElement);
        await worker.RunTickAsync(configuration, tokens with { AccessToken = "refused" }, CancellationToken.None);

        Assert.Equal(package, Assert.Single(outbox.ReadOldestFirst()).Path);
        status = ReadStatus();
        Assert.Equal("error", status.GetProperty("state").GetString());
        Assert.False(string.IsNullOrEmpty(status.GetProperty("lastError").GetString()));
        File.Delete(package);
    }

    private static string[] Capture(string path, params string[] extra)
    {
        RunProgram(["--capture-once", path, .. extra]);
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        return document.RootElement.GetProperty("collections").EnumerateArray()
            .Select(item => item.GetProperty("collector").GetString()!).ToArray();
    }

    private static void RunProgram(params string[] args) =>
        typeof(AgentOutbox).Assembly.EntryPoint!.Invoke(null, [args]);

    private static JsonElement ReadStatus()
    {
        using var document = JsonDocument.Parse(File.ReadAllText(AgentConstants.RuntimeStatusFilePath));
        return document.RootElement.Clone();
    }
}
