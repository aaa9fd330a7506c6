/// <summary>
/// Startup settings applied once; the three calls must run before any window is created.
/// </summary>
internal static class ApplicationConfiguration {
    public static void Initialize() {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NET // SetHighDpiMode is .NET-only; net48 reads DPI awareness from an app manifest
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
#endif
    }
}
