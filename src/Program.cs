/*
 * Program entry point: it configures the Avalonia App with platform detection and the Inter font,
 * then runs the classic desktop lifetime.
 */
using System;
using Avalonia;

namespace MitaFen
{
    internal static class Program
    {
        /// <summary>
        /// Marks the UI thread as single-threaded apartment, which Windows desktop UI expects.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) =>
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont();
    }
}
