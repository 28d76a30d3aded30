namespace MivoVio;

/// <summary>How angles are shown.</summary>
public enum AngleFormat { Degrees, DegreesMinutes }

/// <summary>
/// The underlying values 0-3 follow this order, so reordering the members changes them.
/// </summary>
public enum Wheel { LF, RF, LR, RR }

public enum VehicleEntryMode { Tolerances, Limits }
