using System.Linq;
using System.Windows;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Any(a => string.Equals(a, "--smoke-t2a", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(await SmokeTests.RunT2aAsync());
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t2", StringComparison.OrdinalIgnoreCase)))
        {
            var rc = await SmokeTests.RunT2Async();
            Shutdown(rc);
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t3", StringComparison.OrdinalIgnoreCase)))
        {
            var rc = await SmokeTests.RunT3Async();
            Shutdown(rc);
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-capture", StringComparison.OrdinalIgnoreCase)))
        {
            var rc = await SmokeTests.RunCaptureBenchAsync();
            Shutdown(rc);
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t4", StringComparison.OrdinalIgnoreCase)))
        {
            var rc = await SmokeTests.RunT4Async();
            Shutdown(rc);
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t5", StringComparison.OrdinalIgnoreCase)))
        {
            var rc = await SmokeTests.RunT5Async();
            Shutdown(rc);
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t6", StringComparison.OrdinalIgnoreCase)))
        {
            var rc = await SmokeTests.RunT6Async();
            Shutdown(rc);
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t7", StringComparison.OrdinalIgnoreCase)))
        {
            var rc = await SmokeTests.RunT7Async();
            Shutdown(rc);
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t8", StringComparison.OrdinalIgnoreCase)))
        {
            var rc = await SmokeTests.RunT8Async();
            Shutdown(rc);
            return;
        }

        base.OnStartup(e);
        Ui.LoadSaved();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
