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
        Assert.Throws<SongNumberTakenException>(() => store.SaveSong(Song.Create(1, "Other")));
        store.SaveSong(first with { Title = "Amazing Grace!" });
        Assert.Equal(second, store.DeleteSong(second.Id));

        var reopened = Open();
        Assert.Equal("Amazing Grace!", Assert.Single(reopened.Songs).Title);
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
        Assert.Contains(BackupService.List(store.Folder.BackupsDir), b => b.Manifest.Label == "before-replace");
    }

    [Fact]
    public void Unused_images_are_kept_for_the_session_and_removed_on_the_next_open()
    {
        var store = Open();
        var used = store.ImportImage(Write("in/Photo.PNG", "one"));
        var unused = store.ImportImage(Write("in/other.png", "two"));
        Assert.Equal(used, store.ImportImage(Write("in/copy.png", "one")));
        store.SaveSong(Song.Create(1, "Picture", $"<image key=\"{used}\" />"));
        Assert.True(File.Exists(store.ImagePath(unused)));

        Open();
        Assert.EndsWith(".png", used);
        Assert.True(File.Exists(store.ImagePath(used)));
        Assert.False(File.Exists(store.ImagePath(unused)));
    }

    [Theory]
    [InlineData("songs.json")]
    [InlineData("lyra.json")]
    public void A_damaged_data_file_stops_the_open_as_invalid_data(string file)
    {
        var folder = Open().Folder;
        File.WriteAllText(Path.Combine(folder.Root, file), "{ \"songs\": [ {");
        Assert.Throws<InvalidDataException>(Open);
    }

    [Fact]
    public void Hand_written_files_keep_the_defaults_of_missing_members()
    {
        var folder = Open().Folder;
        File.WriteAllText(folder.SongsFile,
            """{ "songs": [ { "id": "0b5e2a6c-2f7e-4a43-9a51-3f0c1d1e2a01", "number": 7, "title": "Bare" } ] }""");
        var song = Assert.Single(Open().Songs);
        Assert.Equal(("", "", 0), (song.Text, song.Remark, song.Tags.Count));
        Assert.Empty(new SongIndex([song]).Tags);

        var settings = new SettingsStore(Write("settings.json", """{ "language": "de" }""")).Load();
        Assert.Equal(new AppSettings { Language = "de" }, settings);
    }
}
