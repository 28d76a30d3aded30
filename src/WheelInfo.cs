namespace MivoVio;

/// <summary>Identifies the four wheel heads on the sensor bus.</summary>
public static class WheelInfo
{
    /// <summary>
    /// Index order 0 to 3 matches the Camber and Toe arrays: front pair first, then rear pair.
    /// </summary>
    public static readonly string[] Names = { "Left front", "Right front", "Left rear", "Right rear" };
    public static readonly string[] Short = { "LF", "RF", "LR", "RR" };
}
