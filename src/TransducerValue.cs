namespace MivoVio;

/// <summary>A transducer channel value.</summary>
public sealed class TransducerValue(string name, int raw, int flag, bool valid)
{
    public string Name { get; } = name;
    /// <summary>Raw sensor value in millidegrees.</summary>
    public int Raw { get; } = raw;
    /// <summary>
    /// Millidegrees to degrees. Example: Raw 1250 gives 1.25°.
    /// </summary>
    public double Degrees => Raw * HeadReading.DegreesPerUnit;
    public int Flag { get; } = flag;
    public bool Valid { get; } = valid;
}
