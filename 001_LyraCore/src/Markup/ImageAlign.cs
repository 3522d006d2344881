/*
 * Places an image at the left, center or right.
 */
namespace Lyra.Core.Markup;

/// <summary>Horizontal alignment of an image.</summary>
public enum ImageAlign
{
    Left,
    Center,
    Right,
}
