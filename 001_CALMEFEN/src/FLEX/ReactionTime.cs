using CALMEFEN.FLEX.Tests;

namespace CALMEFEN.FLEX;

public static class ReactionTime
{
    /// <summary>
    /// Each time is null when its module does not apply to the chosen VLF option; the VLF time is
    /// taken from the monitor 1 result, so it is also null when monitor 1 does not apply.
    /// </summary>
    public static (int? VeryLowFrequencyTimeInMilliseconds, decimal? Monitor1TimeInMilliseconds, decimal? Monitor2TimeInMilliseconds) Calculate(
        VlfTransmissionTiming vlfTransmissionTiming,
        VlfOption vlfOption,
        int monitor,
        bool isMonitorModule1Enabled,
        MonitorBasicTimeframe monitor1BasicTimeframe,
        MonitorTimeframeMultiplier monitor1TimeframeMultiplier,
        bool isMonitorModule2Enabled,
        MonitorBasicTimeframe monitor2BasicTimeframe,
        MonitorTimeframeMultiplier monitor2TimeframeMultiplier)
    {
        int VeryLowFrequencyTimeInMilliseconds = ReactionTime.VeryLowFrequencyTimeInMilliseconds(vlfTransmissionTiming, vlfOption);
        int UltraHighFrequencyTimeInMilliseconds = ReactionTime.UltraHighFrequencyTimeInMilliseconds(monitor);
        (decimal? monitor1TimeInMilliseconds, decimal? monitor2TimeInMilliseconds) = ReactionTime.MonitorTimesInMilliseconds(vlfOption, monitor1BasicTimeframe, monitor1TimeframeMultiplier, monitor2BasicTimeframe, monitor2TimeframeMultiplier);

        (int? VeryLowFrequencyTimeInMilliseconds, decimal? Monitor1TimeInMilliseconds) x = PerformanceLevels(
            VeryLowFrequencyTimeInMilliseconds,
            UltraHighFrequencyTimeInMilliseconds,
            monitor1TimeInMilliseconds,
            monitor1BasicTimeframe,
            monitor1TimeframeMultiplier,
            isMonitorModule1Enabled);

        (int? VeryLowFrequencyTimeInMilliseconds, decimal? Monitor2TimeInMilliseconds) y = PerformanceLevels(
            VeryLowFrequencyTimeInMilliseconds,
            UltraHighFrequencyTimeInMilliseconds,
            monitor2TimeInMilliseconds,
            monitor2BasicTimeframe,
            monitor2TimeframeMultiplier,
            isMonitorModule2Enabled);

        return (x.VeryLowFrequencyTimeInMilliseconds, x.Monitor1TimeInMilliseconds, y.Monitor2TimeInMilliseconds);
    }

    private static (int? VeryLowFrequencyTimeInMilliseconds, decimal? Monitor1TimeInMilliseconds) PerformanceLevels(
        int vlfTime,
        int uhfTime,
        decimal? monitorTime,
        MonitorBasicTimeframe monitor1BasicTimeframe,
        MonitorTimeframeMultiplier monitor1TimeframeMultiplier,
        bool isMonitorModule1Enabled)
    {
        if (monitorTime == null)
        {
            return (VeryLowFrequencyTimeInMilliseconds: null, null);
        }

        // Radio time is the VLF time plus the UHF time plus a fixed 10 ms; for example Coherent
        // Main1 (92) with monitor 0 (UHF 32) gives 134.
        var a = vlfTime + uhfTime + 10;
        // The monitor time is the larger of the radio time and the monitor's own time, plus 10 ms,
        // and is given only when both timeframe settings are chosen and the module is enabled.
        decimal? b = monitor1BasicTimeframe != MonitorBasicTimeframe.NotSelected
                && monitor1TimeframeMultiplier != MonitorTimeframeMultiplier.NotSelected
                && isMonitorModule1Enabled
            ? Math.Max(a, monitorTime.Value) + 10
            : null;

        return (VeryLowFrequencyTimeInMilliseconds: a, Monitor1TimeInMilliseconds: b);
    }

    public static int VeryLowFrequencyTimeInMilliseconds(VlfTransmissionTiming vlfTransmissionTiming, VlfOption vlfOption)
    {
        if (vlfTransmissionTiming == VlfTransmissionTiming.Coherent)
        {
            switch (vlfOption)
            {
                case VlfOption.NotSelected:
                    return 0;
                case VlfOption.Main1:
                case VlfOption.Main2:
                    return 92;
                case VlfOption.Main1AndAux1A:
                    return 128;
                case VlfOption.Main1AndAux1AAndAux1B:
                    return 164;
                case VlfOption.Main1AndMain2:
                    return 184;
                case VlfOption.Main1AndAux1AAndMain2AndAux2A:
                    return 256;
                default:
                    throw new ArgumentOutOfRangeException(nameof(vlfOption), vlfOption, null);
            }
        }
        else
        {
            // Options that include Main2 as well as Main1 take twice as long as the single-main
            // options; the enum value is used as milliseconds.
            var multiplier = (vlfOption == VlfOption.Main1AndMain2 || vlfOption == VlfOption.Main1AndAux1AAndMain2AndAux2A) ? 4 : 2;
            return multiplier * (int)vlfTransmissionTiming;
        }
    }

    /// <summary>
    /// For example, monitor 4 gives 2 * (4 + 16) = 40 ms.
    /// </summary>
    public static int UltraHighFrequencyTimeInMilliseconds(int monitor) => 2 * (monitor + 16);

    public static (decimal? MonitorTimeInMilliseconds, decimal? Monitor2TimeInMilliseconds) MonitorTimesInMilliseconds(
        VlfOption vlfOption,
        MonitorBasicTimeframe? monitor1BasicTimeframe,
        MonitorTimeframeMultiplier? monitor1TimeframeMultiplier,
        MonitorBasicTimeframe monitor2BasicTimeframe,
        MonitorTimeframeMultiplier monitor2TimeframeMultiplier)
    {
        // Monitor 1 applies to every option containing Main1, and monitor 2 to every option
        // containing Main2.
        var vlfOptions = new[] { VlfOption.Main1, VlfOption.Main1AndAux1A, VlfOption.Main1AndAux1AAndAux1B, VlfOption.Main1AndMain2, VlfOption.Main1AndAux1AAndMain2AndAux2A };
        decimal? MonitorTimeInMilliseconds = ReactionTime.MonitorTimeInMilliseconds(monitor1BasicTimeframe, monitor1TimeframeMultiplier, vlfOption, vlfOptions);

        vlfOptions = [VlfOption.Main2, VlfOption.Main1AndMain2, VlfOption.Main1AndAux1AAndMain2AndAux2A];
        decimal? Monitor2TimeInMilliseconds = ReactionTime.MonitorTimeInMilliseconds(monitor2BasicTimeframe, monitor2TimeframeMultiplier, vlfOption, vlfOptions);

        return (MonitorTimeInMilliseconds, Monitor2TimeInMilliseconds);
    }

    private static decimal? MonitorTimeInMilliseconds(
        MonitorBasicTimeframe? monitorBasicTimeframe,
        MonitorTimeframeMultiplier? monitor1TimeframeMultiplier,
        VlfOption vlfOption,
        IEnumerable<VlfOption> vlfOptions)
    {
        // A monitor that does not apply to the option gets no time, and its settings are then not
        // checked for null.
        if (!vlfOptions.Contains(vlfOption))
        {
            return null;
        }

        if (monitorBasicTimeframe == null)
        {
            throw new InvalidOperationException("monitorBasicTimeframe is null.");
        }

        if (monitor1TimeframeMultiplier == null)
        {
            throw new InvalidOperationException("monitor1TimeframeMultiplier is null.");
        }

        return ConvertMonitorBasicTimeframeToMilliseconds(monitorBasicTimeframe.Value) * (int)monitor1TimeframeMultiplier.Value;
    }

    /// <summary>
    /// Each basic timeframe step counts as 16, scaled down by 1000; for example a value of 5 gives
    /// 0.08 ms before the multiplier.
    /// </summary>
    private static decimal ConvertMonitorBasicTimeframeToMilliseconds(MonitorBasicTimeframe monitorBasicTimeframe) => ((int)monitorBasicTimeframe * 16) / 1000m;
}
