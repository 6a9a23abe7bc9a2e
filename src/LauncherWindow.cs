/*
 * Creates the borderless, fixed-size 1280x720 window, centred on screen, whose whole content is a
 * LauncherView. A transparent background and transparency hint let the view's rounded corners show
 * through.
 */
using Avalonia.Controls;
using System.Collections.Generic;

namespace MitaFen
{
    public class LauncherWindow : Window
    {
        public const double DesignWidth = 1280, DesignHeight = 720;

        public LauncherWindow()
        {
            Title = "Torlevel Tanks";
            WindowDecorations = WindowDecorations.None;
            CanResize = false;
            ShowInTaskbar = true;
            Width = DesignWidth;
            Height = DesignHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Avalonia.Media.Brushes.Transparent;
            // The list is in order of preference: transparency first, falling back to none where
            // the platform can't provide it.
            TransparencyLevelHint = new List<WindowTransparencyLevel> { WindowTransparencyLevel.Transparent, WindowTransparencyLevel.None };
            // The view receives the window so it can close it later.
            Content = new LauncherView(this);
        }
    }
}
