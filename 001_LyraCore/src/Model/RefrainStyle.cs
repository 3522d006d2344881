/*
 * Chooses refrain emphasis: bold, an accent bar, or both.
 */
namespace Lyra.Core.Model;

/// <summary>Visual emphasis of refrain blocks. Stored in settings.</summary>
public enum RefrainStyle
{
    Bold,
    AccentBar,
    BoldAndBar,
}
