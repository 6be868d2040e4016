/*
 * Shows a brief message in a borderless, topmost window that does not take focus, placed near the
 * bottom-right corner of an owner window. Show passes the message through Lang.T and positions the
 * toast when it opens. It positions it again whenever the toast's bounds change while it is
 * visible. A dispatcher timer closes it after seven seconds.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PrineLin.Core;

namespace PrineLin.Views;

// Немодальное окно, не забирающее фокус: уведомление остаётся видимым поверх главного окна.
public sealed class Toast : Window
{
    private Toast(string message)
    {
        WindowDecorations = WindowDecorations.None;
        CanResize = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Background = Brushes.Transparent;
        // With a transparent window background, only the bordered content is visible.
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        this.Ink(FontFamilyProperty, "FontUi");
        // MaxWidth makes long messages wrap, so the window grows taller instead of wider.
        Content = new Border { Classes = { "toast" }, Child = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 430 } };
    }

    public static void Show(Window owner, string message)
    {
        var toast = new Toast(Lang.T(message));
        void Place()
        {
            // Bounds are in layout units while Position is in pixels, so the offsets are scaled.
            // For example, an owner width of 800, a toast width of 300 and a scale of 1.5 give x =
            // left + (800-300-24)*1.5 = left + 714.
            var scale = owner.RenderScaling;
            var size = owner.FrameSize ?? owner.ClientSize;
            int x = owner.Position.X + (int)Math.Round((size.Width - toast.Bounds.Width - 24) * scale),
                y = owner.Position.Y + (int)Math.Round((size.Height - toast.Bounds.Height - 48) * scale);
            if (owner.Screens.ScreenFromWindow(owner)?.WorkingArea is { } area)
            {
                int width = (int)Math.Ceiling(toast.Bounds.Width * scale), height = (int)Math.Ceiling(toast.Bounds.Height * scale);
                // Math.Max keeps the upper bound at least the lower one when the toast is bigger
                // than the working area, because Math.Clamp throws if min exceeds max.
                x = Math.Clamp(x, area.X, Math.Max(area.X, area.Right - width));
                y = Math.Clamp(y, area.Y, Math.Max(area.Y, area.Bottom - height));
            }
            toast.Position = new PixelPoint(x, y);
        }
        toast.Opened += (_, _) => Place();
        // The final size is known only after layout, so the toast is placed again when its bounds
        // change.
        toast.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty && toast.IsVisible) Place();
        };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        // Stopping on the first tick makes Close run only once.
        timer.Tick += (_, _) => { timer.Stop(); toast.Close(); };
        timer.Start();
        toast.Show(owner);
    }
}
