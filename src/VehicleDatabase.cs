using System.Text.Json;

namespace MivoVio;

/// <summary>
/// The vehicle list, stored as a JSON array of VehicleSpec. Until the user saves one, the factory
/// database shipped beside the program stands in for the default file.
/// </summary>
public sealed class VehicleDatabase
{
    public List<VehicleSpec> Vehicles { get; set; } = [];

    /// <summary>Null means the default file, UserPath.</summary>
    public string? FilePath { get; set; }
    public string SavePath => FilePath ?? UserPath;

    public static string UserPath => Path.Combine(AppSettings.Folder, "vehicles.json");
    private static string FactoryPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "factory_vehicles.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// The file at path, or the default file for a null or empty path. A file that can't be read
    /// gives a warning and an empty database with the same FilePath, so the program still starts
    /// and can save.
    /// </summary>
    public static VehicleDatabase Load(string? path, out string? warning)
    {
        warning = null;
        bool isDefault = string.IsNullOrEmpty(path);
        if (isDefault && !File.Exists(UserPath)) return LoadFactory(out warning);
        try
        {
            var db = LoadFile(isDefault ? UserPath : path!);
            db.FilePath = isDefault ? null : path;
            return db;
        }
        catch (Exception ex)
        {
            warning = $"{(isDefault ? UserPath : path)} could not be read: {ex.Message}";
            return new VehicleDatabase { FilePath = isDefault ? null : path };
        }
    }

    /// <summary>Throws on a missing or unreadable file.</summary>
    public static VehicleDatabase LoadFile(string path)
    {
        var vehicles = JsonSerializer.Deserialize<List<VehicleSpec>>(File.ReadAllText(path), Options)
            ?? throw new InvalidDataException("The file holds no vehicle list.");
        return new VehicleDatabase { Vehicles = vehicles, FilePath = path };
    }

    /// <summary>The factory database; on failure an empty one and the problem as text.</summary>
    public static VehicleDatabase LoadFactory(out string? problem)
    {
        problem = null;
        try
        {
            var db = LoadFile(FactoryPath);
            db.FilePath = null;
            return db;
        }
        catch (Exception ex)
        {
            problem = $"The factory database ({FactoryPath}) could not be read: {ex.Message}";
            return new VehicleDatabase();
        }
    }

    public VehicleSpec? Find(string? id) => id == null ? null : Vehicles.FirstOrDefault(v => v.Id == id);

    public VehicleDatabase Clone() => new() { FilePath = FilePath, Vehicles = Vehicles.Select(v => v.Clone()).ToList() };

    /// <summary>Throws on failure; every caller shows the message.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(SavePath))!);
        File.WriteAllText(SavePath, JsonSerializer.Serialize(Vehicles, Options));
    }
}
