/*
 * Creates the sensor bus for a chosen kind, passing the FTDI timing settings through to the FTDI
 * bus.
 */
using System.IO.Ports;

namespace MivoVio;

public static class SensorBusFactory
{
    public static readonly string[] Names =
    {
        "Arduino Mega bridge (arduino_mega9bit.ino)",
        "FTDI direct (FT232, 125000 baud, Mark/Space parity)",
    };

    /// <summary>
    /// Any kind other than Ftdi yields the bridge client.
    /// </summary>
    public static ISensorBus Create(BusKind kind, AppSettings settings) =>
        kind == BusKind.Ftdi
            ? new FtdiBus { ReplyGapMs = settings.FtdiGapMs, EchoTimeoutMs = settings.FtdiEchoTimeoutMs }
            : new BridgeClient();
}
