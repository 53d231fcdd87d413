// The UI kit's example: one window with an AIImage showing a few detections, and one toast of each kind.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using PELBEZA.Avalonia;
using PELBEZA.Avalonia.Controls;
using PELBEZA.Avalonia.MessageBox;

// Starts a classic desktop Avalonia app with one window. The window shows an AIImage with its FPS
// readout on and three labelled detection boxes. Once the window opens, it raises four toasts, one
// each for info, success, warning and error.
AppBuilder.Configure<ExampleApp>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

class ExampleApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The kit's theme is added after FluentTheme, so where both style the same property, its
        // setters take precedence.
        Styles.Add(new SKTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var window = new Window
        {
            Title = "PELBEZA.Avalonia example",
            Width = 800,
            Height = 500,
            Content = new AIImage
            {
                ShowFps = true,
                DetectionResults = new()
                {
                    new DetectionResult { Label = "person", Confidence = 0.92, X = 0.10f, Y = 0.20f, Width = 0.25f, Height = 0.60f },
                    new DetectionResult { Label = "face", Confidence = 0.81, X = 0.55f, Y = 0.15f, Width = 0.15f, Height = 0.22f },
                    new DetectionResult { Label = "laptop", Confidence = 0.67, X = 0.50f, Y = 0.55f, Width = 0.35f, Height = 0.30f },
                }
            }
        };
        // Opened fires after the lifetime shows MainWindow, so the toasts are raised only once the
        // window is on screen.
        window.Opened += (_, _) =>
        {
            NotificationManager.Info("Camera connected");
            NotificationManager.Success("Snapshot saved");
            NotificationManager.Warning("Low light");
            NotificationManager.Error("Upload failed");
        };
        ((IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!).MainWindow = window;
        // MainWindow must be set before this base call; the classic desktop lifetime then shows
        // that window as the app's main window.
        base.OnFrameworkInitializationCompleted();
    }
}
