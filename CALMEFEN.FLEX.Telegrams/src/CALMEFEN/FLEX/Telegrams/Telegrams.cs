/*
 * Declares a logging contract and two enums of explicit byte-sized codes, one for telegram kinds
 * and one for test outcomes.
 */
namespace CALMEFEN.FLEX.Telegrams
{
    public interface ILogger
    {
        void LogSend(Telegram telegram);
        void LogError(object message);
        void LogReceived(object message);
        void Log(string line);
        void LogFragment(string telegramFragmentString);
        void LogFatal(string message, string title);
    }

    /// <summary>
    /// Every member has an explicit hex value, so reordering or inserting members leaves existing
    /// codes unchanged.
    /// </summary>
    public enum TelegramTypes
    {
        Connect = 0x01,
        Connected = 0x21,
        System = 0x02,
        SetClock = 0x04,
        Read = 0x10,
        ReadLog = 0x14,
        Write = 0x15,
        WriteHash = 0x16,
        Acknowledge = 0x25,
        GetTime = 0x17,
        Time = 0x27,
        Data = 0x26,
        TagStatus = 0x40
    }

    /// <summary>
    /// None is zero, so a default TestResult reads as None.
    /// </summary>
    public enum TestResult
    {
        None = 0x00,
        Pass = 0x01,
        Fail = 0x02,
        BatteryLow = 0x03,
    }
}
