using Lyra.Core.Model;

namespace Lyra.App.Presentation;

/// <summary>
/// Where the live song comes from (search results, a list, the history): its label and the songs
/// the previous/next steps walk through. A single song has an empty label.
/// </summary>
public sealed record PresentationSource(string Label, IReadOnlyList<Song> Songs)
{
    public static PresentationSource Single(Song song) => new("", [song]);
}
