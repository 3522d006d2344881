using Lyra.Core.Model;

namespace Lyra.App.Services;

/// <summary>The songs shown during this session, oldest first; a song shown again moves to the end.</summary>
public sealed class History
{
    private readonly List<Song> _songs = [];

    public IReadOnlyList<Song> Songs => _songs;

    public event EventHandler? Changed;

    public void Add(Song song)
    {
        _songs.RemoveAll(s => s.Id == song.Id);
        _songs.Add(song);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
