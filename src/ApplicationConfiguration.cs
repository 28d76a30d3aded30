namespace MivoVio;

/// <summary>
/// What the .NET 6+ WinForms generator writes from the project's settings, written out for net48,
/// which has no high-DPI call.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
