/*
 * Saves and restores a WPF window's position, size and state as a JSON string, using LoadSetting
 * and SaveSetting brought in statically from MainWindow. The setting key is the window name plus a
 * fixed suffix. Restoring puts the window in Normal state, applies the stored bounds, then applies
 * the stored state. If neither corner of the window then lies in a screen's working area, the
 * window is shrunk to fit and centred on the primary screen. Saving does nothing until the window
 * has loaded.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using WpfScreenHelper;
using static CalmeFen.Nfc.Gui.MainWindow;

namespace CALMEFEN.FLEX;

public record WindowConfiguration(double Left, double Top, double Width, double Height, WindowState State)
{
    /// <summary>
    /// Appended to the window name to form the setting key, so "Main" is stored under
    /// "MainWindowConfiguration".
    /// </summary>
    private const string SettingSuffix = "WindowConfiguration";

    /// <summary>
    /// Returns false when no setting is stored or the JSON reads as null, and true once the window
    /// has been changed. Malformed JSON makes Deserialize throw a JsonException, which is not
    /// caught here.
    /// </summary>
    public static bool RestoreWindowConfiguration(string windowName, Window window)
    {
        var setting = LoadSetting(windowName + SettingSuffix);
        if (string.IsNullOrWhiteSpace(setting)) return false;

        var configuration = JsonSerializer.Deserialize<WindowConfiguration>(setting);
        if (configuration is null) return false;

        window.WindowState = WindowState.Normal; // for changes to Left and Top
        window.Left = configuration.Left;
        window.Top = configuration.Top;
        window.Width = configuration.Width;
        window.Height = configuration.Height;
        // The state is applied after the bounds, so the bounds set above are in place before a
        // window is maximized or minimized.
        window.WindowState = configuration.State;
        EnsureWindowIsOnScreen(window);
        return true;
    }

    private static void EnsureWindowIsOnScreen(Window window)
    {
        var windowRect = new Rect(window.Left, window.Top, window.Width, window.Height);
        // A window counts as visible if either its top-left or its bottom-right corner lies in any
        // screen's working area.
        if (Screen.AllScreens.Any(screen => screen.WorkingArea.Contains(windowRect.TopLeft) || screen.WorkingArea.Contains(windowRect.BottomRight))) return;

        var screen     = Screen.PrimaryScreen.WorkingArea;
        // Example: a saved 2000x1200 window on a 1920x1040 working area becomes 1728x936 (90% of
        // each side) and is placed 96 right and 52 down from the working area's origin.
        var width      = Math.Min(window.Width, screen.Width * 0.9);
        var height     = Math.Min(window.Height, screen.Height * 0.9);
        window.Width  = width;
        window.Height = height;
        window.Left   = screen.Left + ((screen.Width - window.Width) / 2);
        window.Top    = screen.Top + ((screen.Height - window.Height) / 2);
    }

    public static void SaveWindowConfiguration(string windowName, Window window)
    {
        // Skips saving for a window that has not loaded, so its bounds before loading do not
        // replace the stored setting.
        if (!window.IsLoaded) return;

        var configuration = new WindowConfiguration(window.Left, window.Top, window.Width, window.Height, window.WindowState);
        SaveSetting(JsonSerializer.Serialize(configuration), windowName + SettingSuffix);
    }
}
