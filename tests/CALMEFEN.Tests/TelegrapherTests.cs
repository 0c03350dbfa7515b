/*
 * Drives Telegrapher against a FlexDevice whose port Telegrapher opens, and checks the replies and
 * what RecordingLogger records. Each test gets its own device, logger and Telegrapher, and Dispose
 * releases them afterwards. Most tests connect first. Others push raw bytes with SendRaw before
 * connecting, so Telegrapher meets them while waiting for the reply, or read them directly with
 * ReadUntil.
 */
using System.Text;
using CALMEFEN.FLEX.Telegrams;
using CalmeFen.Nfc.Gui.USB;
using U01_Security_Infrastructure_Communication_Control.Types;

namespace CALMEFEN.Tests;

public sealed class TelegrapherTests : IDisposable
{
    private readonly FlexDevice.FlexDevice Device = new();
    private readonly RecordingLogger Logger = new();
    private readonly Telegrapher Telegrapher;

    public TelegrapherTests()
    {
        Telegrapher = new Telegrapher("Alice", Device.PortName, Logger);
    }

    public void Dispose()
    {
        Telegrapher.Dispose();
        Device.Dispose();
    }

    [Fact]
    public async Task ConnectReturnsTheDevicesMacAddress()
    {
        var connected = await Telegrapher.Connect();

        Assert.Equal(TelegramTypes.Connected, connected.Type);
        // The user name comes back padded with spaces to 16 characters.
        Assert.Equal("Alice".PadRight(16), connected.Username);
        Assert.NotEqual(new byte[6], connected.MacAddress);
    }

    [Fact]
    public async Task ReadReturnsTheWholeMemory()
    {
        await Telegrapher.Connect();

        // The memory is 512 bytes, and a fresh device returns all of them as zero.
        Assert.Equal(new byte[512], await Telegrapher.Read());
    }

    [Fact]
    public async Task SentValuesComeBackAtTheirStartIndex()
    {
        await Telegrapher.Connect();
        // The first block starts at index 4, so 0x12 and 0x34 land at 4 and 5. Checking 3 to 6
        // shows that the bytes on both sides stay zero.
        var first = new ContiguousBytes(4);
        first.AddBytes([0x12, 0x34]);
        var second = new ContiguousBytes(300);
        second.AddBytes([0x56]);

        var readBack = await Telegrapher.Send([first, second]);

        // Send returns the whole memory as read back after the write, not just the written bytes.
        Assert.Equal(512, readBack.Length);
        Assert.Equal(new byte[] { 0, 0x12, 0x34, 0 }, readBack[3..7]);
        Assert.Equal(0x56, readBack[300]);
    }

    [Fact]
    public async Task WrittenHashIsKeptInTheLogs()
    {
        await Telegrapher.Connect();
        // The bytes 1 to 32 all differ, so any shift or reordering shows up in the log.
        var hash = Enumerable.Range(1, 32).Select(x => (byte)x).ToArray();

        await Telegrapher.WriteHash(hash);
        // One write must leave exactly one log entry.
        var log = Assert.Single(await Telegrapher.GetLogs());

        Assert.Equal("Alice".PadRight(16), log.Username);
        Assert.Equal(Telegram.ConvertToByteString(hash), log.Hash);
        Assert.NotNull(log.Timestamp);
    }

    [Fact]
    public async Task ClockThatWasSetIsReadBack()
    {
        await Telegrapher.Connect();
        var time = new DateTime(2031, 2, 3, 4, 5, 6, DateTimeKind.Utc);

        Assert.Equal(time, await Telegrapher.SetClock(time));
        var readBack = await Telegrapher.GetTime();

        // The device clock keeps running, so the read-back time may be up to five seconds after
        // the time that was set.
        Assert.InRange(readBack!.Value, time, time.AddSeconds(5));
    }

    [Fact]
    public async Task DebugOutputIsSwitchedAndTheDeviceReset()
    {
        await Telegrapher.Connect();

        await Telegrapher.EnableDebug();
        Assert.True(Device.IsDebugEnabled);
        await Telegrapher.DisableDebug();
        Assert.False(Device.IsDebugEnabled);
        Assert.True(await Telegrapher.Reset());
    }

    [Fact]
    public async Task TelegramSplitAcrossTwoReadsIsReceivedWhole()
    {
        byte[] otherMacAddress = [9, 8, 7, 6, 5, 4];
        // The MAC address is made up, so the one Connect returns can only have come from these
        // bytes.
        var bytes = new Telegram(TelegramTypes.Connected, "Alice", otherMacAddress, null, null).Bytes;

        // The first 10 bytes are read until Telegrapher logs them as a fragment, and only then is
        // the rest sent. Connect must join both parts into one telegram.
        Device.SendRaw(bytes[..10]);
        await ReadUntil(() => !Logger.Fragments.IsEmpty);
        Device.SendRaw(bytes[10..]);

        Assert.Equal(otherMacAddress, (await Telegrapher.Connect()).MacAddress);
    }

    [Fact]
    public async Task DeviceTextIsLoggedLineByLine()
    {
        // Text before the reply is split at "\r\n" and at a lone "\n", and each line is logged
        // without its line ending.
        Device.SendRaw(Encoding.ASCII.GetBytes("debug on\r\nready\n"));
        await Telegrapher.Connect();

        Assert.Equal(["debug on", "ready"], Logger.Lines);
    }

    [Fact]
    public async Task AcceptedTagStatusIsLoggedButNotQueued()
    {
        // The tag status telegram arrives before the connect reply. It is logged as received, no
        // fatal is logged, and Connect still gets its reply.
        Device.SendRaw(new Telegram(TelegramTypes.TagStatus, "Alice", null, null, new byte[24]).Bytes);
        await Telegrapher.Connect();

        Assert.Contains(Logger.Received, x => x is Telegram { Type: TelegramTypes.TagStatus });
        Assert.Empty(Logger.Fatals);
    }

    [Fact]
    public async Task SecondStartOfFrameAtTheEndOfAFragmentIsRefused()
    {
        // Sends a start of frame, three bytes, then a second start of frame at the very end.
        // Reading goes on until a fatal is logged, and exactly one error must name the second
        // start.
        Device.SendRaw([.. Telegram.StartOfFrame, 0x01, 0x41, 0x41, .. Telegram.StartOfFrame]);
        await ReadUntil(() => !Logger.Fatals.IsEmpty);

        Assert.Contains("second start of frame", Assert.Single(Logger.Errors).ToString());
    }

    /// <summary>
    /// Reads what the device sent until the condition holds or Telegrapher's 5-second timeout runs
    /// out.
    /// </summary>
    private async Task ReadUntil(Func<bool> condition)
    {
        // The loop gives up once 5000 ms have passed.
        using var timeout = new U01_Security_Infrastructure_Communication_Control.Types.Timeout(5000);
        while (!condition() && !timeout.IsExpired)
        {
            // Every pass reads once under the same timeout. Task.Yield lets other queued work run
            // between reads.
            await Telegrapher.ReadFromDeviceWithErrorHandling(timeout);
            await Task.Yield();
        }
    }
}
