/*
 * Exercises application-level pieces through their public members: settings save, load, version
 * migration and clamping, log file naming, measurement snapshots, workshop address lines, report
 * drawing, live-view number formatting and embedded art. Settings and log tests write real files
 * under Root and AppSettings.Folder, which come from the SettingsFolder base. Every other test
 * builds its objects in memory.
 */
using MivoVio;

namespace MivoVio.Tests;

public class AppTests : SettingsFolder
{
    [Fact]
    public void SettingsSaveAndLoadBack()
    {
        var s = AppSettings.Load();
        s.PortName = "/dev/ttyUSB0";
        s.Addresses = [null, 1, 0xA, 3];
        s.WorkshopName = "Garage";
        s.Save();

        var back = AppSettings.Load();
        Assert.Equal("/dev/ttyUSB0", back.PortName);
        Assert.Equal(new int?[] { null, 1, 0xA, 3 }, back.Addresses);
        Assert.Equal("Garage", back.WorkshopName);
        Assert.Equal(2, back.SettingsVersion);
    }

    [Fact]
    public void SettingsBelowVersion2GetTheDefaultAddresses()
    {
        Directory.CreateDirectory(AppSettings.Folder);
        // A version-1 file keeps fields such as PortName, but its addresses are replaced by the
        // defaults 0 to 3 and the version is raised to 2.
        File.WriteAllText(AppSettings.FilePath, """{ "SettingsVersion": 1, "Addresses": [5, 6, 7, 8], "PortName": "COM3" }""");
        var s = AppSettings.Load();
        Assert.Equal(new int?[] { 0, 1, 2, 3 }, s.Addresses);
        Assert.Equal("COM3", s.PortName);
        Assert.Equal(2, s.SettingsVersion);

        // Unparsable content does not throw. Load falls back to defaults, whose port is COM7.
        File.WriteAllText(AppSettings.FilePath, "not json");
        Assert.Equal("COM7", AppSettings.Load().PortName);
    }

    [Fact]
    public void CopyFromCopiesAndClamps()
    {
        var source = new AppSettings
        {
            Addresses = [0, 16], AutoIntervalMs = 50, ReplyTimeoutMs = 20000, Interface = 5,
            PortName = " ", BaudRate = 0, WorkshopName = null!, Technician = "Kim", FileLogging = true,
        };
        var target = new AppSettings();
        target.CopyFrom(source);
        // Address 16 becomes null and the list is padded to four slots. The interval goes from 50
        // to 100, the timeout from 20000 to 10000 and the interface from 5 to 1. The blank port,
        // zero baud and null name take COM7, 115200 and an empty string.
        Assert.Equal(new int?[] { 0, null, null, null }, target.Addresses);
        Assert.Equal((100, 10000, 1), (target.AutoIntervalMs, target.ReplyTimeoutMs, target.Interface));
        Assert.Equal(("COM7", 115200, ""), (target.PortName, target.BaudRate, target.WorkshopName));
        Assert.Equal(("Kim", true), (target.Technician, target.FileLogging));
        // Writing into the target's array must leave the source at 16, so CopyFrom gives the
        // target its own array.
        target.Addresses[1] = 4;
        Assert.Equal(16, source.Addresses[1]);
    }

    [Fact]
    public void SecondLogOnTheSamePathGetsANumberedName()
    {
        var path = Path.Combine(Root, "logs", "mivovio.log");
        using var first = new FileLogger();
        // The second logger must not share the first one's open file, so it gets a _1 suffix
        // before the extension.
        using var second = new FileLogger();
        Assert.True(first.Start(path));
        first.Write("12:00:00.000 > 101");
        Assert.True(second.Start(path));
        Assert.Equal(Path.Combine(Root, "logs", "mivovio_1.log"), second.CurrentPath);
        first.Stop();
        Assert.Contains("> 101", File.ReadAllText(path));
        Assert.Null(first.CurrentPath);
    }

    [Fact]
    public void SnapshotHoldsEveryValueUnderItsSpecKey()
    {
        var caster = new CasterResult();
        // Cross caster is left minus right, 5 - 4.5 = 0.5. It is compared to nine places to allow
        // rounding.
        caster.Caster[0] = 5; caster.Caster[1] = 4.5; caster.Sai[1] = 12.8; caster.IncludedAngle[0] = 12;
        var s = MeasurementSnapshot.From(new AlignmentResult(), caster);
        Assert.Equal(0.5, s.Get("FrontCrossCaster")!.Value, 9);
        Assert.Equal(12.8, s.Get("FrontSAI.R"));
        Assert.Equal(12, s.Get("FrontIncluded.L"));
        Assert.False(MeasurementSnapshot.From(new AlignmentResult(), null).HasAny);
        Assert.True(s.HasAny);
        Assert.Null(MeasurementSnapshot.From(new AlignmentResult(), null).Get("FrontCaster.L"));
    }

    [Fact]
    public void WorkshopLinesSkipBlanks()
    {
        // The second field is split on its line breaks. Empty lines and blank fields are dropped,
        // every piece is trimmed, and the last field does not appear in Lines.
        var w = new WorkshopInfo("", "Main St 1\r\n\r\n 12345 Town ", "", " a@b.example ", "Kim");
        Assert.Equal(["Main St 1", "12345 Town", "a@b.example"], w.Lines());
        Assert.True(new WorkshopInfo(" ", "", "", "", "Kim").IsEmpty);
    }

    [Fact]
    public void ReportDrawsSpecAndValues()
    {
        // Left camber sits exactly on the first factory vehicle's ideal and right camber is set to
        // 5. The page must show both colours checked below.
        var vehicle = VehicleDatabase.LoadFactory(out _).Vehicles[0];
        var current = new MeasurementSnapshot();
        current.Values["FrontCamber.L"] = vehicle.Get("FrontCamber.L")!.Ideal;
        current.Values["FrontCamber.R"] = 5;
        var report = new AlignmentReport
        {
            Vehicle = vehicle, Current = current, Format = AngleFormat.DegreesMinutes,
            Workshop = new WorkshopInfo("Garage", "Main St 1", "123", "", "Kim"),
        };
        using var page = new Bitmap(827, 1169);
        using (var g = Graphics.FromImage(page))
        {
            g.Clear(Color.White);
            report.Draw(g, new Rectangle(59, 59, 709, 1051));
        }
        // Samples every other pixel in each direction across the whole page, a quarter of all
        // pixels, to keep the scan short.
        bool Painted(Color c) => Enumerable.Range(0, page.Width / 2).Any(x =>
            Enumerable.Range(0, page.Height / 2).Any(y => page.GetPixel(x * 2, y * 2).ToArgb() == c.ToArgb()));
        Assert.True(Painted(Color.FromArgb(20, 130, 50)));
        Assert.True(Painted(Color.FromArgb(200, 30, 30)));
    }

    [Fact]
    public void LiveViewFormatsLikeTheReport()
    {
        Assert.Equal("---", AlignmentView.FormatDeg(null));
        Assert.Equal("-0.25°", AlignmentView.FormatDeg(-0.25));
        Assert.Equal("+1.25°", AlignmentView.FormatDeg(1.25));
    }

    [Fact]
    public void AboutArtShipsInTheProgram()
    {
        Assert.NotNull(AppIcon.Image(64));
        Assert.NotNull(typeof(AboutForm).Assembly.GetManifestResourceStream("MivoVio.paypal_donate.png"));
    }
}
