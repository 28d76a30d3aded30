using System.Reflection;

namespace MivoVio;

/// <summary>The program icon, embedded in the EXE, for every window and the About logo.</summary>
public static class AppIcon
{
    /// <summary>Null when the resource is missing or unreadable; the windows then keep the default icon.</summary>
    private static readonly Icon? icon = Load();

    public static void Apply(Form form)
    {
        if (icon is not null) form.Icon = icon;
    }

    /// <summary>The icon as a size × size bitmap, or null without an icon.</summary>
    public static Image? Image(int size) => icon is null ? null : new Icon(icon, size, size).ToBitmap();

    private static Icon? Load()
    {
        try
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MivoVio.AppIcon.ico");
            return s is null ? null : new Icon(s);
        }
        catch { return null; }
    }
}
