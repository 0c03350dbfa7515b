/*
 * Reads fields at fixed offsets from one raw log record: a 16-byte username, a timestamp from
 * bytes 16 onward, and a hash from byte 24 on. ToString prints them as text.
 */
namespace CALMEFEN.FLEX.Telegrams;

public class Log
{
    private byte[] bytes;

    public Log(byte[] bytes)
    {
        this.bytes = bytes;
    }
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("Log");

        sb.AppendLine($"Username: '{Username}'");
        sb.AppendLine($"Timestamp: {Timestamp:O}");
        sb.AppendLine($"Hash: {Hash}");
        sb.AppendLine();

        return sb.ToString();
    }

    /// <summary>
    /// Formats every byte from offset 24 to the end as hex pairs separated by spaces, such as "0A
    /// 1B 2C".
    /// </summary>
    public string Hash => BitConverter.ToString(bytes[24..]).Replace("-", " ");

    public DateTime? Timestamp => TagStatus.GetTimestamp(bytes[16..23]);
    /// <summary>
    /// The range ..16 takes bytes 0 to 15, the 16-character padded username.
    /// </summary>
    public string Username => Telegram.ConvertToString(bytes[..16]);
}
