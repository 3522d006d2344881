/*
 * Selects the UI look: automatic, light or dark.
 */
namespace Lyra.Core.Settings;

/// <summary>UI mode. Independent of <see cref="Lyra.Core.Model.ColorMode"/> of the themes.</summary>
public enum AppThemeMode
{
    Auto,
    Light,
    Dark,
}
