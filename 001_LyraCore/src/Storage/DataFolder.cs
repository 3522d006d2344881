namespace Lyra.Core.Storage;

/// <summary>Knows the names and places of the data files; it neither reads nor moves anything.</summary>
public sealed class DataFolder
{
    public DataFolder(string root)
    {
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }

    public string InfoFile => Path.Combine(Root, "lyra.json");
    public string SongsFile => Path.Combine(Root, "songs.json");
    public string ThemesFile => Path.Combine(Root, "themes.json");
    public string ListsFile => Path.Combine(Root, "lists.json");
    public string ImagesDir => Path.Combine(Root, "images");
    public string BackupsDir => Path.Combine(Root, "backups");

    /// <summary><c>{Root}/lyra.json</c>, <c>songs.json</c>, <c>themes.json</c>, <c>lists.json</c> – in that order.</summary>
    public IEnumerable<string> DataFiles => [InfoFile, SongsFile, ThemesFile, ListsFile];

    /// <summary>Is there already a library here? <c>lyra.json</c> is the sign that it is one.</summary>
    public bool Exists => File.Exists(InfoFile);

    /// <summary>Without a single data file: first start, or a folder that is free again.</summary>
    public bool IsEmpty => !DataFiles.Any(File.Exists);
}
