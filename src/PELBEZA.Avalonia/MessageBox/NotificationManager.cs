/*
 * A static entry point that wraps a message, a type and a duration into a NotificationItem and
 * hands it to the shared NotificationHost on the UI thread. Initialize pushes the current options
 * to the host. Show calls Initialize on first use if nothing has done so yet, and the four typed
 * helpers simply call Show.
 */
using System;
using Avalonia.Threading;
using PELBEZA.Avalonia.MessageBox.Core;
using PELBEZA.Avalonia.Models;

namespace PELBEZA.Avalonia.MessageBox;

public static class NotificationManager
{
    private static NotificationOptions _options = new();
    private static bool _initialized;

    /// <summary>
    /// Passing null keeps whatever options are already stored, but still pushes them to the host
    /// and marks the manager as initialized. A later call with new options replaces them.
    /// </summary>
    public static void Initialize(NotificationOptions? options = null)
    {
        if (options != null)
            _options = options;

        NotificationHost.Instance.Options = _options;
        _initialized = true;
    }

    public static void Show(
        string message,
        NotificationType type = NotificationType.Info,
        double? durationSeconds = null)
    {
        if (!_initialized) Initialize();

        // An explicit duration wins over the default. For example, Info("x") with default options
        // gives 4.0 seconds.
        double duration = durationSeconds ?? _options.DefaultDuration;
        NotificationItem item = new(message, type, duration);

        Dispatch(() => NotificationHost.Instance.Enqueue(item));
    }

    public static void Info(string message, double? durationSeconds = null)
        => Show(message, NotificationType.Info, durationSeconds);

    public static void Success(string message, double? durationSeconds = null)
        => Show(message, NotificationType.Success, durationSeconds);

    public static void Warning(string message, double? durationSeconds = null)
        => Show(message, NotificationType.Warning, durationSeconds);

    public static void Error(string message, double? durationSeconds = null)
        => Show(message, NotificationType.Error, durationSeconds);

    private static void Dispatch(Action action)
    {
        // On the UI thread the action runs at once. Otherwise InvokeAsync only queues it and is
        // not awaited, so Show can return before the item reaches the host.
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.InvokeAsync(action);
    }
}
