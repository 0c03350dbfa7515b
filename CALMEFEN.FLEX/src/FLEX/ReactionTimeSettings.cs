namespace CALMEFEN.FLEX.Tests;

// The reaction time settings as the device's field values hold them. Only the named members are
// written; other values are used as numbers.

public enum VlfTransmissionTiming
{
    Coherent
}

public enum VlfOption
{
    NotSelected,
    Main1,
    Main2,
    Main1AndAux1A,
    Main1AndAux1AAndAux1B,
    Main1AndMain2,
    Main1AndAux1AAndMain2AndAux2A
}

public enum MonitorBasicTimeframe
{
    NotSelected
}

public enum MonitorTimeframeMultiplier
{
    NotSelected
}
