/*
 * Mutable settings read by the notification code: item limit, screen anchor, lifetime, card
 * geometry, fade and debounce timings, and click-to-copy.
 */
namespace PELBEZA.Avalonia.MessageBox;

public class NotificationOptions
{
    public int MaxVisibleItems { get; set; } = 5;
    public NotificationPosition Position { get; set; } = NotificationPosition.TopCenter;
    /// <summary>
    /// Measured in seconds and used whenever Show gets no duration.
    /// </summary>
    public double DefaultDuration { get; set; } = 4.0;
    
    // STYLING
    public double Width { get; set; } = 360;
    public int OffsetX { get; set; } = 20;
    public int OffsetY { get; set; } = 20;
    public double CornerRadius { get; set; } = 10;
    
    // ANIMATION
    public int FadeOutDurationMs { get; set; } = 300;

    public int CloseDebounceMs { get; set; } = 300;
    
    public bool EnableClickToCopy { get; set; } = true;
}
