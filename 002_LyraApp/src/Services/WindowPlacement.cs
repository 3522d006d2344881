/*
 * A window's position, size and state as one short text ("x,y,width,height,state") for the
 * settings. Restore ignores a text it cannot read and a position on no current screen.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;

namespace Lyra.App.Services;

public static class WindowPlacement
{
    public static string Capture(Window window)
    {
        // A maximized window keeps its last normal size, so only the state is taken from it then.
        var state = window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
        return string.Join(",", window.Position.X.ToString(CultureInfo.InvariantCulture),
            window.Position.Y.ToString(CultureInfo.InvariantCulture),
            ((int)window.Width).ToString(CultureInfo.InvariantCulture),
            ((int)window.Height).ToString(CultureInfo.InvariantCulture), state);
    }

    public static void Restore(Window window, string? placement)
    {
        var parts = (placement ?? "").Split(',');
        if (parts.Length != 5
            || !int.TryParse(parts[0], CultureInfo.InvariantCulture, out var x)
            || !int.TryParse(parts[1], CultureInfo.InvariantCulture, out var y)
            || !int.TryParse(parts[2], CultureInfo.InvariantCulture, out var width)
            || !int.TryParse(parts[3], CultureInfo.InvariantCulture, out var height)
            || !Enum.TryParse<WindowState>(parts[4], out var state)
            || width < 200 || height < 150)
            return;
        var position = new PixelPoint(x, y);
        if (window.Screens.All.Count > 0 && !window.Screens.All.Any(s => s.WorkingArea.Contains(position)))
            return;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Position = position;
        window.Width = width;
        window.Height = height;
        window.WindowState = state;
    }
}
