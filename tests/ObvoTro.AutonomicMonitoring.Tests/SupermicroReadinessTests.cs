/*
 * Checks the Supermicro readiness rows in two environments. With the tools reachable on PATH, all
 * three rows read готово, none block, and the version probes return what the tools report. With
 * PATH pointing nowhere, the first two rows block and the StorCLI probe returns не установлен
 * instead of throwing.
 */
using ObvoTro.AutonomicMonitoring.Gui;

namespace ObvoTro.AutonomicMonitoring.Tests;

[Collection(DataDirectoryCollection.Name)]
public sealed class SupermicroReadinessTests
{
    [Fact]
    public void Tools_on_path_are_ready_with_their_versions()
    {
        var items = SupermicroReadiness.Check();

        Assert.Equal(["готово", "готово", "готово"], items.Select(item => item.Status));
        Assert.DoesNotContain(items, item => item.Blocking);
        Assert.Equal("SuperDoctor 5 stand-in 5.0.0", SupermicroReadiness.GetSuperDoctorVersion());
        Assert.Equal("007.0000.0000.0000 (stand-in)", SupermicroReadiness.GetStorCliVersion());
    }

    [Fact]
    public void Missing_vendor_tools_give_blocking_rows_not_exceptions()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        try
        {
            var items = SupermicroReadiness.Check();

            Assert.Equal([true, true, false], items.Select(item => item.Blocking));
            Assert.Equal("не найден", items[0].Status);
            Assert.Equal("не установлен", SupermicroReadiness.GetStorCliVersion());
        }
        finally
        {
            // PATH is process-wide, so it is restored even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
