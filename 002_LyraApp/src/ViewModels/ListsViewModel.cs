/*
 * Drives the lists screen: one history entry plus one entry per stored list, a filtered copy of
 * those entries for the picker, and the songs of the selected entry. Store, index and history
 * events all lead to Reload, which rebuilds the entries, restores the selection and reloads the
 * songs. Edits never change the collections directly; they save a changed list record to the
 * store. Selection flows from PickedEntry into SelectedEntry, and each SelectedEntry change
 * refills the editor fields and the song items. Query edits reach the store through a debounce
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lyra.App.Presentation;
using Lyra.App.Services;
using Lyra.Core.Diagnostics;
using Lyra.Core.Model;
using Lyra.Core.Search;
using Lyra.Core.Storage;

namespace Lyra.App.ViewModels;

// The Lists module: history, song lists, search lists. A search list re-runs its
// saved query, a song list keeps its song ids.
public sealed partial class ListsViewModel : ObservableObject
{
    private readonly AppHost _host;
    private readonly Action<string, Action?> _toast;
    /// <summary>
    /// One-shot debounce: restarted on every query or title-only edit and stopped in its own tick,
    /// so SaveQuery runs once, 400 ms after the last edit.
    /// </summary>
    private readonly DispatcherTimer _queryTimer;
    /// <summary>
    /// True while OnSelectedEntryChanged copies the selected list into the editor fields, so those
    /// writes do not schedule a query save.
    /// </summary>
    private bool _loading;

    public ObservableCollection<ListEntry> Entries { get; } = [];
    /// <summary>
    /// Subset of Entries shown in the picker, holding the same instances, which lets the selection
    /// be matched by reference.
    /// </summary>
    public ObservableCollection<ListEntry> VisibleEntries { get; } = [];
    public ObservableCollection<SongItem> Items { get; } = [];

    [ObservableProperty] private string _filter = "";
    /// <summary>
    /// Picker-side selection; it is null when the selected entry is filtered out, and it is copied
    /// into SelectedEntry only when non-null.
    /// </summary>
    [ObservableProperty] private ListEntry? _pickedEntry;

    private void ApplyFilter()
    {
        var query = Filter.Trim();

        VisibleEntries.Clear();
        // History always stays visible; a blank filter shows everything, otherwise names match by
        // case-insensitive substring in the current culture, so 'sun' matches 'Sunday Set'.
        foreach (var entry in Entries.Where(e => e.IsHistory
            || query.Length == 0
            || e.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
        {
            VisibleEntries.Add(entry);
        }

        // Points the picker at the selected entry only if that entry passed the filter; a null
        // here leaves SelectedEntry as it is.
        PickedEntry = VisibleEntries.FirstOrDefault(e => Equals(e, SelectedEntry));
    }
    [ObservableProperty] private ListEntry? _selectedEntry;
    [ObservableProperty] private SongItem? _selectedItem;
    [ObservableProperty] private string _numberToAdd = "";
    [ObservableProperty] private string _listName = "";
    [ObservableProperty] private string _listQuery = "";
    [ObservableProperty] private bool _listTitleOnly;

    private string _addError = "";

    public string AddError
    {
        get => _addError;
        private set
        {
            // HasAddError is derived from AddError, so it is raised only when the text really
            // changed.
            if (SetProperty(ref _addError, value))
            {
                OnPropertyChanged(nameof(HasAddError));
            }
        }
    }

    public bool HasSelection => SelectedEntry is not null;
    public bool IsRealList => SelectedEntry?.List is not null;
    public bool IsHistory => SelectedEntry?.IsHistory == true;
    public bool IsSongList => SelectedEntry?.IsSongList == true;
    public bool IsSearchList => SelectedEntry?.IsSearch == true;
    public bool HasItems => Items.Count > 0;
    public bool HasAddError => AddError.Length > 0;
    public string KindLabel => IsSearchList ? Loc.T("lists.kind.search")
        : IsSongList ? Loc.T("lists.kind.songs")
        : Loc.T("lists.kind.history");
    public string CountLabel => Loc.F("lists.count", Items.Count);
    public string EmptyText => IsSearchList ? Loc.T("lists.emptySearch")
        : IsHistory ? Loc.T("lists.emptyHistory") : Loc.T("lists.empty");

    /// <summary>Raised when the user selects a song.</summary>
    public event EventHandler<Song?>? SongSelected;

    public ListsViewModel(AppHost host, Action<string, Action?> toast)
    {
        _host = host;
        _toast = toast;

        _queryTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background, (_, _) =>
        {
            _queryTimer.Stop();
            SaveQuery();
        });

        // Every outside change triggers a full rebuild; nothing is patched in place.
        host.StoreChanged += (_, _) => Reload();
        host.StoreReplaced += (_, _) => Reload();
        host.IndexChanged += (_, _) => Reload();
        host.History.Changed += (_, _) => Reload();
        Reload();
    }

    private void RestartQuery()
    {
        // Returns while the editor is being filled from a newly selected entry.
        if (_loading || _queryTimer is null)
        {
            return;
        }

        // Stop then Start resets the countdown, so typing three letters quickly gives one save,
        // not three.
        _queryTimer.Stop();
        _queryTimer.Start();
    }

    /// <summary>
    /// Saves a query still waiting for its pause into the list it was typed for, before a reload
    /// or another selection refills the editor.
    /// </summary>
    private void SavePendingQuery()
    {
        if (_queryTimer.IsEnabled)
        {
            _queryTimer.Stop();
            SaveQuery();
        }
    }

    private void SaveQuery()
    {
        if (SelectedEntry?.List is not { IsSearch: true } stored)
        {
            return;
        }

        // Re-reads the list from the store because the entry's copy may be older than the last
        // save.
        var current = _host.Store.Lists.FirstOrDefault(l => l.Id == stored.Id);
        if (current is null)
        {
            return;
        }
        // Save only when something actually changed.
        if (current.Query != ListQuery.Trim() || current.TitleOnly != ListTitleOnly)
        {
            // Both sides compare against the trimmed text, so typing only a trailing space leaves
            // the stored query as it is.
            _host.Store.SaveList(current with { Query = ListQuery.Trim(), TitleOnly = ListTitleOnly });
        }
    }

    /// <summary>Selects an entry by list id (used to open a just-created list).</summary>
    public void Select(Guid id)
    {
        Reload();
        // Reloads first so a just-saved list has an entry; an unknown id keeps the current
        // selection.
        SelectedEntry = Entries.FirstOrDefault(e => e.List?.Id == id) ?? SelectedEntry;
    }

    /// <summary>Called after every store change - rebuilds the entries.</summary>
    public void Reload()
    {
        SavePendingQuery();
        // Entries are recreated below, so the selection is remembered by list id or as the history
        // flag, not by instance.
        var selectedId = SelectedEntry?.List?.Id;
        var history = SelectedEntry?.IsHistory == true;

        Entries.Clear();
        // History is always Entries[0]; lists follow newest first, each with its current song
        // count, so a search list runs its query here.
        Entries.Add(new ListEntry(null, Loc.T("lists.history"), _host.History.Songs.Count));
        foreach (var list in _host.Store.Lists.OrderByDescending(l => l.Created))
        {
            Entries.Add(new ListEntry(list, list.Name, SongsOf(list).Count));
        }

        // Fallback order: history stays history, otherwise the same list id, otherwise the newest
        // list, otherwise history. Assigning a new instance runs OnSelectedEntryChanged, which
        // also loads the items.
        SelectedEntry = history ? Entries[0]
            : Entries.FirstOrDefault(e => e.List?.Id == selectedId && selectedId != null)
                ?? Entries.Skip(1).FirstOrDefault() ?? Entries[0];
        ApplyFilter();
        LoadItems();
    }

    private void LoadItems()
    {
        // Selection is kept by position, not by song: if the item at position 3 was selected and
        // the list now has 2 songs, the first item is selected.
        var keep = SelectedItem?.Position;

        Items.Clear();
        // In a song list, Position is the index into SongIds, which add, remove and move use; a
        // song missing from the store keeps its index but gets no item. Elsewhere it is the index
        // among the displayed songs.
        var all = SelectedEntry?.List is { IsSearch: false } entry
            && _host.Store.Lists.FirstOrDefault(l => l.Id == entry.Id) is { } list
            ? list.SongIds.Select((id, i) => (Song: _host.Store.FindSong(id), i))
            : CurrentSongs().Select((s, i) => ((Song?)s, i));
        foreach (var (song, pos) in all)
        {
            if (song is not null) Items.Add(new SongItem(song, "", HitKind.Text, pos));
        }

        SelectedItem = Items.FirstOrDefault(i => i.Position == keep) ?? Items.FirstOrDefault();
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(CountLabel));
    }

    /// <summary>The songs of a list. A search list re-runs its saved query - that is the whole point of search lists.</summary>
    private List<Song> SongsOf(SongList list)
        => list.IsSearch
            ? _host.Index.Search(list.Query, list.TitleOnly, 500).Select(h => h.Song).ToList()
            : list.SongIds.Select(_host.Store.FindSong).OfType<Song>().ToList();

    private List<Song> CurrentSongs()
    {
        if (SelectedEntry is null)
        {
            return [];
        }
        if (SelectedEntry.IsHistory)
        {
            return _host.History.Songs.ToList();
        }
        // Looks the list up by id in the store instead of using the entry's copy; a deleted list
        // yields no songs.
        var list = _host.Store.Lists.FirstOrDefault(l => l.Id == SelectedEntry.List!.Id);
        return list is null ? [] : SongsOf(list);
    }

    /// <summary>Where the songs on screen come from.</summary>
    public PresentationSource SourceOfCurrent()
        => new(SelectedEntry?.IsHistory == true ? Loc.T("lists.history") : Loc.F("source.list", SelectedEntry?.Name), CurrentSongs());

    [RelayCommand]
    private void NewList()
    {
        // Named after today's date, with the current OS user as author; the entry lookup below
        // finds the list only if the store event has already rebuilt Entries.
        var list = _host.Store.SaveList(SongList.Create(Loc.F("lists.newName", DateTime.Now.ToString("dd.MM.yyyy"))) with { Author = Environment.UserName });
        ActionTrail.Add("Lists: new list");
        SelectedEntry = Entries.FirstOrDefault(e => e.List?.Id == list.Id);
    }

    [RelayCommand]
    private void DeleteList()
    {
        if (SelectedEntry?.List is not { } list)
        {
            return;
        }
        // Undo re-saves the removed record unchanged, so the list returns with its id and songs.
        var removed = _host.Store.DeleteList(list.Id);
        ActionTrail.Add("Lists: delete list");
        if (removed is not null)
        {
            _toast(Loc.F("lists.deleted", removed.Name), () => _host.Store.SaveList(removed));
        }
    }

    /// <summary>Saves the played songs (History) as a song list.</summary>
    [RelayCommand]
    private void SaveHistory()
    {
        // Empty history creates no list.
        if (_host.History.Songs.Count == 0)
        {
            return;
        }
        // The day name is formatted in the UI culture, not the system culture.
        var name = Loc.F("lists.historyName", DateTime.Now.ToString("dddd, dd.MM.yyyy", Loc.Instance.Culture));
        var list = _host.Store.SaveList(SongList.Create(name, _host.History.Songs.Select(s => s.Id)) with { Author = Environment.UserName });
        SelectedEntry = Entries.FirstOrDefault(e => e.List?.Id == list.Id);
        _toast(Loc.F("lists.historySaved", name), null);
    }

    /// <summary>Freezes the current search results as a song list (still editable, unlike a search list).</summary>
    [RelayCommand]
    private void CopyAsSongList()
    {
        if (SelectedEntry?.List is not { IsSearch: true } source)
        {
            return;
        }
        // Stores the ids of the songs the query returns now, at most 500, so later index changes
        // no longer affect the copy.
        var frozen = _host.Store.SaveList(SongList.Create(source.Name, CurrentSongs().Select(s => s.Id)) with { Author = Environment.UserName });
        ActionTrail.Add("Lists: copy search as song list");
        // Select reloads before looking up the new id, so the copy opens even if Entries has not
        // been rebuilt yet.
        Select(frozen.Id);
        _toast(Loc.F("lists.copied", frozen.Name), null);
    }

    [RelayCommand]
    private void AddByNumber()
    {
        if (SelectedEntry?.List is not { IsSearch: false })
        {
            return;
        }
        // Non-numeric input and a number with no song both show the same not-found message.
        if (!int.TryParse(NumberToAdd.Trim(), out var number) || _host.Store.FindByNumber(number) is not { } song)
        {
            AddError = Loc.F("lists.notFound", NumberToAdd.Trim());
            return;
        }
        AddSong(song);
        // Input is cleared and the error reset only after a successful add.
        NumberToAdd = "";
        AddError = "";
    }

    /// <summary>Adds a song to the selected song list - right after the current position (or at the end).</summary>
    public void AddSong(Song song)
    {
        if (SelectedEntry?.List is not { IsSearch: false } entry)
        {
            return;
        }
        var list = _host.Store.Lists.First(l => l.Id == entry.Id);
        var ids = list.SongIds.ToList();
        // Inserts after the selected item, otherwise at the end; with 5 songs and the last item
        // (position 4) selected, at is 5 and the song is appended.
        var at = SelectedItem is { Position: >= 0 } selected ? selected.Position + 1 : ids.Count;
        ids.Insert(Math.Min(at, ids.Count), song.Id);
        _host.Store.SaveList(list with { SongIds = ids });
        // Selects the new song by its insert index as Items stand after the save.
        SelectedItem = Items.FirstOrDefault(i => i.Position == at);
    }

    /// <summary>Appends a song to the end of the given song list.</summary>
    public void AddSongTo(SongList target, Song song)
    {
        // First throws if no stored list has the target's id.
        var list = _host.Store.Lists.First(l => l.Id == target.Id);
        _host.Store.SaveList(list with { SongIds = [.. list.SongIds, song.Id] });
        _toast(Loc.F("lists.added", song.Number, list.Name), null);
    }

    [RelayCommand]
    private void RemoveItem()
    {
        if (SelectedEntry?.List is not { IsSearch: false } entry || SelectedItem is not { Position: >= 0 } selected)
        {
            return;
        }
        var list = _host.Store.Lists.First(l => l.Id == entry.Id);
        var ids = list.SongIds.ToList();
        ids.RemoveAt(selected.Position);
        _host.Store.SaveList(list with { SongIds = ids });
        // Undo saves the record captured before the removal, which puts the song back at its old
        // position.
        _toast(Loc.F("lists.removed", selected.Number), () => _host.Store.SaveList(list));
    }

    [RelayCommand] private void MoveUp() => Move(-1);
    [RelayCommand] private void MoveDown() => Move(1);

    private void Move(int direction)
    {
        if (SelectedEntry?.List is not { IsSearch: false } entry || SelectedItem is not { Position: >= 0 } selected)
        {
            return;
        }
        var list = _host.Store.Lists.First(l => l.Id == entry.Id);
        var ids = list.SongIds.ToList();
        // direction is -1 or 1; the song swaps places with its shown neighbour, and moving the
        // first song up or the last song down does nothing.
        var index = Items.IndexOf(selected) + direction;
        if (index < 0 || index >= Items.Count)
        {
            return;
        }
        var to = Items[index].Position;
        (ids[selected.Position], ids[to]) = (ids[to], ids[selected.Position]);
        _host.Store.SaveList(list with { SongIds = ids });
        // Selection follows the moved song to its new index.
        SelectedItem = Items.FirstOrDefault(i => i.Position == to);
    }

    partial void OnFilterChanged(string value) => ApplyFilter();

    partial void OnPickedEntryChanged(ListEntry? value)
    {
        // Ignoring null keeps the selection when a filter hides it, and ignoring the same instance
        // stops re-entry when OnSelectedEntryChanged sets PickedEntry back.
        if (value is not null && !ReferenceEquals(value, SelectedEntry))
        {
            SelectedEntry = value;
        }
    }

    partial void OnSelectedEntryChanging(ListEntry? value) => SavePendingQuery();

    partial void OnSelectedEntryChanged(ListEntry? value)
    {
        // The query fields are set under _loading so no save is scheduled; ListName needs no guard
        // because it receives the stored name, which OnListNameChanged skips.
        _loading = true;
        ListName = value?.List?.Name ?? "";
        ListQuery = value?.List?.Query ?? "";
        ListTitleOnly = value?.List?.TitleOnly ?? false;
        _loading = false;
        AddError = "";
        // The picker shows the selection only when it is visible under the current filter.
        PickedEntry = VisibleEntries.FirstOrDefault(e => Equals(e, value));
        LoadItems();
        // The derived flags and labels read SelectedEntry, so each one is raised here.
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsRealList));
        OnPropertyChanged(nameof(IsHistory));
        OnPropertyChanged(nameof(IsSongList));
        OnPropertyChanged(nameof(IsSearchList));
        OnPropertyChanged(nameof(KindLabel));
        OnPropertyChanged(nameof(EmptyText));
    }

    /// <summary>
    /// Raised with null when the selection is cleared, for example by an empty list.
    /// </summary>
    partial void OnSelectedItemChanged(SongItem? value) => SongSelected?.Invoke(this, value?.Song);

    partial void OnListNameChanged(string value)
    {
        // Saves only non-blank names that differ after trimming, so blank input keeps the old
        // name; history has no list and cannot be renamed.
        if (SelectedEntry?.List is { } list && value.Trim().Length > 0 && value.Trim() != list.Name)
        {
            _host.Store.SaveList(list with { Name = value.Trim() });
        }
    }

    // Query and title-only changes save the query after a short pause, not per keystroke.
    partial void OnListQueryChanged(string value) => RestartQuery();

    /// <summary>
    /// Toggling title-only shares the debounce with query edits.
    /// </summary>
    partial void OnListTitleOnlyChanged(bool value) => RestartQuery();
}
