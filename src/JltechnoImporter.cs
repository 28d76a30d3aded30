/*
 * Validate normalises and checks a user-typed address. ImportAsync then downloads the page,
 * following redirects by hand, and hands the HTML to Parse, which uses no network. Parse takes the
 * first table containing "MIN spec", maps known row names to spec keys through RowKeys, and keeps
 * other rows as note text. Make, model and years come from the paragraphs after the Brand heading,
 * or failing that from the brand and ModelName query values. Cell and paragraph text all goes
 * through CleanText, so the row names compared against RowKeys are already tag-free and
 * whitespace-collapsed.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace MivoVio;

/// <summary>
/// Downloads a jltechno.com alignment_specs.php page and turns it into a spec
/// - the alternative to typing all the numbers by hand. Reads the "MIN spec"
/// table.
/// </summary>
public static class JltechnoImporter
{
    /// <summary>
    /// The address ends at "ModelID=", so a model number is appended to complete it.
    /// </summary>
    public const string ExampleUrl = "http://www.jltechno.com/en/alignment_specs.php?ModelID=";

    /// <summary>Checks that it is really a jltechno.com alignment_specs.php URL; returns an error text.</summary>
    public static string? Validate(string text, out Uri? uri)
    {
        // On success this returns null and sets uri. On any error uri stays null and the message
        // is returned.
        uri = null;
        text = text.Trim();
        // A bare host/path gets a scheme added so that Uri.TryCreate accepts it as absolute.
        if (!text.Contains("://")) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https"))
            return "Not a web address.";
        if (!u.Host.EndsWith("jltechno.com", StringComparison.OrdinalIgnoreCase) ||
            !u.AbsolutePath.Contains("alignment_specs", StringComparison.OrdinalIgnoreCase))
            return "Expected a jltechno.com alignment_specs.php address.";
        // Only the presence of the parameter is checked, so its value may be empty.
        if (!u.Query.Contains("ModelID=", StringComparison.OrdinalIgnoreCase))
            return "The address has no ModelID.";
        uri = u;
        return null;
    }

    public static async Task<VehicleSpec> ImportAsync(Uri uri, CancellationToken cancel)
    {
        var html = await DownloadAsync(uri, cancel);
        return Parse(html, uri);
    }

    private static async Task<string> DownloadAsync(Uri uri, CancellationToken cancel)
    {
        // Automatic redirects are off, so the loop below handles them. The timeout applies to each
        // request separately, and the body is always decoded as UTF-8 regardless of any declared
        // charset.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) MivoVio");
        // Redirects are followed by hand.
        for (int hop = 0; hop < 6; hop++)
        {
            using var response = await http.GetAsync(uri, cancel);
            // A relative Location is resolved against the current address. A 3xx with no Location
            // falls through to EnsureSuccessStatusCode, which throws because it is not 2xx. Six
            // redirects in a row end in the exception below.
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } loc)
            {
                uri = loc.IsAbsoluteUri ? loc : new Uri(uri, loc);
                continue;
            }
            response.EnsureSuccessStatusCode();
            var bytes = await response.Content.ReadAsByteArrayAsync(cancel);
            return Encoding.UTF8.GetString(bytes);
        }
        throw new InvalidOperationException("Too many redirects.");
    }

    /// <summary>HTML page text -> VehicleSpec (pure, no network).</summary>
    public static VehicleSpec Parse(string html, Uri source)
    {
        var table = FindSpecTable(html)
            ?? throw new InvalidDataException("No alignment table (\"MIN spec\") on the page - check the address / ModelID.");
        var v = new VehicleSpec { Source = "jltechno.com" };
        var extra = new List<string>();
        // Only rows that produced a spec are counted. A table whose known rows are all N/A is
        // rejected below.
        int angles = 0;
        foreach (var row in Rows(table))
        {
            // Row: name, min, ideal, max.
            if (row.Count < 4) continue;
            var name = row[0];
            // The match is exact but case-insensitive, on the cleaned first cell.
            if (RowKeys.TryGetValue(name, out var key))
            {
                var spec = MakeSpec(Number(row[1]), Number(row[2]), Number(row[3]));
                if (spec != null) { v.Limits[key] = spec; angles++; }
            }
            else if (name.Length > 0 && !name.Equals("Parameter", StringComparison.OrdinalIgnoreCase))
            {
                // Remaining rows are kept as notes.
                var value = string.Join(" / ", row.Skip(1).Where(c => c.Length > 0 && c != "N/A"));
                // Empty and "N/A" cells are dropped. For example, a row "Wheel size", "16", "N/A",
                // "17" becomes the note "Wheel size 16 / 17".
                if (value.Length > 0) extra.Add(name + " " + value);
            }
        }
        if (angles == 0)
            throw new InvalidDataException("The page has no alignment values (all N/A).");

        // The first paragraph is the make, the second the model and the third the years with
        // surrounding parentheses trimmed. Query values stand in when paragraphs are missing.
        var lines = BrandLines(html);
        var q = ParseQuery(source.Query);
        var make = lines.Count > 0 ? lines[0] : q.GetValueOrDefault("brand", "");
        var model = lines.Count > 1 ? lines[1] : q.GetValueOrDefault("ModelName", "");
        var years = lines.Count > 2 ? lines[2].Trim('(', ')', ' ') : "";
        if (make.Length == 0 && model.Length == 0)
            throw new InvalidDataException("Make and model not found on the page.");

        // Variant in make parentheses: "Audi (Susan)" -> make "Audi", variant goes to model.
        var variant = "";
        // Lazy group 1 takes everything before a final parenthesised part. For example, "Make (X)"
        // gives "Make" and "(X)". A make that is only "(X)" leaves group 1 empty, so nothing is
        // split.
        var match = Regex.Match(make, @"^(.*?)\s*(\([^)]*\))\s*$");
        if (match.Success && match.Groups[1].Value.Length > 0)
        {
            make = match.Groups[1].Value;
            variant = match.Groups[2].Value;
        }
        v.Make = make.Trim();
        // Empty parts are skipped. For example, model "M", years "2001 - 2005" and variant "(X)"
        // give "M 2001-2005 (X)".
        v.Model = string.Join(" ", new[] { model, years.Replace(" ", ""), variant }.Where(s => s.Length > 0));
        // The source address and the local date in year-month-day form always lead the notes.
        extra.Insert(0, "Imported from " + source.AbsoluteUri + " on " + DateTime.Now.ToString("yyyy-MM-dd") + ".");
        v.Notes = string.Join(" ", extra);
        return v;
    }

    /// <summary>min/max -> ideal tolerance band (midpoint / ideal), rounded to 0.0001.</summary>
    private static AngleSpec? MakeSpec(double? min, double? std, double? max)
    {
        // For example, min -0.5, ideal 0.2 and max 0.5 give Ideal 0.2, TolMinus 0.7 and TolPlus
        // 0.3. If the ideal were 0.8, it would be outside the band and the midpoint 0 would be
        // used with ±0.5.
        if (min is double a && max is double b)
        {
            if (a > b) (a, b) = (b, a);
            // The table's ideal when it lies inside the tolerances, otherwise the midpoint.
            double ideal = (std is double s && s >= a && s <= b) ? s : (a + b) / 2;
            return new AngleSpec
            {
                Ideal = Round(ideal),
                TolMinus = Round(ideal - a),
                TolPlus = Round(b - ideal),
            };
        }
        // With only an ideal, both tolerances stay 0, so the band is that single value.
        if (std is double sd) return new AngleSpec { Ideal = Round(sd) };
        return null;
    }

    /// <summary>
    /// Math.Round(double, int) rounds halves to even by default.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 4);

    /// <summary>Table number: dot/comma, "N/A"/empty -> null.</summary>
    private static double? Number(string text)
    {
        // The degree sign is removed and a decimal comma is accepted. The fallback parser gets the
        // original text, degree sign included.
        var s = text.Replace("°", "").Replace(',', '.').Trim();
        if (s.Length == 0 || s.Equals("N/A", StringComparison.OrdinalIgnoreCase)) return null;
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        // Anything else -> the shared angle parser.
        return AngleText.TryParse(text, out d) ? d : null;
    }

    /// <summary>The "MIN spec" alignment table.</summary>
    private static string? FindSpecTable(string html)
    {
        // The lazy match ends at the first closing table tag, and the first table mentioning "MIN
        // spec" anywhere wins.
        foreach (Match m in Regex.Matches(html, @"<table\b.*?</table>",
                     RegexOptions.IgnoreCase | RegexOptions.Singleline))
            if (m.Value.Contains("MIN spec", StringComparison.OrdinalIgnoreCase))
                return m.Value;
        return null;
    }

    /// <summary>Table rows -> cell texts (inside cells: tags removed, entities decoded).</summary>
    private static IEnumerable<List<string>> Rows(string table)
    {
        foreach (Match tr in Regex.Matches(table, @"<tr\b.*?</tr>",
                     RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            // Both td and th cells count, in order. Their inner text is cleaned, so tags inside a
            // cell disappear.
            yield return Regex.Matches(tr.Value, @"<t[dh]\b[^>]*>(.*?)</t[dh]>",
                              RegexOptions.IgnoreCase | RegexOptions.Singleline)
                          .Select(c => CleanText(c.Groups[1].Value)).ToList();
        }
    }

    /// <summary>The "Brand" block: make, model, model years.</summary>
    private static List<string> BrandLines(string html)
    {
        var result = new List<string>();
        // The block runs from the Brand heading to the next "pageIn" marker. Without that marker
        // it is capped at 3000 characters or the end of the page.
        int i = html.IndexOf("<h3>Brand</h3>", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return result;
        int end = html.IndexOf("pageIn", i, StringComparison.OrdinalIgnoreCase);
        string block = end > i ? html.Substring(i, end - i) : html.Substring(i, Math.Min(3000, html.Length - i));
        foreach (Match m in Regex.Matches(block, @"<p\b[^>]*>(.*?)</p>",
                     RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            var t = CleanText(m.Groups[1].Value);
            if (t.Length > 0) result.Add(t);
        }
        return result;
    }

    /// <summary>
    /// Tags become spaces before entities are decoded, so "a&lt;br&gt;b" reads "a b". Non-breaking
    /// spaces and whitespace runs then collapse to single spaces.
    /// </summary>
    private static string CleanText(string html) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, @"<[^>]+>", " ")).Replace('\u00A0', ' '),
            @"\s+", " ").Trim();

    /// <summary>Query string: name -> decoded, trimmed value.</summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            var key = Uri.UnescapeDataString(eq < 0 ? part : part[..eq]);
            // '+' becomes a space before unescaping, so an encoded %2B still ends up as '+'. A
            // part without '=' gets an empty value, and a repeated key keeps the last value.
            var value = eq < 0 ? "" : Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
            dict[key] = value.Replace('\u00A0', ' ').Trim();
        }
        return dict;
    }

    /// <summary>Table row name -> spec key.</summary>
    private static readonly Dictionary<string, string> RowKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Front Total Toe"] = "FrontTotalToe",
        ["FL Toe"] = "FrontToe.L",
        ["FR Toe"] = "FrontToe.R",
        ["FL Camber"] = "FrontCamber.L",
        ["FR Camber"] = "FrontCamber.R",
        ["Rear Total Toe"] = "RearTotalToe",
        ["RL Toe"] = "RearToe.L",
        ["RR Toe"] = "RearToe.R",
        ["RL Camber"] = "RearCamber.L",
        ["RR Camber"] = "RearCamber.R",
        ["Left Caster"] = "FrontCaster.L",
        ["Right Caster"] = "FrontCaster.R",
        ["Left SAI"] = "FrontSAI.L",
        ["Right SAI"] = "FrontSAI.R",
    };
}
