/*
 * Checks parsing and formatting of angle text, tolerance limits, vehicle spec JSON round trips and
 * deep clones, coverage of reported keys, and vehicle database loading and saving. The inherited
 * constructor points XDG_CONFIG_HOME at a fresh temporary folder, and Root gives its path for test
 * files.
 */
using System.Text.Json;
using MivoVio;

namespace MivoVio.Tests;

public class VehicleTests : SettingsFolder
{
    [Theory]
    [InlineData("1.25", 1.25)]
    [InlineData("-0,5", -0.5)]
    [InlineData("1°15'", 1.25)]
    [InlineData("1:15", 1.25)]
    [InlineData("15'", 0.25)]
    [InlineData("-0°30'", -0.5)]
    [InlineData("+1.25°", 1.25)]
    [InlineData(" -1 : 30 ", -1.5)]
    public void AngleTextReadsEveryHintedInput(string text, double expected)
    {
        Assert.True(AngleText.TryParse(text, out var value));
        // Values are compared to nine decimal places, so minute-based input like 1:15 must come
        // out as exactly 1.25.
        Assert.Equal(expected, value, 9);
    }

    /// <summary>
    /// Empty text, letters, a minute count of 75 and a doubled sign must all be refused.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("abc")]
    [InlineData("1°75'")]
    [InlineData("--1")]
    public void AngleTextRefusesOtherText(string text) => Assert.False(AngleText.TryParse(text, out _));

    [Theory]
    [InlineData(1.25, AngleFormat.Degrees, true, "+1.25°")]
    [InlineData(1.25, AngleFormat.Degrees, false, "1.25°")]
    [InlineData(-0.5, AngleFormat.DegreesMinutes, true, "-0°30'")]
    [InlineData(1.25, AngleFormat.DegreesMinutes, true, "+1°15'")]
    [InlineData(0.999, AngleFormat.DegreesMinutes, false, "1°00'")]
    [InlineData(-0.001, AngleFormat.DegreesMinutes, true, "0°00'")]
    public void AngleTextFormatsAndReadsBack(double value, AngleFormat format, bool signed, string expected)
    {
        var text = AngleText.Format(value, format, signed);
        Assert.Equal(expected, text);
        Assert.True(AngleText.TryParse(text, out var back));
        // Whole minutes lose precision, so 0.999 reads back as 1.0 and matches only to one decimal
        // place; degree text keeps two.
        Assert.Equal(value, back, format == AngleFormat.Degrees ? 2 : 1);
    }

    [Theory]
    [InlineData(-0.5, true)]
    [InlineData(0.3, true)]
    [InlineData(-0.501, false)]
    [InlineData(0.301, false)]
    public void AngleSpecContainsItsLimits(double value, bool inside)
    {
        // Limits are 0.1 - 0.6 = -0.5 and 0.1 + 0.2 = 0.3, and both ends count as inside.
        var spec = new AngleSpec { Ideal = 0.1, TolMinus = 0.6, TolPlus = 0.2 };
        Assert.Equal(inside, spec.Contains(value));
    }

    [Fact]
    public void VehicleSpecRoundTripsThroughJsonAndClonesDeeply()
    {
        var v = new VehicleSpec { Make = "VW", Model = "Golf VII 2012-2020", Source = "User", Notes = "n" };
        // Sided(..., true) yields the key "FrontToe.R", which the later lookups use.
        v.Limits[SpecKeys.Sided("FrontToe", true)] = new AngleSpec { Ideal = 0.1, TolMinus = 0.05, TolPlus = 0.05 };

        var back = JsonSerializer.Deserialize<VehicleSpec>(JsonSerializer.Serialize(v))!;
        // Equality is checked on serialized text, because the spec objects themselves are not
        // compared.
        Assert.Equal(JsonSerializer.Serialize(v), JsonSerializer.Serialize(back));
        Assert.Equal("VW Golf VII 2012-2020", back.DisplayName);
        // Max is Ideal plus TolPlus, 0.1 + 0.05 = 0.15.
        Assert.Equal(0.15, back.Get("FrontToe.R")!.Max, 9);

        // The clone keeps the same Id but owns its own Limits dictionary and AngleSpec objects, so
        // edits to the copy leave v unchanged.
        var copy = v.Clone();
        copy.Limits["FrontToe.R"].Ideal = 2;
        copy.Limits["RearToe.L"] = new AngleSpec();
        Assert.Equal(v.Id, copy.Id);
        Assert.Equal(0.1, v.Get("FrontToe.R")!.Ideal);
        Assert.Null(v.Get("RearToe.L"));
    }

    [Fact]
    public void SpecKeysCoverEveryReportedValue()
    {
        // Each sided key expands into both of its side forms, and an unsided key stays as it is.
        var keys = SpecKeys.All.SelectMany(p => p.Sided ? new[] { SpecKeys.Sided(p.Key, false), SpecKeys.Sided(p.Key, true) } : new[] { p.Key });
        var measured = MeasurementSnapshot.From(new AlignmentResult(), new CasterResult()).Values.Keys;
        // Every key that a default snapshot reports must be a known spec key, while extra spec
        // keys are allowed.
        Assert.Empty(measured.Except(keys));
    }

    [Fact]
    public void DatabaseSavesAndLoadsBack()
    {
        // The "sub" folder does not exist yet, so Save must create it.
        var path = Path.Combine(Root, "sub", "cars.json");
        var db = new VehicleDatabase { FilePath = path };
        db.Vehicles.Add(new VehicleSpec { Make = "Ford", Model = "Focus", Limits = { ["Setback"] = new AngleSpec { TolMinus = 0.3, TolPlus = 0.3 } } });
        db.Save();

        var back = VehicleDatabase.Load(path, out var warning);
        Assert.Null(warning);
        Assert.Equal(path, back.FilePath);
        var v = Assert.Single(back.Vehicles);
        Assert.Same(v, back.Find(db.Vehicles[0].Id));
        Assert.Equal(0.3, v.Get("Setback")!.TolPlus);
        Assert.Null(back.Find(null));
    }

    [Fact]
    public void DefaultDatabaseIsTheFactoryOneUntilSaved()
    {
        // A null path loads the factory set with no FilePath, and SavePath then falls back to
        // UserPath.
        var db = VehicleDatabase.Load(null, out var warning);
        Assert.Null(warning);
        Assert.Null(db.FilePath);
        Assert.NotEmpty(db.Vehicles);
        Assert.All(db.Vehicles, v => Assert.Equal("Factory", v.Source));
        Assert.Equal(VehicleDatabase.UserPath, db.SavePath);

        var factory = VehicleDatabase.LoadFactory(out var problem);
        Assert.Null(problem);
        Assert.Equal(db.Vehicles.Select(v => v.Id), factory.Vehicles.Select(v => v.Id));

        db.Vehicles.RemoveAt(0);
        db.Save();
        // Once the user file exists, an empty path loads it instead of the factory set, giving one
        // vehicle fewer.
        Assert.Equal(factory.Vehicles.Count - 1, VehicleDatabase.Load("", out _).Vehicles.Count);
    }

    [Fact]
    public void BrokenDatabaseGivesWarningAndAUsableDatabase()
    {
        var path = Path.Combine(Root, "broken.json");
        File.WriteAllText(path, "{ not json");
        // Load catches the parse failure and returns an empty database that keeps the path, with a
        // warning naming it. LoadFile throws for both bad and missing files.
        var db = VehicleDatabase.Load(path, out var warning);
        Assert.Contains(path, warning);
        Assert.Empty(db.Vehicles);
        Assert.Equal(path, db.FilePath);
        Assert.ThrowsAny<Exception>(() => VehicleDatabase.LoadFile(path));
        Assert.ThrowsAny<Exception>(() => VehicleDatabase.LoadFile(Path.Combine(Root, "missing.json")));
    }

    [Fact]
    public void DatabaseCloneIsIndependent()
    {
        var db = VehicleDatabase.LoadFactory(out _);
        db.FilePath = "x.json";
        // The clone copies FilePath and every vehicle deeply, so clearing or removing items in the
        // copy leaves db unchanged.
        var copy = db.Clone();
        copy.Vehicles[0].Limits.Clear();
        copy.Vehicles.RemoveAt(1);
        Assert.Equal("x.json", copy.FilePath);
        Assert.NotEmpty(db.Vehicles[0].Limits);
        Assert.Equal(copy.Vehicles.Count + 1, db.Vehicles.Count);
    }
}
