namespace MivoVio;

/// <summary>One row of the reference-value grid. A sided row holds a left and a right value.</summary>
public sealed record SpecParam(string Name, string Key, bool Sided);

/// <summary>
/// The specification keys shared by the vehicle database, the measurement snapshots and the
/// report. A sided key gets ".L" or ".R" appended.
/// </summary>
public static class SpecKeys
{
    /// <summary>The rows of the Vehicle dialog's grid, in the report's order.</summary>
    public static readonly SpecParam[] All =
    [
        new("Front camber", "FrontCamber", true),
        new("Front caster", "FrontCaster", true),
        new("Front SAI", "FrontSAI", true),
        new("Front included angle", "FrontIncluded", true),
        new("Front toe", "FrontToe", true),
        new("Front total toe", "FrontTotalToe", false),
        new("Front cross camber", "FrontCrossCamber", false),
        new("Front cross caster", "FrontCrossCaster", false),
        new("Setback", "Setback", false),
        new("Rear camber", "RearCamber", true),
        new("Rear toe", "RearToe", true),
        new("Rear total toe", "RearTotalToe", false),
        new("Rear cross camber", "RearCrossCamber", false),
        new("Thrust angle", "ThrustAngle", false),
    ];

    /// <summary>Example: ("FrontToe", true) gives "FrontToe.R".</summary>
    public static string Sided(string key, bool right) => key + (right ? ".R" : ".L");
}
