/*
 * Writes log entries to the console window of the WPF main window, each under a coloured title
 * line. Sent, received and fragment telegrams appear only when the user is an administrator and
 * telegram display is switched on. Errors and plain lines are always queued. Every write is queued
 * onto the UI dispatcher, so callers on any thread return at once. LogFatal instead shows a
 * blocking message box.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CalmeFen.Nfc.Gui;

namespace CALMEFEN.FLEX;

public class Logger : CALMEFEN.FLEX.Telegrams.ILogger
{
    /// <summary>
    /// Static, so the lock is shared by every Logger instance and one entry's title and message
    /// stay adjacent.
    /// </summary>
    private static readonly object ConsoleWindowLock = new();

    public void LogSend(CALMEFEN.FLEX.Telegrams.Telegram telegram)
    {
        if (!App.IsAdministrator)
        {
            return;
        }

        if (!App.ShouldDisplayTelegramsForAdministrators)
        {
            return;
        }

        Log(telegram, Brushes.Blue, "Telegram Sent");
    }

    private static void Log(object message, Brush color, string title)
    {
        // When there is no running Application, nothing is queued and the entry is dropped.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Checked inside the queued action, because the main window may not be a MainWindow
            // yet, or may already be gone, when the action runs.
            if (ConsoleWindow == null)
            {
                return;
            }

            lock (ConsoleWindowLock)
            {
                ConsoleWindow.WriteLine("--- " + title + " ---", color);
                ConsoleWindow.WriteLine(message.ToString(), color);
            }
        }));
    }

    /// <summary>
    /// Evaluated again on each access, and null whenever the current main window is not a
    /// MainWindow.
    /// </summary>
    private static ConsoleWindow? ConsoleWindow =>
        Application.Current?.MainWindow is MainWindow window ? window.ConsoleWindow : null;

    public void LogError(object message) => Log(message, Brushes.Red, "Error");

    private void LogWarning(object message, string title) => Log(message, Brushes.Olive, title);

    public void LogReceived(object message)
    {
        if (!App.IsAdministrator)
        {
            return;
        }

        if (!App.ShouldDisplayTelegramsForAdministrators)
        {
            return;
        }

        Log(message, Brushes.Green, "Telegram Received");
    }

    public void Log(string line)
    {
        // As in the other log methods, with no running application nothing is logged.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Unlike Log(object, ...), this method checks for the window inside the lock.
            lock (ConsoleWindowLock)
            {
                if (ConsoleWindow == null)
                {
                    return;
                }

                ConsoleWindow.WriteLine(line, Brushes.Black);
            }
        }));
    }

    public void LogFragment(string telegramFragmentString)
    {
        if (!App.IsAdministrator)
        {
            return;
        }

        if (!App.ShouldDisplayTelegramsForAdministrators)
        {
            return;
        }

        // Fragments are shown in olive under their own title, through LogWarning.
        LogWarning(telegramFragmentString, "Telegram Fragment Received");
    }

    /// <summary>
    /// Runs on the caller's thread, blocks until OK is pressed, and is not limited to
    /// administrators.
    /// </summary>
    public void LogFatal(string message, string title) => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
}
