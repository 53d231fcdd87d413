/*
 * Code-behind for a card whose DataContext is a NotificationItem. A pointer press copies the
 * item's message to the clipboard when EnableClickToCopy is set. It then briefly darkens the
 * CardBorder background as feedback.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using PELBEZA.Avalonia.MessageBox.Core;
using PELBEZA.Avalonia.Models;

namespace PELBEZA.Avalonia.MessageBox.Views;

public partial class NotificationCard : UserControl
{
    public NotificationCard()
    {
        this.InitializeComponent();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // The copy task is started but not awaited, so the press handler returns immediately.
        if (DataContext is NotificationItem item && NotificationHost.Instance.Options.EnableClickToCopy) CopyToClipboardAsync(item.Message);
    }

    private async Task CopyToClipboardAsync(string text)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // When the card has no top level or no clipboard, nothing is copied and there is no flash.
        if (topLevel?.Clipboard == null) return;

        await topLevel.Clipboard.SetTextAsync(text);

        Border? border = this.FindControl<Border>("CardBorder");
        if (border != null)
        {
            // The original brush is kept so it can be restored after the 200 ms tint, which is
            // black at alpha 24.
            IBrush? original = border.Background;
            border.Background = new SolidColorBrush(Color.FromArgb(24, 0, 0, 0));
            await Task.Delay(200);
            border.Background = original;
        }
    }
}
