/*
 * Describes one list row in the settings dialog, with flags that sort it into history, search list
 * or ordinary song list.
 */
using Lyra.Core.Model;

namespace Lyra.App.ViewModels;

/// <summary>
/// One named song list, as the settings dialog sees it.
/// </summary>
/// <param name="List">The list, or null for the history.</param>
/// <param name="Name">The name on screen: in the user's own language for the built-in lists,
/// otherwise the name itself.</param>
/// <param name="Count">The length of the list: songs, or queries for the history.</param>
public sealed record ListEntry(SongList? List, string Name, int Count)
{
    /// <summary>
    /// Exactly one of these three flags is true for any entry.
    /// </summary>
    public bool IsHistory => List is null;
    public bool IsSearch => List?.IsSearch == true;
    public bool IsSongList => List is not null && !List.IsSearch;
}
