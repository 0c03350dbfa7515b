/*
 * Thrown when a named serial port cannot be opened or written to; the message names the operation
 * and can wrap the original error.
 */
using System;

namespace CalmeFen.Nfc.Gui.USB;

public class SerialPortUnavailableException(string portName, string operation, Exception? innerException = null) : Exception($"The serial port '{portName}' could not be {operation}. The device may have been disconnected.", innerException)
{
}
