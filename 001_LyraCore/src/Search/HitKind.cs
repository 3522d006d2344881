/*
 * Tells whether a hit matched a number exactly, by prefix, or by text.
 */
namespace Lyra.Core.Search;

/// <summary>Kind of a single hit of <see cref="SearchEngine"/>.</summary>
public enum HitKind
{
    ExactNumber,
    NumberPrefix,
    Text,
}
