/*
 * Describes a song list of one of two kinds: a static list that holds song ids in service order,
 * or a search list that holds a query. Whether Query is null decides the kind, and each factory
 * sets up one of them.
 */
namespace Lyra.Core.Model;

/// <summary>
/// One editable song list: either member songs, or a live search whose members are whatever
/// currently matches.
/// </summary>
public sealed record SongList
{
    /// <summary>Identifies the list.</summary>
    public required Guid Id { get; init; }

    /// <summary>The list's name.</summary>
    public required string Name { get; init; }

    public string Author { get; init; } = "";

    public DateTimeOffset Created { get; init; }

    /// <summary>A static list's songs, in service order; empty for a search.</summary>
    public IReadOnlyList<Guid> SongIds { get; init; } = Array.Empty<Guid>();

    /// <summary>A search list's query; null for a static list.</summary>
    public string? Query { get; init; }

    public bool TitleOnly { get; init; } = false;

    /// <summary>
    /// Only null is tested, so a list made by CreateSearch with an empty query still counts as a
    /// search.
    /// </summary>
    public bool IsSearch => Query is not null;

    /// <summary>
    /// ToList copies the given ids, so later changes to the caller's sequence do not reach the
    /// list, and null gives an empty list.
    /// </summary>
    public static SongList Create(string name, IEnumerable<Guid>? songIds = null) =>
        new()
        {
            Id = Guid.NewGuid(),
            Name = name,
            Created = DateTimeOffset.UtcNow,
            SongIds = songIds?.ToList() ?? new List<Guid>(),
        };

    /// <summary>
    /// SongIds stays empty, because a search takes its songs from whatever matches the query.
    /// </summary>
    public static SongList CreateSearch(string name, string query, bool titleOnly) =>
        new()
        {
            Id = Guid.NewGuid(),
            Name = name,
            Created = DateTimeOffset.UtcNow,
            Query = query,
            TitleOnly = titleOnly,
        };
}
