namespace MelraBex.WebView2;

/// <summary>
/// The .NET 6+ SDK generates this class; net48 needs it written out.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
