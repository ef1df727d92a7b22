/*
 * Samples Windows processor counters through the PDH API. Read opens a query, adds four counters
 * for the total processor instance, and collects twice, one second apart, so rate counters have
 * two samples. It then range-checks each value into a ProcessorSnapshot; PDH failures yield
 * ProcessorSnapshot.Unavailable. SelectCpuUsagePercent and SelectCpuUsageSource use the same
 * precedence (utility, then processor time, then the caller's fallback), so the reported source
 * matches the chosen value.
 */
using System.Runtime.InteropServices;

namespace ObvoTro.AutonomicMonitoring.Service;

internal sealed record WindowsLegacyProjection(
    double? CpuUsagePercent,
    string? CpuUsageSource,
    double? ProcessorUtilityPercent,
    double? ProcessorTimePercent,
    double? ProcessorPerformancePercent,
    double? ProcessorFrequencyMegahertz,
    long? CpuIdleTime100ns,
    long? CpuKernelTime100ns,
    long? CpuUserTime100ns,
    long? MemoryTotalBytes,
    long? MemoryAvailableBytes,
    string MemoryStatus,
    long UptimeSeconds,
    int? BatteryPercent,
    bool? IsCharging,
    bool? IsOnAcPower,
    bool? BatteryPresent,
    string BatteryStatus,
    long? NetworkBytesReceived,
    long? NetworkBytesSent,
    int? NetworkInterfaceCount,
    string NetworkStatus,
    IReadOnlyList<LogicalDiskReading> Disks);

internal static class ProcessorPerformanceReader
{
    internal const string UtilityCounterPath = @"\Processor Information(_Total)\% Processor Utility";
    private const string ProcessorTimeCounterPath = @"\Processor Information(_Total)\% Processor Time";
    private const string PerformanceCounterPath = @"\Processor Information(_Total)\% Processor Performance";
    private const string FrequencyCounterPath = @"\Processor Information(_Total)\Processor Frequency";
    private const uint ErrorSuccess = 0;
    /// <summary>
    /// Format flag asking PDH for a double, which lands in PdhValue.DoubleValue.
    /// </summary>
    private const uint PdhFormatDouble = 0x00000200;

    public static ProcessorSnapshot Read(CancellationToken cancellationToken)
    {
        var query = IntPtr.Zero;
        try
        {
            if (PdhOpenQueryW(null, UIntPtr.Zero, out query) != ErrorSuccess)
            {
                return ProcessorSnapshot.Unavailable;
            }

            var utilityCounter = AddCounter(query, UtilityCounterPath);
            var processorTimeCounter = AddCounter(query, ProcessorTimeCounterPath);
            var performanceCounter = AddCounter(query, PerformanceCounterPath);
            var frequencyCounter = AddCounter(query, FrequencyCounterPath);
            // The query is dropped only when both usage counters fail to add; a missing
            // performance or frequency counter just leaves that field null.
            if (utilityCounter == IntPtr.Zero && processorTimeCounter == IntPtr.Zero)
            {
                return ProcessorSnapshot.Unavailable;
            }

            if (PdhCollectQueryData(query) != ErrorSuccess)
            {
                return ProcessorSnapshot.Unavailable;
            }

            // Rate counters need two collections, and this wait sets the one-second interval
            // between them; a signalled token ends the wait early and cancels.
            if (cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1)))
            {
                throw new OperationCanceledException(cancellationToken);
            }

            if (PdhCollectQueryData(query) != ErrorSuccess)
            {
                return ProcessorSnapshot.Unavailable;
            }

            // Utility and performance may exceed 100, so they are accepted up to 1000; frequency
            // is in megahertz. For example, a utility of 112.345 normalizes to 112.35 and is
            // clamped to 100 only later by SelectCpuUsagePercent.
            return new ProcessorSnapshot(
                Normalize(ReadDouble(utilityCounter), 1000d),
                Normalize(ReadDouble(processorTimeCounter), 100d),
                Normalize(ReadDouble(performanceCounter), 1000d),
                Normalize(ReadDouble(frequencyCounter), 1_000_000d));
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the caller instead of being turned into Unavailable
            // by the general catch below.
            throw;
        }
        catch
        {
            return ProcessorSnapshot.Unavailable;
        }
        finally
        {
            // The query stays zero when opening failed, so there is nothing to close; closing also
            // frees the counters added to it.
            if (query != IntPtr.Zero)
            {
                _ = PdhCloseQuery(query);
            }
        }
    }

    public static double? SelectCpuUsagePercent(ProcessorSnapshot value, double? fallback)
    {
        // For example, a null utility with a processor time of 37.456 gives 37.46, and a fallback
        // of 104 gives 100.
        var selected = value.UtilityPercent ?? value.ProcessorTimePercent ?? fallback;
        return selected.HasValue
            ? Math.Round(Math.Clamp(selected.Value, 0d, 100d), 2)
            : null;
    }

    public static string? SelectCpuUsageSource(ProcessorSnapshot value, double? fallback) =>
        value.UtilityPercent.HasValue
            ? UtilityCounterPath
            : value.ProcessorTimePercent.HasValue
                ? ProcessorTimeCounterPath
                : fallback.HasValue
                    ? "GetSystemTimes"
                    : null;

    /// <summary>
    /// A zero handle marks a counter that could not be added; ReadDouble turns it into null.
    /// </summary>
    private static IntPtr AddCounter(IntPtr query, string path) =>
        PdhAddEnglishCounterW(query, path, UIntPtr.Zero, out var counter) == ErrorSuccess
            ? counter
            : IntPtr.Zero;

    private static double? ReadDouble(IntPtr counter)
    {
        // Status codes 0 and 1 mean valid or new data; higher codes and non-finite doubles count
        // as no reading.
        if (counter == IntPtr.Zero
            || PdhGetFormattedCounterValue(counter, PdhFormatDouble, out _, out var value) != ErrorSuccess
            || value.Status > 1
            || !double.IsFinite(value.DoubleValue))
        {
            return null;
        }

        return value.DoubleValue;
    }

    /// <summary>
    /// A null value fails both lifted comparisons, so it stays null, as do values outside 0 to
    /// maximum.
    /// </summary>
    private static double? Normalize(double? value, double maximum) =>
        value >= 0 && value <= maximum
            ? Math.Round(value.Value, 2)
            : null;

    /// <summary>
    /// Mirrors PDH's formatted value: a 4-byte status, then the value union at offset 8 after
    /// padding.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct PdhValue
    {
        [FieldOffset(0)] public uint Status;
        [FieldOffset(8)] public double DoubleValue;
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(string? source, UIntPtr data, out IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(
        IntPtr query,
        string path,
        UIntPtr data,
        out IntPtr counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll")]
    private static extern uint PdhGetFormattedCounterValue(
        IntPtr counter,
        uint format,
        out uint type,
        out PdhValue value);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(IntPtr query);
}
