namespace Max2Studio;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
#if NET // SetHighDpiMode is .NET-only; net48 reads DPI awareness from an app manifest
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        // Cleanup failures must not stop the app from starting.
        try { Updater.CleanupStaleUpdateZips(); } catch { /* best effort */ }
        Application.Run(new MainForm());
    }
}
