using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MivoVio;

/// <summary>Ready-made command lines for the Write/Read test and operation
/// setups. All bytes are hex; output is the device's exact input string.</summary>
public static class SensorCommands
{
    // Configuration writes: command number and data bytes.
    public static readonly (int Command, byte[] Data)[] SetupWrites =
    [
        (5, new byte[] {8, 0, 0, 0, 0, 0, 0, 0, 0}),
        (6, new byte[] {1}),
        (7, new byte[] {0, 0, 193})
    ];

    // cmd 6 = runout-compensation type:
    //   0 = automatic (3-point Pro-Comp),
    //   1 = 2-point runout compensation,
    //   2 = override (no runout compensation),
    //   3 = none.
    // Per mode: the cmd 6 byte, then the expected status bits and the mask
    // they are checked under.
    private static readonly (byte Byte, int Set, int Mask)[] CompModes =
    [
        (17, 16, 48),   // 0 Pro-Comp 3 pt  = 0x11
        (33, 32, 48),   // 1 2 pt rotation  = 0x21
        (3, 8, 48 | 8), // 2 override       = 0x03
        (1, 0, 48 | 8)  // 3 none           = 0x01
    ];

    public static readonly string[] CompensationTypeNames =
    [
        "3-point (Pro-Comp)", "2-point", "Override (no runout comp.)", "None (cmd 6 = 01)"
    ];

    /// <summary>Keeps heads in the configured mode: rewrites cmd 7 when the
    /// status register shows its option bits are wrong, and cmd 6 when the
    /// compensation bits do not match the selected type. Rate-limited per head
    /// and command to one write a second.</summary>
    public sealed class ModeKeeper
    {
        /// <summary>
        /// Key is (head address, command); value is the Environment.TickCount64 time of the last
        /// attempt in ms.
        /// </summary>
        private readonly Dictionary<(int Address, int Command), long> lastWrite = new();

        public void Apply(ISensorBus bus, HeadReading reading, int compensationType, int timeoutMs, Action<string> log)
        {
            // Unusable readings cause no writes at all.
            if (!reading.Usable) return;
            int addr = reading.Address;
            // Bit 15 must be set and bits 14 and 12 clear; otherwise cmd 7 is rewritten.
            if ((reading.Status & 0xD000) != 0x8000)
                Send(bus, addr, 7, [0x80, 0, 1], timeoutMs, log);
            // Out-of-range types are clamped, so -1 uses mode 0 and 7 uses mode 3.
            var mode = CompModes[Math.Clamp(compensationType, 0, CompModes.Length - 1)];
            // For example, mode 0 needs status & 0x30 == 0x10, and mode 2 needs status & 0x38 ==
            // 0x08.
            if ((reading.Status & mode.Mask) != mode.Set)
                Send(bus, addr, 6, [mode.Byte], timeoutMs, log);
        }

        /// <summary>
        /// After a reset, the next mismatch is written without waiting.
        /// </summary>
        public void Reset() => lastWrite.Clear();

        private void Send(ISensorBus bus, int address, int command, byte[] payload, int timeoutMs, Action<string> log)
        {
            long now = Environment.TickCount64;
            // The time is stored before writing, so a failed write also blocks retries for 1000
            // ms.
            if (lastWrite.TryGetValue((address, command), out long last) && now - last < 1000) return;
            lastWrite[(address, command)] = now;
            SensorCommands.Write(bus, address, command, payload, timeoutMs, out string detail);
            log($"{address:X}: mode cmd {command}: {detail}");
        }
    }

    /// <summary>hhh from the address nibble n and the command cc:
    /// hhh = (n &lt;&lt; 4) | cc, and the command string is 1hh followed by the
    /// data bytes and, optionally, [crc_lo, crc_hi] with the CRC over hh and
    /// the data.</summary>
    public static string BuildWrite(int address, int command, IReadOnlyList<byte> payload, bool withCrc)
    {
        // Only the low nibbles are kept: address 0x1A with command 6 gives 0xA6.
        int hhh = ((address & 0xF) << 4) | (command & 0xF);
        // The builder starts with "1" plus hh, for example "1A6".
        var sb = new StringBuilder(1 + hhh.ToString("X2", CultureInfo.InvariantCulture));
        // The CRC covers hh and the data, not the leading 1.
        var crcInput = new List<byte> {(byte) hhh};
        foreach (byte b in payload)
        {
            // Each byte becomes three hex digits, so 193 becomes "0C1".
            sb.Append(' ').Append(b.ToString("X3", CultureInfo.InvariantCulture));
            crcInput.Add(b);
        }
        if (withCrc)
        {
            ushort crc = Protocol.CrcX25(crcInput, crcInput.Count);
            // The CRC low byte comes first, then the high byte.
            sb.Append(' ').Append((crc & 0xFF).ToString("X3", CultureInfo.InvariantCulture));
            sb.Append(' ').Append((crc >> 8).ToString("X3", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>Raw input for the Write/Read test: hex words separated by
    /// spaces, optionally with the CRC over the 8 data bits appended as the
    /// extra two words. Returns null when it doesn't parse.</summary>
    public static string BuildRaw(string text, bool addCrc)
    {
        // The input is trimmed; null is returned when any word fails to parse or is flagged as an
        // error.
        if (!Protocol.TryParseLine(text.Trim(), out var words) || words.Any(w => w.Error)) return null;
        var parts = words.Select(w => w.Value.ToString("X3", CultureInfo.InvariantCulture)).ToList();
        if (addCrc)
        {
            // The CRC uses only the low 8 bits of every word, so a leading 1A6 contributes A6, as
            // in BuildWrite.
            var data = words.Select(w => (byte) (w.Value & 0xFF)).ToList();
            ushort crc = Protocol.CrcX25(data, data.Count);
            parts.Add((crc & 0xFF).ToString("X3", CultureInfo.InvariantCulture));
            parts.Add((crc >> 8).ToString("X3", CultureInfo.InvariantCulture));
        }
        return string.Join(" ", parts);
    }

    /// <summary>Sends one write and reports what happened. Success is an echo
    /// whose words match what was sent in their low 8 bits.</summary>
    public static bool Write(ISensorBus bus, int address, int command, IReadOnlyList<byte> payload, int timeoutMs, out string detail)
    {
        string cmd = BuildWrite(address, command, payload, true);
        string reply = bus.Query(cmd, timeoutMs);
        bool ok = false;
        // A missing or unparseable reply leaves ok false.
        if (reply is not null && Protocol.TryParseLine(reply, out var echo)
            && Protocol.TryParseLine(cmd, out var sent))
        {
            // The word counts must match, CRC words included; comparing only the low 8 bits
            // ignores the leading 1 of the first word.
            ok = echo.Count == sent.Count && !echo.Any(w => w.Error)
                 && echo.Zip(sent, (e, s) => (e.Value & 0xFF) == (s.Value & 0xFF)).All(x => x);
        }
        detail = $"{cmd} -> {reply ?? "no echo"} {(ok ? "OK" : "FAILED")}";
        return ok;
    }

    /// <summary>Restarts compensation by writing cmd 6 = 01 to each address.</summary>
    public static void RestartCompensation(ISensorBus bus, IEnumerable<int> addresses, int timeoutMs, Action<string> log)
    {
        foreach (int address in addresses)
        {
            // The result is ignored; a failure shows only in the log.
            Write(bus, address, 6, [1], timeoutMs, out string detail);
            log($"{address:X}: reset cmd 6: {detail}");
        }
    }

    /// <summary>Identifies each address, then writes its configuration, then
    /// releases the heads with a broadcast reset.</summary>
    public static void Initialize(ISensorBus bus, IEnumerable<int> addresses, int timeoutMs, Action<string> log)
    {
        foreach (int address in addresses)
        {
            string id = bus.Query(Protocol.ReadCommand(address, 0), timeoutMs);
            // A head that does not answer identify gets no configuration writes.
            if (id is null)
            {
                log($"{address:X}: no reply to identify (1{address:X}0), skipped");
                continue;
            }
            log($"{address:X}: identify {Protocol.Describe(id)}");
            // A failed write does not stop the remaining setup writes.
            foreach (var w in SetupWrites)
            {
                Write(bus, address, w.Command, w.Data, timeoutMs, out string detail);
                log($"{address:X}: write cmd {w.Command}: {detail}");
            }
        }
        // Address 15 with cmd 5 and one zero byte, without CRC, gives "1F5 000"; it is sent even
        // when every address was skipped.
        string reset = BuildWrite(15, 5, new byte[1], false);
        string reply = bus.Query(reset, timeoutMs);
        log($"broadcast {reset}  -> {reply ?? "no reply"}");
        log("Initialize done. Keep polling (Auto update) so the heads see an active host.");
    }
}
