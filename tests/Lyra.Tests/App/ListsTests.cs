/*
 * Exercises the lists section of the main view model through its commands and, in one test,
 * through keys pressed in a shown main window. Numbers are added as typed, so an unknown number
 * sets an error instead of adding an entry. Removing entries and deleting lists offer undo on the
 * main toast, and presenting from a list hands the list over as the presentation source.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lyra.App.Services;
using Lyra.App.ViewModels;
using Lyra.App.Views;

namespace Lyra.Tests.App;

public class ListsTests
{
    private static List<int> Numbers(ListsViewModel lists) => [.. lists.Items.Select(i => i.Number)];

    /// <summary>
    /// Types each number into the add field and runs the add command, one number at a time.
    /// </summary>
    private static void AddNumbers(ListsViewModel lists, params int[] numbers)
    {
        foreach (var n in numbers)
        {
            lists.NumberToAdd = n.ToString();
            lists.AddByNumberCommand.Execute(null);
        }
    }

    [AvaloniaFact]
    public void A_song_list_is_made_filled_ordered_presented_and_deleted_with_undo()
    {
        var (host, vm) = LibraryTests.Start();
        vm.ShowSectionCommand.Execute(Section.Lists);
        var lists = vm.Lists;
        lists.NewListCommand.Execute(null);
        lists.ListName = "Sonntag";
        AddNumbers(lists, 501, 999);
        Assert.Equal(Loc.F("lists.notFound", "999"), lists.AddError);
        AddNumbers(lists, 502);
        Assert.Equal([501, 502], Numbers(lists));
        // No entry has been chosen, so moving and removing act on 502, the entry added last.
        lists.MoveUpCommand.Execute(null);
        Assert.Equal([502, 501], Numbers(lists));
        lists.RemoveItemCommand.Execute(null);
        Assert.Equal([501], Numbers(lists));
        vm.Toast.UndoCommand.Execute(null);
        Assert.Equal([502, 501], Numbers(lists));

        lists.Filter = "sonn";
        // The history entry stays visible even though sonn does not match it.
        Assert.Equal(["History", "Sonntag"], lists.VisibleEntries.Select(e => e.IsHistory ? "History" : e.Name));
        lists.SelectedItem = lists.Items[1];
        vm.PresentSelectedCommand.Execute(null);
        Assert.Equal(501, host.Presentation.Song?.Number);
        // The whole list, in its current order, becomes the source.
        Assert.Equal([502, 501], host.Presentation.Source!.Songs.Select(s => s.Number));

        lists.DeleteListCommand.Execute(null);
        Assert.DoesNotContain(host.Store.Lists, l => l.Name == "Sonntag");
        vm.Toast.UndoCommand.Execute(null);
        Assert.Contains(host.Store.Lists, l => l.Name == "Sonntag");
    }

    [AvaloniaFact]
    public void History_and_search_lists_are_saved_as_song_lists()
    {
        var (host, vm) = LibraryTests.Start();
        vm.Query = "abendruhe";
        vm.PresentFirstCommand.Execute(null);
        vm.SaveSearchAsListCommand.Execute(null);
        var lists = vm.Lists;
        Assert.True(lists.IsSearchList);
        var search = lists.SelectedEntry!.List!.Id;
        lists.ListQuery = "Abendruhe";
        lists.PickedEntry = lists.VisibleEntries[0];
        // The edited query has reached the store once another entry has been picked.
        Assert.Equal("Abendruhe", host.Store.Lists.Single(l => l.Id == search).Query);
        lists.PickedEntry = lists.VisibleEntries.First(e => e.List?.Id == search);
        // Copying the search list makes a new, selected song list of its current hit, 502.
        lists.CopyAsSongListCommand.Execute(null);
        Assert.True(lists.IsSongList);
        Assert.Equal([502], Numbers(lists));

        // The first entry is the history, which holds 502 because it was presented above; saving
        // the history gives a song list of that song's id.
        lists.PickedEntry = lists.VisibleEntries[0];
        Assert.True(lists.IsHistory);
        Assert.Equal([502], Numbers(lists));
        lists.SaveHistoryCommand.Execute(null);
        Assert.True(lists.IsSongList);
        Assert.Equal([host.Store.FindByNumber(502)!.Id], lists.SelectedEntry!.List!.SongIds);
    }

    [AvaloniaFact]
    public void Positions_name_the_list_entries_when_a_song_of_the_list_is_missing()
    {
        var (host, vm) = LibraryTests.Start();
        vm.ShowSectionCommand.Execute(Section.Lists);
        var lists = vm.Lists;
        lists.NewListCommand.Execute(null);
        AddNumbers(lists, 501, 502, 1);
        host.Store.DeleteSong(host.Store.FindByNumber(502)!.Id);
        // The list still names 502 but shows only songs that exist, so the move and remove below
        // must act on the shown entries 1 and 501.
        Assert.Equal([501, 1], Numbers(lists));
        lists.SelectedItem = lists.Items[1];
        lists.MoveUpCommand.Execute(null);
        Assert.Equal([1, 501], Numbers(lists));
        lists.RemoveItemCommand.Execute(null);
        Assert.Equal([501], Numbers(lists));
    }

    [AvaloniaFact]
    public void In_the_window_Del_repeats_and_Enter_presents_and_the_picker_keeps_the_list()
    {
        var (host, vm) = LibraryTests.Start();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.ShowSectionCommand.Execute(Section.Lists);
        var lists = vm.Lists;
        lists.NewListCommand.Execute(null);
        AddNumbers(lists, 1, 2, 3, 501);
        lists.SelectedItem = lists.Items[0];
        // Running the pending jobs lets the window build the rows before the first row is focused.
        Dispatcher.UIThread.RunJobs();
        var rows = window.GetVisualDescendants().OfType<ListsPane>().Single().Items;
        rows.ContainerFromIndex(0)!.Focus();

        // Each Delete removes the focused entry and the next press still reaches the list, so the
        // four entries drop to 3, 2 and 1, leaving 501.
        foreach (var left in new[] { 3, 2, 1 })
        {
            window.KeyPressQwerty(PhysicalKey.Delete, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(left, lists.Items.Count);
        }
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal(501, host.Presentation.Song?.Number);
        Assert.Same(lists.PickedEntry, lists.VisibleEntries.Single(e => Equals(e, lists.SelectedEntry)));
    }
}
