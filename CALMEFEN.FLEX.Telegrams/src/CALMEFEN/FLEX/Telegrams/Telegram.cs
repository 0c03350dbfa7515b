using Microsoft.Extensions.Configuration;
using System.Text;

namespace CALMEFEN.FLEX.Telegrams
{
    /// <summary>
    /// One telegram on the serial link, laid out big-endian as: start of frame 0xAA 0x55 (2 bytes,
    /// which ASCII text never holds), type (1), username (16, ASCII), MAC address (6, zeros before
    /// Connect), block (1), blocks in transmission (1), start index (2), data length (2), data.
    /// </summary>
    public class Telegram
    {
        public static readonly byte[] StartOfFrame = { 0xAA, 0x55 };

        private const int UsernameLength = 16;
        private const int MacAddressLength = 6;
        private const int HeaderLength = 31;

        private readonly IConfiguration? Configuration;

        public Telegram(TelegramTypes type, string username, byte[]? macAddress, IConfiguration? configuration,
            byte[]? data, byte block = 1, byte blocksInTransmission = 1, ushort startIndex = 0)
        {
            Type = type;
            Username = username.PadRight(UsernameLength)[..UsernameLength];
            MacAddress = macAddress ?? new byte[MacAddressLength];
            Configuration = configuration;
            Data = data ?? Array.Empty<byte>();
            Block = block;
            BlocksInTransmission = blocksInTransmission;
            StartIndex = startIndex;

            Bytes = StartOfFrame
                .Append((byte)type)
                .Concat(Encoding.ASCII.GetBytes(Username))
                .Concat(MacAddress)
                .Append(block)
                .Append(blocksInTransmission)
                .Concat(ConvertNumberToBytes(startIndex))
                .Concat(ConvertNumberToBytes((ushort)Data.Length))
                .Concat(Data)
                .ToArray();
        }

        public TelegramTypes Type { get; }
        public string Username { get; }
        public byte[] MacAddress { get; }
        public byte Block { get; }
        public byte BlocksInTransmission { get; }
        public ushort StartIndex { get; }
        public byte[] Data { get; }
        public byte[] Bytes { get; }

        /// <summary>
        /// Set only for a Data telegram parsed while logs are being read.
        /// </summary>
        public Log? Log { get; private init; }

        public static bool MightBeStartOfFrame(int index, byte[] bytes) => bytes[index] == StartOfFrame[0];

        public static bool IsStartOfFrame(int index, byte[] bytes) =>
            index + 1 < bytes.Length && bytes[index] == StartOfFrame[0] && bytes[index + 1] == StartOfFrame[1];

        /// <summary>
        /// Reads the telegram at the start of the bytes; returns null while it is incomplete.
        /// Bytes after the telegram are left alone.
        /// </summary>
        public static Telegram? Parse(byte[] bytes, IConfiguration? configuration, bool isLog)
        {
            if (bytes.Length < HeaderLength)
            {
                return null;
            }

            var dataLength = ConvertBytesToNumber(bytes, 29);
            if (bytes.Length < HeaderLength + dataLength)
            {
                return null;
            }

            var type = (TelegramTypes)bytes[2];
            var data = bytes[HeaderLength..(HeaderLength + dataLength)];

            return new Telegram(type, ConvertToString(bytes[3..19]), bytes[19..25], configuration, data,
                bytes[25], bytes[26], ConvertBytesToNumber(bytes, 27))
            {
                Log = isLog && type == TelegramTypes.Data ? new Log(data) : null
            };
        }

        public static string ConvertToByteString(byte[] bytes) => string.Join(" ", bytes.Select(x => x.ToString("X2")));

        public static string ConvertToString(byte[] bytes) => Encoding.ASCII.GetString(bytes);

        public static byte[] ConvertNumberToBytes(ushort number) => new[] { (byte)(number >> 8), (byte)number };

        private static ushort ConvertBytesToNumber(byte[] bytes, int index) => (ushort)((bytes[index] << 8) | bytes[index + 1]);

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine($"Type: {Type}");
            builder.AppendLine($"Username: '{Username}'");
            builder.AppendLine($"MAC Address: {ConvertToByteString(MacAddress)}");
            builder.AppendLine($"Block: {Block} of {BlocksInTransmission}, Start Index: {StartIndex}");
            builder.AppendLine($"Data: {ConvertToByteString(Data)}");

            // The tag status needs the Tester settings, so it is shown only when there are some.
            if (Type == TelegramTypes.TagStatus && Configuration is not null)
            {
                builder.Append(new TagStatus(Data, Configuration));
            }

            if (Log is not null)
            {
                builder.Append(Log);
            }

            return builder.ToString();
        }
    }
}
