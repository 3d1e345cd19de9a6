namespace Evralix.App;

/// <summary>The WinForms start-up settings (what newer SDKs generate from the project file).</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
        catch (TypeInitializationException)
        {
            // No display to draw on (Mono without an X server): a headless run opens no window.
        }
    }
}
