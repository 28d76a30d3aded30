/*
 * Drives CasterProcedure with a simulated two-wheel front axle, advancing a clock 100 ms per
 * reading. The tests check the step sequence, the derived caster, SAI, included angle and cross
 * caster, the hold behaviour when a wheel leaves its window, and that an invalid long toe stops
 * progress. Axle builds readings from fixed true angles. Feed pushes them through Update together
 * with AlignmentResult.Compute of the same readings. Each test calls Start before feeding.
 */
using MivoVio;

namespace MivoVio.Tests;

/// <summary>
/// CasterProcedure fed as the caster dialog feeds it: head readings and their AlignmentResult,
/// here every 100 ms from a simulated front axle.
/// </summary>
public class CasterTests
{
    const double ToeL = 0.10, ToeR = 0.05, CamberL = -0.5, CamberR = -0.3;
    const double CasterL = 5.0, CasterR = 4.5, SaiL = 12.5, SaiR = 12.8;

    /// <summary>
    /// xUnit creates a new instance for every test, so the procedure and the clock start fresh each
    /// time.
    /// </summary>
    readonly CasterProcedure procedure = new(CasterMode.CasterAndSai);
    DateTime now = new(2026, 1, 1);

    static TransducerValue Value(string name, double degrees, bool valid = true) =>
        new(name, (int)Math.Round(degrees * 1000), valid ? 0 : 0x0004, valid);

    /// <summary>
    /// Steering by s turns the left long toe by s and the right by -s; camber and pitch follow
    /// caster and SAI over that turn in radians.
    /// </summary>
    static HeadReading?[] Axle(double steer, bool longToeValid = true)
    {
        HeadReading Wheel(int i, double toe, double turn, double camber, double caster, double sai)
        {
            // Camber shifts by caster times the turn in radians, and the caster channel reads
            // minus SAI times it. For example, a -10.05° turn raises left camber by 5 × 0.1754 ≈
            // 0.877°.
            double rad = turn * Math.PI / 180;
            return new HeadReading
            {
                Address = i, CrcOk = true,
                LongToe = Value("L.Toe", toe, longToeValid),
                CrossToe = Value("C.Toe", toe),
                Camber = Value("Camber", camber - caster * rad),
                Caster = Value("Caster", -sai * rad),
            };
        }
        return [Wheel(0, ToeL + steer, steer, CamberL, CasterL, SaiL), Wheel(1, ToeR - steer, -steer, CamberR, CasterR, SaiR), null, null];
    }

    void Feed(double steer, int count, bool longToeValid = true)
    {
        for (int i = 0; i < count; i++)
        {
            var heads = Axle(steer, longToeValid);
            procedure.Update(heads!, AlignmentResult.Compute(heads!), now);
            now += TimeSpan.FromMilliseconds(100);
        }
    }

    [Fact]
    public void WholeSwingGivesCasterAndSai()
    {
        var accepted = new List<string>();
        procedure.Accepted += accepted.Add;
        procedure.Start(CasterMode.CasterAndSai, 10);
        Feed(0, 22);
        Assert.Equal(CasterStep.Left, procedure.Step);
        // -10.05 lies just inside the window around the swing of 10 passed to Start. The next test
        // shows that -11 falls outside it.
        Feed(-10.05, 22);
        Assert.Equal(CasterStep.Right, procedure.Step);
        Feed(10.05, 22);
        Assert.Equal(CasterStep.Center, procedure.Step);
        Feed(0, 12);
        Assert.Equal(CasterStep.Done, procedure.Step);

        var r = procedure.Result!;
        Assert.InRange(r.Caster[0]!.Value, CasterL - 0.02, CasterL + 0.02);
        Assert.InRange(r.Caster[1]!.Value, CasterR - 0.02, CasterR + 0.02);
        Assert.InRange(r.Sai[0]!.Value, SaiL - 0.02, SaiL + 0.02);
        Assert.InRange(r.Sai[1]!.Value, SaiR - 0.02, SaiR + 0.02);
        // Included angle is straight-ahead camber plus SAI: -0.5 + 12.5 = 12.0 on the left.
        Assert.InRange(r.IncludedAngle[0]!.Value, CamberL + SaiL - 0.02, CamberL + SaiL + 0.02);
        Assert.InRange(r.CrossCaster!.Value, 0.48, 0.52);
        Assert.Equal(7, accepted.Count);
    }

    [Fact]
    public void ReadingOutsideTheWindowPausesTheHold()
    {
        procedure.Start(CasterMode.CasterOnly, 10);
        Feed(0, 22);
        Feed(-10.05, 10);
        double held = procedure.Wheels[0].Hold;
        Assert.True(held > 0);

        // One overshooting reading clears InWindow and freezes Hold at its banked value instead of
        // resetting it.
        Feed(-11, 1);
        Assert.False(procedure.Wheels[0].InWindow);
        Assert.Equal(held, procedure.Wheels[0].Hold);
        Assert.Equal("past target - hold paused, steer back", procedure.Wheels[0].Problem);

        // Time banked before the break still counts.
        Feed(-10.05, 12);
        Assert.Equal(CasterStep.Right, procedure.Step);
    }

    [Fact]
    public void MissingLongToeBlocksAcceptance()
    {
        procedure.Start(CasterMode.CasterAndSai, 10);
        // 40 readings with invalid long toe cover 3.9 s. The step stays at Straight and StepHold
        // never rises above zero.
        Feed(0, 40, longToeValid: false);
        Assert.Equal(CasterStep.Straight, procedure.Step);
        Assert.Equal(0, procedure.StepHold);
        Assert.Contains(procedure.Problems, p => p.StartsWith("LF: long toe not valid"));
    }
}
