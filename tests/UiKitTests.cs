/*
 * Runs the UI kit tests inside one headless Avalonia session that renders with Skia, so windows
 * produce real pixels that tests can read back. UiTestApp gives the app a desktop lifetime with no
 * main window by default. Ui marshals each async test body onto the session's UI thread, and
 * WaitFor pumps dispatcher jobs while polling. The tests cover the toast queue and its window,
 * corner placement, click-to-copy, and AIImage box drawing and smoothing, checked by sampling blue
 * pixels in captured frames. NotificationHost.Instance is shared between tests, so a test that
 * changes its options restores them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PELBEZA.Avalonia;
using PELBEZA.Avalonia.Controls;
using PELBEZA.Avalonia.MessageBox;
using PELBEZA.Avalonia.MessageBox.Core;
using PELBEZA.Avalonia.MessageBox.Views;
using PELBEZA.Avalonia.Models;

namespace Tests;

public class UiTestApp : Application
{
    /// <summary>
    /// OnExplicitShutdown keeps the app alive when test windows close.
    /// </summary>
    public static readonly ClassicDesktopStyleApplicationLifetime Desktop = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
    public override void RegisterServices()
    {
        ApplicationLifetime = Desktop;                  // no main window unless a test sets one
        base.RegisterServices();
    }

    /// <summary>
    /// UseHeadlessDrawing = false keeps Skia rendering on, which CaptureRenderedFrame needs to
    /// return real pixels.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<UiTestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public class UiKitTests
{
    /// <summary>
    /// Started once for the class and shared by every test through Ui.
    /// </summary>
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(UiTestApp));

    /// <summary>
    /// Dispatch needs a result, so the action is wrapped to return true.
    /// </summary>
    static Task Ui(Func<Task> action) => Session.Dispatch(async () => { await action(); return true; }, CancellationToken.None);

    /// <summary>
    /// Pumps dispatcher jobs every 20 ms until the condition holds or ms elapse. The final assert
    /// fails the test on a timeout.
    /// </summary>
    static async Task WaitFor(Func<bool> condition, int ms = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition() && DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(condition());
    }

    [Fact]
    public Task Toasts_QueueByTypeDropOldestExpireAndCloseWindow() => Ui(async () =>
    {
        var host = NotificationHost.Instance;
        // Three visible items, plus 10 ms fade and close debounce, keep the expiry and
        // window-close waits short.
        NotificationManager.Initialize(new NotificationOptions { MaxVisibleItems = 3, FadeOutDurationMs = 10, CloseDebounceMs = 10 });

        NotificationManager.Info("info");
        NotificationManager.Success("success");
        NotificationManager.Warning("warning");
        NotificationManager.Error("error", 0.3);

        // Four toasts go into three slots: the oldest, info, is dropped and the rest keep their
        // arrival order.
        Assert.Equal(new[] { "success", "warning", "error" }, host.Items.Select(i => i.Message));
        Assert.Equal(new[] { NotificationType.Success, NotificationType.Warning, NotificationType.Error }, host.Items.Select(i => i.Type));
        Assert.Equal(new[] { "#4CAF50", "#FF9800", "#F44336" }, host.Items.Select(i => i.TypeColor));
        Assert.Equal("❌", host.Items[2].Icon);
        // The host's private window field is read so the toast window's visibility can be watched.
        var window = (NotificationWindow)typeof(NotificationHost).GetField("_window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(host)!;
        Assert.True(window.IsVisible);

        // the error toast lives 0.3 s, the others their default 4 s
        await WaitFor(() => host.Items.All(i => i.Message != "error"), 3000);
        // The two toasts with 4 s lifetimes remain once the error has gone.
        Assert.Equal(2, host.Items.Count);

        host.Items.Clear();
        // Emptying the items closes the window after the close debounce.
        await WaitFor(() => !window.IsVisible);

        var main = new Window();                        // with a main window: each new toast window subscribes to its close once
        main.Show();
        UiTestApp.Desktop.MainWindow = main;
        try
        {
            // Each pass creates a toast window and waits for the host to drop it, so two windows
            // come and go.
            for (int i = 0; i < 2; i++)
            {
                NotificationManager.Info("again");
                host.Items.Clear();
                await WaitFor(() => typeof(NotificationHost).GetField("_window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(host) == null);
            }
            // The main window's Closed delegate must hold exactly one OnMainWindowClosed handler
            // after two toast windows, so handlers do not pile up.
            var closed = (Delegate)typeof(TopLevel).GetField("Closed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(main)!;
            Assert.Single(closed.GetInvocationList(), d => d.Method.Name == "OnMainWindowClosed");
        }
        finally
        {
            // Cleared first, so later tests again run with no main window.
            UiTestApp.Desktop.MainWindow = null;
            main.Close();
        }
    });

    [Fact]
    public void CalculatePosition_PlacesEachCorner()
    {
        // The work area is at (100, 50) and 1920x1080; toasts are 360 wide and 200 high, with
        // offsets 20 and 10.
        var area = new PixelRect(100, 50, 1920, 1080);
        PixelPoint At(NotificationPosition p) => ScreenHelper.CalculatePosition(area,
            new NotificationOptions { Position = p, Width = 360, OffsetX = 20, OffsetY = 10 }, 200);

        // The left edge is 100 + 20 and the top 50 + 10. Right and bottom placements subtract the
        // toast size and the offset from the far edge, giving 1640 and 920.
        Assert.Equal(new PixelPoint(120, 60), At(NotificationPosition.TopLeft));
        Assert.Equal(new PixelPoint(100 + 1920 - 360 - 20, 60), At(NotificationPosition.TopRight));
        Assert.Equal(new PixelPoint(120, 50 + 1080 - 200 - 10), At(NotificationPosition.BottomLeft));
        Assert.Equal(new PixelPoint(100 + 1920 - 360 - 20, 50 + 1080 - 200 - 10), At(NotificationPosition.BottomRight));
        Assert.Equal(new PixelPoint(100 + 960 - 180, 60), At(NotificationPosition.TopCenter));   // centred: OffsetX does not shift it
    }

    [Fact]
    public Task NotificationCard_PressCopiesMessageOnlyWhenEnabled() => Ui(async () =>
    {
        var card = new NotificationCard { DataContext = new NotificationItem("copy me", NotificationType.Warning) };
        var window = new Window { Content = card, Width = 360, Height = 100 };
        window.Show();
        // A known clipboard value shows whether a press wrote to it.
        await window.Clipboard!.SetTextAsync("before");
        async Task<string?> Press(bool enabled)
        {
            NotificationHost.Instance.Options.EnableClickToCopy = enabled;
            window.MouseDown(new Point(50, 30), MouseButton.Left);
            window.MouseUp(new Point(50, 30), MouseButton.Left);
            // Gives the asynchronous copy time to finish before the clipboard is read.
            await Task.Delay(50);
            return await window.Clipboard!.TryGetTextAsync();
        }
        try
        {
            Assert.Equal("before", await Press(false));
            Assert.Equal("copy me", await Press(true));
        }
        finally
        {
            // The options are shared by all tests, so the flag is put back to true.
            NotificationHost.Instance.Options.EnableClickToCopy = true;
            window.Close();
        }
    });

    static WriteableBitmap Render(Control control, int w, int h)
    {
        // A white background means only drawn boxes read as blue.
        var window = new Window { Content = control, Width = w, Height = h, Background = Brushes.White };
        window.Show();
        var bmp = Capture(window);
        // Content is detached before closing so the same control can be rendered again in a new
        // window, as the smoothing test does.
        window.Content = null;
        window.Close();
        return bmp;
    }

    static WriteableBitmap Capture(Window window)
    {
        // Runs pending jobs so layout and rendering are current before the capture.
        Dispatcher.UIThread.RunJobs();
        var frame = window.CaptureRenderedFrame()!;
        using var stream = new MemoryStream();
        // The rendered frame is round-tripped through an encoded stream to get a WriteableBitmap
        // whose pixels can be locked.
        frame.Save(stream);
        stream.Position = 0;
        return WriteableBitmap.Decode(stream);
    }

    static uint Pixel(WriteableBitmap bmp, int x, int y)
    {
        using var fb = bmp.Lock();
        // RowBytes / 4 is the row length in 32-bit pixels, so padded rows are indexed correctly.
        unsafe { return ((uint*)fb.Address)[y * fb.RowBytes / 4 + x]; }
    }

    /// <summary>
    /// Reads the value as BGRA on a little-endian host: the low byte is blue, then green, then red.
    /// </summary>
    static bool IsBlue(uint bgra) => (bgra & 0xFF) > 200 && ((bgra >> 8) & 0xFF) < 60 && ((bgra >> 16) & 0xFF) < 60;

    [Fact]
    public Task AIImage_DrawsBoxesAtNormalizedPlace() => Ui(async () =>
    {
        var image = new AIImage
        {
            ShowFps = false,
            DetectionResults = new() { new DetectionResult { Label = "face", Confidence = 0.9, X = 0.5f, Y = 0.5f, Width = 0.25f, Height = 0.25f } }
        };
        // In 400x200 the box runs from x 200 to 300 and from y 100 to 150.
        var bmp = Render(image, 400, 200);

        Assert.True(IsBlue(Pixel(bmp, 200, 125)));      // left edge of the box at x = 0.5 * 400
        Assert.True(IsBlue(Pixel(bmp, 250, 150)));      // bottom edge at y = 0.75 * 200
        Assert.False(IsBlue(Pixel(bmp, 250, 130)));     // inside, not filled
        Assert.False(IsBlue(Pixel(bmp, 100, 50)));      // outside

        // With SmoothingFactor 0, each box is expected exactly where it is given.
        var live = new AIImage { ShowFps = false, SmoothingFactor = 0 };
        var window = new Window { Content = live, Width = 100, Height = 100, Background = Brushes.White };
        window.Show();
        DetectionResult At(float x) => new() { Label = "face", Confidence = 1, X = x, Y = 0.1f, Width = 0.2f, Height = 0.4f };
        live.DetectionResults = new() { At(0.1f) };
        // At 0.1 of 100 px the left edge is x 10, and y 30 lies between the box's top at 10 and
        // bottom at 50.
        Assert.True(IsBlue(Pixel(Capture(window), 10, 30)));
        live.DetectionResults = new() { At(0.6f) };     // within 33 ms of the last redraw, and nothing after it
        await Task.Delay(100);
        var last = Capture(window);
        window.Close();
        // After the wait the later update must have been drawn: its left edge is at 60 and the old
        // box is gone.
        Assert.True(IsBlue(Pixel(last, 60, 30)));
        Assert.False(IsBlue(Pixel(last, 10, 30)));
    });

    [Fact]
    public Task AIImage_SmoothsMatchedBoxesAndKeepsMissingOnesForMaxMissingFrames() => Ui(() =>
    {
        // Factor 0.5 averages a matched box with its previous place. A box missing for more than
        // two updates is dropped, and misses are counted per assignment of DetectionResults, as
        // the checks below require.
        var image = new AIImage { ShowFps = false, SmoothingFactor = 0.5, MaxMissingFrames = 2 };
        DetectionResult Box(string label, float x) => new() { Label = label, Confidence = 1, X = x, Y = 0.1f, Width = 0.4f, Height = 0.4f };
        bool BlueAt(int x) => IsBlue(Pixel(Render(image, 100, 100), x, 40));

        image.DetectionResults = new() { Box("a", 0.1f) };
        image.DetectionResults = new() { Box("a", 0.2f) };          // IoU 0.6: smoothed to x = 0.15
        // The left edge lands at 0.15 * 100 = 15, not at the raw 20.
        Assert.True(BlueAt(15));
        Assert.False(BlueAt(20));

        image.DetectionResults = new() { Box("b", 0.25f) };         // overlaps, other label: a box of its own
        Assert.True(BlueAt(25));
        Assert.True(BlueAt(15));
        image.DetectionResults = new();
        image.DetectionResults = new();                             // "a" missing 3 > 2 frames: gone
        Assert.False(BlueAt(15));
        Assert.True(BlueAt(25));
        // b has missed two updates and is still drawn; this third miss removes it.
        image.DetectionResults = new();
        Assert.False(BlueAt(25));
        return Task.CompletedTask;
    });

    [Fact]
    public Task SKTheme_AddsToApplicationStyles() => Ui(() =>
    {
        // Adding the theme must not throw and must leave it in the application's styles.
        var theme = new SKTheme();
        Application.Current!.Styles.Add(theme);
        Assert.Contains(theme, Application.Current.Styles);
        return Task.CompletedTask;
    });
}
