using Lyra.Core.Model;

namespace Lyra.App.Services;

/// <summary>The songs shown during this session, in the order first shown; a song shown again keeps its place,
/// so presenting from the history does not reorder it.</summary>
public sealed class History
{
    private readonly List<Song> _songs = [];

    public IReadOnlyList<Song> Songs => _songs;

    public event EventHandler? Changed;

    public void Add(Song song)
    {
        if (_songs.Any(s => s.Id == song.Id)) return;
        _songs.Add(song);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
