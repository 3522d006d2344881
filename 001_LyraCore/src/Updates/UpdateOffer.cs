namespace Lyra.Core.Updates;

/// <summary>A newer version that a source offers.</summary>
public sealed record UpdateOffer(string Source, UpdateInfo Info, AppVersion Version, AppVersion Current)
{
    public Uri DownloadUri => new(new Uri(Source.TrimEnd('/') + "/"), "download/" + Info.File);

    /// <summary>The notes in <paramref name="language"/>, else the English ones, else empty.</summary>
    public string NotesFor(string language)
    {
        if (Info.Notes.TryGetValue(language, out var notes)) return notes;
        return Info.Notes.TryGetValue("en", out var english) ? english : "";
    }
}
