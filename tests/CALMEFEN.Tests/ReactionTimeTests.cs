/*
 * Checks ReactionTime.Calculate, which gives a Level C time and a Level D time for each of two
 * monitors. Its inputs are the VLF transmission timing, the option, and each monitor's timeframe
 * and multiplier. The Calculate helper keeps monitor 2 enabled and gives both monitors this
 * timeframe and multiplier. Only the option, the timing and monitor 1's settings change from test
 * to test.
 */
using CALMEFEN.FLEX;
using CALMEFEN.FLEX.Tests;

namespace CALMEFEN.Tests;

public class ReactionTimeTests
{
    /// <summary>
    /// With this timeframe and multiplier, each monitor that applies gives 144 ms in the tests
    /// below.
    /// </summary>
    private static readonly MonitorBasicTimeframe Timeframe = (MonitorBasicTimeframe)5;
    private static readonly MonitorTimeframeMultiplier Multiplier = (MonitorTimeframeMultiplier)2;

    private static (int? LevelC, decimal? Monitor1LevelD, decimal? Monitor2LevelD) Calculate(
        VlfOption option,
        VlfTransmissionTiming timing = VlfTransmissionTiming.Coherent,
        bool isMonitorModule1Enabled = true,
        MonitorBasicTimeframe? monitor1Timeframe = null) =>
        ReactionTime.Calculate(timing, option, 0, isMonitorModule1Enabled, monitor1Timeframe ?? Timeframe, Multiplier, true, Timeframe, Multiplier);

    [Fact]
    public void CoherentMain1OnMonitor0Gives134MillisecondsForLevelC()
    {
        Assert.Equal((134, 144m, null), Calculate(VlfOption.Main1));
    }

    [Fact]
    public void MonitorThatDoesNotApplyToTheOptionGivesNoTime()
    {
        // Main2 uses only monitor 2. NotSelected uses neither monitor and gives no Level C time
        // either.
        Assert.Equal((null, null, 144m), Calculate(VlfOption.Main2));
        Assert.Equal((null, null, null), Calculate(VlfOption.NotSelected));
    }

    [Fact]
    public void DisabledModuleOrUnselectedTimeframeGivesNoLevelD()
    {
        // Level C stays at 134 even when monitor 1 gives no time.
        Assert.Equal((134, null, null), Calculate(VlfOption.Main1, isMonitorModule1Enabled: false));
        Assert.Equal((134, null, null), Calculate(VlfOption.Main1, monitor1Timeframe: MonitorBasicTimeframe.NotSelected));
    }

    [Fact]
    public void NonCoherentTimingDoublesForOptionsWithBothMains()
    {
        var timing = (VlfTransmissionTiming)50;

        // With timing 50, the same 42 is added in both cases. The timing part goes from 100 to 200
        // when the option has both mains.
        Assert.Equal(100 + 42, Calculate(VlfOption.Main1AndAux1A, timing).LevelC);
        Assert.Equal(200 + 42, Calculate(VlfOption.Main1AndMain2, timing).LevelC);
    }

    [Fact]
    public void NullTimeframeOfAnApplyingMonitorThrows()
    {
        // Main1 needs monitor 1's timeframe, so null there throws. Main2 does not use monitor 1,
        // so null there just gives a null time.
        Assert.Throws<InvalidOperationException>(() =>
            ReactionTime.MonitorTimesInMilliseconds(VlfOption.Main1, null, Multiplier, Timeframe, Multiplier));
        Assert.Null(ReactionTime.MonitorTimesInMilliseconds(VlfOption.Main2, null, null, Timeframe, Multiplier).Monitor1TimeInMilliseconds);
    }
}
