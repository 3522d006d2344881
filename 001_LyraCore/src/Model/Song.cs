/*
 * Holds one library song as an immutable record with its number, title, text, remark, tags,
 * optional theme id and timestamps. Create is the factory that fills the required members with a
 * fresh id and gives both timestamps the same instant, so a new song shows as never modified.
 */
namespace Lyra.Core.Model;

/// <summary>One song in the library.</summary>
public sealed record Song
{
    /// <summary>Identifies the song.</summary>
    public required Guid Id { get; init; }

    /// <summary>The song number the congregation announces.</summary>
    public required int Number { get; init; }

    /// <summary>
    /// Required, so an initializer that leaves it out does not compile, but an empty title is still
    /// accepted.
    /// </summary>
    public required string Title { get; init; }

    // Text, Remark and Tags have setters, not init: the JSON source generator would give an
    // init-only member that a hand-written or older songs.json leaves out null, not "" or [].

    /// <summary>Part headers, blank lines, comments, and interlude lines as written.</summary>
    public string Text { get; set; } = "";

    /// <summary>Free-form notes that travel with the song.</summary>
    public string Remark { get; set; } = "";

    /// <summary>The song's tags.</summary>
    public IReadOnlyList<string> Tags { get; set; } = Array.Empty<string>();

    /// <summary>The song's own theme; when unset the song shows in the default.</summary>
    public Guid? ThemeId { get; init; }

    /// <summary>Creates a song with a new id, stamped with the given time or now.</summary>
    public static Song Create(int number, string title, string text = "",
        DateTimeOffset? now = null)
    {
        // A caller may pass a fixed time; otherwise the UTC clock is read once, so Created and
        // Modified match exactly.
        var stamp = now ?? DateTimeOffset.UtcNow;
        return new Song
        {
            Id = Guid.NewGuid(),
            Number = number,
            Title = title,
            Text = text,
            Created = stamp,
            Modified = stamp,
        };
    }

    /// <summary>When the song was added.</summary>
    public DateTimeOffset Created { get; init; }

    /// <summary>When the song last changed.</summary>
    public DateTimeOffset Modified { get; init; }
}
