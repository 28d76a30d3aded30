/*
 * Drives a half-duplex sensor bus through a SerialPort, with every public operation serialized on
 * one lock. Query is the only data path: it parses the request text into words, clears stale
 * input, then either reads the reply to one address word or writes a multi-word frame with echo
 * checks, returning the bytes as space-separated hex. currentParity mirrors the port's parity so
 * the port is only reconfigured when the 9th bit changes. Port errors during a query close the
 * port and surface as InvalidOperationException, so Open must be called again before the next
 * query.
 */
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace MivoVio;

/// <summary>
/// Sensor bus on a native FTDI serial port. 9-bit words go out as 8 data bits with mark
/// parity when the 9th bit is set and space parity otherwise, 125 kbaud, 1 stop bit.
/// A multi-word request is written word by word with each echo checked; a single-word
/// request reads the reply until it ends in a valid CRC or the line goes quiet.
/// </summary>
public sealed class FtdiBus : ISensorBus
{
    private readonly object sync = new();
    private SerialPort? port;
    private Parity currentParity = Parity.Mark;
    public event Action<string>? LineLogged;
    public string Kind => "FTDI";
    public bool IsOpen { get { lock (sync) return port is { IsOpen: true }; } }
    public string? PortName { get { lock (sync) return port?.PortName; } }
    public const int BusBaud = 125_000;
    public int ReplyGapMs { get; set; } = 20;
    public int EchoTimeoutMs { get; set; } = 100;
    public int FirstByteTimeoutMs { get; set; } = 300;

    public void Open(string portName, int baudRate)
    {
        lock (sync)
        {
            CloseInternal();
            // ParityReplace 0 leaves bytes with a parity error unchanged and DiscardNull false
            // keeps zero bytes, so reply bytes reach the CRC check as received whatever parity the
            // sender used.
            var p = new SerialPort(portName, BusBaud, Parity.Mark, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                DtrEnable = false,
                RtsEnable = false,
                ParityReplace = 0,
                DiscardNull = false,
                ReadTimeout = 100,
                WriteTimeout = 1000,
                ReadBufferSize = 4096,
            };
            p.Open();
            // The port opens with Mark parity, so the cached value must match or the first
            // SetParity could skip a needed switch.
            currentParity = Parity.Mark;
            port = p;
            Log($"-- opened {portName} @ {BusBaud} 8+Mark/Space 1 (FTDI direct)");
        }
    }

    public void Close() { lock (sync) CloseInternal(); }
    public void Dispose() => Close();

    public string? Query(string request, int timeoutMs)
    {
        lock (sync)
        {
            var p = port;
            if (p is not { IsOpen: true }) throw new InvalidOperationException("Not connected.");
            if (!Protocol.TryParseLine(request, out var words) || words.Count == 0)
            {
                throw new ArgumentException("Bad request: " + request);
            }
            try
            {
                Log("> " + request);
                // Discards leftover bytes so a late reply or echo from an earlier query is not
                // read as the start of this one.
                p.DiscardInBuffer();
                var reply = words.Count == 1
                    ? Read(p, words[0].Value, Math.Min(FirstByteTimeoutMs, timeoutMs))
                    : Write(p, words.Select(w => w.Value).ToList());
                Log(reply is null ? "< RX (none)" : "< " + reply);
                return reply;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Closing here makes IsOpen false, so later queries fail fast with "Not
                // connected." instead of retrying a dead port.
                CloseInternal();
                throw new InvalidOperationException("Serial port lost: " + ex.Message, ex);
            }
        }
    }

    /// <summary>Sends one address word and collects the reply until it ends in a valid
    /// CRC, a gap longer than ReplyGapMs, or 512 bytes.</summary>
    private string? Read(SerialPort p, int addressWord, int firstByteTimeoutMs)
    {
        // Bit 8 of the word selects parity: 0x1A5 goes out as byte 0xA5 with Mark, 0x0A5 as 0xA5
        // with Space.
        SetParity(p, (addressWord & 0x100) != 0 ? Parity.Mark : Parity.Space);
        p.Write([(byte)(addressWord & 0xFF)], 0, 1);
        var bytes = new List<byte>();
        var b = ReadByteWithin(p, firstByteTimeoutMs);
        if (b < 0)
        {
            return null;                                             // head silent - timeout
        }
        bytes.Add((byte)b);
        while (bytes.Count < 512)
        {
            b = ReadByteWithin(p, ReplyGapMs);
            if (b < 0)
            {
                break;
            }
            bytes.Add((byte)b);
            // Checking after every byte ends the read as soon as a frame closes, without waiting
            // out ReplyGapMs; at least two bytes must precede the two CRC bytes.
            if (bytes.Count >= 4 && EndsWithValidCrc(bytes))
            {
                break;
            }
        }
        return Format(bytes);
    }

    private string? Write(SerialPort p, IReadOnlyList<int> words)
    {
        var echo = new List<byte>();
        string? failure = null;
        for (var i = 0; i < words.Count; i++)
        {
            var word = words[i];
            SetParity(p, (word & 0x100) != 0 ? Parity.Mark : Parity.Space);
            p.Write([(byte)(word & 0xFF)], 0, 1);
            // Each written byte comes back on the bus, so the next word is only sent after its
            // echo arrives.
            var received = ReadByteWithin(p, EchoTimeoutMs);
            if (received < 0)
            {
                failure = $"no echo at byte {i}";
                break;
            }
            echo.Add((byte)received);
            if (received != (word & 0xFF))
            {
                failure = $"echo mismatch at byte {i}";
                break;
            }
        }
        Log(failure is null ? $"# WR ok {words.Count}" : "# WR " + failure);
        // After a failure the echo received so far is still returned and the failure appears only
        // in the log; null means the first byte got no echo.
        return echo.Count == 0 ? null : Format(echo);
    }

    private void SetParity(SerialPort p, Parity parity)
    {
        if (currentParity == parity)
        {
            return;
        }
        // Let bytes queued under the previous parity go out before switching.
        var deadline = Environment.TickCount64 + 50;
        while (p.BytesToWrite > 0 && Environment.TickCount64 < deadline)
        {
            Thread.Yield();
        }

        p.Parity = parity;
        currentParity = parity;
    }

    private static int ReadByteWithin(SerialPort p, int timeoutMs)
    {
        // A zero or negative timeout becomes 1 ms; a timeout returns -1 as "no byte".
        p.ReadTimeout = Math.Max(1, timeoutMs);
        try
        {
            return p.ReadByte();
        }
        catch (TimeoutException)
        {
            return -1;
        }
    }

    /// <summary>True when the last two bytes, least-significant first, are the CRC of the bytes before them.</summary>
    private static bool EndsWithValidCrc(List<byte> data)
    {
        var count = data.Count;
        // Trailing bytes 0x34 then 0x12 give the CRC 0x1234.
        var crc = data[count - 2] | data[count - 1] << 8;
        return Protocol.CrcX25(data, count - 2) == crc;
    }

    private static string Format(IEnumerable<byte> bytes)
    {
        var sb = new StringBuilder();
        foreach (var b in bytes)
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }
            // X3 pads each byte to three hex digits, e.g. 0x0A becomes "00A".
            sb.Append(b.ToString("X3", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    private void CloseInternal()
    {
        var p = port;
        // The field is cleared before closing so IsOpen and PortName report closed even if Close
        // throws; that exception is ignored and Dispose still runs.
        port = null;
        if (p is null)
        {
            return;
        }
        try
        {
            if (p.IsOpen)
            {
                p.Close();
            }
        }
        catch
        {
        }
        p.Dispose();
        Log("-- closed");
    }

    private void Log(string s) => LineLogged?.Invoke(s);
}
