/*
 * Holds one set of measured angles as a key-to-value map stamped with its creation time, filled
 * from an alignment result and an optional caster result for the printed report.
 */
namespace MivoVio;

/// <summary>Flat dictionary of the values currently produced by the decoders.</summary>
public sealed class MeasurementSnapshot
{
    public DateTime Time { get; init; } = DateTime.Now;
    public Dictionary<string, double?> Values { get; } = new();

    /// <summary>
    /// A missing key and a stored null both return null, and the report prints either one as not
    /// measured.
    /// </summary>
    public double? Get(string key) => Values.TryGetValue(key, out double? v) ? v : null;

    public bool HasAny => Values.Values.Any(v => v != null);

    public static MeasurementSnapshot From(AlignmentResult r, CasterResult? caster)
    {
        var s = new MeasurementSnapshot();
        var d = s.Values;
        // Array indexes 0 to 3 are written as front left, front right, rear left and rear right,
        // the same order as WheelInfo.
        d["FrontCamber.L"] = r.Camber[0]; d["FrontCamber.R"] = r.Camber[1];
        d["RearCamber.L"] = r.Camber[2]; d["RearCamber.R"] = r.Camber[3];
        d["FrontToe.L"] = r.Toe[0]; d["FrontToe.R"] = r.Toe[1];
        d["RearToe.L"] = r.Toe[2]; d["RearToe.R"] = r.Toe[3];
        d["FrontTotalToe"] = r.FrontTotalToe;
        d["RearTotalToe"] = r.RearTotalToe;
        d["FrontCrossCamber"] = r.FrontCrossCamber;
        d["RearCrossCamber"] = r.RearCrossCamber;
        d["ThrustAngle"] = r.ThrustAngle;
        d["Setback"] = r.Setback;
        // Without a caster result these keys are never added, so Get returns null for them.
        if (caster != null)
        {
            d["FrontCaster.L"] = caster.Caster[0]; d["FrontCaster.R"] = caster.Caster[1];
            d["FrontCrossCaster"] = caster.CrossCaster;
            d["FrontSAI.L"] = caster.Sai[0]; d["FrontSAI.R"] = caster.Sai[1];
            d["FrontIncluded.L"] = caster.IncludedAngle[0]; d["FrontIncluded.R"] = caster.IncludedAngle[1];
        }
        return s;
    }
}
