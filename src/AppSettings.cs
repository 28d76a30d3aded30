/*
 * Holds the user's application settings and persists them as indented JSON in the per-user
 * application data folder. Load reads the file and upgrades settings older than version 2 by
 * resetting the corner addresses to 0-3. It then normalizes the values, and it falls back to
 * defaults on a missing, empty or unreadable file. Save writes the whole object and ignores any
 * failure. Clone and CopyFrom both give the copy its own Addresses array, so edits to a copy never
 * reach the original's corners.
 */
using System.Text.Json;

namespace MivoVio;

/// <summary>
/// Persisted application settings, stored as settings.json in the per-user
/// ApplicationData folder.
/// </summary>
public sealed class AppSettings
{
    public string PortName { get; set; } = "COM7";
    public int Interface { get; set; } = 0;      // 0 = Arduino / USB serial, 1 = direct FTDI cable
    public int FtdiGapMs { get; set; } = 20;     // gap between frames when talking FTDI directly
    public int FtdiEchoTimeoutMs { get; set; } = 100; // direct link only: echo window
    public int BaudRate { get; set; } = 115200;
    /// <summary>
    /// One entry per corner; Normalize pads or cuts this to exactly four and turns numbers outside
    /// 0..15 into null.
    /// </summary>
    public int?[] Addresses { get; set; } = new int?[] { 0, 1, 2, 3 }; // null = no sensor on that corner
    public bool ManageModes { get; set; } = true;
    public int AutoIntervalMs { get; set; } = 500; // time between auto-update polls
    public int ReplyTimeoutMs { get; set; } = 1000;
    public bool AutoConnect { get; set; } = true;
    public bool AutoUpdateOnConnect { get; set; } = true;
    public string WorkshopName { get; set; } = "";
    public string WorkshopAddress { get; set; } = "";
    public string WorkshopPhone { get; set; } = "";
    public string WorkshopEmail { get; set; } = "";
    public string Technician { get; set; } = "";
    public string VehicleId { get; set; } = "";
    public int AngleFormat { get; set; } = 0;
    public int VehicleEntryMode { get; set; } = 0;
    /// <summary>
    /// Has no initializer, so it stays null unless the file or CopyFrom sets it.
    /// </summary>
    public string VehicleDbPath { get; set; }
    public bool FileLogging { get; set; } = false;
    public string LogFilePath { get; set; }        // null or empty = default
    public int CompensationType { get; set; } = 0;
    /// <summary>
    /// A plain new AppSettings() keeps 0 here; only the defaults returned by Load start at 2.
    /// </summary>
    public int SettingsVersion { get; set; } = 0;

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MivoVio");
    public static string FilePath => Path.Combine(Folder, "settings.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Any failure, including JSON that parses to null, falls through to fresh defaults rather than
    /// throwing.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                AppSettings s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options);
                if (s != null)
                {
                    // Example: a file with SettingsVersion 1 and Addresses [5,6,7,8] comes back as
                    // [0,1,2,3] with version 2; the file only changes on the next Save.
                    if (s.SettingsVersion < 2)
                    {
                        // Older settings had no per-corner addresses; everything used to be on 0-3.
                        s.Addresses = new int?[] { 0, 1, 2, 3 };
                        s.SettingsVersion = 2;
                    }
                    s.Normalize();
                    return s;
                }
            }
        }
        catch { /* unreadable or stale settings: start from defaults */ }
        return new AppSettings { SettingsVersion = 2 };
    }

    /// <summary>
    /// The caller gets no signal when the folder or file cannot be written.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }
        catch { /* settings are best effort */ }
    }

    public AppSettings Clone()
    {
        // MemberwiseClone would leave both objects sharing one Addresses array, so the next line
        // replaces it with a copy.
        AppSettings c = (AppSettings)MemberwiseClone();
        c.Addresses = (int?[])Addresses.Clone();
        return c;
    }

    /// <summary>Copies every value from another settings object.</summary>
    public void CopyFrom(AppSettings o)
    {
        PortName = o.PortName;
        Interface = o.Interface;
        FtdiGapMs = o.FtdiGapMs;
        FtdiEchoTimeoutMs = o.FtdiEchoTimeoutMs;
        BaudRate = o.BaudRate;
        // Clones before Normalize runs, so o.Addresses must be non-null here.
        Addresses = (int?[])o.Addresses.Clone();
        ManageModes = o.ManageModes;
        AutoIntervalMs = o.AutoIntervalMs;
        ReplyTimeoutMs = o.ReplyTimeoutMs;
        AutoConnect = o.AutoConnect;
        AutoUpdateOnConnect = o.AutoUpdateOnConnect;
        // Only the workshop fields and Technician turn null into an empty string; VehicleId and
        // both paths are copied as they are.
        WorkshopName = o.WorkshopName ?? "";
        WorkshopAddress = o.WorkshopAddress ?? "";
        WorkshopPhone = o.WorkshopPhone ?? "";
        WorkshopEmail = o.WorkshopEmail ?? "";
        Technician = o.Technician ?? "";
        VehicleId = o.VehicleId;
        AngleFormat = o.AngleFormat;
        VehicleEntryMode = o.VehicleEntryMode;
        VehicleDbPath = o.VehicleDbPath;
        FileLogging = o.FileLogging;
        LogFilePath = o.LogFilePath;
        CompensationType = o.CompensationType;
        SettingsVersion = o.SettingsVersion;
        Normalize();
    }

    private void Normalize()
    {
        // Example: [0,1] becomes [0,1,null,null], and a six-entry array keeps its first four
        // entries.
        if (Addresses == null || Addresses.Length != 4)
        {
            int?[] a = new int?[4];
            if (Addresses != null) Array.Copy(Addresses, a, Math.Min(4, Addresses.Length));
            Addresses = a;
        }
        for (int i = 0; i < 4; i++)
        {
            // Example: 16 or -1 becomes null, the same as no sensor on that corner.
            if (Addresses[i] is int v && (v < 0 || v > 15)) Addresses[i] = null;
        }
        // Example: an AutoIntervalMs of 50 becomes 100, and 90000 becomes 60000.
        AutoIntervalMs = Math.Clamp(AutoIntervalMs, 100, 60000);
        CompensationType = Math.Clamp(CompensationType, 0, 3);
        AngleFormat = Math.Clamp(AngleFormat, 0, 1);
        VehicleEntryMode = Math.Clamp(VehicleEntryMode, 0, 1);
        Interface = Math.Clamp(Interface, 0, 1);
        FtdiGapMs = Math.Clamp(FtdiGapMs, 2, 500);
        FtdiEchoTimeoutMs = Math.Clamp(FtdiEchoTimeoutMs, 5, 2000);
        ReplyTimeoutMs = Math.Clamp(ReplyTimeoutMs, 300, 10000);
        if (string.IsNullOrWhiteSpace(PortName)) PortName = "COM7";
        if (BaudRate <= 0) BaudRate = 115200;
    }
}
