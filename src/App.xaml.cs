using System.Linq;
using System.Windows;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Each smoke flag starts a headless test and exits the process with the exit code that test
    /// returns, without creating any window. Flags are checked in order and the first match wins.
    /// Matching ignores case.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Any(a => string.Equals(a, "--smoke-t2a", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(await SmokeTests.RunDirectHelloAsync());
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t2", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(await SmokeTests.RunSignalingHelloAsync());
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t3", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(await SmokeTests.RunVideoStreamAsync());
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-capture", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(await SmokeTests.RunCaptureBenchAsync());
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t4", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(await SmokeTests.RunMouseFrameAsync());
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t5", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(await SmokeTests.RunKeyboardFrameAsync());
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t6", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(await SmokeTests.RunClickMappingAsync());
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t7", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(await SmokeTests.RunJpegAndVersionAsync());
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--smoke-t8", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(await SmokeTests.RunFileTransferAsync());
            return;
        }

        // Reached only when no smoke flag is present. Saved settings load before MainWindow is
        // built so it starts with them.
        base.OnStartup(e);
        Ui.LoadSaved();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
