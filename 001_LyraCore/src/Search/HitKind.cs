/*
 * Tells whether a hit matched a number exactly, by prefix, or by text.
 */
namespace Lyra.Core.Search;

/// <summary>Kind of a single hit of <see cref="SongIndex"/>.</summary>
public enum HitKind
{
    ExactNumber,
    NumberPrefix,
    Text,
}
