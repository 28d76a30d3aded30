namespace MivoVio;

/// <summary>Result of a caster/SAI measurement.</summary>
public sealed class CasterResult
{
    /// <summary>
    /// Start replaces the mode given to the constructor; the result keeps the mode that was active
    /// when it was computed.
    /// </summary>
    public CasterMode Mode { get; init; }
    public DateTime Time { get; init; } = DateTime.Now;

    /// <summary>Caster angle in degrees, left/right.</summary>
    public double?[] Caster { get; } = new double?[2];

    /// <summary>Steering axis inclination in degrees, left/right.</summary>
    public double?[] Sai { get; } = new double?[2];

    /// <summary>Included angle = camber + SAI, left/right.</summary>
    public double?[] IncludedAngle { get; } = new double?[2];

    /// <summary>Left-right caster difference in degrees; null when either caster value is not computed.</summary>
    public double? CrossCaster => Caster[0] is { } left && Caster[1] is { } right ? left - right : null;
}

/// <summary>Live state of one front wheel during the swing measurement.</summary>
public sealed class SwingWheel
{
    /// <summary>Toe change since the straight-ahead reference; the right wheel is
    /// negated so both wheels count the same way. Null if no valid reading.</summary>
    public double? Turn { get; internal set; }

    /// <summary>Signed distance from the target swing.</summary>
    public double? Diff { get; internal set; }

    /// <summary>Within the turn tolerance of the target swing.</summary>
    public bool InWindow { get; internal set; }
    /// <summary>
    /// Fraction of TurnHold banked, from 0 to 1; set to 1 once the wheel is captured.
    /// </summary>
    public double Hold { get; internal set; }
    /// <summary>
    /// A captured wheel is skipped for the rest of the step, so its stored values stay fixed while
    /// the other wheel is still held.
    /// </summary>
    public bool Captured { get; internal set; }
    internal readonly HoldTimer Timer = new();
    /// <summary>
    /// Reason shown for this wheel during a swing step; cleared at the start of every swing frame.
    /// </summary>
    public string? Problem { get; internal set; }

    /// <summary>Largest turn toward the current target; shown when the long-toe
    /// signal drops.</summary>
    public double? LastValidTurn { get; internal set; }
}

/// <summary>Accumulates dwell time for one step while the condition holds. Gaps
/// between readings are capped, and after a break only a short step is credited.</summary>
internal sealed class HoldTimer
{
    // Largest gap credited between two readings.
    private static readonly TimeSpan MaxStep = TimeSpan.FromSeconds(0.5);

    /// <summary>
    /// Readings outside or invalid never reduce this; only Reset clears it, so time banked before a
    /// break still counts.
    /// </summary>
    private TimeSpan held;
    private DateTime? last;
    private HoldState lastState = HoldState.Invalid;

    /// <summary>One raw row per accepted reading while the target was met; the step's
    /// values are the mean of these rows.</summary>
    public List<double[]> Samples { get; } = [];

    /// <summary>
    /// Example: 1.5 s banked against a 2 s need gives 0.75.
    /// </summary>
    public double Fraction(TimeSpan need) => Math.Clamp(held.TotalMilliseconds / need.TotalMilliseconds, 0, 1);

    /// <summary>
    /// True when some time is banked but the latest reading was outside or invalid.
    /// </summary>
    public bool Paused => held > TimeSpan.Zero && lastState != HoldState.Inside;

    public void Reset()
    {
        held = TimeSpan.Zero;
        last = null;
        lastState = HoldState.Invalid;
        Samples.Clear();
    }

    /// <summary>Returns true once the accumulated hold reaches the required time. A row is
    /// banked for every reading while inside.</summary>
    public bool Update(HoldState state, DateTime now, TimeSpan need, double[]? sample = null)
    {
        // The first reading after Reset credits nothing, because there is no earlier time to
        // measure from.
        TimeSpan step = last is null ? TimeSpan.Zero : now - last.Value;
        // Example: a stalled feed with a 3 s gap is credited 0.5 s, and only 250 ms of that if the
        // reading is the first one back inside.
        if (step > MaxStep)
        {
            step = MaxStep;
        }
        last = now;

        // Example: at 100 ms per reading, a 2 s hold needs about 20 readings inside.
        if (state == HoldState.Inside)
        {
            // After a break, at most 250 ms is credited for the first reading back inside.
            held += lastState == HoldState.Inside ? step : TimeSpan.FromTicks(Math.Min(step.Ticks, TimeSpan.FromMilliseconds(250).Ticks));
            if (sample is not null)
            {
                Samples.Add(sample);
            }
        }
        lastState = state;

        // The current reading must be inside, so a hold that is already full but now outside does
        // not complete.
        return state == HoldState.Inside && held >= need;
    }

    /// <summary>Mean of component i across the rows banked during the hold, NaN-aware.</summary>
    public double? Average(int index)
    {
        // NaN marks a channel absent in that row; null means no row had a value, including when
        // nothing was banked.
        var values = Samples.Select(x => x[index]).Where(x => !double.IsNaN(x)).ToList();
        return values.Count == 0 ? null : values.Average();
    }
}

/// <summary>
/// Caster/SAI swing measurement for the two front wheels: straight ahead, swing left,
/// swing right, back to center. Head 0 = left wheel, head 1 = right wheel.
/// </summary>
public sealed class CasterProcedure
{
    /// <summary>Live state of the left and right wheel.</summary>
    public SwingWheel[] Wheels { get; } = [new(), new()];

    /// <summary>
    /// Rebuilt on every Update; the straight step accepts only while this list is empty.
    /// </summary>
    public List<string> Problems { get; } = [];

    /// <summary>Target swing in degrees each way.</summary>
    public double SwingDeg { get; private set; } = DefaultSwingDeg;

    public const double DefaultSwingDeg = 10;
    public const double TurnTolerance = 0.25;
    public const double StraightTolerance = 1.0;
    public const double CenterTolerance = 1.0;
    public static readonly TimeSpan TurnHold = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan StraightHold = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan CenterHold = TimeSpan.FromSeconds(1);
    public static readonly double[] SwingChoices = [10, 7.5, 5];
    public CasterProcedure(CasterMode mode) => Mode = mode;

    public CasterMode Mode { get; private set; }
    /// <summary>
    /// Update ignores readings until Start moves the procedure to the straight step.
    /// </summary>
    public CasterStep Step { get; private set; } = CasterStep.Idle;

    /// <summary>Step value for the on-screen meter.</summary>
    public double? StepValue { get; private set; }
    public double StepHold { get; private set; }

    /// <summary>Result once both swings are captured.</summary>
    public CasterResult? Result { get; private set; }

    /// <summary>Raised once per captured step.</summary>
    public event Action<string>? Accepted;

    /// <summary>Straight-ahead long-toe offset, degrees: baseL[wheel] (left/right).</summary>
    private readonly double[] baseL = new double[2];

    /// <summary>Straight-ahead camber, degrees: k0[wheel] (left/right).</summary>
    private readonly double[] k0 = new double[2];

    /// <summary>Left-swing camber, degrees: k1[wheel] (left/right).</summary>
    private readonly double[] k1 = new double[2];

    /// <summary>Right-swing camber, degrees: k2[wheel] (left/right).</summary>
    private readonly double[] k2 = new double[2];

    /// <summary>Left-swing pitch, degrees: p1[wheel] (left/right).</summary>
    private readonly double?[] p1 = new double?[2];

    /// <summary>Right-swing pitch, degrees: p2[wheel] (left/right).</summary>
    private readonly double?[] p2 = new double?[2];

    /// <summary>Left-swing long toe relative to the baseline, degrees: s1[wheel] (left/right).</summary>
    private readonly double[] s1 = new double[2];

    /// <summary>Right-swing long toe relative to the baseline, degrees: s2[wheel] (left/right).</summary>
    private readonly double[] s2 = new double[2];

    /// <summary>
    /// Shared by the straight and center steps, which judge both wheels together; swing steps use
    /// each wheel's own timer.
    /// </summary>
    private readonly HoldTimer stepTimer = new();

    /// <summary>
    /// Pitch feeds only SAI, so caster-only mode neither requires it nor reports it absent.
    /// </summary>
    private bool NeedsPitch => Mode != CasterMode.CasterOnly;

    public void Start(CasterMode mode, double swingDeg = DefaultSwingDeg)
    {
        Mode = mode;
        // Example: a requested 25° swing becomes 20°, and 1° becomes 3°.
        SwingDeg = Math.Clamp(swingDeg, 3, 20);
        Result = null;
        // Stored readings are not cleared here; each is overwritten by its own step before Compute
        // reads it.
        Step = CasterStep.Straight;
        ResetStep();
    }

    /// <summary>Feed the current head readings and alignment. A wheel without valid
    /// readings does not count for that frame.</summary>
    public void Update(IReadOnlyList<HeadReading> heads, AlignmentResult align, DateTime now)
    {
        if (Step is CasterStep.Idle or CasterStep.Done)
        {
            return;
        }

        Problems.Clear();
        var angle = new double?[2];
        var longToe = new double?[2];
        var pitch = new double?[2];
        // Expects at least two readings: index 0 left, index 1 right.
        for (var i = 0; i < 2; i++)
        {
            var h = heads[i];
            var ok = h is { Usable: true };
            // Camber comes from the alignment result, so it can be present even for a head that is
            // not usable.
            angle[i] = align.Camber[i];
            longToe[i] = ok && h!.LongToe is { Valid: true } lt ? lt.Degrees : null;
            pitch[i] = ok && h!.Caster is { Valid: true } cs ? cs.Degrees : null;

            var name = WheelInfo.Short[i];
            if (!ok)
            {
                Problems.Add($"{name}: no sensor reading");
                continue;
            }

            if (angle[i] is null)
            {
                Problems.Add($"{name}: camber not valid");
            }

            if (longToe[i] is null)
            {
                Problems.Add($"{name}: long toe not valid (rear sensor beam), flag 0x{h.LongToe?.Flag ?? 0:X4}");
            }

            if (NeedsPitch && pitch[i] is null)
            {
                Problems.Add($"{name}: caster sensor (pitch) not valid - needed for SAI");
            }
        }

        switch (Step)
        {
            case CasterStep.Straight:
                UpdateStraight(align, angle, longToe, now);
                break;

            case CasterStep.Left:
            case CasterStep.Right:
                UpdateTurn(angle, longToe, pitch, now);
                break;

            case CasterStep.Center:
                UpdateCenter(longToe, now);
                break;
        }
    }

    private void UpdateStraight(AlignmentResult align, double?[] angle, double?[] longToe, DateTime now)
    {
        for (var i = 0; i < 2; i++)
        {
            // Left wheel toe is taken as is, right wheel toe negated.
            Wheels[i].Turn = align.Toe[i] is { } t ? (i == 0 ? t : -t) : null;
            // Diff is measured against the swing target; this step has none and
            // Turn alone drives the meter.
            Wheels[i].Diff = null;
            if (align.Toe[i] is null)
            {
                Problems.Add($"{WheelInfo.Short[i]}: toe not available (needs both front cross toe + long toe)");
            }
        }

        StepValue = align.SteerAhead;
        // Any problem on either wheel, including absent pitch when SAI is wanted, makes the frame
        // invalid rather than outside, so the hold pauses.
        HoldState state = Problems.Count == 0 && StepValue is { } value
            ? (Math.Abs(value) <= StraightTolerance ? HoldState.Inside : HoldState.Outside)
            : HoldState.Invalid;
        // Inside implies no problems, so every value read here is present. Example: long toe 0.40
        // and toe 0.15 store an offset of 0.25, so later turns equal toe at straight ahead.
        var row = state == HoldState.Inside
            ? new[] { longToe[0]!.Value - align.Toe[0]!.Value, longToe[1]!.Value - align.Toe[1]!.Value, angle[0]!.Value, angle[1]!.Value }
            : null;
        var accepted = stepTimer.Update(state, now, StraightHold, row);
        StepHold = stepTimer.Fraction(StraightHold);
        if (accepted)
        {
            // Baseline = mean of the rows banked during the hold.
            for (var i = 0; i < 2; i++)
            {
                // Acceptance needs an inside reading, and every inside reading banks a row, so
                // these averages are never null.
                baseL[i] = stepTimer.Average(i)!.Value;
                k0[i] = stepTimer.Average(2 + i)!.Value;
            }
            Accepted?.Invoke("Straight ahead stored");
            Step = CasterStep.Left;
            ResetStep();
        }
    }

    private void UpdateTurn(double?[] angle, double?[] longToe, double?[] pitch, DateTime now)
    {
        // Example: SwingDeg 10 on the left swing targets -10; a left wheel Turn of -9.8 gives Diff
        // 0.2, inside the 0.25 tolerance.
        var target = Step == CasterStep.Left ? -SwingDeg : SwingDeg;
        for (var i = 0; i < 2; i++)
        {
            var w = Wheels[i];
            w.Problem = null;
            // Turn and Diff keep their previous values; the wheel counts as invalid below, so
            // those stale values set no state.
            if (longToe[i] is not { } raw)
            {
                w.Problem = w.LastValidTurn is { } last
                    ? $"no long toe signal (last valid {last:+0.0;-0.0}°)"
                    : "no long toe signal";
                continue;
            }

            var rawDelta = raw - baseL[i];
            w.Turn = i == 0 ? rawDelta : -rawDelta;
            w.Diff = w.Turn - target;
            // Keeps the turn furthest toward the target. Example: target -10, turns -8 then -6
            // keep -8.
            if (w.LastValidTurn is { } previous && w.Turn * Math.Sign(target) <= previous * Math.Sign(target))
            {
                continue;
            }
            w.LastValidTurn = w.Turn;
        }

        for (var i = 0; i < 2; i++)
        {
            var w = Wheels[i];
            if (w.Captured)
            {
                continue;
            }

            // When SAI is not needed, absent pitch is banked as NaN and its average becomes null.
            var inputsValid = longToe[i] is not null && angle[i] is not null &&
                (!NeedsPitch || pitch[i] is not null);
            if (!inputsValid && w.Problem is null)
            {
                w.Problem = angle[i] is null ? "camber not valid" : "caster sensor not valid";
            }

            // Diff was set this frame, because valid inputs include long toe.
            HoldState state = inputsValid
                ? (Math.Abs(w.Diff!.Value) <= TurnTolerance ? HoldState.Inside : HoldState.Outside)
                : HoldState.Invalid;
            w.InWindow = state == HoldState.Inside;
            // The long-toe column is not negated for the right wheel, so s1 and s2 keep the
            // sensor's own sign; only the message below flips it.
            var row = w.InWindow ? new[] { angle[i]!.Value, pitch[i] ?? double.NaN, longToe[i]!.Value - baseL[i] } : null;
            var accepted = w.Timer.Update(state, now, TurnHold, row);
            w.Hold = w.Timer.Fraction(TurnHold);
            if (w.Timer.Paused && w.Problem is null)
            {
                // Past target means the wheel turned beyond the target in the swing direction.
                w.Problem = w.Diff is not { } diff || Math.Abs(diff) <= TurnTolerance
                    ? "hold paused"
                    : diff * Math.Sign(target) > 0 ? "past target - hold paused, steer back" : "not yet at target - hold paused";
            }

            if (!accepted)
            {
                continue;
            }

            var kf = w.Timer.Average(0)!.Value;
            var pf = w.Timer.Average(1);
            var lf = w.Timer.Average(2)!.Value;
            if (Step == CasterStep.Left)
            {
                k1[i] = kf;
                p1[i] = pf;
                s1[i] = lf;
            }
            else
            {
                k2[i] = kf;
                p2[i] = pf;
                s2[i] = lf;
            }
            w.Captured = true;
            w.Hold = 1;
            w.Problem = null;
            var turn = i == 0 ? lf : -lf;
            Accepted?.Invoke($"{WheelInfo.Names[i]} stored at {turn:+0.00;-0.00}° ({w.Timer.Samples.Count} readings)");
        }

        // ResetStep clears captures and LastValidTurn, so both wheels are held again for the right
        // swing.
        if (Wheels[0].Captured && Wheels[1].Captured)
        {
            if (Step == CasterStep.Left)
            {
                Step = CasterStep.Right;
            }
            else
            {
                // Compute right away so the results can be used while the wheels
                // return to center.
                Result = Compute();
                Step = CasterStep.Center;
                ResetStep();
                Accepted?.Invoke("Caster computed - steer back to center (results can be used now)");
                return;
            }
            ResetStep();
        }
    }

    private void UpdateCenter(double?[] longToe, DateTime now)
    {
        // While centering, only long-toe and sensor-presence messages are kept; camber and pitch
        // problems are dropped.
        Problems.RemoveAll(NotNeeded);
        static bool NotNeeded(string s) => !s.Contains("long toe") && !s.Contains("no sensor");

        for (var i = 0; i < 2; i++)
        {
            if (longToe[i] is { } lt)
            {
                var rawDelta = lt - baseL[i];
                Wheels[i].Turn = i == 0 ? rawDelta : -rawDelta;
            }

            Wheels[i].Diff = null;
        }

        // Both wheels must read this frame, so the mean never uses a stale Turn.
        bool readable = longToe[0] is not null && longToe[1] is not null;
        // Example: Turns 0.6 and -0.2 give 0.2, inside the 1° CenterTolerance.
        StepValue = readable ? (Wheels[0].Turn!.Value + Wheels[1].Turn!.Value) / 2 : null;
        HoldState state = readable
            ? (Math.Abs(StepValue!.Value) <= CenterTolerance ? HoldState.Inside : HoldState.Outside)
            : HoldState.Invalid;
        // No rows are banked; this step only confirms that the wheels are back at center.
        var accepted = stepTimer.Update(state, now, CenterHold);
        StepHold = stepTimer.Fraction(CenterHold);
        if (accepted)
        {
            Accepted?.Invoke("Wheels straight - measurement complete");
            Step = CasterStep.Done;
            ResetStep();
        }
    }

    private CasterResult Compute()
    {
        var result = new CasterResult { Mode = Mode };
        for (var i = 0; i < 2; i++)
        {
            // Long toe swept from the left swing to the right swing. Example: s1 -10 and s2 10
            // give -20.
            var delta = s1[i] - s2[i];
            // Under 1° of sweep, that wheel's values stay null instead of dividing by a near-zero
            // angle; CrossCaster is then null too.
            if (Math.Abs(delta) < 1)
            {
                continue;
            }
            var deltaRad = delta * Math.PI / 180.0;

            if (Mode != CasterMode.SaiOnly)
            {
                // Example: k1 1.0, k2 -0.75 and a -20° sweep (-0.349 rad) give -1.75 / -0.349,
                // about 5.01°.
                result.Caster[i] = (k2[i] - k1[i]) / deltaRad;
            }

            // SAI needs pitch from both swings; if either is absent, SAI and the included angle
            // stay null.
            if (Mode != CasterMode.CasterOnly && p1[i] is { } p1v && p2[i] is { } p2v)
            {
                result.Sai[i] = (p2v - p1v) / deltaRad;              // steer inclination
                // Uses camber from the straight-ahead step.
                result.IncludedAngle[i] = k0[i] + result.Sai[i];
            }
        }

        return result;
    }

    /// <summary>
    /// Clears timers and per-wheel live state only; stored readings and Result are kept.
    /// </summary>
    private void ResetStep()
    {
        stepTimer.Reset();
        StepHold = 0;
        StepValue = null;
        for (var i = 0; i < 2; i++)
        {
            Wheels[i].Timer.Reset();
            Wheels[i].Captured = false;
            Wheels[i].Hold = 0;
            Wheels[i].InWindow = false;
            Wheels[i].Problem = null;
            Wheels[i].LastValidTurn = null;
        }
    }
}
