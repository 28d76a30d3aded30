namespace MivoVio;

/// <summary>
/// One sample of a head's raw output, decoded from the 9-bit words of its
/// reply: a status word, the four transducer values (each with its error
/// word), an optional rotation count and a trailing CRC-16, sent
/// low byte first.
/// </summary>
public sealed class HeadReading
{
    /// <summary>Instrument resolution: 0.001 deg per raw unit.</summary>
    public const double DegreesPerUnit = 0.001;

    /// <summary>Error bits treated as fatal for a value.</summary>
    private const int ErrorMask = 0x1BFC00;

    public int Address { get; init; }
    public DateTime Time { get; init; } = DateTime.Now;
    public string? RawLine { get; init; }

    /// <summary>Communication-level failure (no reply / short / CRC / garbled).</summary>
    public string? Error { get; init; }

    /// <summary>Whole-frame CRC verdict.</summary>
    public bool CrcOk { get; init; }

    /// <summary>A word of this frame was received with a UART frame error.</summary>
    public bool FrameError { get; init; }

    /// <summary>Raw bytes in the frame.</summary>
    public int ByteCount { get; init; }

    public int Status { get; init; }
    public TransducerValue Caster { get; init; } = null!;
    public TransducerValue Camber { get; init; } = null!;
    public TransducerValue CrossToe { get; init; } = null!;
    public TransducerValue LongToe { get; init; } = null!;

    /// <summary>Raw rotation count (0.25° per unit), if present.</summary>
    public int? RotationRaw { get; init; }

    /// <summary>Wheel rotation, wrapped to -180..+180 degrees.</summary>
    public double? RotationDegrees
    {
        get
        {
            if (RotationRaw is not { } raw)
                return null;
            // Normalise into 0..1439 first so negative counts wrap too. For example, raw 1000
            // becomes -440, which is -110°, and raw 1500 becomes 60, which is 15°.
            int wrapped = (raw % 1440 + 1440) % 1440;
            if (wrapped >= 720)
                wrapped -= 1440;
            return wrapped * 0.25;
        }
    }

    /// <summary>Status bit 3: compensation is on.</summary>
    public bool Compensated => (Status & 0x08) != 0;

    /// <summary>
    /// Bits 4 and 5 are returned unshifted, so the result is 0, 0x10, 0x20 or 0x30.
    /// </summary>
    public int CompensationMode => Status & 0x30;

    /// <summary>Button pressed right now.</summary>
    public bool ButtonDown => (Status & 0x01) == 0;

    /// <summary>
    /// All three are needed: no communication error, a matching CRC and no frame error.
    /// </summary>
    public bool Usable => Error is null && CrcOk && !FrameError;

    /// <summary>
    /// CrcOk stays false here, so a no-reply reading is never Usable.
    /// </summary>
    public static HeadReading NoReply(int address) => new()
    {
        Address = address,
        Error = "no reply",
    };

    /// <summary>
    /// Any failure comes back in Error on the returned reading rather than as a null result.
    /// </summary>
    public static HeadReading Decode(int address, string line)
    {
        // An unparsable line leaves ByteCount at zero.
        if (!Protocol.TryParseLine(line, out var words))
            return new HeadReading { Address = address, RawLine = line, Error = "unparsable line" };

        // Only the low eight bits of each word become data. A UART error on any single word marks
        // the whole frame.
        var bytes = words.Select(w => (byte)(w.Value & 0xFF)).ToArray();
        bool frameError = words.Any(w => w.Error);

        // Value fields are big-endian two's complement; for example, bytes FC 18 give -1000, which
        // is -1.000°.
        static int Signed(int o, byte[] a) => (short)((a[o] << 8) | a[o + 1]);
        static int Word(int o, byte[] a) => (a[o] << 8) | a[o + 1];

        int n = bytes.Length;
        // Below 22 bytes nothing is decoded and CrcOk stays false.
        if (n < 22)
            return new HeadReading
            {
                Address = address, RawLine = line, FrameError = frameError, ByteCount = n,
                Error = $"short reply ({n} bytes)",
            };

        // bytes 0..21 are always present.
        int crcReceived = bytes[n - 2] | (bytes[n - 1] << 8);
        // The CRC covers every byte before the last two, so the same check serves frames with or
        // without rotation.
        bool crc = Protocol.CrcX25(bytes, n - 2) == crcReceived;
        string? err = null;
        if (!crc)
            err = "CRC mismatch";
        else if (frameError)
            err = "UART frame error";

        // Values are filled even when the CRC or frame check failed, so only Usable says whether
        // to rely on them. Rotation needs 26 bytes so that bytes 22..23 never fall inside the
        // trailing CRC.
        return new HeadReading
        {
            Address = address,
            RawLine = line,
            FrameError = frameError,
            ByteCount = n,
            CrcOk = crc,
            Error = err,
            Status = Word(0, bytes),
            RotationRaw = n >= 26 ? Word(22, bytes) : null,
            LongToe = new TransducerValue("L.Toe",   Signed(4, bytes),  Word(2, bytes),  (ToeFlags(Word(2, bytes))   & ErrorMask) == 0),
            CrossToe = new TransducerValue("C.Toe",  Signed(8, bytes),  Word(6, bytes),  (ToeFlags(Word(6, bytes))   & ErrorMask) == 0),
            Camber = new TransducerValue("Camber",   Signed(12, bytes), Word(10, bytes), (InclinometerFlags(Word(10, bytes)) & ErrorMask) == 0),
            Caster = new TransducerValue("Caster",   Signed(16, bytes), Word(14, bytes), (InclinometerFlags(Word(14, bytes)) & ErrorMask) == 0),
        };
    }

    // ---- error-mask translation ----

    /// <summary>Map an inclinometer error word to the internal error mask.</summary>
    private static int InclinometerFlags(int f)
    {
        int m = 0;
        // Mask 0x1C also covers the three single-bit checks below, so any of them sets 0x080000 as
        // well.
        if ((f & 0x1C) != 0) m |= 0x080000;              // Chain Open/Short
        if ((f & 0x4) != 0) m |= 0x4000;                 // Over Voltage
        if ((f & 0x8) != 0) m |= 0x8000;                 // No Signal
        if ((f & 0x10) != 0) m |= 0x100000;              // Reset Occurred
        // The limit, cable-break and over-current bits map outside ErrorMask, so they never mark a
        // value invalid. The same holds in ToeFlags.
        if ((f & 0x100) != 0) m |= 0x8;                  // Down At Limit
        if ((f & 0x200) != 0) m |= 0x100;                // Up At Limit
        if ((f & 0x400) != 0) m |= 0x10;                 // Cable Break
        if ((f & 0x800) != 0) m |= 0x20;                 // Over-Current
        return m;
    }

    /// <summary>Map a toe error word to the internal error mask.</summary>
    private static int ToeFlags(int f)
    {
        int m = 0;
        if ((f & 0x008) != 0) m |= 0x400;                // error-code bit0 > Emitter Low Voltage
        // One error-code bit sets three mask bits: 0x4000, 0x8000 and 0x10000.
        if ((f & 0x010) != 0) m |= 0x1C000;              // error-code bit1 > Emitter Over Current
        if ((f & 0x004) != 0) m |= 0x20000;              // error-code bit2 > Emitter Open
        if ((f & 0x100) != 0) m |= 0x8;                  // Down At Limit
        if ((f & 0x200) != 0) m |= 0x100;                // Up At Limit
        if ((f & 0x400) != 0) m |= 0x10;                 // Cable Break
        if ((f & 0x800) != 0) m |= 0x20;                 // Over-Current
        return m;
    }
}
