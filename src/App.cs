using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace MitaFen
{
    public class App : Application
    {
        public override void OnFrameworkInitializationCompleted()
        {
            // Only the desktop lifetime that Program.Main starts has a main window; a headless
            // test host creates its own windows.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = new LauncherWindow();
            base.OnFrameworkInitializationCompleted();
        }
    }
}
