using Lyra.Core.Model;

namespace Lyra.Core.Storage;

/// <summary><c>themes.json</c> – includes which theme is the default.</summary>
public sealed record ThemesFile
{
    public Guid? DefaultThemeId { get; init; }

    public IReadOnlyList<Theme> Themes { get; init; } = [];
}

/// <summary><c>lists.json</c> – Song Lists.</summary>
public sealed record ListsFile
{
    public IReadOnlyList<SongList> Lists { get; init; } = [];
}

/// <summary><c>songs.json</c> – every Song.</summary>
public sealed record SongsFile
{
    public IReadOnlyList<Song> Songs { get; init; } = [];
}
