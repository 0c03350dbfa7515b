// A stand-in for the WpfScreenHelper package, which the registry doesn't serve. It knows only the
// primary screen, whose working area WPF itself gives.
using System.Collections.Generic;
using System.Windows;

namespace WpfScreenHelper;

public class Screen
{
    public static IEnumerable<Screen> AllScreens => new[] { PrimaryScreen };

    public static Screen PrimaryScreen => new();

    public Rect WorkingArea => SystemParameters.WorkArea;
}
