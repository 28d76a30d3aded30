/*
 * Load reads the whole file as UTF-8 and splits it into records with ReadRecords. The first record
 * is the header, and every later row is read by column name through the local S and F lookups, so
 * column order does not matter. Each row becomes one VehicleSpec: per-wheel front angles, one rear
 * camber copied to both sides, symmetric cross and thrust bands, and toe passed through UnitName
 * and ToeDeg before halving. Rows missing a value simply lack that key in Limits.
 */
using System.Globalization;
using System.Text;

namespace MivoVio;

/// <summary>
/// Imports the factory_alignment CSV database: a semicolon-separated file with
/// one vehicle per row. Camber, caster, steering-axis inclination and the cross
/// and thrust tolerances map straight onto VehicleSpec; toe is converted from
/// its native unit code to degrees, individual toe = total toe / 2.
/// </summary>
public static class FactoryCsvImporter
{
    /// <summary>Reference diameter for converting linear toe to degrees, inches.</summary>
    private const double ReferenceDiameterIn = 28.648;

    public static List<VehicleSpec> Load(string path)
    {
        var rows = ReadRecords(File.ReadAllText(path, Encoding.UTF8)).ToList();
        if (rows.Count == 0) throw new InvalidDataException("The file is empty.");
        // Header names are trimmed and a leading U+FEFF is dropped, so the first column name still
        // matches exactly.
        var header = rows[0].Select(h => h.Trim().TrimStart('\uFEFF')).ToList();
        int Col(string name)
        {
            // Names match case-insensitively. If a header repeats, the first match wins, and S
            // below does the same.
            int i = header.FindIndex(h => h.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new InvalidDataException($"Column \"{name}\" missing - not a factory_alignment CSV file.");
            return i;
        }
        // Only these two columns are required. Any other missing column makes S return "" and F
        // return null, which leaves that spec key out instead of failing.
        _ = Col("Make");                                    // checks the header
        _ = Col("Model and years (source text)");

        var result = new List<VehicleSpec>();
        foreach (var r in rows.Skip(1))
        {
            string S(string name) { int i = header.FindIndex(h => h.Equals(name, StringComparison.OrdinalIgnoreCase)); return i < 0 || i >= r.Count ? "" : r[i].Trim(); }
            double? F(string name) => double.TryParse(S(name).Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) ? v : null;
            // A blank line comes back from ReadRecords as one empty field, so this drops it along
            // with rows whose fields are all whitespace.
            if (r.Count < 2 || r.All(string.IsNullOrWhiteSpace)) continue;

            var v = new VehicleSpec();
            void Set(string key, AngleSpec? spec)
            {
                if (spec != null) v.Limits[key] = spec;
            }
            // Each pair joins the spec-key suffix used in Limits with the column prefix used in
            // the CSV header.
            foreach (var (side, wheel) in new[] { ("L", "FL"), ("R", "FR") })
            {
                Set("FrontCamber." + side, SpecFrom(F(wheel + " camber deg"), F(wheel + " camber +tol deg"), F(wheel + " camber -tol deg")));
                Set("FrontCaster." + side, SpecFrom(F(wheel + " caster deg"), F(wheel + " caster +tol deg"), F(wheel + " caster -tol deg")));
                Set("FrontSAI." + side, SpecFrom(F(wheel + " SAI deg"), F(wheel + " SAI +tol deg"), F(wheel + " SAI -tol deg")));
            }
            // One rear camber value for both rear wheels.
            var rearCamber = SpecFrom(F("Rear camber deg"), F("Rear camber +tol deg"), F("Rear camber -tol deg"));
            Set("RearCamber.L", rearCamber);
            // The right wheel gets its own copy so that editing one side's limits does not change
            // the other. A null rearCamber stays null, and Set ignores it.
            Set("RearCamber.R", rearCamber?.Clone());

            Set("FrontCrossCamber", Delta(F("Front cross-camber tolerance deg")));
            Set("FrontCrossCaster", Delta(F("Front cross-caster tolerance deg")));
            Set("RearCrossCamber", Delta(F("Rear cross-camber tolerance deg")));
            Set("ThrustAngle", Delta(F("Thrust-angle tolerance deg")));

            // One toe unit code per row applies to both axles.
            var code = S("Native toe format code (unresolved)");
            var notes = new List<string>();
            foreach (var axle in new[] { "Front", "Rear" })
            {
                var total = F(axle + " toe native");
                var plus = F(axle + " toe +tol native");
                var minus = F(axle + " toe -tol native");
                // An axle with no nominal toe gets no specs and no note. Missing tolerances print
                // as empty text in the note below.
                if (total is null) continue;
                notes.Add(FormattableString.Invariant($"{axle} total toe native {total:g} +{plus:g}/-{minus:g} (code {code}, read as {UnitName(code)})"));
                var t = ToeDeg(total, code); var pl = ToeDeg(plus, code); var mi = ToeDeg(minus, code);
                // The note above is still added when the unit code is unknown ("?"), but all three
                // converted values are needed before any toe key is set.
                if (t is null || pl is null || mi is null) continue;
                Set(axle + "TotalToe", SpecFrom(t, pl, mi));
                // For example, total 0.2 +0.1/-0.1 gives each wheel 0.1 +0.05/-0.05.
                var per = SpecFrom(t / 2, pl / 2, mi / 2);
                Set(axle + "Toe.L", per);
                Set(axle + "Toe.R", per?.Clone());
            }
            // The note is added only when a toe spec was converted from a linear unit.
            if (code != "0" && (v.Limits.ContainsKey("FrontTotalToe") || v.Limits.ContainsKey("RearTotalToe")))
                notes.Add(FormattableString.Invariant($"Toe converted to degrees at {ReferenceDiameterIn} in reference diameter; individual toe = total / 2."));
            v.Notes = string.Join(" ", notes);
            // Record index 7 gives "F0007". A missing or non-integer index gets a random
            // 32-hex-digit id instead.
            v.Id = int.TryParse(S("Record index"), out var rec) ? $"F{rec:0000}" : Guid.NewGuid().ToString("N");
            v.Make = S("Make"); v.Model = S("Model and years (source text)"); v.Source = S("Database");
            result.Add(v);
        }
        return result;
    }

    /// <summary>Native toe value -> degrees; null when the unit code is unknown.</summary>
    private static double? ToeDeg(double? v, string code)
    {
        var unit = UnitName(code);
        if (v is null || unit == "?") return null;
        if (unit == "deg") return v;
        // Millimetres become inches first. For example, 2 mm is 0.07874 in, and atan(0.07874 /
        // 28.648) is about 0.1575°.
        double val = unit == "in" ? v.Value : v.Value / 25.4;
        return Math.Atan(val / ReferenceDiameterIn) * 180 / Math.PI;
    }

    /// <summary>
    /// An unknown or empty code gives "?", which makes ToeDeg return null.
    /// </summary>
    private static string UnitName(string code) => code switch { "0" => "deg", "1" => "in", "2" or "4" => "mm", _ => "?" };

    /// <summary>CSV with semicolon delimiter (quotes, doubled "" escape, newlines inside quotes).</summary>
    private static IEnumerable<List<string>> ReadRecords(string text)
    {
        var field = new StringBuilder();
        var record = new List<string>();
        bool quoted = false;
        // This is a single-pass state machine. Outside quotes, ';' ends a field and CR, LF or CRLF
        // ends a record. Inside quotes, everything is literal.
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    // A doubled quote inside a quoted field is one literal quote. The second quote
                    // is consumed by advancing i.
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else field.Append(ch);
                continue;
            }
            switch (ch)
            {
                // A quote anywhere outside a quoted section starts one, so text before and after
                // it joins the same field.
                case '"': quoted = true; break;
                case ';': record.Add(field.ToString()); field.Clear(); break;
                case '\r': case '\n':
                    // CRLF is consumed as a single line break, so it does not produce an extra
                    // empty record.
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    record.Add(field.ToString()); field.Clear();
                    yield return record;
                    record = new List<string>();
                    break;
                default: field.Append(ch); break;
            }
        }
        // A last line without a trailing newline is still returned. Text ending in a newline
        // yields nothing more here.
        if (field.Length > 0 || record.Count > 0) { record.Add(field.ToString()); yield return record; }
    }

    /// <summary>Nominal with plus/minus tolerance magnitudes; null unless all three are present.</summary>
    internal static AngleSpec? SpecFrom(double? nom, double? plus, double? minus) =>
        nom is { } n && plus is { } p && minus is { } m ? new AngleSpec { Ideal = Math.Round(n, 4), TolMinus = Math.Round(Math.Abs(m), 4), TolPlus = Math.Round(Math.Abs(p), 4) } : null;

    /// <summary>
    /// This gives a band around an ideal of 0. For example, a tolerance of -0.5 or 0.5 gives -0.5
    /// to +0.5.
    /// </summary>
    internal static AngleSpec? Delta(double? tol) => tol is { } t ? new AngleSpec { TolMinus = Math.Round(Math.Abs(t), 4), TolPlus = Math.Round(Math.Abs(t), 4) } : null;
}
