/*
 * Runs request and reply exchanges with a device over a serial port. Each request is built as a
 * Telegram carrying the 16-character padded username and the MAC address learned from the
 * Connected reply. Incoming bytes arrive from the DataReceived event or from polling inside Read.
 * Both paths go through ReadFromDeviceWithErrorHandling, which lets one reader run at a time,
 * carries an unfinished frame over to the next read, parses frames and queues them. Read then
 * takes from the queue until it finds the expected type, within five seconds. Replies other than
 * Connected are compared with the stored MAC address, so Connect is expected to run first.
 */
namespace CalmeFen.Nfc.Gui.USB;

using System.Collections.Concurrent;
using System.IO.Ports;
using System.Reactive.Subjects;
using System.Text;
using Microsoft.Extensions.Configuration;
using CALMEFEN.FLEX.Telegrams;
using CALMEFEN.FLEX.USB;
using U01_Security_Infrastructure_Communication_Control.Types;

public class Telegrapher : IDisposable
{
    /// <summary>
    /// Null until a Connected telegram is dequeued. After that it goes into every outgoing
    /// telegram, and every other reply must match it.
    /// </summary>
    private byte[] MacAddress;
    private readonly string Username;
    private readonly SerialPort SerialPort;
    /// <summary>
    /// Holds the bytes of a frame start that had not fully arrived when one read ended. The next
    /// ReadFromDevice call puts them in front of the newly read bytes.
    /// </summary>
    private readonly List<byte> TelegramFragment = new();
    /// <summary>
    /// Filled by ReadFromDevice and drained by ReadFromQueue. ReadFromQueue drops any telegram that
    /// is not of the requested type.
    /// </summary>
    private readonly ConcurrentQueue<Telegram> TelegramQueue = new();
    private readonly ILogger Logger;
    private readonly IConfiguration? Configuration;
    private readonly bool ShouldAcceptTagStatusTelegrams;
    /// <summary>
    /// Guards the check-and-set of IsReading, so the event handler and the polling in Read never
    /// read the port at the same time.
    /// </summary>
    private readonly object ReadLock = new();
    /// <summary>
    /// Gathers bytes found outside frames as text until a newline arrives, then the line is logged.
    /// </summary>
    private StringBuilder NonTelegramCharacters = new();

    private bool IsReading;

    /// <summary>
    /// Passed to reads started by DataReceived, so frames that arrive during GetLogs are parsed as
    /// log records.
    /// </summary>
    bool IsReadingLogs = false;

    // constructors

    public Telegrapher
    (
        string username,
        string serialPortName,
        ILogger logger,
        bool shouldAcceptTagStatusTelegrams = true,
        IConfiguration? configuration = null
    )
    {
        Logger = logger;
        Configuration = configuration;
        ShouldAcceptTagStatusTelegrams = shouldAcceptTagStatusTelegrams;
        // Pads to exactly 16 characters, for example "bob" plus 13 spaces. Every reply's username
        // is compared with this padded value.
        Username = username.PadRight(16);
        SerialPort = GetSerialPort(serialPortName);
        // Subscribed only after GetSerialPort has opened the port, because a failed open throws
        // first.
        SerialPort.DataReceived += SerialPortDataReceived;
    }

    private static SerialPort GetSerialPort(string name)
    {
        // 115200 baud, no parity and 8 data bits. A write that blocks longer than 5000 ms fails.
        var serialPort = new SerialPort(name, 115200, Parity.None, 8)
        {
            WriteTimeout = 5000
        };

        try
        {
            serialPort.Open();
        }
        catch (Exception innerException) when (IsSerialPortUnavailableException(innerException))
        {
            // Only the exception types listed in IsSerialPortUnavailableException are turned into
            // SerialPortUnavailableException; other errors pass through unchanged.
            serialPort.Dispose();
            throw new SerialPortUnavailableException(name, "opened", innerException);
        }

        return serialPort;
    }

    private async void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Each event gets its own 5000 ms deadline. Errors are logged inside
        // ReadFromDeviceWithErrorHandling, so none escape this async void handler.
        using var deadline = new Timeout(5000);
        await ReadFromDeviceWithErrorHandling(deadline, IsReadingLogs);
    }

    // public methods

    public async Task<byte[]> Read()
    {
        await Write(TelegramTypes.Read);
        return await ReceiveData();
    }

    public async Task<Telegram> Connect()
    {
        await Write(TelegramTypes.Connect);
        // Reading a Connected telegram stores its MAC address in ReadFromQueue.
        return await Read(TelegramTypes.Connected);
    }

    // implementation of Read and ReadLogs (avoiding too much duplication)

    private async Task<byte[]> ReceiveData()
    {
        Telegram? telegram = null;
        var result = new List<byte>();

        // special case, take the aggregate of Data from each telegram

        do
        {
            // Keeps reading Data telegrams until Block reaches BlocksInTransmission. For blocks 1,
            // 2 and 3 of 3, it joins three payloads in arrival order and stops after block 3.
            telegram = await Read(TelegramTypes.Data);
            result.AddRange(telegram.Data);
        }
        while (telegram.Block < telegram.BlocksInTransmission);

        return result.ToArray();
    }

    private async Task<Log[]> ReceiveLogs()
    {
        Telegram? telegram = null;
        var result = new List<Log>();

        // special case, take the aggregate of Logs from each telegram

        do
        {
            // Passes isLog so frames are parsed as log records. A Data telegram without a Log
            // fails the whole transfer.
            telegram = await Read(TelegramTypes.Data, true);

            if (telegram.Log is null)
            {
                throw new InvalidOperationException();
            }

            result.Add(telegram.Log);
        }
        while (telegram.Block < telegram.BlocksInTransmission);

        return result.ToArray();
    }

    // generic operations

    private async Task Write(TelegramTypes type, byte[]? data = null)
    {
        // Write throws when the port cannot be used; TryWrite reports the same case as false.
        var telegram = CreateTelegram(type, data);
        await Write(telegram);
    }

    private Telegram CreateTelegram(TelegramTypes type, byte[]? data = null)
    {
        return new Telegram(
            type,
            Username,
            MacAddress,
            Configuration,
            data
        );
    }

    private async Task Write(Telegram telegram)
    {
        var written = await TryWrite(telegram);

        if (written is false)
        {
            throw new SerialPortUnavailableException(SerialPort.PortName, "opened or written to");
        }
    }

    private async Task<bool> TryWrite(TelegramTypes type, byte[]? data = null)
    {
        var telegram = CreateTelegram(type, data);
        return await TryWrite(telegram);
    }

    private async Task<bool> TryWrite(Telegram telegram)
    {
        // Reopens the port if it has closed, for example after it was closed and the device
        // returned.
        if (TryOpenSerialPort() is false)
        {
            return false;
        }

        try
        {
            SerialPort.Write(telegram.Bytes, 0, telegram.Bytes.Length);
        }
        catch (Exception ex) when (IsSerialPortUnavailableException(ex))
        {
            Logger.LogError($"The serial port '{SerialPort.PortName}' could not be written to.");
            Logger.LogError(ex.ToString());
            return false;
        }

        // Logged only after the bytes have been handed to the port.
        Logger.LogSend(telegram);
        return true;
    }

    private bool TryOpenSerialPort()
    {
        if (SerialPort.IsOpen)
        {
            return true;
        }

        try
        {
            SerialPort.Open();
            return true;
        }
        catch (Exception ex) when (IsSerialPortUnavailableException(ex))
        {
            Logger.LogError($"The serial port '{SerialPort.PortName}' could not be opened.");
            Logger.LogError(ex.ToString());
            return false;
        }
    }

    private async Task<Telegram> Read(TelegramTypes telegramType, bool isLog = false)
    {
        // One 5000 ms budget covers the whole wait, including the device reads and the 100 ms
        // pauses.
        using var timeout = new Timeout(5000);

        try
        {
            while (timeout.IsExpired is false)
            {
                // Polls the port directly so waiting does not depend on the event firing. If
                // another reader is busy this returns at once, and the queue is still checked.
                await ReadFromDeviceWithErrorHandling(timeout, isLog);

                var telegram = await ReadFromQueue(telegramType);

                if (telegram is not null)
                {
                    return telegram;
                }

                // When the timeout cancels this delay, it throws TaskCanceledException. That
                // exception is caught, and the method then ends with a TimeoutException.
                await Task.Delay(100, timeout.Token);
            }
        }
        catch (TaskCanceledException)
        {
            // do nothing, because this is raised by Task.Delay when the timeout expires
        }

        throw new TimeoutException("The read operation could not retrieve the expected telegram within the timeout period.");
    }

    // returns null if the queue doesn't have a telegram with the specified type
    private async Task<Telegram?> ReadFromQueue(TelegramTypes type)
    {
        Telegram? telegram = null;

        do
        {
            // Dequeues until the requested type turns up, and other types are discarded. With a
            // queue of [Acknowledge, Data] and a request for Data, the Acknowledge is dropped. An
            // empty queue gives null.
            if (TelegramQueue.TryDequeue(out telegram) is false)
            {
                return null;
            }
        }
        while (telegram.Type != type);

        // Compared with the padded Username, so the reply must carry the same 16 characters.
        if (telegram.Username != Username)
        {
            throw new InvalidOperationException($"The username that was returned ('{telegram.Username}') does not match the currently authenticated user's username ('{Username}').");
        }

        // A Connected reply sets the MAC address. Every other type must carry that same address,
        // or an exception is thrown.
        if (telegram.Type == TelegramTypes.Connected)
        {
            MacAddress = telegram.MacAddress;
        }
        else
        if (telegram.MacAddress.SequenceEqual(MacAddress) is false)
        {
            throw new InvalidOperationException($"The MAC address that was returned ('{telegram.MacAddress}') does not match the one that was returned in the Connected telegram ('{MacAddress}').");
        }

        return telegram;
    }

    private async Task<byte[]> ReadBytes(Timeout timeout, int? count = null)
    {
        // With no count given, it reads exactly the bytes already waiting in the port buffer.
        count ??= SerialPort.BytesToRead;
        ArgumentNullException.ThrowIfNull(count, nameof(count));

        var bytes = new byte[count.Value];
        int totalBytesRead = 0;

        while (totalBytesRead < count)
        {
            var remainingBytesToBeRead = count.Value - totalBytesRead;

            // Each read may use only the time left on the shared timeout. Afterwards ReadTimeout
            // goes back to -1, which means no timeout, so the port keeps no stale limit.
            SerialPort.ReadTimeout = timeout.RemainingMilliseconds;
            var bytesRead = SerialPort.Read(bytes, totalBytesRead, remainingBytesToBeRead);
            SerialPort.ReadTimeout = -1;

            // A read of zero bytes ends the loop with an error instead of retrying forever.
            if (bytesRead == 0)
            {
                // Stream.Read could return 0 if:

                //   The Stream is a NetworkStream and the remote host closed the connection.
                //   The requested number of bytes is zero.
                //   The end of the stream is reached.

                // throw here for clarity as we can't support any of these scenarios

                throw new Exception("End of stream.");
            }

            totalBytesRead += bytesRead;
        }

        return bytes;
    }

    public async Task ReadFromDeviceWithErrorHandling(Timeout timeout, bool isLog = false)
    {
        // Returns without doing anything when the port is closed or no bytes are waiting.
        if (SerialPort.IsOpen is false)
        {
            return;
        }

        if (SerialPort.BytesToRead == 0)
        {
            return;
        }

        lock (ReadLock)
        {
            // A second caller returns without reading, and its bytes are left for the reader
            // already running.
            if (IsReading)
            {
                return;
            }

            IsReading = true;
        }

        try
        {
            await ReadFromDevice(timeout, isLog);
        }
        catch (Exception ex)
        {
            // Every failure is logged and swallowed. The event handler keeps working, and a
            // waiting Read ends in its own timeout if nothing was queued.
            Logger.LogError(ex);
            Logger.LogFatal("There was an error receiving messages from the device.\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace, "Error");
        }
        finally
        {
            // Cleared in finally so a failed read does not block every later read.
            IsReading = false;
        }
    }

    // this method is in a separate synchonized try catch in case anything throws lower in the stack

    private async Task ReadFromDevice(Timeout timeout, bool isLog = false)
    {
        // The stored fragment is taken and cleared before reading, so StoreTelegramFragment can
        // store a new one during this pass.
        var telegramFragment = TelegramFragment.ToArray();
        TelegramFragment.Clear();

        var readBytes = await ReadBytes(timeout);
        var bytes = telegramFragment.Concat(readBytes).ToArray();

        for (int index = 0; index < bytes.Length; index++)
        {
            var @byte = bytes[index];

            if (Telegram.MightBeStartOfFrame(index, bytes))
            {
                // A possible frame start on the very last byte cannot be judged yet. It is kept as
                // a one-byte fragment for the next read.
                if (index == bytes.Length - 1)
                {
                    StoreTelegramFragment(new byte[] { @byte });
                    break; // effectively stop the loop
                }

                if (Telegram.IsStartOfFrame(index, bytes))
                {
                    var subBytes = bytes.Skip(index).ToArray();
                    // Parses from the frame start to the end of the buffer. A null result means
                    // the frame is incomplete, so the rest is kept as a fragment.
                    var telegram = Telegram.Parse(subBytes, Configuration, isLog);

                    if (telegram is null)
                    {
                        StoreTelegramFragment(subBytes);
                        break; // effectively stop the loop
                    }

                    //  else It is valid ! This would be a good point to store the telegram in the queue.

                    if (telegram.Type == TelegramTypes.TagStatus && !ShouldAcceptTagStatusTelegrams)
                    {
                        // Tag Status telegrams are not allowed for this instance, so the process
                        // exits with code 1.
                        Logger.LogFatal("The CALMEFEN FLEX device is sending Tag Status telegrams. These can interfere with the other telegram types.\r\n\r\nTo resolve this issue, connect to the device, change the 'debug 2' setting to something other than 'TAG raw data @ USB' and download the change to the device. Disconnect afterwards to force the device to reset and apply the settings. Keep all tags out of the devices field while completing these steps. \r\n\r\nThe application will now be forced to close. Restart the application to perform the steps above.", "Tag Status Telegram Received");
                        Environment.Exit(1);
                    }

                    // Tag Status telegrams are logged but never queued. Afterwards the index jumps
                    // past the telegram: a 20-byte telegram at index 3 sets index to 22, and the
                    // loop moves on to 23.
                    Logger.LogReceived(telegram);

                    if (telegram.Type != TelegramTypes.TagStatus)
                    {
                        TelegramQueue.Enqueue(telegram);
                    }

                    // skip the rest of the bytes in the current telegram
                    index = index + telegram.Bytes.Length - 1;
                    continue;
                }
            }

            // Any byte that is not part of a frame is decoded as a single ASCII character.
            var character = Encoding.ASCII.GetChars(new byte[] { @byte }).Single();

            var newLine = '\n';
            var carriageReturn = '\r';

            // A newline flushes the gathered line, and carriage returns are dropped, so "OK\r\n"
            // logs "OK".
            if (character == newLine)
            {
                Logger.Log(NonTelegramCharacters.ToString());
                NonTelegramCharacters.Clear();
            }
            else if (character != carriageReturn)
            {
                NonTelegramCharacters.Append(character);
            }
        }
    }

    /// <summary>
    /// The scan runs up to the last position where a whole start of frame fits, so one in the
    /// trailing bytes is detected too.
    /// </summary>
    private static void CheckForSecondStartOfFrame(int index, int length, byte[] bytes)
    {
        // With a start of frame of 2 bytes and a length of 10, positions 2 to 8 are checked.
        for (int otherIndex = index + Telegram.StartOfFrame.Length; otherIndex <= length - Telegram.StartOfFrame.Length; otherIndex++)
        {
            if (Telegram.IsStartOfFrame(otherIndex, bytes))
            {
                var subSubBytes = bytes.Skip(index).Take(length).ToArray();
                var subSubBytesString = Telegram.ConvertToByteString(subSubBytes);
                throw new InvalidOperationException($"The telegram bytes include a second start of frame.\r\n\r\n{subSubBytesString}");
            }
        }
    }

    private void StoreTelegramFragment(byte[] bytes)
    {
        // Only one fragment may be held at a time.
        if (TelegramFragment.Any())
        {
            throw new Exception("There is an existing telegram fragment.");
        }

        // A fragment must begin with a possible start of frame, because ReadFromDevice rescans it
        // from index 0.
        if (Telegram.MightBeStartOfFrame(0, bytes) is false)
        {
            throw new Exception("There is no start of frame.");
        }

        TelegramFragment.AddRange(bytes);
        var sBytes = string.Join(" ", bytes.Select(x => x.ToString("X2")));
        Logger.LogFragment(sBytes);

        // Runs after the fragment has been stored and logged, and throws if another start of frame
        // lies inside it.
        CheckForSecondStartOfFrame(0, bytes.Length, bytes);
    }

    public async Task<byte[]> Send(List<ContiguousBytes> contiguousBytesList)
    {
        var telegrams = new List<Telegram>();
        // Blocks are numbered from 1, and the total is the chunk count cast to a byte. Three
        // chunks become blocks 1, 2 and 3 of 3, each carrying its StartIndex.
        var blockInTransmission = (byte)1;

        foreach (var contiguousBytes in contiguousBytesList)
        {
            var telegram = new Telegram(
                TelegramTypes.Write,
                Username,
                MacAddress,
                Configuration,
                contiguousBytes.Bytes,
                blockInTransmission++,
                (byte)contiguousBytesList.Count,
                contiguousBytes.StartIndex);

            telegrams.Add(telegram);
        }

        foreach (var telegram in telegrams)
        {
            // Each block is written and must be acknowledged before the next one is sent. The
            // Acknowledge must hold a single byte: 1 means success, and 255 or any other value
            // throws.
            await Write(telegram);

            var rx = await Read(TelegramTypes.Acknowledge);
            var data = rx.Data.Single();

            if (data == 1) continue;

            if (data == 255)
            {
                throw new Exception("The acknowledge telegram was not successful.");
            }
            else
            {
                throw new Exception($"The acknowledge telegram had an unsupported value ({data}).");
            }
        }

        // After every block is accepted, the device's data is read back and returned.
        await Write(TelegramTypes.Read);
        return await ReceiveData();
    }

    public async Task WriteHash(byte[] hash)
    {
        var telegram = CreateTelegram(TelegramTypes.WriteHash, hash);
        await Write(telegram);

        var rx = await Read(TelegramTypes.Acknowledge);
        var data = rx.Data.Single();

        // For a hash, success is an acknowledgement of 2, and 255 means failure.
        if (data == 255)
        {
            throw new Exception("The acknowledge hash telegram was not successful.");
        }
        else
        if (data != 2)
        {
            throw new Exception("The acknowledge hash telegram had an unsupported value.");
        }
    }

    public async Task<DateTime> SetClock(DateTime? dateTime = null)
    {
        // Returns the time that was sent, not one read from the device. Success is an
        // acknowledgement of 3.
        var clock = new Clock(dateTime);
        await Write(TelegramTypes.SetClock, clock.GetClockBytes());

        var rx = await Read(TelegramTypes.Acknowledge);
        var data = rx.Data.Single();

        if (data == 255)
        {
            throw new Exception("The acknowledge telegram was not successful.");
        }
        else
        if (data != 3)
        {
            throw new Exception($"The acknowledge telegram had an unsupported value ({data}).");
        }

        return clock.DateTime;
    }

    public async Task<DateTime?> GetTime()
    {
        // Any failure, including a timeout, is logged and gives null instead of an exception.
        try
        {
            await Write(TelegramTypes.GetTime);
            var telegram = await Read(TelegramTypes.Time);
            var clock = new Clock(telegram.Data);

            return clock.DateTime;
        }
        catch (Exception ex)
        {
            Logger.LogError("The time could not be retrieved.");
            Logger.LogError(ex.ToString());

            return null;
        }
    }

    public async Task<Log[]> GetLogs()
    {
        // Stays true only while the logs are read, because the finally resets it even on failure.
        IsReadingLogs = true;

        try
        {
            await Write(TelegramTypes.ReadLog);
            return await ReceiveLogs();
        }
        finally
        {
            IsReadingLogs = false;
        }
    }

    public void Dispose()
    {
        if (SerialPort.IsOpen)
        {
            // The base stream is disposed before Close, and only while the port is open.
            SerialPort.BaseStream.Dispose();
            SerialPort.Close();
        }

        SerialPort.Dispose();
    }

    public async Task EnableDebug()
    {
        // A System telegram carries one data byte, and the device must answer with a paired value.
        // Enable sends 1 and expects 4, disable sends 2 and expects 5, and reset sends 255 and
        // expects 6.
        await System(1, 4);
    }

    public async Task DisableDebug()
    {
        await System(2, 5);
    }

    /// <summary>
    /// Reset returns false when the port cannot be written, while the other two throw
    /// SerialPortUnavailableException.
    /// </summary>
    public async Task<bool> Reset() => await TrySystem(255, 6);

    private async Task System(byte data, int acknowledgement)
    {
        var systemWritten = await TrySystem(data, acknowledgement);

        if (systemWritten is false)
        {
            throw new SerialPortUnavailableException(SerialPort.PortName, "opened or written to");
        }
    }

    private static bool IsSerialPortUnavailableException(Exception ex)
    {
        // These exception types are treated as an unavailable port. Both opening and writing use
        // this test.
        return ex is FileNotFoundException or IOException or UnauthorizedAccessException or InvalidOperationException;
    }

    private async Task<bool> TrySystem(byte data, int acknowledgement)
    {
        // If the write fails, it returns false without waiting for a reply. A wrong
        // acknowledgement throws instead.
        var written = await TryWrite(TelegramTypes.System, [data]);

        if (written is false)
        {
            return false;
        }

        var rx = await Read(TelegramTypes.Acknowledge);

        var datum = rx.Data.Single();

        if (datum != acknowledgement)
        {
            throw new Exception("The acknowledge telegram was not successful.");
        }

        return true;
    }
}
