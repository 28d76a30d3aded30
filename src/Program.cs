/*
 * Starts the Windows Forms application with MainForm as its main window.
 */
namespace MivoVio;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }

}
