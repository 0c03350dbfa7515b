/*
 * Computes radio and monitor reaction times in milliseconds from the VLF timing and option, a
 * monitor value, and each monitor module's settings. Calculate works out the VLF and UHF times,
 * then each monitor's time for the chosen VLF option. It then passes each monitor through
 * PerformanceLevels, which adds fixed 10 ms margins. It returns the radio time from the monitor 1
 * path and both monitor reaction times.
 */
using CALMEFEN.FLEX.Tests;

namespace CALMEFEN.FLEX;

public static class ReactionTime
{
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
        int veryLowFrequencyTimeInMilliseconds = VeryLowFrequencyTimeInMilliseconds(vlfTransmissionTiming, vlfOption);
        int ultraHighFrequencyTimeInMilliseconds = UltraHighFrequencyTimeInMilliseconds(monitor);
        (decimal? monitor1TimeInMilliseconds, decimal? monitor2TimeInMilliseconds) = MonitorTimesInMilliseconds(vlfOption, monitor1BasicTimeframe, monitor1TimeframeMultiplier, monitor2BasicTimeframe, monitor2TimeframeMultiplier);

        (int? VeryLowFrequencyTimeInMilliseconds, decimal? Monitor1TimeInMilliseconds) monitor1Levels = PerformanceLevels(
            veryLowFrequencyTimeInMilliseconds,
            ultraHighFrequencyTimeInMilliseconds,
            monitor1TimeInMilliseconds,
            monitor1BasicTimeframe,
            monitor1TimeframeMultiplier,
            isMonitorModule1Enabled);

        (int? VeryLowFrequencyTimeInMilliseconds, decimal? Monitor2TimeInMilliseconds) monitor2Levels = PerformanceLevels(
            veryLowFrequencyTimeInMilliseconds,
            ultraHighFrequencyTimeInMilliseconds,
            monitor2TimeInMilliseconds,
            monitor2BasicTimeframe,
            monitor2TimeframeMultiplier,
            isMonitorModule2Enabled);

        // The radio time comes only from monitor 1. It is null whenever monitor 1 has no time, for
        // example with Main2 alone, even if monitor 2 has one.
        return (monitor1Levels.VeryLowFrequencyTimeInMilliseconds, monitor1Levels.Monitor1TimeInMilliseconds, monitor2Levels.Monitor2TimeInMilliseconds);
    }

    private static (int? VeryLowFrequencyTimeInMilliseconds, decimal? Monitor1TimeInMilliseconds) PerformanceLevels(
        int vlfTime,
        int uhfTime,
        decimal? monitorTime,
        MonitorBasicTimeframe monitorBasicTimeframe,
        MonitorTimeframeMultiplier monitorTimeframeMultiplier,
        bool isMonitorModuleEnabled)
    {
        // A monitor that does not apply to the VLF option yields neither a radio time nor a
        // reaction time.
        if (monitorTime == null)
        {
            return (VeryLowFrequencyTimeInMilliseconds: null, null);
        }

        // Example: Coherent timing with Main1 gives 92, and monitor 0 gives UHF 32, so the radio
        // time is 92 + 32 + 10 = 134.
        var radioTime = vlfTime + uhfTime + 10;
        // A reaction time exists only if both selections are set and the module is enabled. With
        // radio 134 and monitor 4.8 it is max(134, 4.8) + 10 = 144.
        decimal? reactionTime = monitorBasicTimeframe != MonitorBasicTimeframe.NotSelected
                && monitorTimeframeMultiplier != MonitorTimeframeMultiplier.NotSelected
                && isMonitorModuleEnabled
            ? Math.Max(radioTime, monitorTime.Value) + 10
            : null;

        return (VeryLowFrequencyTimeInMilliseconds: radioTime, Monitor1TimeInMilliseconds: reactionTime);
    }

    public static int VeryLowFrequencyTimeInMilliseconds(VlfTransmissionTiming vlfTransmissionTiming, VlfOption vlfOption)
    {
        // Coherent timing uses a fixed table in which Main1 and Main2 share 92. An option outside
        // the table throws.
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
            // Otherwise the time is the timing enum's numeric value times 2, or times 4 when both
            // Main1 and Main2 are used. For example, a value of 20 gives 40 or 80.
            var multiplier = (vlfOption == VlfOption.Main1AndMain2 || vlfOption == VlfOption.Main1AndAux1AAndMain2AndAux2A) ? 4 : 2;
            return multiplier * (int)vlfTransmissionTiming;
        }
    }

    /// <summary>
    /// Example: a monitor value of 5 gives 2 * (5 + 16) = 42 ms.
    /// </summary>
    public static int UltraHighFrequencyTimeInMilliseconds(int monitor) => 2 * (monitor + 16);

    public static (decimal? Monitor1TimeInMilliseconds, decimal? Monitor2TimeInMilliseconds) MonitorTimesInMilliseconds(
        VlfOption vlfOption,
        MonitorBasicTimeframe? monitor1BasicTimeframe,
        MonitorTimeframeMultiplier? monitor1TimeframeMultiplier,
        MonitorBasicTimeframe monitor2BasicTimeframe,
        MonitorTimeframeMultiplier monitor2TimeframeMultiplier)
    {
        // Monitor 1 applies to every option that includes Main1, and monitor 2 to every option
        // that includes Main2.
        var vlfOptions = new[] { VlfOption.Main1, VlfOption.Main1AndAux1A, VlfOption.Main1AndAux1AAndAux1B, VlfOption.Main1AndMain2, VlfOption.Main1AndAux1AAndMain2AndAux2A };
        decimal? monitor1TimeInMilliseconds = MonitorTimeInMilliseconds(monitor1BasicTimeframe, monitor1TimeframeMultiplier, vlfOption, vlfOptions);

        vlfOptions = [VlfOption.Main2, VlfOption.Main1AndMain2, VlfOption.Main1AndAux1AAndMain2AndAux2A];
        decimal? monitor2TimeInMilliseconds = MonitorTimeInMilliseconds(monitor2BasicTimeframe, monitor2TimeframeMultiplier, vlfOption, vlfOptions);

        return (monitor1TimeInMilliseconds, monitor2TimeInMilliseconds);
    }

    private static decimal? MonitorTimeInMilliseconds(
        MonitorBasicTimeframe? monitorBasicTimeframe,
        MonitorTimeframeMultiplier? monitor1TimeframeMultiplier,
        VlfOption vlfOption,
        IEnumerable<VlfOption> vlfOptions)
    {
        // This check comes before the null checks, so null settings are allowed for a monitor the
        // option does not use.
        if (!vlfOptions.Contains(vlfOption))
        {
            return null;
        }

        // Throws only when the option uses this monitor but its settings are missing. Calculate
        // always passes non-null values.
        if (monitorBasicTimeframe == null)
        {
            throw new InvalidOperationException("monitorBasicTimeframe is null.");
        }

        if (monitor1TimeframeMultiplier == null)
        {
            throw new InvalidOperationException("monitor1TimeframeMultiplier is null.");
        }

        // A NotSelected timeframe or multiplier still yields a number here. PerformanceLevels then
        // leaves the reaction time null.
        return ConvertMonitorBasicTimeframeToMilliseconds(monitorBasicTimeframe.Value) * (int)monitor1TimeframeMultiplier.Value;
    }

    /// <summary>
    /// The enum's numeric value is multiplied by 16 and divided as a decimal, so fractions are
    /// kept. For example, 125 gives 2000 / 1000 = 2 ms, and 10 gives 0.16 ms.
    /// </summary>
    private static decimal ConvertMonitorBasicTimeframeToMilliseconds(MonitorBasicTimeframe monitorBasicTimeframe) => ((int)monitorBasicTimeframe * 16) / 1000m;
}
