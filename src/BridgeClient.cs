using System.IO.Ports;
using System.Text;

namespace MivoVio;

/// <summary>
/// ISensorBus over the Arduino bridge's line-based serial protocol
/// (one request line, one reply line). A reply is only accepted when
/// Protocol.TryParseLine can parse it.
/// </summary>
public sealed class BridgeClient : ISensorBus
{
    private readonly object sync = new();
    private SerialPort port;

    public event Action<string> LineLogged;
    public string Kind => "Arduino";
    public bool IsOpen { get { lock (sync) return port is { IsOpen: true }; } }
    public string PortName { get { lock (sync) return port?.PortName; } }

    public void Open(string portName, int baudRate)
    {
        lock (sync)
        {
            CloseInternal();
            // The short ReadTimeout makes TryReadLine return regularly, so the deadline loops get
            // to check the clock.
            SerialPort p = new(portName, baudRate)
            {
                NewLine = "\n",
                Encoding = Encoding.ASCII,
                ReadTimeout = 100,
                WriteTimeout = 1000,
                DtrEnable = true,
                RtsEnable = false,
                Handshake = Handshake.None
            };
            p.Open();
            port = p;
            Log($"-- opened {portName} @ {baudRate}");

            // The Arduino resets when the port opens: drop the boot output and
            // wait for its "Type:" identification line (up to 2.5 s).
            long deadline = Environment.TickCount64 + 2500;
            // If no "Type:" line arrives in time, Open still returns with the port open and raises
            // no error.
            while (Environment.TickCount64 < deadline)
            {
                string line = TryReadLine(p);
                if (line is null) continue;
                if (line.Length > 0) Log("< " + line);
                if (line.StartsWith("Type:", StringComparison.Ordinal)) break;
            }
        }
    }

    public void Close()
    {
        lock (sync) CloseInternal();
    }

    /// <summary>
    /// Sends one bridge command and waits for the reply line. Serialized:
    /// commands are only ever sent one at a time.
    /// </summary>
    public string Query(string request, int timeoutMs)
    {
        lock (sync)
        {
            SerialPort p = port;
            if (p is null || !p.IsOpen) throw new InvalidOperationException("Not connected.");
            try
            {
                // Leftover input is dropped so that a late reply to an earlier request is not
                // taken as the answer to this one.
                p.DiscardInBuffer();
                Log("> " + request);
                p.Write(request + "\n");
                long deadline = Environment.TickCount64 + timeoutMs;
                // The deadline is checked only between reads, so a wait can run past timeoutMs by
                // up to one ReadTimeout, e.g. about 1100 ms for 1000.
                while (Environment.TickCount64 < deadline)
                {
                    string line = TryReadLine(p);
                    if (string.IsNullOrEmpty(line)) continue;
                    Log("< " + line);
                    // Null is returned both for "no sensors" and for a timeout; only the log tells
                    // them apart.
                    if (line.StartsWith("RX (none)", StringComparison.Ordinal)) return null;           // bridge timeout: no sensors
                    if (line.StartsWith("ERR", StringComparison.Ordinal)) throw new InvalidOperationException("Bridge: " + line);
                    if (Protocol.TryParseLine(line, out _)) return line;
                    // otherwise a stale/partial line: keep waiting
                }
                Log("! timeout");
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The port is dropped, so IsOpen reports false and every later Query throws until
                // Open is called again.
                CloseInternal();
                throw new InvalidOperationException("Serial port lost: " + ex.Message, ex);
            }
        }
    }

    public void Dispose() => Close();

    private static string TryReadLine(SerialPort p)
    {
        try { return p.ReadLine().TrimEnd('\r'); }
        catch (TimeoutException) { return null; }
    }

    private void CloseInternal()
    {
        SerialPort p = port;
        port = null;
        // Closing twice is a no-op, and "-- closed" is logged only when a port actually existed.
        if (p is null) return;
        try { if (p.IsOpen) p.Close(); } catch { }
        p.Dispose();
        Log("-- closed");
    }

    /// <summary>
    /// Raised on the calling thread while sync is held, so a handler must not wait on another
    /// thread that uses this client.
    /// </summary>
    private void Log(string s) => LineLogged?.Invoke(s);
}
