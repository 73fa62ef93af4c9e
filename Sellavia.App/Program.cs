/*
 * runs the updater's install and uninstall hooks first, then creates, initializes and runs the wpf
 * app on the sta main thread.
 */
using Velopack;

namespace Sellavia.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => Installation.OnInstalled())
            .OnBeforeUninstallFastCallback(_ => Installation.OnUninstalling())
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
