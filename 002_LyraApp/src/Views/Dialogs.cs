/*
 * Builds two modal windows centred on the window that hosts a given visual. One is a confirmation
 * that reports whether its OK button was pressed. The other previews a stored image with its pixel
 * size, or shows a notice when the image is missing. Both find their owner through the visual's
 * top level, return quietly when that is not a Window, and complete only once the dialog closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Lyra.App.Presentation;
using Lyra.App.Services;

namespace Lyra.App.Views;

/// <summary>Small modal windows (a confirmation and a picture preview) opened above the
/// owning window.</summary>
public static class Dialogs
{
    public static async Task<bool> Confirm(Visual from, string title, string text, string okText)
    {
        // Without an owning Window there is nothing to centre on or block, so the action counts as
        // declined.
        if (TopLevel.GetTopLevel(from) is not Window owner) return false;
        // Only the OK handler sets this to true, so closing by Escape, by Cancel or from the title
        // bar all leave it false.
        bool result = false;
        var dialog = new Window
        {
            Title = title, Width = 460, SizeToContent = SizeToContent.Height,
            CanResize = false, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // IsDefault lets Enter press OK, and IsCancel on the other button lets Escape press
        // Cancel.
        var ok = new Button { Content = okText, Classes = { "primary" }, IsDefault = true };
        var cancel = new Button { Content = Loc.T("dialog.cancel"), Classes = { "subtle" }, IsCancel = true };
        // The flag is set before Close so it is already true when the awaited ShowDialog returns.
        ok.Click += (_, _) => { result = true; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24), Spacing = 14,
            Children =
            {
                new TextBlock { Text = title, Classes = { "h3" } },
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8, Children = { cancel, ok } },
            },
        };
        // Completes when the window closes, so result is read only after the user has chosen.
        await dialog.ShowDialog(owner);
        return result;
    }

    public static async Task ShowPicture(Visual from, string key)
    {
        if (TopLevel.GetTopLevel(from) is not Window owner) return;
        var image = Pictures.Get(key);
        // This button is both default and cancel, so Enter and Escape both close the preview.
        var close = new Button { Content = Loc.T("dialog.close"), Classes = { "subtle" }, IsCancel = true,
            IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        var dialog = new Window
        {
            Title = Loc.T("image.preview"), SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // When the key gives no image, a notice takes the picture's place and the caption is the
        // bare key. Otherwise the caption adds the pixel size, so a 1920 × 1080 picture reads "key
        // · 1920 × 1080" while it is drawn within 960 by 640.
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24), Spacing = 14,
            Children =
            {
                image is null ? new TextBlock { Text = Loc.T("image.missing") } : new Image
                {
                    Source = image, MaxWidth = 960, MaxHeight = 640,
                },
                new TextBlock { Text = image is null ? key : $"{key} · {image.PixelSize.Width} × {image.PixelSize.Height}", Classes = { "quiet" } },
                close,
            },
        };
        close.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(owner);
    }
}
