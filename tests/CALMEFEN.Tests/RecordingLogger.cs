/*
 * Each ILogger call is appended to its own queue in call order. Concurrent queues let Telegrapher
 * write entries and a test read them from different threads without locks.
 */
using System.Collections.Concurrent;
using CALMEFEN.FLEX.Telegrams;

namespace CALMEFEN.Tests;

/// <summary>
/// Keeps what Telegrapher logs, so a test can look at it.
/// </summary>
public class RecordingLogger : ILogger
{
    public ConcurrentQueue<Telegram> Sent { get; } = new();
    public ConcurrentQueue<object> Received { get; } = new();
    public ConcurrentQueue<object> Errors { get; } = new();
    public ConcurrentQueue<string> Lines { get; } = new();
    public ConcurrentQueue<string> Fragments { get; } = new();
    public ConcurrentQueue<string> Fatals { get; } = new();

    public void LogSend(Telegram telegram) => Sent.Enqueue(telegram);
    public void LogError(object message) => Errors.Enqueue(message);
    public void LogReceived(object message) => Received.Enqueue(message);
    public void Log(string line) => Lines.Enqueue(line);
    public void LogFragment(string telegramFragmentString) => Fragments.Enqueue(telegramFragmentString);
    /// <summary>
    /// The title is dropped; only the message is kept.
    /// </summary>
    public void LogFatal(string message, string title) => Fatals.Enqueue(message);
}
