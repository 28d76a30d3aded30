namespace MivoVio;

/// <summary>
/// Front/rear alignment maths from the four head readings
/// (0 = front left, 1 = front right, 2 = rear left, 3 = rear right):
///
///   FRONT CROSS CAMBER = Camber FL - Camber FR
///   REAR  CROSS CAMBER = Camber RL - Camber RR
///   FRONT TOTAL TOE    = Cross toe FL + Cross toe FR
///   TOE FL             = (Cross FL + Cross FR + Long FL - Long FR) / 2
///   TOE FR             = (Cross FL + Cross FR - Long FL + Long FR) / 2
///   TOE RL             = Toe FL - Long FL + Long RL
///   TOE RR             = Toe FR - Long FR + Long RR
///   REAR TOTAL TOE     = Toe RL + Toe RR
///   THRUST ANGLE       = (Long RL - Long RR) / 2
///   SETBACK            = (Cross FR - Cross FL + Long FL - Long FR) / 2
///   STEER AHEAD        = (Toe FL - Toe FR) / 2
///
/// A value only makes it into a formula when every transducer it references
/// is present (see TransducerValue.Valid). Anything missing leaves its
/// result empty.
/// </summary>
public sealed class AlignmentResult
{
    /// <summary>All in degrees, null = not enough data to compute.</summary>
    public double?[] Camber { get; } = new double?[4];   // 0 FL, 1 FR, 2 RL, 3 RR
    public double?[] Toe    { get; } = new double?[4];

    public double? FrontCrossCamber { get; private set; }
    public double? RearCrossCamber  { get; private set; }
    public double? FrontTotalToe    { get; private set; }   // Left + Right
    public double? RearTotalToe     { get; private set; }
    public double? ThrustAngle      { get; private set; }
    public double? Setback          { get; private set; }
    public double? SteerAhead       { get; private set; }

    /// <summary>
    /// heads needs at least four entries in FL, FR, RL, RR order. A null or unusable head, or an
    /// invalid transducer, leaves every result that reads it null.
    /// </summary>
    public static AlignmentResult Compute(IReadOnlyList<HeadReading> heads)
    {
        var r = new AlignmentResult();

        double? Get(int i, Func<HeadReading, TransducerValue?> select)
        {
            var h = heads[i];
            if (h is null || !h.Usable) return null;
            var t = select(h);
            return (t is not null && t.Valid) ? t.Degrees : null;
        }

        for (int i = 0; i < 4; i++)
            r.Camber[i] = Get(i, h => h.Camber);

        r.FrontCrossCamber = (r.Camber[0], r.Camber[1]) is ({ } lf, { } rf) ? lf - rf : null;
        r.RearCrossCamber  = (r.Camber[2], r.Camber[3]) is ({ } lr, { } rr) ? lr - rr : null;

        var lc = Get(0, h => h.CrossToe); var rc = Get(1, h => h.CrossToe);
        var ll = Get(0, h => h.LongToe);  var rl = Get(1, h => h.LongToe);
        var rearLeft = Get(2, h => h.LongToe); var rearRight = Get(3, h => h.LongToe);

        // When both front toes are computed, Toe[0] + Toe[1] always equals FrontTotalToe.
        r.FrontTotalToe = (lc, rc) is ({ } c1, { } c2) ? c1 + c2 : null;

        // Example: cross FL 0.10, cross FR 0.20, long FL 0.30, long FR 0.10 gives Toe FL 0.25, Toe
        // FR 0.05, setback 0.15 and steer-ahead 0.10.
        r.Toe[0] = (lc, rc, ll, rl) is ({ } a0, { } b0, { } l0, { } r0) ? (a0 + b0 + l0 - r0) / 2 : null;
        r.Toe[1] = (lc, rc, ll, rl) is ({ } a1, { } b1, { } l1, { } r1) ? (a1 + b1 - l1 + r1) / 2 : null;
        // Rear toe builds on front toe, so these lines must follow the front ones. They stay null
        // whenever either front cross toe is missing.
        r.Toe[2] = (r.Toe[0], ll, rearLeft) is ({ } t2, { } l2, { } x2) ? t2 - l2 + x2 : null;
        r.Toe[3] = (r.Toe[1], rl, rearRight) is ({ } t3, { } r3, { } x3) ? t3 - r3 + x3 : null;
        r.RearTotalToe = (r.Toe[2], r.Toe[3]) is ({ } rt2, { } rt3) ? rt2 + rt3 : null;

        // Thrust uses only the rear long toe, so it needs no front head.
        r.ThrustAngle = (rearLeft, rearRight) is ({ } tl, { } tr) ? (tl - tr) / 2 : null;
        r.Setback     = (lc, rc, ll, rl) is ({ } sa, { } sb, { } sl, { } sr) ? (sb - sa + sl - sr) / 2 : null;

        r.SteerAhead  = (r.Toe[0], r.Toe[1]) is ({ } st0, { } st1) ? (st0 - st1) / 2 : null;

        return r;
    }
}
