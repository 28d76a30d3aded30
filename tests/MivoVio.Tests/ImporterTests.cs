/*
 * Checks the two vehicle-spec importers. FactoryCsvImporter reads a semicolon-separated export
 * located by its column names and converts toe by a unit code. JltechnoImporter validates a
 * data-page address and parses the page's HTML spec table into limits and notes. CSV input is
 * written under Root before loading. Web input is passed as strings, so no download takes place.
 */
using MivoVio;

namespace MivoVio.Tests;

public class ImporterTests : SettingsFolder
{
    const string CsvHeader =
        "Record index;Database;Make;Model and years (source text);FL camber deg;FL camber +tol deg;FL camber -tol deg;" +
        "Front toe native;Front toe +tol native;Front toe -tol native;Rear toe native;Rear toe +tol native;Rear toe -tol native;" +
        "Native toe format code (unresolved);Thrust-angle tolerance deg";

    [Theory]
    [InlineData("0", 0.2, "deg")]
    [InlineData("1", 0.19999, "in")]
    [InlineData("2", 0.19999, "mm")]
    [InlineData("9", null, "?")]
    public void FactoryCsvConvertsToeByItsUnitCode(string code, double? frontTotal, string unit)
    {
        // Each code gets a toe that is about 0.2° in its unit; 28.648 in is the reference diameter.
        string toe = code switch { "1" => "0.1", "2" => "2.54", _ => "0.2" };
        var path = Path.Combine(Root, "factory.csv");
        // The row quotes a model that contains the separator, uses a decimal comma in camber and
        // leaves rear toe empty. It ends with a blank line that must not become a second vehicle.
        File.WriteAllText(path, CsvHeader + "\r\n" +
            $"42;EU;Ford;\"Focus; 2011-2018\";-0,9;0.75;-0.75;{toe};{toe};{toe};;;;{code};0.25\r\n\r\n");

        var v = Assert.Single(FactoryCsvImporter.Load(path));
        // Record index 42 becomes F0042, padded to four digits.
        Assert.Equal("F0042", v.Id);
        Assert.Equal("Focus; 2011-2018", v.Model);
        Assert.Equal("EU", v.Source);
        // Min is the ideal minus the minus-tolerance taken as a magnitude: -0.9 - 0.75 = -1.65.
        // The decimal comma in -0,9 is read as a point.
        Assert.Equal(-1.65, v.Get("FrontCamber.L")!.Min, 4);
        Assert.Equal(0.25, v.Get("ThrustAngle")!.Max, 4);
        Assert.Null(v.Get("RearTotalToe"));
        Assert.Contains("read as " + unit, v.Notes);
        Assert.Equal(code is "1" or "2", v.Notes.Contains("Toe converted"));
        if (frontTotal is { } t)
        {
            Assert.Equal(t, v.Get("FrontTotalToe")!.Ideal, 3);
            // Each wheel's toe is half the total, and each side gets its own limit object.
            Assert.Equal(t / 2, v.Get("FrontToe.R")!.Ideal, 3);
            Assert.NotSame(v.Get("FrontToe.L"), v.Get("FrontToe.R"));
        }
        else Assert.Null(v.Get("FrontTotalToe"));
    }

    [Fact]
    public void FactoryCsvWithoutItsColumnsIsRefused()
    {
        var path = Path.Combine(Root, "other.csv");
        File.WriteAllText(path, "Make;Model\nFord;Focus\n");
        var ex = Assert.Throws<InvalidDataException>(() => FactoryCsvImporter.Load(path));
        Assert.Contains("Model and years (source text)", ex.Message);
    }

    [Theory]
    [InlineData("ftp://www.jltechno.com/en/alignment_specs.php?ModelID=1", "Not a web address.")]
    [InlineData("http://example.com/en/alignment_specs.php?ModelID=1", "Expected a jltechno.com alignment_specs.php address.")]
    [InlineData("www.jltechno.com/en/alignment_specs.php", "The address has no ModelID.")]
    [InlineData("www.jltechno.com/en/alignment_specs.php?ModelID=7", null)]
    public void JltechnoValidateAcceptsOnlyDataPages(string text, string? problem)
    {
        // A non-null uri comes back only when the problem is null. An address without a scheme is
        // accepted, but an ftp scheme, another host or page, or a missing ModelID is refused.
        Assert.Equal(problem, JltechnoImporter.Validate(text, out var uri));
        Assert.Equal(problem == null, uri != null);
    }

    [Fact]
    public void JltechnoParseReadsTheSpecTable()
    {
        const string page = """
            <h3>Brand</h3><p>Audi (Typ 8V)</p><p>A3 Sportback</p><p>( 2012 - 2020 )</p><div class="pageIn"></div>
            <table><tr><th>Parameter</th><th>MIN spec</th><th>Ideal</th><th>MAX spec</th></tr>
            <tr><td>FL Camber</td><td>-1.25&deg;</td><td>-0.50</td><td>0.25</td></tr>
            <tr><td>Left Caster</td><td>N/A</td><td>7.5</td><td>N/A</td></tr>
            <tr><td>Front Total Toe</td><td>0,5</td><td>2</td><td>-0,5</td></tr>
            <tr><td>RL Toe</td><td>N/A</td><td>N/A</td><td>N/A</td></tr>
            <tr><td>Max. Thrust Angle</td><td>N/A</td><td>0.20</td><td>N/A</td></tr>
            </table>
            """;
        var v = JltechnoImporter.Parse(page, new Uri("http://www.jltechno.com/en/alignment_specs.php?ModelID=7"));

        Assert.Equal("Audi", v.Make);
        Assert.Equal("A3 Sportback 2012-2020 (Typ 8V)", v.Model);
        // Only three limits remain. The all-N/A rear toe row adds nothing, and the thrust-angle
        // row goes into Notes instead.
        Assert.Equal(3, v.Limits.Count);
        var camber = v.Get("FrontCamber.L")!;
        Assert.Equal((-1.25, -0.5, 0.25), (camber.Min, camber.Ideal, camber.Max));
        // With both bounds N/A, caster keeps only its ideal and a zero tolerance.
        Assert.Equal((7.5, 0.0), (v.Get("FrontCaster.L")!.Ideal, v.Get("FrontCaster.L")!.TolPlus));
        // Swapped bounds are put in order and an ideal outside them gives way to the midpoint.
        var toe = v.Get("FrontTotalToe")!;
        Assert.Equal((-0.5, 0.0, 0.5), (toe.Min, toe.Ideal, toe.Max));
        Assert.Contains("Max. Thrust Angle 0.20", v.Notes);

        Assert.Throws<InvalidDataException>(() => JltechnoImporter.Parse("<p>model not found</p>", new Uri("http://www.jltechno.com/x")));
    }
}
