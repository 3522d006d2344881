/*
 * Chooses whether the screen shows no title, the title, or number and title.
 */
namespace Lyra.Core.Model;

/// <summary>Title handling on the screen.</summary>
public enum TitleMode
{
    None,
    TitleOnly,
    NumberAndTitle,
}
