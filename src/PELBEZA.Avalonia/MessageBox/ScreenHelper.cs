/*
 * Finds a screen's working area and computes the top-left pixel point for a notification window
 * anchored to one of its corners or its top centre. GetWorkingArea tries the screen holding the
 * given window first. If that fails, it falls back to a primary screen, and it returns null when
 * no screen can be found.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using System.Linq;

namespace PELBEZA.Avalonia.MessageBox;

public static class ScreenHelper
{
    public static PixelRect? GetWorkingArea(Window? window = null)
    {
        // If the window is null or has no Screens, the primary screen is used instead.
        var screen = window?.Screens?.ScreenFromWindow(window)
                     ?? GetPrimaryScreen();
        return screen?.WorkingArea;
    }

    /// <summary>
    /// The horizontal position comes from options.Width, cast to int, which truncates it. The
    /// vertical position comes from the windowHeight argument.
    /// </summary>
    public static PixelPoint CalculatePosition(PixelRect workArea, NotificationOptions options, double windowHeight)
    {
        int x, y;

        switch (options.Position)
        {
            case NotificationPosition.TopLeft:
                x = workArea.X + options.OffsetX;
                y = workArea.Y + options.OffsetY;
                break;

            case NotificationPosition.TopRight:
                // For a work area with X 0 and Width 1920, a card Width of 360 and OffsetX 20, x
                // is 1920 - 360 - 20 = 1540.
                x = workArea.X + workArea.Width - (int)options.Width - options.OffsetX;
                y = workArea.Y + options.OffsetY;
                break;
            
            case NotificationPosition.BottomLeft:
                x = workArea.X + options.OffsetX;
                // For Y 0, Height 1040, windowHeight 100 and OffsetY 20, y is 1040 - 100 - 20 =
                // 920.
                y = workArea.Y + workArea.Height - (int)windowHeight - options.OffsetY;
                break;
            
            case NotificationPosition.TopCenter:
                // With the same numbers, x is 960 - 180 = 780, which centres the card.
                x = workArea.X + (workArea.Width / 2) - ((int)options.Width / 2);
                y = workArea.Y + options.OffsetY;
                break;

            case NotificationPosition.BottomRight:
            // BottomRight and any position not listed above fall here.
            default:
                x = workArea.X + workArea.Width - (int)options.Width - options.OffsetX;
                y = workArea.Y + workArea.Height - (int)windowHeight - options.OffsetY;
                break;
        }

        return new PixelPoint(x, y);
    }

    /// <summary>
    /// This only works under a classic desktop lifetime; any other lifetime returns null. It
    /// prefers the main window's screens, then those of the first open window.
    /// </summary>
    private static Screen? GetPrimaryScreen()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            return desktop.MainWindow?.Screens?.Primary
                   ?? desktop.Windows.FirstOrDefault()?.Screens?.Primary;
        return null;
    }
}
