/*
 * Initializes WinForms, cleans up stale update zips, then runs the main window.
 */
namespace Max2Studio;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        try { Updater.CleanupStaleUpdateZips(); } catch { /* best effort */ }
        Application.Run(new MainForm());
    }
}
