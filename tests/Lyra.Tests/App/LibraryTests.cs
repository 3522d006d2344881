/*
 * Drives the main view model's library section on a fresh data folder that holds the sample songs
 * plus songs 501 and 502. Searches set Query and call RunSearch; commands then act on the selected
 * hit, the editor or the undo toast. Results are read back from the host's store, presentation and
 * history.
 */
using Avalonia.Headless.XUnit;
using Lyra.App.Presentation;
using Lyra.App.Services;
using Lyra.App.ViewModels;
using Lyra.Core.Model;

namespace Lyra.Tests.App;

public class LibraryTests
{
    /// <summary>The main view model on a fresh data folder, with two songs of our own (501, 502).</summary>
    internal static (AppHost Host, MainViewModel Vm) Start()
    {
        var host = AppTestHost.Start();
        // Song 501 carries a tag, a remark and a Kehrvers anchor for the preview and search tests,
        // and both songs contain Licht so one word finds both.
        host.Store.SaveSong(Song.Create(501, "Morgenlicht", "Erste Zeile im Licht\n<anchor name=\"Kehrvers\" />Der Kehrvers")
            with { Tags = ["morgen"], Remark = "leise" });
        host.Store.SaveSong(Song.Create(502, "Abendruhe", "Die Sonne sinkt im Licht"));
        return (host, new MainViewModel(host, new ProjectorService(host), new UpdateService(host)));
    }

    private static List<int> Search(MainViewModel vm, string query)
    {
        vm.Query = query;
        vm.RunSearch();
        return [.. vm.Results.Select(r => r.Number)];
    }

    [AvaloniaFact]
    public void Searches_by_number_words_phrase_and_tag_and_Enter_presents_the_first_hit()
    {
        var (host, vm) = Start();
        // Sample songs may match too, so only numbers above 500 are compared.
        Assert.Equal([501, 502], Search(vm, "licht").Where(n => n > 500).Order());
        Assert.Equal([501], Search(vm, "\"zeile im licht\""));
        Assert.Equal([501], Search(vm, "#morgen"));
        Assert.Equal(502, Search(vm, "502")[0]);
        vm.TitleOnly = true;
        // With TitleOnly set, 502 no longer matches a word from its text, only one from its title.
        Assert.DoesNotContain(502, Search(vm, "sonne"));
        Assert.Equal([502], Search(vm, "abendruhe"));
        vm.PresentFirstCommand.Execute(null);
        Assert.Equal(502, host.Presentation.Song?.Number);
        Assert.Equal(502, host.History.Songs[^1].Number);
        vm.ClearQueryCommand.Execute(null);
        Assert.True(vm.Results.Count > 2 && !vm.HasQuery);
    }

    [AvaloniaFact]
    public void The_preview_shows_the_song_and_a_tag_click_searches_the_tag()
    {
        var (_, vm) = Start();
        Search(vm, "501");
        var detail = vm.Detail!;
        Assert.Equal(("Morgenlicht", "leise"), (detail.Title, detail.Remark));
        Assert.Equal(["Kehrvers"], detail.Anchors);
        Assert.Contains(detail.Document.Slides, s => s.Lines.Count > 0);
        vm.SearchTagCommand.Execute(detail.Tags[0].Tag);
        Assert.Equal("#morgen", vm.Query);
        Assert.Equal([501], vm.Results.Select(r => r.Number));
    }

    [AvaloniaFact]
    public void New_edit_duplicate_and_delete_with_undo()
    {
        var (host, vm) = Start();
        vm.NewSongCommand.Execute(null);
        var editor = vm.Editor!;
        // A new song is offered 503, the first number after the two added songs.
        Assert.Equal("503", editor.Number);
        editor.Number = "501";
        // The title is checked before the number, so only the missing-title error shows; once a
        // title is set, the taken number is reported with its song's title.
        editor.SaveCommand.Execute(null);
        Assert.Equal(Loc.T("editor.error.title"), editor.Error);
        editor.Title = "Neu";
        editor.SaveCommand.Execute(null);
        Assert.Equal(Loc.F("editor.error.taken", 501, "Morgenlicht"), editor.Error);
        editor.Number = "503";
        editor.AddTag("Neu Zeit");
        editor.SaveCommand.Execute(null);
        Assert.Null(vm.Editor);
        // The tag Neu Zeit is stored in lower case with a hyphen for the space.
        Assert.Equal(["neu-zeit"], host.Store.FindByNumber(503)!.Tags);

        Search(vm, "501");
        vm.DuplicateSelectedCommand.Execute(null);
        vm.Editor!.SaveCommand.Execute(null);
        // Saving the unchanged duplicate gives it 504 and a localised copy title.
        Assert.Equal(Loc.F("library.copyTitle", "Morgenlicht"), host.Store.FindByNumber(504)!.Title);

        Search(vm, "502");
        vm.EditSelectedCommand.Execute(null);
        vm.Editor!.Title = "Abendstille";
        vm.Editor.SaveCommand.Execute(null);
        vm.DeleteSelectedCommand.Execute(null);
        Assert.Null(host.Store.FindByNumber(502));
        vm.Toast.UndoCommand.Execute(null);
        // Undo restores the song as last saved, with the edited title.
        Assert.Equal("Abendstille", host.Store.FindByNumber(502)!.Title);
    }

    [AvaloniaFact]
    public void A_search_is_saved_as_a_search_list_and_a_song_is_added_to_a_list()
    {
        var (host, vm) = Start();
        Search(vm, "licht");
        // Saving a search switches to the list section with the new search list selected and its
        // query stored.
        vm.SaveSearchAsListCommand.Execute(null);
        Assert.True(vm.IsLists);
        Assert.Equal("licht", vm.Lists.SelectedEntry!.List!.Query);
        Assert.Contains(vm.Lists.Items, i => i.Number == 501);

        var list = vm.AllLists[0];
        Search(vm, "502");
        vm.AddToList(list);
        Assert.Equal(host.Store.FindByNumber(502)!.Id, host.Store.Lists.Single(l => l.Id == list.Id).SongIds[^1]);
    }
}
