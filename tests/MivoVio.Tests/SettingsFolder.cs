namespace MivoVio.Tests;

/// <summary>
/// Points AppSettings.Folder (ApplicationData, which Mono takes from XDG_CONFIG_HOME) at a new
/// empty folder for each test. The variable is process-wide, so these tests share one collection
/// and never run in parallel.
/// </summary>
[Collection("settings folder")]
public abstract class SettingsFolder : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "mivovio-tests-" + Guid.NewGuid().ToString("N"));

    protected SettingsFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    public void Dispose() => Directory.Delete(Root, true);
}
