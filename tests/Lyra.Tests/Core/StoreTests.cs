/*
 * Tests LyraStore against a real data folder, reopening it to see what each change wrote to disk.
 * Besides songs, the store handles themes, images where identical content yields the same key, and
 * merging or replacing seed data. It also makes backups by itself, with an injectable clock
 * deciding the day. Opening validates the folder and refuses damaged or newer data.
 */
using Lyra.Core.Backup;
using Lyra.Core.Model;
using Lyra.Core.Search;
using Lyra.Core.Settings;
using Lyra.Core.Storage;

namespace Lyra.Tests.Core;

public class StoreTests : TempFolder
{
    private LyraStore Open() => LyraStore.Open(PathOf("data"), "1.0.0");

    [Fact]
    public void Saves_and_deletes_songs_and_refuses_a_taken_number()
    {
        var store = Open();
        var first = store.SaveSong(Song.Create(1, "Amazing Grace"));
        var second = store.SaveSong(Song.Create(2, "Be Thou My Vision"));
        // A second song with number 1 is refused, while saving the first song again under its own
        // number is an update.
        Assert.Throws<SongNumberTakenException>(() => store.SaveSong(Song.Create(1, "Other")));
        store.SaveSong(first with { Title = "Amazing Grace!" });
        // DeleteSong returns the removed song.
        Assert.Equal(second, store.DeleteSong(second.Id));

        var reopened = Open();
        Assert.Equal("Amazing Grace!", Assert.Single(reopened.Songs).Title);
        // With only 1 taken, the lowest free number is 2.
        Assert.Equal(2, reopened.NextFreeNumber());
    }

    [Fact]
    public void Merge_skips_taken_numbers_and_drops_them_from_lists()
    {
        var store = Open();
        store.SaveSong(Song.Create(1, "Old"));
        var clash = Song.Create(1, "Clash");
        var fresh = Song.Create(2, "Fresh");
        var skipped = store.Merge(new SeedData
            { Songs = [clash, fresh], Lists = [SongList.Create("Sunday", [clash.Id, fresh.Id])] });

        // Merge returns the songs it skipped: "Old" stays, and the clash's list entry is dropped.
        Assert.Equal([clash], skipped);
        Assert.Equal(["Old", "Fresh"], Open().Songs.Select(s => s.Title));
        Assert.Equal([fresh.Id], Assert.Single(store.Lists).SongIds);
    }

    [Fact]
    public void Replace_swaps_everything_after_a_backup()
    {
        var store = Open();
        store.SaveSong(Song.Create(1, "Old"));
        store.ReplaceAll(new SeedData { Songs = [Song.Create(9, "New")] });

        Assert.Equal("New", Assert.Single(Open().Songs).Title);
        // ReplaceAll first writes a backup labelled "before-replace" into the store's backups
        // folder.
        Assert.Contains(BackupService.List(store.Folder.BackupsDir), b => b.Manifest.Label == "before-replace");
    }

    [Fact]
    public void Unused_images_are_kept_for_the_session_and_removed_on_the_next_open()
    {
        var store = Open();
        var used = store.ImportImage(Write("in/Photo.PNG", "one"));
        var unused = store.ImportImage(Write("in/other.png", "two"));
        // Identical content gives the same key as the first import.
        Assert.Equal(used, store.ImportImage(Write("in/copy.png", "one")));
        store.SaveSong(Song.Create(1, "Picture", $"<image key=\"{used}\" />"));
        Assert.True(File.Exists(store.ImagePath(unused)));

        // Opening again removes the image no song refers to.
        Open();
        // The key's extension is lower case although the file was "Photo.PNG".
        Assert.EndsWith(".png", used);
        Assert.True(File.Exists(store.ImagePath(used)));
        Assert.False(File.Exists(store.ImagePath(unused)));
    }

    [Theory]
    [InlineData("songs.json", "{ \"songs\": [ {", typeof(InvalidDataException))]
    [InlineData("lyra.json", "{ \"dataVersion\": ", typeof(System.Text.Json.JsonException))]
    [InlineData("lyra.json", null, typeof(InvalidDataException))]
    [InlineData("lyra.json", "{ \"dataVersion\": 2 }", typeof(DataTooNewException))]
    public void Open_refuses_a_damaged_foreign_or_newer_folder(string file, string? text, Type error)
    {
        // Open() first creates a valid folder, and then one file is damaged or removed.
        var path = Path.Combine(Open().Folder.Root, file);
        if (text is null) File.Delete(path);
        else File.WriteAllText(path, text);
        // Half-written songs.json gives InvalidDataException, while half-written lyra.json
        // surfaces JsonException. A missing lyra.json and data version 2 are refused as well.
        Assert.Throws(error, Open);
    }

    [Fact]
    public void The_first_change_of_each_day_makes_a_backup()
    {
        // ToLocalTime makes the day boundary follow local time, and the clock closure reads now
        // each time, so moving now moves the store's clock.
        var now = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero).ToLocalTime();
        var store = LyraStore.Open(PathOf("data"), "1.0.0", clock: () => now);
        store.SaveSong(Song.Create(1, "One"));
        store.SaveSong(Song.Create(2, "Two"));
        now = now.AddDays(1);
        store.SaveSong(Song.Create(3, "Three"));

        // Newest first: the second day's backup holds two songs. The first day's backup was taken
        // before "One" was saved and holds none, and the second save on day one made no backup.
        Assert.Equal([2, 0], BackupService.List(store.Folder.BackupsDir).Select(b => b.Manifest.Counts.Songs));
    }

    [Fact]
    public void Built_in_and_default_themes_stay_and_songs_of_a_deleted_theme_fall_back_to_the_default()
    {
        var store = Open();
        var mine = store.SaveTheme(BuiltInThemes.Night with { Id = Guid.NewGuid(), Name = "Mine" });
        var song = store.SaveSong(Song.Create(1, "Styled") with { ThemeId = mine.Id });

        // Built-in themes and the current default cannot be deleted, so DeleteTheme returns false
        // for them.
        Assert.False(store.DeleteTheme(BuiltInThemes.PaperId));
        Assert.False(store.DeleteTheme(store.DefaultThemeId));
        Assert.True(store.DeleteTheme(mine.Id));
        // Once the song's own theme is gone, ThemeFor yields the default theme for the song read
        // back from disk.
        Assert.Equal(store.DefaultTheme, store.ThemeFor(Open().FindSong(song.Id)));
    }

    [Fact]
    public void Hand_written_files_keep_the_defaults_of_missing_members()
    {
        var folder = Open().Folder;
        File.WriteAllText(folder.SongsFile,
            """{ "songs": [ { "id": "0b5e2a6c-2f7e-4a43-9a51-3f0c1d1e2a01", "number": 7, "title": "Bare" } ] }""");
        var song = Assert.Single(Open().Songs);
        // Members missing from songs.json keep their defaults: empty text and remark, and no tags.
        Assert.Equal(("", "", 0), (song.Text, song.Remark, song.Tags.Count));
        Assert.Empty(new SongIndex([song]).Tags);

        var settings = new SettingsStore(Write("settings.json", """{ "language": "de" }""")).Load();
        // Settings holding only a language equal the defaults with that language set.
        Assert.Equal(new AppSettings { Language = "de" }, settings);
    }
}
