using System.Text.Json.Serialization;

namespace MivoVio;

/// <summary>How angles are shown.</summary>
public enum AngleFormat { Degrees, DegreesMinutes }

/// <summary>
/// The underlying values 0-3 follow this order, so reordering the members changes them.
/// </summary>
public enum Wheel { LF, RF, LR, RR }

public enum VehicleEntryMode { Tolerances, Limits }

/// <summary>
/// One vehicle and its reference values, keyed as SpecKeys names them (e.g. FrontCamber.L).
/// </summary>
public sealed class VehicleSpec
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Make { get; set; } = "";
    public string Model { get; set; } = "";
    public string Source { get; set; } = "";
    public string Notes { get; set; } = "";
    public Dictionary<string, AngleSpec> Limits { get; set; } = new();

    [JsonIgnore]
    public string DisplayName => (Make + " " + Model).Trim();

    public AngleSpec? Get(string key) => Limits.TryGetValue(key, out var spec) ? spec : null;

    /// <summary>
    /// Deep, so editing the copy's limits leaves this one alone. The Id is kept.
    /// </summary>
    public VehicleSpec Clone()
    {
        var copy = (VehicleSpec)MemberwiseClone();
        copy.Limits = Limits.ToDictionary(kv => kv.Key, kv => kv.Value.Clone());
        return copy;
    }

    /// <summary>The "2. Model and years" list shows the model only; the make is picked beside it.</summary>
    public override string ToString() => Model;
}

/// <summary>An ideal value with tolerances below and above it, all in degrees.</summary>
public sealed class AngleSpec
{
    public double Ideal { get; set; }
    /// <summary>Magnitudes: Min lies TolMinus below the ideal, Max TolPlus above it.</summary>
    public double TolMinus { get; set; }
    public double TolPlus { get; set; }

    [JsonIgnore]
    public double Min => Ideal - TolMinus;
    [JsonIgnore]
    public double Max => Ideal + TolPlus;

    /// <summary>
    /// Inclusive; the 1e-9 slack keeps a value equal to a limit inside despite floating-point
    /// rounding of Ideal ± tolerance.
    /// </summary>
    public bool Contains(double value) => value >= Min - 1e-9 && value <= Max + 1e-9;

    public AngleSpec Clone() => (AngleSpec)MemberwiseClone();
}
