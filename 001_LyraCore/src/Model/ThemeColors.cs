/*
 * Holds a display theme's color strings and background image settings, and builds an inverted
 * copy.
 */
namespace Lyra.Core.Model;

/// <summary>
/// The colors a display theme shows, plus the optional background image and its opacity.
/// Colors are strings so no UI framework type leaks into Core.
/// </summary>
public sealed record ThemeColors
{
    public required string Text { get; init; }
    public required string Background { get; init; }
    public required string Aside { get; init; }
    public required string Accent { get; init; }
    public required string TitleText { get; init; }
    public required string TitleBackground { get; init; }
    public string BackgroundImage { get; init; } = "";
    public double BackgroundImageOpacity { get; init; } = 1d;
    /// <summary>
    /// Swaps only Text with Background and TitleText with TitleBackground. Aside, Accent and the
    /// image settings carry over unchanged, so inverting twice gives back equal values.
    /// </summary>
    public ThemeColors Inverted() =>
        this with { Text = Background, Background = Text, TitleText = TitleBackground, TitleBackground = TitleText };
}
