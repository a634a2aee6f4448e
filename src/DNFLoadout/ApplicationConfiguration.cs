/// <summary>
/// Sets the WinForms defaults: visual styles and GDI+ text rendering off. System-level DPI
/// awareness is declared in app.manifest.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
