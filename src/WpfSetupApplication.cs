/*
 * Creates a WPF application and blocks in Run until the control center window closes.
 */
using System.Windows;

internal static class WpfSetupApplication
{
    public static void Run()
    {
        var app = new Application();
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        app.Run(new WpfControlCenterWindow());
    }
}
