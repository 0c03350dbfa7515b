// A stand-in for the FLEX device, which can't be had here. It opens a pseudo-terminal, whose slave
// path Telegrapher opens as a serial port, and answers the telegrams that arrive on it: its memory,
// its clock and its log records are kept for real.
using System.Runtime.InteropServices;
using System.Text;
using CALMEFEN.FLEX.Telegrams;
using CALMEFEN.FLEX.USB;
using Microsoft.Win32.SafeHandles;

namespace FlexDevice;

public sealed class FlexDevice : IDisposable
{
    private const int ReadWrite = 2;
    private const int NoControllingTerminal = 0x100;
    private const int MaximumDataLength = 128;

    private static readonly byte[] DeviceMacAddress = { 0x02, 0x46, 0x4C, 0x45, 0x58, 0x01 };

    private readonly FileStream Master;
    private readonly List<byte> Received = new();
    private readonly List<byte[]> LogRecords = new();
    private readonly byte[] Memory = new byte[512];
    private TimeSpan ClockOffset = TimeSpan.Zero;

    public FlexDevice()
    {
        var descriptor = posix_openpt(ReadWrite | NoControllingTerminal);
        if (descriptor < 0 || grantpt(descriptor) != 0 || unlockpt(descriptor) != 0)
        {
            throw new IOException("No pseudo-terminal could be opened.");
        }

        PortName = Marshal.PtrToStringAnsi(ptsname(descriptor))!;
        Master = new FileStream(new SafeFileHandle(descriptor, true), FileAccess.ReadWrite, 1);
        new Thread(Listen) { IsBackground = true }.Start();
    }

    public string PortName { get; }

    public bool IsDebugEnabled { get; private set; }

    /// <summary>
    /// Puts bytes on the line as they are: device text, a piece of a telegram, a tag status.
    /// </summary>
    public void SendRaw(byte[] bytes)
    {
        lock (Master)
        {
            Master.Write(bytes);
            Master.Flush();
        }
    }

    private void Listen()
    {
        var buffer = new byte[1024];
        try
        {
            int count;
            while ((count = Master.Read(buffer)) > 0)
            {
                Received.AddRange(buffer[..count]);
                HandleReceived();
            }
        }
        catch (IOException)
        {
            // The slave side was closed.
        }
    }

    private void HandleReceived()
    {
        while (true)
        {
            var bytes = Received.ToArray();
            var start = Enumerable.Range(0, bytes.Length).FirstOrDefault(i => Telegram.IsStartOfFrame(i, bytes), -1);
            if (start < 0)
            {
                return;
            }

            var telegram = Telegram.Parse(bytes[start..], null, false);
            if (telegram is null)
            {
                return;
            }

            Received.RemoveRange(0, start + telegram.Bytes.Length);
            Answer(telegram);
        }
    }

    private void Answer(Telegram telegram)
    {
        void Reply(TelegramTypes type, byte[]? data, byte block = 1, byte blocks = 1, ushort startIndex = 0) =>
            SendRaw(new Telegram(type, telegram.Username, DeviceMacAddress, null, data, block, blocks, startIndex).Bytes);

        var now = new Clock(DateTime.UtcNow + ClockOffset);

        switch (telegram.Type)
        {
            case TelegramTypes.Connect:
                Reply(TelegramTypes.Connected, null);
                break;
            case TelegramTypes.Read:
                var blocks = (byte)(Memory.Length / MaximumDataLength);
                for (var block = 0; block < blocks; block++)
                {
                    var startIndex = (ushort)(block * MaximumDataLength);
                    Reply(TelegramTypes.Data, Memory[startIndex..(startIndex + MaximumDataLength)], (byte)(block + 1), blocks, startIndex);
                }
                break;
            case TelegramTypes.Write:
                telegram.Data.CopyTo(Memory, telegram.StartIndex);
                Reply(TelegramTypes.Acknowledge, [1]);
                break;
            case TelegramTypes.WriteHash:
                // User name (16), clock (7), one unused byte, then the hash.
                LogRecords.Add([.. Encoding.ASCII.GetBytes(telegram.Username), .. now.GetClockBytes(), 0, .. telegram.Data]);
                Reply(TelegramTypes.Acknowledge, [2]);
                break;
            case TelegramTypes.SetClock:
                ClockOffset = new Clock(telegram.Data).DateTime - DateTime.UtcNow;
                Reply(TelegramTypes.Acknowledge, [3]);
                break;
            case TelegramTypes.GetTime:
                Reply(TelegramTypes.Time, now.GetClockBytes());
                break;
            case TelegramTypes.ReadLog:
                for (var index = 0; index < LogRecords.Count; index++)
                {
                    Reply(TelegramTypes.Data, LogRecords[index], (byte)(index + 1), (byte)LogRecords.Count);
                }
                break;
            case TelegramTypes.System when telegram.Data is [1]:
                IsDebugEnabled = true;
                Reply(TelegramTypes.Acknowledge, [4]);
                break;
            case TelegramTypes.System when telegram.Data is [2]:
                IsDebugEnabled = false;
                Reply(TelegramTypes.Acknowledge, [5]);
                break;
            case TelegramTypes.System when telegram.Data is [255]:
                Reply(TelegramTypes.Acknowledge, [6]);
                break;
        }
    }

    public void Dispose() => Master.Dispose();

    [DllImport("libc", SetLastError = true)]
    private static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int grantpt(int descriptor);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlockpt(int descriptor);

    [DllImport("libc")]
    private static extern IntPtr ptsname(int descriptor);
}
