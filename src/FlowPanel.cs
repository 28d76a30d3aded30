/*
 * Declares the shared enums for bus kind, caster mode (with fixed numeric values), caster steps
 * and hold states, plus ISensorBus: a disposable connection opened by port name and baud rate that
 * answers text queries within a timeout.
 */
namespace MivoVio;

public enum BusKind { Arduino, Ftdi }

public enum CasterMode
{
    CasterAndSai = 0,
    CasterOnly = 1,
    SaiOnly = 2,
}

public enum CasterStep
{
    Idle,
    Straight,
    Left,
    Right,
    Center,
    Done,
}

internal enum HoldState
{
    Inside,
    Outside,
    Invalid,
}

public interface ISensorBus : IDisposable
{
    event Action<string> LineLogged;
    bool IsOpen { get; }
    string PortName { get; }
    string Kind { get; }
    void Open(string portName, int baudRate);
    void Close();
    string Query(string request, int timeoutMs);
}
