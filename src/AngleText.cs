using System.Globalization;

namespace MivoVio;

/// <summary>Angles as text: decimal degrees or degrees and minutes, both ways.</summary>
public static class AngleText
{
    /// <summary>
    /// The order follows AngleFormat, because the Vehicle dialog casts the selected index to it.
    /// </summary>
    public static readonly string[] FormatNames = ["Degrees (1.25°)", "Degrees and minutes (1°15')"];

    /// <summary>
    /// Examples: 1.25 gives "+1.25°" signed and "1.25°" unsigned, or "+1°15'" in degrees and
    /// minutes. A negative value always keeps its minus sign.
    /// </summary>
    public static string Format(double value, AngleFormat format, bool signed)
    {
        if (format == AngleFormat.Degrees)
            return value.ToString(signed ? "+0.00;-0.00;0.00" : "0.00", CultureInfo.InvariantCulture) + "°";
        // Rounding to whole minutes first keeps 0.999° from printing as 0°60'.
        long minutes = (long)Math.Round(Math.Abs(value) * 60, MidpointRounding.AwayFromZero);
        // The sign is taken after rounding, so -0.001 prints as 0°00', not -0°00'.
        string sign = minutes == 0 ? "" : value < 0 ? "-" : signed ? "+" : "";
        return FormattableString.Invariant($"{sign}{minutes / 60}°{minutes % 60:00}'");
    }

    /// <summary>
    /// Reads decimal degrees with a dot or comma ("1.25", "-0,5", "+1.25°"), degrees and minutes
    /// ("1°15'", "1:15", "-0°30'") and minutes alone ("15'"). The sign in front applies to the
    /// whole angle, so -0°30' is -0.5.
    /// </summary>
    public static bool TryParse(string text, out double value)
    {
        value = 0;
        string s = text.Trim().Replace(',', '.').Replace(" ", "");
        double sign = 1;
        if (s.StartsWith("-") || s.StartsWith("+"))
        {
            sign = s[0] == '-' ? -1 : 1;
            s = s.Substring(1);
        }
        int mark = s.IndexOfAny(['°', ':']);
        bool minutesOnly = mark < 0 && s.EndsWith("'");
        string degrees = minutesOnly ? "0" : mark < 0 ? s : s.Substring(0, mark);
        string minutes = (minutesOnly ? s : mark < 0 ? "" : s.Substring(mark + 1)).TrimEnd('\'');
        if (!Number(degrees, out double d)) return false;
        double m = 0;
        // Minutes after degrees are under 60; minutes alone, such as 90', may be more.
        if (minutes.Length > 0 && (!Number(minutes, out m) || (!minutesOnly && m >= 60))) return false;
        value = sign * (d + m / 60);
        return true;
    }

    /// <summary>Unsigned invariant number; "°" and "'" were split off by the caller.</summary>
    private static bool Number(string s, out double value) =>
        double.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
}
