/*
 * Keeps one shared, observable list of notifications and a single window that shows it. The window
 * is created on the first enqueue and closed once the list has stayed empty for a debounce delay.
 * Enqueue cancels any pending close, appends the item, trims the oldest past MaxVisibleItems, and
 * starts a per-item timer that fades the item and then removes it. Every list change schedules a
 * window reposition on the UI thread, and an empty list schedules the delayed close. Closing the
 * main window also closes the notification window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using PELBEZA.Avalonia.MessageBox.Views;
using PELBEZA.Avalonia.Models;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace PELBEZA.Avalonia.MessageBox.Core;

// 通知队列管理器
public class NotificationHost
{
    /// <summary>
    /// Lazy creates the single instance on first access to Instance.
    /// </summary>
    private static readonly Lazy<NotificationHost> _instance = new(() => new NotificationHost());

    public static NotificationHost Instance => _instance.Value;

    public ObservableCollection<NotificationItem> Items { get; } = new();

    public NotificationOptions Options { get; set; } = new();

    private NotificationWindow? _window;
    private System.Threading.CancellationTokenSource? _closeCts;

    private NotificationHost()
    {
        Items.CollectionChanged += OnCollectionChanged;
    }

    public void Enqueue(NotificationItem item)
    {
        // 取消待关闭
        _closeCts?.Cancel();
        _closeCts = null;

        Items.Add(item);
        EnsureWindowCreated();

        // 超过最大数量时移除最旧的
        while (Items.Count > Options.MaxVisibleItems)
        {
            // Trimmed items keep their dismiss timers running. When those fire, the Contains check
            // and Remove find nothing and do nothing.
            Items.RemoveAt(0);
        }

        StartDismissTimer(item);
    }

    // 由窗口的 LayoutUpdated 事件驱动位置更新
    public void UpdateWindowPosition()
    {
        if (_window is null) return;
        var workingArea = ScreenHelper.GetWorkingArea(_window);
        if (workingArea is null) return;

        var pos = ScreenHelper.CalculatePosition(workingArea.Value, Options, _window.Bounds.Height);
        _window.Position = pos;
    }

    private void EnsureWindowCreated()
    {
        if (_window is not null) return;

        _window = new NotificationWindow
        {
            Width = Options.Width
        };

        // Clearing the field on close lets the next Enqueue build a new window.
        _window.Closed += (_, _) => { _window = null; };

        // 主窗口关闭时也清理通知窗口
        SubscribeToMainWindowClose();

        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            _window.Show();
        }
        else
        {
            var mainWindow = desktop.MainWindow ?? (desktop.Windows.Count > 0 ? desktop.Windows[0] : null);
            // A visible main window becomes the owner. With no desktop lifetime, no main window,
            // or a minimized one, the window is shown unowned.
            if (mainWindow is not null && mainWindow.WindowState != WindowState.Minimized)
            {
                // 让通知窗口跟随主窗口生命周期
                _window.Show(mainWindow);
            }
            else
            {
                _window.Show();
            }
        }

        // 显示后计算位置（Avalonia 布局异步，等一帧再算）
        Dispatcher.UIThread.InvokeAsync(
            UpdateWindowPosition,
            DispatcherPriority.Background);
    }

    private void SubscribeToMainWindowClose()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
        var mainWindow = desktop.MainWindow ?? (desktop.Windows.Count > 0 ? desktop.Windows[0] : null);
        if (mainWindow is null || mainWindow == _window) return;

        // Removing before adding keeps exactly one handler on the main window, even though this
        // runs every time a notification window is created.
        mainWindow.Closed -= OnMainWindowClosed; // 通知窗口每次重建都会来这里，只订阅一次
        mainWindow.Closed += OnMainWindowClosed;
    }

    private void OnMainWindowClosed(object? sender, System.EventArgs e)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_window is not null)
            {
                _window.Close();
                _window = null;
            }
        });
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_window is not null)
        {
            Dispatcher.UIThread.InvokeAsync(
                UpdateWindowPosition,
                DispatcherPriority.Background);
        }

        // 队列清空时安排延迟关闭
        if (Items.Count == 0)
        {
            // Fires after any change that leaves the list empty, including the final timed
            // removal.
            StartDebouncedClose();
        }
    }

    private async void StartDismissTimer(NotificationItem item)
    {
        // A duration of zero or less keeps the item up until newer items push it out.
        if (item.DurationSeconds <= 0) return;

        try
        {
            await Task.Delay(TimeSpan.FromSeconds(item.DurationSeconds));

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!Items.Contains(item)) return;
                RemoveItemWithFade(item);
            });

            // 等淡出动画完成后从集合中移除
            await Task.Delay(Options.FadeOutDurationMs + 50);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Items.Remove(item);
            });
        }
        catch (TaskCanceledException)
        {
        }
    }

    private void RemoveItemWithFade(NotificationItem item)
    {
        if (!Items.Contains(item)) return;
        // 触发 NotificationCard 的淡出动画
        item.Opacity = 0;
    }

    private void StartDebouncedClose()
    {
        _closeCts?.Cancel();
        _closeCts = new System.Threading.CancellationTokenSource();

        // The local copy ties this task to its own token, so replacing _closeCts later can cancel
        // this task but not change which token it waits on.
        var cts = _closeCts;
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(Options.CloseDebounceMs, cts.Token);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Rechecked on the UI thread because an item may have arrived after the delay
                    // finished, too late for the cancel to stop it.
                    if (Items.Count == 0 && _window is not null)
                    {
                        _window.Close();
                        _window = null;
                    }
                });
            }
            catch (TaskCanceledException)
            {
                // 有新通知入队，取消关闭
            }
        });
    }
}
