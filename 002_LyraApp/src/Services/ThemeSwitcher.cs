using Avalonia;
using Avalonia.Styling;
using Lyra.Core.Settings;

namespace Lyra.App.Services;

/// <summary>Sets the application's light or dark look, or lets it follow the system.</summary>
public static class ThemeSwitcher
{
    public static void Apply(AppThemeMode mode)
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = mode switch
        {
            AppThemeMode.Light => ThemeVariant.Light,
            AppThemeMode.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }
}
