using System.Globalization;

namespace MivoVio;

/// <summary>
/// One 9-bit telegram word as received from the transceiver line.
/// A P, O or F suffix on the token marks the word as received with a UART error.
/// </summary>
public readonly record struct Word9(int Value, bool Error);

/// <summary>
/// Text form of the transceiver telegram words. Each word is a 9-bit value with an optional UART
/// error mark.
/// </summary>
public static class Protocol
{
    /// <summary>1 ss n: host asks transceiver ss for measurement n.</summary>
    public static string ReadCommand(int address, int command) =>
        "1" + address.ToString("X1", CultureInfo.InvariantCulture) +
              command.ToString("X1", CultureInfo.InvariantCulture);

    /// <summary>Parses a line of space-separated word tokens. Returns false if any token is malformed.</summary>
    public static bool TryParseLine(string line, out List<Word9> words)
    {
        words = new List<Word9>();
        foreach (string tok in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // The first three characters are the hex value. It must fit in nine bits (at most
            // 0x1FF), and any further characters must be error flags.
            if (tok.Length < 3) return false;
            if (!int.TryParse(tok.AsSpan(0, 3), NumberStyles.AllowHexSpecifier,
                              CultureInfo.InvariantCulture, out int value) || value > 0x1FF)
                return false;
            bool err = false;
            for (int i = 3; i < tok.Length; i++)
            {
                switch (tok[i])
                {
                    // Several flags may follow the value. Any one of them marks the word as
                    // received with an error.
                    case 'P': case 'O': case 'F': err = true; break;
                    default: return false;
                }
            }
            words.Add(new Word9(value, err));
        }
        // A blank or whitespace-only line yields no words and is treated as a parse failure.
        return words.Count > 0;
    }

    /// <summary>
    /// CRC-X.25 reflected, poly 0x8408, init 0xFFFF, final XOR 0xFFFF.
    /// </summary>
    public static ushort CrcX25(IReadOnlyList<byte> data, int count)
    {
        // Only the first count bytes are covered, so callers exclude the trailing CRC themselves.
        // With count 0 the result is 0xFFFF ^ 0xFFFF = 0x0000.
        int crc = 0xFFFF;
        for (int i = 0; i < count; i++)
        {
            crc ^= data[i];
            for (int b = 0; b < 8; b++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
        }
        return (ushort)(crc ^ 0xFFFF);
    }

    /// <summary>
    /// Diagnostic summary of a list of 9-bit words: byte count, whether the
    /// trailing CRC matches, byte 16 and any UART errors.
    /// </summary>
    public static string Describe(string line)
    {
        if (!TryParseLine(line, out var words)) return "unparsable: " + line;
        // Only the low 8 bits are kept, so the ninth bit of each word enters neither the CRC nor
        // the byte count.
        byte[] bytes = words.Select(w => (byte)(w.Value & 0xFF)).ToArray();
        int n = bytes.Length;
        string crcText = "too short for CRC";
        // The check needs at least one data byte plus the two CRC bytes.
        if (n >= 3)
        {
            // The received CRC is little-endian: the low byte comes first, then the high byte.
            int received = bytes[n - 2] | (bytes[n - 1] << 8);
            int computed = CrcX25(bytes, n - 2);
            crcText = computed == received ? "CRC ok" : "CRC mismatch";
        }
        string byte16 = n > 16 ? $", byte16=0x{bytes[16]:X2}" : "";
        string err = words.Any(w => w.Error) ? ", UART errors" : "";
        return $"{n} bytes, {crcText}{byte16}{err}";
    }
}
