/*
 * A bindable model for one notification: its message, type, lifetime in seconds and opacity, plus
 * an icon and a colour derived from the type. Every setter raises PropertyChanged, even when the
 * new value equals the old one. IsRemoving is a plain auto-property and raises nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PELBEZA.Avalonia.Models;

public class NotificationItem : INotifyPropertyChanged
{
    private string _message = string.Empty;
    private NotificationType _type;
    private double _durationSeconds;
    private double _opacity = 1;

    public event PropertyChangedEventHandler PropertyChanged;

    public NotificationItem(string message, NotificationType type = NotificationType.Info,
        double durationSeconds = 4.0)
    {
        Message = message;
        Type = type;
        DurationSeconds = durationSeconds;
    }

    public string Message
    {
        get => _message;
        set
        {
            _message = value;
            OnPropertyChanged();
        }
    }

    public NotificationType Type
    {
        get => _type;
        set
        {
            _type = value;
            OnPropertyChanged();
            // Icon and TypeColor are computed from Type, so they must be announced here too.
            // Otherwise bindings to them would keep showing the old type's values.
            OnPropertyChanged(nameof(Icon));
            OnPropertyChanged(nameof(TypeColor));
        }
    }

    public double DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            _durationSeconds = value;
            OnPropertyChanged();
        }
    }

    public double Opacity
    {
        get => _opacity;
        set
        {
            _opacity = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Info and any unlisted type get the information glyph. U+FE0F is the Unicode variation
    /// selector that asks for emoji presentation.
    /// </summary>
    public string Icon => Type switch
    {
        NotificationType.Success => "✅",
        NotificationType.Warning => "⚠\uFE0F",
        NotificationType.Error => "❌",
        _ => "ℹ\uFE0F"
    };

    /// <summary>
    /// These are #RRGGBB hex strings. Info and any unlisted type fall back to "#2196F3".
    /// </summary>
    public string TypeColor => Type switch
    {
        NotificationType.Success => "#4CAF50",
        NotificationType.Warning => "#FF9800",
        NotificationType.Error => "#F44336",
        _ => "#2196F3"
    };

    public bool IsRemoving { get; set; }

    /// <summary>
    /// CallerMemberName supplies the calling property's name. An explicit null becomes an empty
    /// string, which by convention means all properties changed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name ?? string.Empty));
    }
}
