/*
 * The four kinds a notification can be: info, success, warning, error.
 */
namespace PELBEZA.Avalonia.Models;

public enum NotificationType
{
    Info,
    Success,
    Warning,
    Error
}
