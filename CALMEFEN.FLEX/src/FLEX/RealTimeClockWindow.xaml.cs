/*
 * Shows a date-time as separate UTC date and time strings, which are computed once in the
 * constructor before the window binds to itself.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace CALMEFEN.FLEX;

public partial class RealTimeClockWindow : INotifyPropertyChanged
{
    public string RealTimeClockDate { get; }
    public string RealTimeClockTime { get; }

    public RealTimeClockWindow(DateTime dateTime)
    {
        Title = "Real Time Clock";
        // ToUniversalTime treats an Unspecified kind as local time and leaves a Utc value
        // unchanged.
        var utcTime = dateTime.ToUniversalTime();
        RealTimeClockDate = utcTime.ToString("yyyy-MM-dd");
        // HH gives 24-hour time and 'UTC' is a literal suffix, so 14:05:09 shows as "14:05:09
        // UTC".
        RealTimeClockTime = utcTime.ToString("HH:mm:ss 'UTC'");
        InitializeComponent();
        DataContext = this;
    }

    // Method for closing the window
    public void Close(object sender, RoutedEventArgs e)
    {
        // This calls the parameterless Window.Close, not this handler.
        Close();
    }

    // Required code for binding to work
    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
