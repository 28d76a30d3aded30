/*
 * Tests the sensor-bus layer without hardware. FakeBus records each request line and answers
 * through a function, and Frame builds head replies byte by byte with a real CRC. Together they
 * let decoding, the Protocol helpers, the alignment maths and the SensorCommands writes be checked
 * against exact request strings. A four-head worked example with hand-checked results anchors both
 * the read cycle and the single-fault alignment cases.
 */
using MivoVio;

namespace MivoVio.Tests;

public class SensorTests
{
    /// <summary>ISensorBus that records every request and answers through a Func.</summary>
    private sealed class FakeBus(Func<string, string?> answer) : ISensorBus
    {
        public List<string> Requests { get; } = new();
        public event Action<string>? LineLogged { add { } remove { } }
        public bool IsOpen => true;
        public string PortName => "fake";
        public string Kind => "fake";
        public void Open(string portName, int baudRate) { }
        public void Close() { }
        public void Dispose() { }
        /// <summary>
        /// A null from the answer function is returned unchanged and stands for no reply.
        /// </summary>
        public string Query(string request, int timeoutMs) { Requests.Add(request); return answer(request)!; }
    }

    /// <summary>
    /// Answers each request with itself, which Write accepts as a correct echo.
    /// </summary>
    private static FakeBus EchoBus() => new(r => r);

    /// <summary>
    /// Head frame: status, flag/value pairs for long toe, cross toe, camber, caster (big-endian,
    /// values signed millidegrees), zeros, rotation (26-byte frames only), CRC-X.25 low byte first.
    /// </summary>
    private static string Frame(int status = 0x8011, int longToe = 0, int cross = 0, int camber = 0,
        int caster = 0, int rotation = 0, int[]? flags = null, int length = 26, int crcXor = 0)
    {
        // Layout: status at bytes 0-1, then a flag word at 2+4i and a value word at 4+4i for each
        // channel, ending at byte 17. Rotation sits at 22 only when the length is at least 26. The
        // last two bytes always hold the CRC, so a 24-byte frame has its CRC at 22-23.
        var b = new byte[length];
        // The high byte goes first. A negative value keeps its low 16 bits, so -1000 is written as
        // FC 18.
        void Put(int o, int v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
        Put(0, status);
        int[] values = [longToe, cross, camber, caster];
        for (int i = 0; i < 4; i++) { Put(2 + 4 * i, flags?[i] ?? 0); Put(4 + 4 * i, values[i]); }
        if (length >= 26) Put(22, rotation);
        // crcXor flips CRC bits to forge a mismatch. The CRC covers every byte before itself.
        int crc = Protocol.CrcX25(b, length - 2) ^ crcXor;
        b[length - 2] = (byte)crc; b[length - 1] = (byte)(crc >> 8);
        // Every byte prints as three hex digits with the ninth bit clear, the word format
        // TryParseLine reads.
        return string.Join(" ", b.Select(x => x.ToString("X3")));
    }

    // Worked example, FL, FR, RL, RR: cross toe, long toe, camber in millidegrees.
    private static readonly int[,] Worked = { { 100, 300, 500 }, { 200, 100, -200 }, { 0, 250, 1000 }, { 0, 80, 400 } };

    private static string WorkedFrame(int i, int[]? flags = null, int crcXor = 0) =>
        Frame(cross: Worked[i, 0], longToe: Worked[i, 1], camber: Worked[i, 2], flags: flags, crcXor: crcXor);

    /// <summary>
    /// Camber is the millidegree value divided by 1000. The expected values obey these relations:
    /// cross camber is left minus right (0.5 - -0.2 = 0.7), each total toe is the sum of its axle's
    /// wheel toes (0.20 + 0.03 = 0.23), and thrust angle is half the rear difference, (0.20 - 0.03)
    /// / 2 = 0.085.
    /// </summary>
    private static readonly Dictionary<string, double> WorkedResults = new()
    {
        ["Camber0"] = 0.5, ["Camber1"] = -0.2, ["Camber2"] = 1.0, ["Camber3"] = 0.4,
        ["Toe0"] = 0.25, ["Toe1"] = 0.05, ["Toe2"] = 0.20, ["Toe3"] = 0.03,
        ["FrontCrossCamber"] = 0.7, ["RearCrossCamber"] = 0.6, ["FrontTotalToe"] = 0.30, ["RearTotalToe"] = 0.23,
        ["ThrustAngle"] = 0.085, ["Setback"] = 0.15, ["SteerAhead"] = 0.10,
    };

    private static Dictionary<string, double?> Results(AlignmentResult r) => new()
    {
        ["Camber0"] = r.Camber[0], ["Camber1"] = r.Camber[1], ["Camber2"] = r.Camber[2], ["Camber3"] = r.Camber[3],
        ["Toe0"] = r.Toe[0], ["Toe1"] = r.Toe[1], ["Toe2"] = r.Toe[2], ["Toe3"] = r.Toe[3],
        ["FrontCrossCamber"] = r.FrontCrossCamber, ["RearCrossCamber"] = r.RearCrossCamber,
        ["FrontTotalToe"] = r.FrontTotalToe, ["RearTotalToe"] = r.RearTotalToe,
        ["ThrustAngle"] = r.ThrustAngle, ["Setback"] = r.Setback, ["SteerAhead"] = r.SteerAhead,
    };

    /// <summary>
    /// Each result must equal its worked value to nine places, unless it is listed in expectedNull,
    /// where it must be null. A failure names the result.
    /// </summary>
    private static void AssertResults(AlignmentResult r, params string[] expectedNull)
    {
        foreach (var pair in Results(r))
        {
            var (name, value) = (pair.Key, pair.Value);
            if (expectedNull.Contains(name)) Assert.True(value is null, $"{name} should be null, was {value}");
            else { Assert.True(value is not null, $"{name} is null"); Assert.Equal(WorkedResults[name], value!.Value, 9); }
        }
    }

    // ---- read cycle as MainForm.ReadAllAsync joins it ----

    [Fact]
    public void ReadAll_QueriesEachAssignedHeadOnce_AndComputesAlignment()
    {
        // The expected requests 111 to 1B1 show that ReadCommand(address, 1) is a leading 1, the
        // address digit and the command digit.
        int?[] addresses = [1, 2, 0xA, 0xB];
        var frames = Enumerable.Range(0, 4).ToDictionary(i => Protocol.ReadCommand(addresses[i]!.Value, 1), i => WorkedFrame(i));
        // Any request other than the four reads gets null and is still recorded. An unwanted mode
        // write would therefore break the request check below.
        var bus = new FakeBus(r => frames.TryGetValue(r, out var f) ? f : null);
        var keeper = new SensorCommands.ModeKeeper();

        var readings = new HeadReading?[4];
        for (int i = 0; i < 4; i++)
        {
            if (addresses[i] is not { } id) continue;
            string? reply = bus.Query(Protocol.ReadCommand(id, 1), 100);
            readings[i] = reply == null ? HeadReading.NoReply(id) : HeadReading.Decode(id, reply);
            if (readings[i] is { Usable: true } usable) keeper.Apply(bus, usable, 0, 100, _ => { });
        }

        // Status 0x8011 already matches compensation type 0, so the bus sees only the four reads.
        Assert.Equal(new[] { "111", "121", "1A1", "1B1" }, bus.Requests);
        Assert.All(readings, h => Assert.True(h!.Usable));
        AssertResults(AlignmentResult.Compute(readings!));
    }

    // ---- AlignmentResult ----

    [Theory]
    [InlineData(3, "missing", "Camber3,Toe3,RearCrossCamber,RearTotalToe,ThrustAngle")]
    [InlineData(2, "crc", "Camber2,Toe2,RearCrossCamber,RearTotalToe,ThrustAngle")]
    [InlineData(3, "long", "Toe3,RearTotalToe,ThrustAngle")]
    [InlineData(1, "long", "Toe0,Toe1,Toe2,Toe3,RearTotalToe,Setback,SteerAhead")]
    [InlineData(0, "cross", "FrontTotalToe,Toe0,Toe1,Toe2,Toe3,RearTotalToe,Setback,SteerAhead")]
    [InlineData(1, "camber", "Camber1,FrontCrossCamber")]
    public void Compute_LeavesOnlyResultsNeedingABadHeadOrTransducerNull(int head, string fault, string expectedNull)
    {
        var heads = Enumerable.Range(0, 4).Select(i => (HeadReading?)HeadReading.Decode(i + 1, WorkedFrame(i))).ToArray();
        heads[head] = fault switch
        {
            "missing" => null,
            "crc" => HeadReading.Decode(head + 1, WorkedFrame(head, crcXor: 1)),
            "long" => HeadReading.Decode(head + 1, WorkedFrame(head, flags: [0x004, 0, 0, 0])),
            "cross" => HeadReading.Decode(head + 1, WorkedFrame(head, flags: [0, 0x010, 0, 0])),
            _ => HeadReading.Decode(head + 1, WorkedFrame(head, flags: [0, 0, 0x008, 0])),
        };
        // A missing or CRC-broken head loses its camber and toe and its axle's derived results. A
        // bad long toe on a front head voids every wheel toe plus setback and steer-ahead, but on
        // a rear head only that wheel's toe and the rear results. A bad cross toe also drops front
        // total toe. A bad camber touches only that camber and its cross camber.
        AssertResults(AlignmentResult.Compute(heads!), expectedNull.Split(','));
    }

    // ---- Protocol ----

    [Fact]
    public void CrcX25_MatchesCheckValue_OverTheCountedBytesOnly()
    {
        // Only the first nine bytes may count: 0x906E is the known X.25 check value for 123456789,
        // and the trailing XY would change it.
        var data = "123456789XY"u8.ToArray();
        Assert.Equal(0x906E, Protocol.CrcX25(data, 9));
    }

    [Theory]
    [InlineData("1A1 0ffP\t100OF 000", "1A1,0FF!,100!,000")]
    [InlineData("200", null)]         // over nine bits
    [InlineData("1A1 0F", null)]      // short token
    [InlineData("1A1 0FFX", null)]    // invalid trailing character
    [InlineData("zz1", null)]         // not hex
    [InlineData("   ", null)]         // blank line
    public void TryParseLine_ReadsValuesAndErrorFlags_OrRejectsTheLine(string line, string? expected)
    {
        // Tokens are three hex digits in either case, separated by any whitespace, optionally
        // followed by error letters such as P, O or F. An X suffix, a short token or a value over
        // 0x1FF rejects the whole line.
        bool ok = Protocol.TryParseLine(line, out var words);
        Assert.Equal(expected is not null, ok);
        if (ok) Assert.Equal(expected, string.Join(",", words.Select(w => w.Value.ToString("X3") + (w.Error ? "!" : ""))));
    }

    /// <summary>
    /// Describe counts the words and checks the CRC over the low eight bits of all but the last
    /// two, so a set ninth bit changes nothing. It adds a note for error letters and echoes an
    /// unparsable line. The 17-byte case also expects byte 16's value.
    /// </summary>
    [Theory]
    [InlineData("031 032 033 034 035 036 037 038 039 06E 090", "11 bytes, CRC ok")]
    [InlineData("131 032 033 034 035 036 037 038 039 06E 190", "11 bytes, CRC ok")] // 9th bit ignored
    [InlineData("031 032 033 034 035 036 037 038 039 06F 090", "11 bytes, CRC mismatch")]
    [InlineData("001 002", "2 bytes, too short for CRC")]
    [InlineData("000 000 000 000 000 000 000 000 000 000 000 000 000 000 000 000 0AB", "17 bytes, CRC mismatch, byte16=0xAB")]
    [InlineData("031P 032 033 034 035 036 037 038 039 06E 090", "11 bytes, CRC ok, UART errors")]
    [InlineData("hello", "unparsable: hello")]
    public void Describe_SummarisesTheLine(string line, string expected) =>
        Assert.Equal(expected, Protocol.Describe(line));

    // ---- HeadReading ----

    [Theory]
    [InlineData(26, 1000, -110.0)]
    [InlineData(26, 1500, 15.0)]
    [InlineData(26, 720, -180.0)]
    [InlineData(24, 1000, null)]   // no rotation words, CRC at bytes 22..23
    public void Decode_ValidFrame_GivesDegreesStatusAndRotation(int length, int rotation, double? rotationDegrees)
    {
        // The expected angles fit a quarter degree per count wrapped into -180 to 180: 1000/4 =
        // 250 gives -110, 1500/4 = 375 gives 15, and 720/4 = 180 gives -180.
        var h = HeadReading.Decode(7, Frame(status: 0x8019, longToe: -1000, cross: 250, camber: 1250, caster: -3000,
                                            rotation: rotation, length: length));
        Assert.True(h.Usable);
        Assert.Null(h.Error);
        Assert.Equal((7, length, 0x8019), (h.Address, h.ByteCount, h.Status));
        Assert.Equal(new[] { -1.0, 0.25, 1.25, -3.0 }, new[] { h.LongToe, h.CrossToe, h.Camber, h.Caster }.Select(t => t.Degrees));
        Assert.All(new[] { h.LongToe, h.CrossToe, h.Camber, h.Caster }, t => Assert.True(t.Valid));
        Assert.Equal(rotationDegrees, h.RotationDegrees);
    }

    [Theory]
    [InlineData(0, 0x004, "L.Toe")]   // emitter open
    [InlineData(1, 0x008, "C.Toe")]   // emitter low voltage
    [InlineData(1, 0x010, "C.Toe")]   // emitter over current
    [InlineData(2, 0x008, "Camber")]  // no signal
    [InlineData(3, 0x010, "Caster")]  // reset occurred
    [InlineData(0, 0x100, null)]      // limit, cable-break and over-current bits keep a value valid
    [InlineData(2, 0xF00, null)]
    public void Decode_ChannelFlags_InvalidateOnlyTheirChannel(int channel, int flag, string? invalid)
    {
        var flags = new int[4];
        flags[channel] = flag;
        // A flag makes only its own channel invalid, and the reading stays usable. The raw flag is
        // kept on the channel either way.
        var h = HeadReading.Decode(1, Frame(longToe: 10, cross: 20, camber: 30, caster: 40, flags: flags));
        Assert.True(h.Usable);
        foreach (var t in new[] { h.LongToe, h.CrossToe, h.Camber, h.Caster })
            Assert.Equal(t.Name != invalid, t.Valid);
        Assert.Equal(flag, new[] { h.LongToe, h.CrossToe, h.Camber, h.Caster }[channel].Flag);
    }

    [Theory]
    [InlineData("short", "short reply (21 bytes)", false)]
    [InlineData("crc", "CRC mismatch", false)]
    [InlineData("uart", "UART frame error", true)]
    [InlineData("garbled", "unparsable line", false)]
    [InlineData("none", "no reply", false)]
    public void Decode_CommunicationFailures_AreNotUsable(string kind, string error, bool frameError)
    {
        // The failures are cut to 21 words, a flipped CRC bit, an error letter appended to the
        // last word, two short tokens, and no reply. Only the UART case keeps CrcOk true, yet it
        // is still unusable.
        string good = Frame(longToe: 1234);
        var h = kind switch
        {
            "short" => HeadReading.Decode(1, string.Join(" ", good.Split(' ').Take(21))),
            "crc" => HeadReading.Decode(1, Frame(longToe: 1234, crcXor: 0x100)),
            "uart" => HeadReading.Decode(1, good + "P"),
            "garbled" => HeadReading.Decode(1, "12 34"),
            _ => HeadReading.NoReply(1),
        };
        Assert.False(h.Usable);
        Assert.Equal(error, h.Error);
        Assert.Equal(frameError, h.FrameError);
        Assert.Equal(kind == "uart", h.CrcOk);
    }

    // ---- SensorCommands ----

    private static readonly (int Command, byte[] Data)[] Setup =
        [(5, [8, 0, 0, 0, 0, 0, 0, 0, 0]), (6, [1]), (7, [0, 0, 193])];

    [Theory]
    [InlineData("2")]
    [InlineData("1,2,3")]
    public void Initialize_IdentifiesAndConfiguresEachHead_SkipsSilentOnes_ThenBroadcasts(string silentList)
    {
        var silent = silentList.Split(',').Select(int.Parse).ToHashSet();
        // The broadcast and silent heads get no answer. Any request longer than three characters
        // is a write and is echoed, and an identify request gets a fixed reply.
        var bus = new FakeBus(r => r == "1F5 000" ? null
                                   : r.Length > 3 ? r                     // echo writes
                                   : silent.Contains(r[1] - '0') ? null : "0A5 05A");
        var log = new List<string>();

        SensorCommands.Initialize(bus, [1, 2, 3], 100, log.Add);

        // For each address: identify first, then the three setup writes only if it answered. A
        // single 1F5 000 broadcast follows, even when every head was silent.
        var expected = new List<string>();
        foreach (int a in new[] { 1, 2, 3 })
        {
            expected.Add($"1{a}0");
            if (!silent.Contains(a)) expected.AddRange(Setup.Select(w => SensorCommands.BuildWrite(a, w.Command, w.Data, true)));
        }
        expected.Add("1F5 000");
        Assert.Equal(expected, bus.Requests);
        foreach (int a in silent) Assert.Contains($"{a}: no reply to identify (1{a}0), skipped", log);
    }

    [Theory]
    [InlineData("exact", true)]
    [InlineData("ninth", true)]     // first word differs only in its 9th bit
    [InlineData("data", false)]
    [InlineData("none", false)]
    [InlineData("count", false)]
    [InlineData("flag", false)]
    public void Write_ChecksTheEcho(string echo, bool expected)
    {
        string sent = SensorCommands.BuildWrite(0xA, 6, [1], true);
        var bus = new FakeBus(r => echo switch
        {
            "exact" => r,
            "ninth" => "0" + r.Substring(1),
            "data" => r.Replace("1A6 001", "1A6 002"),
            "count" => r.Substring(0, r.LastIndexOf(' ')),
            "flag" => r + "P",
            _ => null,
        });
        // Write sends the line once. It accepts an exact echo or one whose first word differs only
        // in the ninth bit, and fails on changed data, a dropped word, an error letter or no
        // reply.
        Assert.Equal(expected, SensorCommands.Write(bus, 0xA, 6, [1], 100, out string detail));
        Assert.Equal(new[] { sent }, bus.Requests);
        Assert.EndsWith(expected ? "OK" : "FAILED", detail);
    }

    [Theory]
    [InlineData(0x8011, 0, "")]
    [InlineData(0x0011, 0, "157 080 000 001")]             // bit 15 clear
    [InlineData(0x9011, 0, "157 080 000 001")]             // bit 12 set
    [InlineData(0x8011, 2, "156 003")]                     // override wanted, Pro-Comp bits set
    [InlineData(0x8008, 2, "")]
    [InlineData(0x0000, 1, "157 080 000 001|156 021")]
    [InlineData(0x8000, 9, "")]                            // clamped to type 3
    public void ModeKeeper_RewritesWrongModeBits(int status, int type, string writes)
    {
        var bus = EchoBus();
        var log = new List<string>();
        // The cases show two separate rewrites. A status with bit 15 clear or bit 12 set gets the
        // 157 write, and a type whose bits the status lacks gets a 156 write. 0x0000 with type 1
        // needs both, in that order. Each write adds one log line.
        new SensorCommands.ModeKeeper().Apply(bus, HeadReading.Decode(5, Frame(status: status)), type, 100, log.Add);
        var expected = writes.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(w => SensorCommands.BuildRaw(w, true));
        Assert.Equal(expected, bus.Requests);
        Assert.Equal(bus.Requests.Count, log.Count);
    }

    [Fact]
    public void ModeKeeper_SkipsUnusableReadings_AndWritesEachHeadAndCommandAtMostOncePerSecond()
    {
        var bus = EchoBus();
        var keeper = new SensorCommands.ModeKeeper();
        // Status 0x0011 has bit 15 clear, so every usable reading calls for the 157 write.
        void Apply(int address, int crcXor = 0) =>
            keeper.Apply(bus, HeadReading.Decode(address, Frame(status: 0x0011, crcXor: crcXor)), 0, 100, _ => { });

        Apply(5, crcXor: 1);
        Assert.Empty(bus.Requests);
        Apply(5);
        // An immediate repeat for head 5 sends nothing, while head 6 still gets its first write.
        Apply(5);
        Assert.Single(bus.Requests);
        Apply(6);
        Assert.Equal(2, bus.Requests.Count);
        // Reset clears the per-head memory, so head 5 is written again with the identical line.
        keeper.Reset();
        Apply(5);
        Assert.Equal(3, bus.Requests.Count);
        Assert.Equal(bus.Requests[0], bus.Requests[2]);
    }

    [Fact]
    public void RestartCompensation_WritesCmd6Equals01ToEachAddress()
    {
        var bus = EchoBus();
        var log = new List<string>();
        SensorCommands.RestartCompensation(bus, [1, 0xB], 100, log.Add);
        Assert.Equal(new[] { SensorCommands.BuildRaw("116 001", true), SensorCommands.BuildRaw("1B6 001", true) }, bus.Requests);
        Assert.Equal(2, log.Count);
    }

    /// <summary>
    /// BuildRaw trims, collapses spaces and upper-cases words. With addCrc it appends the CRC low
    /// byte first, computed on each word's low eight bits, so a leading 131 gives the same 06E 090
    /// as 031. Bad hex or an error letter gives null.
    /// </summary>
    [Theory]
    [InlineData("101", false, "101")]
    [InlineData(" 1a6  001 ", false, "1A6 001")]
    [InlineData("031 032 033 034 035 036 037 038 039", true, "031 032 033 034 035 036 037 038 039 06E 090")]
    [InlineData("131 032 033 034 035 036 037 038 039", true, "131 032 033 034 035 036 037 038 039 06E 090")]
    [InlineData("zz", false, null)]
    [InlineData("101 002O", true, null)]
    public void BuildRaw_FormatsWords_AndAppendsCrcOfLow8Bits(string text, bool addCrc, string? expected) =>
        Assert.Equal(expected, SensorCommands.BuildRaw(text, addCrc));

    [Fact]
    public void BuildWrite_UsesLowAddressNibble_ThreeDigitBytes_AndCrcOverCommandAndData()
    {
        // Only the address's low nibble is used, so 0x1A prints as A, and data byte 193 prints as
        // 0C1.
        Assert.Equal("1A6 0C1", SensorCommands.BuildWrite(0x1A, 6, [193], false));
        string line = SensorCommands.BuildWrite(0x1A, 6, [193], true);
        Assert.StartsWith("1A6 0C1 ", line);
        // Describe re-checks the appended CRC over the first two words' low bytes and finds four
        // bytes with a valid CRC.
        Assert.Equal("4 bytes, CRC ok", Protocol.Describe(line));
    }
}
