/*
 * Describes how a song is drawn: the text and title fonts, line spacing, alignment, title and
 * refrain handling, aside scale, and separate light and dark colour sets chosen through Colors.
 * Sizes are in reference pixels, so a renderer multiplies them by its actual height over 1080. At
 * 720 pixels the default text size of 56 becomes about 37.3 and the title size of 40 becomes about
 * 26.7.
 */
namespace Lyra.Core.Model;

/// <summary>
/// A theme, defined by reference resolution 1920x1080.
/// Any renderer scales by actual height / 1080.
/// </summary>
public sealed record Theme
{
    /// <summary>Every measure in a theme is written at 1080 pixels of height.</summary>
    public const double ReferenceHeight = 1080;

    /// <summary>Identifies the theme.</summary>
    public required Guid Id { get; init; }

    public required string Name { get; init; }

    /// <summary>Empty means the renderer's default font.</summary>
    public string FontFamily { get; init; } = "";

    /// <summary>Height in reference pixels.</summary>
    public double FontSize { get; init; } = 56;

    /// <summary>A multiple of the font's line height.</summary>
    public double LineHeight { get; init; } = 1.35;

    /// <summary>Singable lines are short and usually centred.</summary>
    public bool CenterText { get; init; } = true;

    /// <summary>
    /// With no initializer it takes the enum's zero value, and so does RefrainStyle.
    /// </summary>
    public TitleMode TitleMode { get; init; }

    public string TitleFontFamily { get; init; } = "";

    /// <summary>Height in reference pixels, like the text's.</summary>
    public double TitleFontSize { get; init; } = 40;

    public RefrainStyle RefrainStyle { get; init; }

    /// <summary>Part headers, comments, and interlude lines in the text's size; less scales them.</summary>
    /// <remarks>
    /// An aside is drawn at AsideScale times FontSize, so with the defaults it is 0.8 × 56 = 44.8
    /// reference pixels.
    /// </remarks>
    public double AsideScale { get; init; } = 0.8;

    /// <summary>Page colours for the light colour mode.</summary>
    public required ThemeColors Light { get; init; }

    /// <summary>Page colours for the dark colour mode.</summary>
    public required ThemeColors Dark { get; init; }

    /// <summary>The colour set for the current colour mode.</summary>
    public ThemeColors Colors(ColorMode mode) => mode == ColorMode.Dark ? Dark : Light;
}
