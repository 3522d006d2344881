/*
 * Keeps songs, themes and song lists in memory and writes them back to JSON data files in the
 * store's folder, all behind one lock. Open prepares or checks the folder, runs data migrations
 * and then loads the three files. Every change follows the same path: edit the in-memory list,
 * write the file, raise Changed. The first write of each day, or any replace or merge, makes a
 * backup first. After song or theme changes, image files that nothing references any more are
 * deleted, except for images imported during this session.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Lyra.Core.Markup;
using Lyra.Core.Model;

namespace Lyra.Core.Storage;

/// <summary>
/// The data store for songs, themes and lists. All methods are synchronous; the caller is responsible for executing long operations in the background. Access to the store is serialized by a lock.
/// </summary>
public sealed class LyraStore
{
    /// <summary>
    /// Written into the info file as the last writer and passed to backups.
    /// </summary>
    private readonly string _appVersion;
    /// <summary>
    /// Time source used for song timestamps and backup days.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();
    private List<Song> _songs;
    private List<Theme> _themes;
    private List<SongList> _lists;
    /// <summary>
    /// The constructor and SetDefaultTheme make sure this ID is one of _themes, and DeleteTheme
    /// refuses to remove it, so ThemeFor's final First can find it.
    /// </summary>
    private Guid _defaultThemeId;

    /// <summary>
    /// The basenames of the images added to this session. They are protected from cleanup even if they are no longer referenced anywhere.
    /// </summary>
    private readonly HashSet<string> _importedThisSession = new(StringComparer.OrdinalIgnoreCase);

    public DataFolder Folder { get; }
    /// <summary>
    /// Raised while the lock is still held. Monitor locks are re-entrant, so a handler on the same
    /// thread can call the store again.
    /// </summary>
    public event EventHandler<StoreChange>? Changed;

    private LyraStore(DataFolder folder, string appVersion, Func<DateTimeOffset> clock,
        SongsFile songs, ThemesFile themes, ListsFile lists)
    {
        Folder = folder;
        _appVersion = appVersion;
        _clock = clock;
        _songs = [.. songs.Songs];
        _themes = [.. BuiltInThemes.AddMissing(themes.Themes)];
        _lists = [.. lists.Lists];
        // A saved default that no longer matches any theme falls back to the first theme.
        // _themes[0] would throw if the list were empty.
        _defaultThemeId = themes.DefaultThemeId is { } d && _themes.Any(t => t.Id == d)
            ? d
            : _themes[0].Id;
    }

    // Reading is based on the current snapshot: references may change between the two calls.

    public IReadOnlyList<Song> Songs { get { lock (_gate) return [.. _songs]; } }
    public IReadOnlyList<Theme> Themes { get { lock (_gate) return [.. _themes]; } }
    public IReadOnlyList<SongList> Lists { get { lock (_gate) return [.. _lists]; } }

    public Guid DefaultThemeId { get { lock (_gate) return _defaultThemeId; } }
    public Theme DefaultTheme => ThemeFor(null);
    /// <summary>
    /// A null song, or a song with no ThemeId or with a ThemeId that is no longer present, gets the
    /// default theme.
    /// </summary>
    public Theme ThemeFor(Song? song)
    {
        lock (_gate)
        {
            var id = song?.ThemeId ?? _defaultThemeId;
            return _themes.FirstOrDefault(t => t.Id == id) ?? _themes.First(t => t.Id == _defaultThemeId);
        }
    }

    public Song? FindSong(Guid id) { lock (_gate) return _songs.FirstOrDefault(s => s.Id == id); }
    public Song? FindByNumber(int number) { lock (_gate) return _songs.FirstOrDefault(s => s.Number == number); }
    /// <summary>
    /// Takes the highest number plus one and never fills gaps: with numbers 1, 2 and 7 the result
    /// is 8. An empty store gives 1.
    /// </summary>
    public int NextFreeNumber() { lock (_gate) return _songs.Count == 0 ? 1 : _songs.Max(s => s.Number) + 1; }

    public static LyraStore Open(string root, string appVersion,
        Func<SeedData>? seed = null, Func<DateTimeOffset>? clock = null)
    {
        var folder = new DataFolder(root);
        Directory.CreateDirectory(folder.Root);
        // A new, empty folder gets starter files from the seed. A folder that has files but no
        // info file is refused rather than overwritten.
        if (folder.IsEmpty)
        {
            Initialize(folder, appVersion, seed?.Invoke() ?? SeedData.Empty);
        }
        else if (!folder.Exists)
        {
            throw new InvalidDataException($"The folder {folder.Root} has data files but no lyra.json.");
        }
        _ = DataMigrations.Run(folder, appVersion);
        return Load(folder, appVersion, clock ?? (() => DateTimeOffset.Now));
    }

    private static LyraStore Load(DataFolder folder, string appVersion, Func<DateTimeOffset> clock)
    {
        // Missing files fall back to empty ones. Damaged data blocks startup so that the user can restore it rather than overwrite the unreadable file.
        var store = new LyraStore(folder, appVersion, clock,
            ReadFile(folder.SongsFile, new SongsFile()),
            ReadFile(folder.ThemesFile, new ThemesFile()),
            ReadFile(folder.ListsFile, new ListsFile()));
        // No image has been imported yet at this point, so every image that no theme or song
        // references is deleted on startup.
        store.RemoveUnusedImages();
        return store;
    }

    private static void Initialize(DataFolder folder, string appVersion, SeedData seed)
    {
        // The built-in themes are added to the seed themes, and the first theme in the result
        // becomes the default.
        var themes = BuiltInThemes.AddMissing(seed.Themes);
        AtomicFile.WriteAllText(folder.SongsFile, LyraJson.Serialize(new SongsFile { Songs = seed.Songs }));
        AtomicFile.WriteAllText(folder.ThemesFile, LyraJson.Serialize(new ThemesFile
            { Themes = themes, DefaultThemeId = themes[0].Id }));
        AtomicFile.WriteAllText(folder.ListsFile, LyraJson.Serialize(new ListsFile { Lists = seed.Lists }));
        AtomicFile.WriteAllText(folder.InfoFile, LyraJson.Serialize(new DataInfo
        {
            DataVersion = DataMigrations.CurrentVersion,
            CreatedWith = appVersion,
            LastWrittenWith = appVersion,
        }));
    }

    // --- Songs. Each modification runs under the lock: backup -> write -> Changed. ---

    public Song SaveSong(Song song)
    {
        lock (_gate)
        {
            // The song's own ID is excluded, so saving an existing song again with its current
            // number does not count as a clash.
            var clash = _songs.FirstOrDefault(s => s.Number == song.Number && s.Id != song.Id);
            if (clash != null)
            {
                throw new SongNumberTakenException(song.Number, clash.Title);
            }
            // Modified is always set to the clock. Created is filled in only for a new song whose
            // Created is still the default value, so a first save gives both fields the same time.
            var saved = song with { Modified = _clock() };
            if (saved.Created == default)
            {
                saved = saved with { Created = saved.Modified };
            }
            // An unknown ID adds the song. A known ID replaces the stored one in place, so the
            // order of the list is kept.
            var index = _songs.FindIndex(s => s.Id == song.Id);
            if (index >= 0)
            {
                _songs[index] = saved;
            }
            else
            {
                _songs.Add(saved);
            }
            WriteSongs();
            Raise(StoreChange.Songs);
            return saved;
        }
    }

    /// <summary>
    /// Removes the song and returns it, or returns null if the ID is unknown.
    /// </summary>
    public Song? DeleteSong(Guid id)
    {
        lock (_gate)
        {
            var song = _songs.FirstOrDefault(s => s.Id == id);
            if (song == null)
            {
                return null;
            }
            _ = _songs.Remove(song);
            WriteSongs();
            Raise(StoreChange.Songs);
            return song;
        }
    }

    /// <summary>
    /// Replaces the entire data set from an archive.
    /// </summary>
    public void ReplaceAll(SeedData data, bool keepThemes = false)
    {
        lock (_gate)
        {
            // The forced backup also sets _lastBackupDay to today, so the three Write calls below
            // skip their own daily backup.
            BackupBeforeChange(force: true, label: "before-replace");
            _songs = [.. data.Songs];
            _lists = [.. data.Lists];
            // Without incoming themes, or with keepThemes, the current themes and default theme
            // stay as they are.
            if (!keepThemes && data.Themes.Count > 0)
            {
                _themes = [.. BuiltInThemes.AddMissing(data.Themes)];
                // As on opening, a default that matches none of the themes falls back to the first.
                _defaultThemeId = data.DefaultThemeId is { } d && _themes.Any(t => t.Id == d) ? d : _themes[0].Id;
            }
            WriteSongs();
            WriteThemes();
            WriteLists();
            Raise(StoreChange.All);
        }
    }

    /// <summary>
    /// Adds to the data set, skipping songs whose numbers are already occupied, and returns those songs.
    /// </summary>
    public IReadOnlyList<Song> Merge(SeedData data)
    {
        lock (_gate)
        {
            BackupBeforeChange(force: true, label: "before-merge");
            var skipped = new List<Song>();
            // The set holds both existing numbers and numbers already taken by this merge. So of
            // two incoming songs that share number 5, only the first is added, even if the store
            // had no song 5.
            var occupied = _songs.Select(s => s.Number).ToHashSet();
            foreach (var song in data.Songs)
            {
                if (occupied.Add(song.Number))
                {
                    _songs.Add(song);
                }
                else
                {
                    skipped.Add(song);
                }
            }
            // Imported lists drop the IDs of skipped songs, so they never point to a song that was
            // not added. As with themes, a list whose ID is already stored is not added again.
            var skippedIds = skipped.Select(s => s.Id).ToHashSet();
            foreach (var list in data.Lists.Where(l => _lists.All(x => x.Id != l.Id)))
            {
                _lists.Add(list with
                {
                    SongIds = list.SongIds.Where(id => !skippedIds.Contains(id)).ToList(),
                });
            }
            // Themes are added only when their ID is new. An incoming theme with a known ID does
            // not replace the stored one.
            foreach (var theme in data.Themes.Where(t => _themes.All(x => x.Id != t.Id)))
            {
                _themes.Add(theme);
            }
            WriteSongs();
            WriteThemes();
            WriteLists();
            Raise(StoreChange.All);
            return skipped;
        }
    }

    // --- Themes ---

    public Theme SaveTheme(Theme theme)
    {
        lock (_gate)
        {
            var index = _themes.FindIndex(t => t.Id == theme.Id);
            if (index >= 0)
            {
                _themes[index] = theme;
            }
            else
            {
                _themes.Add(theme);
            }
            WriteThemes();
            Raise(StoreChange.Themes);
            return theme;
        }
    }

    /// <summary>
    /// Returns false for the default theme and built-in themes. The songs that used the theme revert to the default.
    /// </summary>
    public bool DeleteTheme(Guid id)
    {
        lock (_gate)
        {
            // Both refusals happen before any change, so a false result leaves the store
            // untouched.
            if (id == _defaultThemeId || BuiltInThemes.Contains(id))
            {
                return false;
            }
            if (_themes.RemoveAll(t => t.Id == id) == 0)
            {
                return false;
            }
            var touchedSongs = false;
            for (var i = 0; i < _songs.Count; i++)
            {
                if (_songs[i].ThemeId == id)
                {
                    // Setting ThemeId to null makes ThemeFor resolve these songs to whatever the
                    // current default theme is.
                    _songs[i] = _songs[i] with { ThemeId = null };
                    touchedSongs = true;
                }
            }
            if (touchedSongs)
            {
                WriteSongs();
            }
            WriteThemes();
            Raise(StoreChange.Themes);
            return true;
        }
    }

    public void SetDefaultTheme(Guid id)
    {
        lock (_gate)
        {
            if (_themes.All(t => t.Id != id))
            {
                throw new ArgumentException("Unknown theme.", nameof(id));
            }
            _defaultThemeId = id;
            WriteThemes();
            Raise(StoreChange.Themes);
        }
    }

    // --- Images ---

    /// <summary>
    /// Copies the image into <c>images/</c> under its name derived from the hash, if it is not already there. Returns the key for insertion into the theme or the song. The underlying basename is placed under protection from cleanup.
    /// </summary>
    public string ImportImage(string sourcePath)
    {
        // The file is read and written outside the lock. Only the session set is updated under it,
        // before the write, so a cleanup running meanwhile never takes the new file for unused.
        var bytes = File.ReadAllBytes(sourcePath);
        // The name comes from the first 16 hex characters of the SHA-256 of the content, so
        // importing the same bytes again returns the same name without writing a second copy. Its
        // extension is taken from the source and lowercased, so "Photo.JPG" gives a name ending in
        // ".jpg".
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes))[..16];
        var name = $"img-{hash}{Path.GetExtension(sourcePath).ToLowerInvariant()}";
        lock (_gate)
        {
            _ = _importedThisSession.Add(name);
        }
        _ = Directory.CreateDirectory(Folder.ImagesDir);
        var target = Path.Combine(Folder.ImagesDir, name);
        if (!File.Exists(target))
        {
            File.WriteAllBytes(target, bytes);
        }
        return name;
    }

    /// <summary>
    /// Converts the key into the path of the image file. Returns null for a null or empty key.
    /// </summary>
    public string? ImagePath(string? key) =>
        string.IsNullOrEmpty(key) ? null : Path.Combine(Folder.ImagesDir, Path.GetFileName(key));

    /// <summary>
    /// Files in <c>images/</c> that neither themes, nor songs, nor the current session reference. Removes them and returns their basenames.
    /// </summary>
    public IReadOnlyList<string> RemoveUnusedImages()
    {
        if (!Directory.Exists(Folder.ImagesDir))
        {
            return [];
        }
        // The set of used names is built under the lock, while the files are deleted outside it.
        // Names match without regard to case, as on the session set.
        HashSet<string> used;
        lock (_gate)
        {
            used = new(_importedThisSession, StringComparer.OrdinalIgnoreCase);
            used.UnionWith(_themes.SelectMany(t => new[] { t.Light, t.Dark }).Select(c => c.BackgroundImage));
            // Only songs whose text contains "<image" are parsed, so songs without images are not
            // run through SongDocument.Parse.
            used.UnionWith(_songs.Where(s => s.Text.Contains("<image", StringComparison.OrdinalIgnoreCase))
                .SelectMany(s => SongDocument.Parse(s.Text).ImageKeys));
        }
        var removed = new List<string>();
        foreach (var path in Directory.EnumerateFiles(Folder.ImagesDir))
        {
            var name = Path.GetFileName(path);
            if (!used.Contains(name))
            {
                File.Delete(path);
                removed.Add(name);
            }
        }
        return removed;
    }

    // --- Lists ---

    public SongList SaveList(SongList list)
    {
        lock (_gate)
        {
            var index = _lists.FindIndex(l => l.Id == list.Id);
            if (index >= 0)
            {
                _lists[index] = list;
            }
            else
            {
                _lists.Add(list);
            }
            WriteLists();
            Raise(StoreChange.Lists);
            return list;
        }
    }

    public SongList? DeleteList(Guid id)
    {
        lock (_gate)
        {
            var list = _lists.FirstOrDefault(l => l.Id == id);
            if (list == null)
            {
                return null;
            }
            _ = _lists.Remove(list);
            WriteLists();
            Raise(StoreChange.Lists);
            return list;
        }
    }

    private void WriteSongs()
    {
        // Each write first calls the daily backup, then writes the whole list to its file, then
        // updates the info file.
        BackupBeforeChange();
        AtomicFile.WriteAllText(Folder.SongsFile, LyraJson.Serialize(new SongsFile { Songs = _songs }));
        TouchInfo();
    }

    private void WriteThemes()
    {
        BackupBeforeChange();
        AtomicFile.WriteAllText(Folder.ThemesFile, LyraJson.Serialize(new ThemesFile
            { Themes = _themes, DefaultThemeId = _defaultThemeId }));
        TouchInfo();
    }

    private void WriteLists()
    {
        BackupBeforeChange();
        AtomicFile.WriteAllText(Folder.ListsFile, LyraJson.Serialize(new ListsFile { Lists = _lists }));
        TouchInfo();
    }

    /// <summary>
    /// Reads the info file on every write, but rewrites it only when this app version differs from
    /// the recorded last writer.
    /// </summary>
    private void TouchInfo()
    {
        var info = LyraJson.Deserialize<DataInfo>(File.ReadAllText(Folder.InfoFile));
        if (info.LastWrittenWith != _appVersion)
        {
            AtomicFile.WriteAllText(Folder.InfoFile, LyraJson.Serialize(info with
            {
                LastWrittenWith = _appVersion,
            }));
        }
    }

    /// <summary>
    /// Caches the day of the last backup seen or made, so later writes on the same day skip the
    /// check for an existing backup.
    /// </summary>
    private DateOnly? _lastBackupDay;

    private void BackupBeforeChange(bool force = false, string label = "daily")
    {
        // The day is taken from the clock's local date, so the rollover happens at local midnight.
        var today = DateOnly.FromDateTime(_clock().LocalDateTime);
        if (!force && _lastBackupDay == today)
        {
            return;
        }

        // A backup that already exists for today, for example one from an earlier session, counts
        // as today's backup and no new one is made.
        if (!force && Backup.BackupService.HasBackupOf(Folder.BackupsDir, today))
        {
            _lastBackupDay = today;
            return;
        }

        _ = Backup.BackupService.Create(Folder, Folder.BackupsDir, _appVersion,
            label, _clock());
        // Old backups are pruned only after a new backup has been created.
        Backup.BackupService.Prune(Folder.BackupsDir, 30);
        _lastBackupDay = today;
    }

    /// <summary>
    /// Song changes can change the set of references into <c>images/</c>. Theme changes can also replace the background keys.
    /// </summary>
    private void Raise(StoreChange change)
    {
        // StoreChange is a flags value, so All and any value that includes Songs or Themes also
        // triggers the image cleanup. A Lists change alone does not.
        if ((change & (StoreChange.Songs | StoreChange.Themes)) != 0)
        {
            _ = RemoveUnusedImages();
        }
        Changed?.Invoke(this, change);
    }

    /// <summary>
    /// The fallback is used only if the file is missing. A damaged file blocks it from opening instead of overwriting it.
    /// </summary>
    internal static T ReadFile<T>(string path, T fallback)
    {
        // Only a missing file gives the fallback. Any other read error than a JsonException passes
        // through unchanged.
        if (!File.Exists(path))
        {
            return fallback;
        }
        try
        {
            return LyraJson.Deserialize<T>(File.ReadAllText(path));
        }
        catch (JsonException error)
        {
            throw new InvalidDataException(
                $"The file {path} is damaged ({error.Message}). Restore a backup from the folder 'backups'.", error);
        }
    }
}

/// <summary>
/// Holds the data for seeding a new folder, replacing everything or merging. Each collection
/// defaults to empty, and a null DefaultThemeId lets ReplaceAll pick the first theme.
/// </summary>
public sealed record SeedData
{
    public IReadOnlyList<Song> Songs { get; init; } = [];
    public IReadOnlyList<Theme> Themes { get; init; } = [];
    public IReadOnlyList<SongList> Lists { get; init; } = [];
    public Guid? DefaultThemeId { get; init; }

    public static SeedData Empty { get; } = new();
}

/// <summary>
/// The requested number is already used by the designated song.
/// </summary>
public sealed class SongNumberTakenException(int number, string title) : Exception(
    $"Song number {number} is already used by the song '{title}'.")
{
    /// <summary>
    /// Kept as properties so a caller can show the number and the title of the song that holds it
    /// without parsing the message.
    /// </summary>
    public int Number { get; } = number;
    public string Title { get; } = title;
}
