/*
 * Marks a theme as light or dark.
 */
namespace Lyra.Core.Model;

/// <summary>Color mode of a <see cref="Theme"/>.</summary>
public enum ColorMode
{
    Light,
    Dark,
}
