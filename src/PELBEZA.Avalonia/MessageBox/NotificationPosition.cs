/*
 * Placements a notification can take: four corners or top center.
 */
namespace PELBEZA.Avalonia.MessageBox;

public enum NotificationPosition
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    TopCenter
}
