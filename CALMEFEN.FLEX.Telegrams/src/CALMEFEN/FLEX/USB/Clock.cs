using System.Numerics;

namespace CALMEFEN.FLEX.USB;

public class Clock
{
    public readonly DateTime DateTime;

    public Clock(DateTime? dateTime = default)
    {
        DateTime = dateTime ?? DateTime.UtcNow;
    }

    public Clock(byte[] clockBytes)
    {
        var convertedClock = clockBytes.Select(ConvertClockByteToByte).ToList();

        DateTime = new DateTime(convertedClock[6] + 2000, convertedClock[5], convertedClock[4], convertedClock[2],
            convertedClock[1], convertedClock[0], DateTimeKind.Utc);
    }

    /// <summary>
    /// Reads one packed decimal byte: the high nibble is the tens digit and the low nibble the
    /// units, so 0x59 gives 59.
    /// </summary>
    internal static int ConvertClockByteToByte(byte @byte)
    {
        int tens = (@byte >> 4) & 0x0F;
        int units = @byte & 0x0F;

        return tens * 10 + units;
    }

    /// <summary>
    /// Inverse of ConvertClockByteToByte: 45 gives 0x45. Values above 99 do not fit in two digits
    /// and are rejected.
    /// </summary>
    internal static byte ConvertByteToClockByte(byte number)
    {
        if (number > 99)
            throw new ArgumentException(nameof(number));

        int tens = number / 10;
        int units = number % 10;

        return (byte)((tens << 4) | units);
    }

    public byte[] GetClockBytes()
    {
        // Field order is second, minute, hour, weekday, day, month, two-digit year. Every field but
        // the weekday, which stays a single set bit, is packed decimal. The byte-array constructor
        // reads the same positions, skips the weekday and adds 2000 to the year.
        return new[]
        {
            DateTime.Second,
            DateTime.Minute,
            DateTime.Hour,
            ConvertDayOfWeekToByte(DateTime.DayOfWeek),
            DateTime.Day,
            DateTime.Month,
            GetLastTwoDigitsOfYear(DateTime.Year),
        }.Select((x, index) => index == 3 ? (byte)x : ConvertByteToClockByte((byte)x)).ToArray();
    }

    /// <summary>
    /// The weekday is a single set bit: Sunday gives 0x01 and Wednesday gives 0x08.
    /// </summary>
    public static byte ConvertDayOfWeekToByte(DayOfWeek dayOfWeek)
    {
        return (byte)(1 << (int)dayOfWeek);
    }

    /// <summary>
    /// Counts the trailing zero bits, so 0x08 maps back to Wednesday.
    /// </summary>
    public static DayOfWeek ConvertByteToDayOfWeek(byte dayOfWeek)
    {
        return (DayOfWeek)BitOperations.TrailingZeroCount(dayOfWeek);
    }


    public static byte GetLastTwoDigitsOfYear(int year)
    {
        return (byte)(year % 100);
    }
}
