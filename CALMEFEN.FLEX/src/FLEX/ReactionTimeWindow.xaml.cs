/*
 * Shows reaction times worked out from a device's field values. The constructor looks up timing,
 * option and bit-control values by field index and reads the monitor number from configuration. It
 * passes these to ReactionTime.Calculate and turns the three results into display strings. All
 * values are set before InitializeComponent, and the window then binds to itself.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using CALMEFEN.FLEX.Tests;
using CalmeFen.Nfc.Gui;

namespace CALMEFEN.FLEX;

public partial class ReactionTimeWindow : INotifyPropertyChanged
{
    private readonly IList<FieldValue> FieldValues;
    
    /// <summary>
    /// Set only in the constructor and never raise PropertyChanged, so they are set before the
    /// bindings read them.
    /// </summary>
    public string? Monitor1PerformanceLevelC { get; init; }
    public string? Monitor1PerformanceLevelD { get; init; }
    public string? Monitor2PerformanceLevelD { get; init; }

    public ReactionTimeWindow(IList<FieldValue> fieldValues)
    {
        Title = "Reaction Time Calculation";

        FieldValues = fieldValues;

        // Single throws if no field, or more than one field, has the index, so the window cannot
        // open on an incomplete or duplicated field list.
        uint vlfMessageId = FieldValues.Single(x => x.Field.Index == 326).Value;
        VlfOption vlfMessageOption = (VlfOption)FieldValues.Single(x => x.Field.Index == 327).Value;
        // The two boolean flags come from bits 0 and 1 of this one bit-control field, and each bit
        // must appear exactly once in BitValues.
        var bitControlField1Values = FieldValues.Single(x => x.Field.Index == 188).BitValues;
        bool ifOwnDeviceIsEquivalent = bitControlField1Values.Single(x => x.Index == 0).IsSet;
        bool ifUseWhiteningIsEnabled = bitControlField1Values.Single(x => x.Index == 1).IsSet;
        var reactionTimeMonitor = App.Configuration["ReactionTimeMonitor"];
        // A missing, empty or whitespace setting stops construction here, while a non-numeric
        // value fails later in int.Parse.
        if (string.IsNullOrWhiteSpace(reactionTimeMonitor))
            throw new InvalidOperationException("The ReactionTimeMonitor value has not been set in appSettings.json");
        // Raw numbers are cast straight to the enums, so an out-of-range value gives an unnamed
        // enum value rather than an error; each monitor takes its basic timeframe and multiplier
        // from a pair of fields.
        var reactionTimes = ReactionTime.Calculate
        (
            (VlfTransmissionTiming)vlfMessageId, vlfMessageOption,
            int.Parse(reactionTimeMonitor), ifOwnDeviceIsEquivalent,
            (MonitorBasicTimeframe)FieldValues.Single(x => x.Field.Index == 208).Value,
            (MonitorTimeframeMultiplier)FieldValues.Single(x => x.Field.Index == 210).Value,
            ifUseWhiteningIsEnabled,
            (MonitorBasicTimeframe)FieldValues.Single(x => x.Field.Index == 211).Value,
            (MonitorTimeframeMultiplier)FieldValues.Single(x => x.Field.Index == 213).Value
        );

        // A null time shows as "Not Available", and a time of 120 becomes "120 ms".
        Monitor1PerformanceLevelC = reactionTimes.VeryLowFrequencyTimeInMilliseconds != null ? $"{reactionTimes.VeryLowFrequencyTimeInMilliseconds} ms" : "Not Available";
        Monitor1PerformanceLevelD = reactionTimes.Monitor1TimeInMilliseconds != null ? $"{reactionTimes.Monitor1TimeInMilliseconds} ms" : "Not Available";
        Monitor2PerformanceLevelD = reactionTimes.Monitor2TimeInMilliseconds != null ? $"{reactionTimes.Monitor2TimeInMilliseconds} ms" : "Not Available";

        InitializeComponent();
        DataContext = this;
    }

    // Method for closing the window
    public void Close(object sender, RoutedEventArgs e)
    {
        // This resolves to the parameterless Window.Close rather than to this handler, so it
        // closes the window instead of recursing.
        Close();
    }

    // Required code for binding to work
    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) 
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // It returns false without raising PropertyChanged when the value is unchanged, so callers
        // can tell whether a notification was sent.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
