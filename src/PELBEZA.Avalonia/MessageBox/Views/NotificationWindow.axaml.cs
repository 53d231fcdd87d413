/*
 * Shows the host's shared notification list: the constructor binds the named items control to that
 * collection and asks the host to reposition the window after every layout pass.
 */
using Avalonia.Controls;
using PELBEZA.Avalonia.MessageBox.Core;
using System;

namespace PELBEZA.Avalonia.MessageBox.Views;

public partial class NotificationWindow : Window
{
    public NotificationWindow()
    {
        InitializeComponent();

        // 绑定 ItemsControl 到 NotificationHost.Items
        var itemsControl = this.FindControl<ItemsControl>("PART_ItemsControl");
        if (itemsControl is not null)
        {
            itemsControl.ItemsSource = NotificationHost.Instance.Items;
        }

        // 每次窗口大小变化时重新计算位置（防止超出屏幕）
        LayoutUpdated += OnLayoutUpdated;
    }

    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        NotificationHost.Instance.UpdateWindowPosition();
    }
}
