/*
 * Takes one snapshot of Windows system readings and returns it both as a collector result and as
 * the legacy projection that fills it. CPU usage comes from PDH counters where they give a value.
 * Otherwise it comes from two GetSystemTimes samples taken around the PDH read, plus a one-second
 * wait. Memory, power, network and disk reads each catch their own failure, log it and return
 * null. That marks the part unavailable and the result partial without losing the other readings.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using ObvoTro.HardwareMonitoring.Service;

namespace ObvoTro.AutonomicMonitoring.Service;

/// <summary>
/// Processor counters read through PDH; each value is null when its counter gave none.
/// </summary>
internal sealed record ProcessorSnapshot(
    double? UtilityPercent,
    double? ProcessorTimePercent,
    double? PerformancePercent,
    double? FrequencyMegahertz)
{
    public static ProcessorSnapshot Unavailable { get; } = new(null, null, null, null);
}

/// <summary>
/// Reads CPU, memory, uptime, battery, network and logical disks. A reading that fails leaves its
/// fields null and its status "unavailable"; the others are still reported.
/// </summary>
internal sealed class WindowsSystemCollector
{
    /// <summary>
    /// Runs synchronously on the calling thread, which AutonomicHardwareCollector moves to the
    /// thread pool.
    /// </summary>
    public WindowsCollectionCapture Collect(CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.GetTimestamp();
        var observedAt = DateTimeOffset.UtcNow;
        // Sampled before the PDH read, so that read's duration also counts toward the fallback's
        // measuring window.
        var timesBefore = ReadSystemTimes();
        var processor = ProcessorPerformanceReader.Read(cancellationToken);
        // Without PDH rates the GetSystemTimes fallback needs its own one-second window.
        if (processor.UtilityPercent is null && processor.ProcessorTimePercent is null && timesBefore is not null &&
            cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1)))
        {
            // WaitOne returns true only when cancellation is signalled during the wait; otherwise
            // the full second has passed.
            throw new OperationCanceledException(cancellationToken);
        }

        var timesAfter = ReadSystemTimes();
        // Null when either sample is missing; SelectCpuUsagePercent and SelectCpuUsageSource then
        // choose between it and the PDH values.
        var fallback = CpuPercent(timesBefore, timesAfter);
        var memory = ReadMemory();
        var power = ReadPowerStatus();
        var network = ReadNetwork();
        var disks = ReadDisks();
        // BatteryFlag 128 means no system battery, 255 an unknown state; BatteryLifePercent 255 is
        // unknown.
        var batteryPresent = power is null || power.Value.BatteryFlag == 255 ? (bool?)null : (power.Value.BatteryFlag & 128) == 0;
        // Example: BatteryFlag 9 gives a battery that is present and charging, because bit 128 is
        // clear and bit 8 is set. A value of 128 gives no battery, and 255 makes both null.
        // AcLineStatus 1 means line power. Uptime is whole seconds from TickCount64's
        // milliseconds.
        var legacy = new WindowsLegacyProjection(
            ProcessorPerformanceReader.SelectCpuUsagePercent(processor, fallback),
            ProcessorPerformanceReader.SelectCpuUsageSource(processor, fallback),
            processor.UtilityPercent,
            processor.ProcessorTimePercent,
            processor.PerformancePercent,
            processor.FrequencyMegahertz,
            timesAfter?.Idle,
            timesAfter?.Kernel,
            timesAfter?.User,
            memory is null ? null : (long)memory.Value.TotalPhysical,
            memory is null ? null : (long)memory.Value.AvailablePhysical,
            memory is null ? "unavailable" : "ok",
            Environment.TickCount64 / 1000,
            power is null || power.Value.BatteryLifePercent == 255 ? null : power.Value.BatteryLifePercent,
            power is null || power.Value.BatteryFlag == 255 ? null : (power.Value.BatteryFlag & 8) != 0,
            power is null || power.Value.AcLineStatus == 255 ? null : power.Value.AcLineStatus == 1,
            batteryPresent,
            power is null ? "unavailable" : "ok",
            network?.Received,
            network?.Sent,
            network?.Count,
            network is null ? "unavailable" : "ok",
            disks ?? []);
        // Uptime is always present, so only CPU, memory, power, network and disks decide between
        // full and partial.
        var complete = legacy.CpuUsagePercent is not null && memory is not null && power is not null && network is not null && disks is not null;
        var collection = HardwareCollectorResult.Create("monitoring", "system", "Windows API", observedAt,
            (long)Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds, complete ? "ok" : "partial",
            complete ? "full" : "partial", legacy, complete ? null : "system_readings_partial");
        return new WindowsCollectionCapture(collection, legacy);
    }

    private static (long Idle, long Kernel, long User)? ReadSystemTimes()
    {
        try
        {
            // Each value counts 100-nanosecond intervals summed over all processors.
            return GetSystemTimes(out var idle, out var kernel, out var user) ? (idle, kernel, user) : null;
        }
        catch (Exception exception)
        {
            TechnicalLog.Write("GetSystemTimes failed.", exception);
            return null;
        }
    }

    /// <summary>
    /// Kernel time includes idle time, so busy time is kernel plus user less idle.
    /// </summary>
    private static double? CpuPercent((long Idle, long Kernel, long User)? before, (long Idle, long Kernel, long User)? after)
    {
        // Example: over the window, kernel rises by 100, user by 50 and idle by 90, so total is
        // 150, busy time is 60 and usage is 40%. A total of zero or less gives null instead of a
        // division.
        if (before is null || after is null) return null;
        var total = after.Value.Kernel - before.Value.Kernel + after.Value.User - before.Value.User;
        var idle = after.Value.Idle - before.Value.Idle;
        return total > 0 ? (total - idle) * 100d / total : null;
    }

    private static MemoryStatusEx? ReadMemory()
    {
        try
        {
            // GlobalMemoryStatusEx requires Length to be set to the structure size before the
            // call.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            return GlobalMemoryStatusEx(ref status) ? status : null;
        }
        catch (Exception exception)
        {
            TechnicalLog.Write("GlobalMemoryStatusEx failed.", exception);
            return null;
        }
    }

    private static SystemPowerStatus? ReadPowerStatus()
    {
        try
        {
            return GetSystemPowerStatus(out var status) ? status : null;
        }
        catch (Exception exception)
        {
            TechnicalLog.Write("GetSystemPowerStatus failed.", exception);
            return null;
        }
    }

    /// <summary>
    /// Totals over the interfaces that are up, loopback left out.
    /// </summary>
    private static (long Received, long Sent, int Count)? ReadNetwork()
    {
        try
        {
            // Received and Sent sum each interface's reported byte counters; Count is how many
            // interfaces were included.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.OperationalStatus == OperationalStatus.Up && item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(item => item.GetIPStatistics())
                .ToArray();
            return (interfaces.Sum(item => item.BytesReceived), interfaces.Sum(item => item.BytesSent), interfaces.Length);
        }
        catch (Exception exception)
        {
            TechnicalLog.Write("Network interface statistics failed.", exception);
            return null;
        }
    }

    private static List<LogicalDiskReading>? ReadDisks()
    {
        try
        {
            // Root of the Windows system directory, compared below to flag the system drive.
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
            // Only fixed drives that are ready are listed. An exception from any one drive makes
            // the whole list null.
            return DriveInfo.GetDrives()
                .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                .Select(drive => new LogicalDiskReading(drive.Name, drive.VolumeLabel, drive.DriveType.ToString(),
                    drive.TotalSize, drive.TotalFreeSpace, drive.AvailableFreeSpace,
                    string.Equals(drive.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
        catch (Exception exception)
        {
            TechnicalLog.Write("Logical disk collection failed.", exception);
            return null;
        }
    }

    /// <summary>
    /// Field order and types follow the Win32 MEMORYSTATUSEX layout, which sequential layout keeps
    /// for the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    /// <summary>
    /// Mirrors the Win32 SYSTEM_POWER_STATUS layout field for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    /// <summary>
    /// The three kernel32 calls return false on failure, which the readers above turn into null.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
