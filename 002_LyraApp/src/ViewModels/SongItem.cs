/*
 * Wraps a song as a search-result row with its snippet, hit kind and position, defaulting to a
 * text hit at position -1.
 */
using Lyra.Core.Model;
using Lyra.Core.Search;

namespace Lyra.App.ViewModels;

public sealed record SongItem(Song Song, string Snippet, HitKind Kind = HitKind.Text, int Position = -1)
{
    public int Number => Song.Number;
    public string Title => Song.Title;
    public bool IsNumberHit => Kind is HitKind.ExactNumber or HitKind.NumberPrefix;
    public bool HasSnippet => Snippet.Length > 0;
}
