/*
 * Coordinates the main window. A debounced search fills Results from the host index, and the
 * selected result or list item becomes a SongDetailViewModel; an open SongEditorViewModel replaces
 * that preview until it closes. Section changes rebuild the preview, reload lists or settings, and
 * raise the computed flags the view binds to. Presenting opens the projector, shows the song with
 * a source taken from the lists panel or the current results, and asks the view to focus the live
 * panel. Deletes, saves and saved searches report through the shared toast, and a delete offers an
 * undo that stores the song again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Lyra.App.Presentation;
using Lyra.App.Services;
using Lyra.Core.Diagnostics;
using Lyra.Core.Model;
using Lyra.Core.Search;

namespace Lyra.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Debounces typing: each query change restarts it, and its first tick stops it and runs one
    /// search, so a search runs only after a 120 ms pause. RunSearch also stops it, so a direct
    /// search cancels a pending one.
    /// </summary>
    private readonly DispatcherTimer searchTimer;

    [ObservableProperty]
    public partial Section Section { get; set; } = Section.Library;

    [ObservableProperty]
    public partial string Query { get; set; } = "";
    [ObservableProperty]
    public partial bool TitleOnly { get; set; }

    public ObservableCollection<SongItem> Results { get; } = [];

    [ObservableProperty]
    public partial SongItem? SelectedResult { get; set; }

    [ObservableProperty]
    public partial SongDetailViewModel? Detail { get; set; }

    [ObservableProperty]
    public partial SongEditorViewModel? Editor { get; set; }

    public MainViewModel(AppHost host, ProjectorService projector,
        UpdateService updates)
    {
        Host = host;
        Projector = projector;
        Toast = new();
        Live = new(host, projector);
        // Lists, Themes and Settings receive ShowToast, so their messages and undo actions use the
        // same toast.
        Lists = new(host, ShowToast);
        Themes = new(host, ShowToast);
        Settings = new(host, ShowToast);
        Update = new(updates);
        // Help receives a factory instead of a dictionary, so the key names are read from Live
        // each time it is called rather than once here.
        Help = new(
            () => new Dictionary<string, string>
            {
                ["next"] = Live.NextKey,
                ["previous"] = Live.PreviousKey
            },
            Update, host.Version);

        Lists.SongSelected += (_, song) =>
        {
            // The lists panel drives the preview only in the Lists section and only while no
            // editor is open, so an open edit is never replaced.
            if (Section == Section.Lists && Editor is null)
                Detail = song is null ? null : new SongDetailViewModel(host, song);
        };

        searchTimer = new(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background,
            (_, _) =>
            {
                searchTimer.Stop();
                RunSearch();
            });

        // Any index change reruns the search at once, without the debounce.
        host.IndexChanged += (_, _) => RunSearch();
        host.Presentation.SongShown += (_, song) =>
        {
            // Every shown song is recorded in history, and Live is raised again so bindings on it
            // refresh.
            host.History.Add(song);
            MarkLive();
        };
        // ResultSummary is a localized string, so it must be raised again when the language
        // changes.
        Loc.Instance.LanguageChanged += (_, _) => OnPropertyChanged(nameof(ResultSummary));
        RunSearch();
    }

    public AppHost Host { get; }
    public ProjectorService Projector { get; }
    public ToastViewModel Toast { get; }
    public LiveViewModel Live { get; }
    public ListsViewModel Lists { get; }
    public ThemesViewModel Themes { get; }
    public SettingsViewModel Settings { get; }
    public HelpViewModel Help { get; }
    public UpdateViewModel Update { get; }

    public bool IsLibrary => Section == Section.Library;
    public bool IsLists => Section == Section.Lists;
    public bool IsThemes => Section == Section.Themes;
    public bool IsSettings => Section == Section.Settings;
    public bool IsHelp => Section == Section.Help;
    public bool HasLeftColumn => !IsSettings && !IsHelp;
    /// <summary>The song preview belongs to the list-style sections; while editing,
    /// the editor takes that place.</summary>
    public bool ShowSongPane => (IsLibrary || IsLists) && Editor is null;
    /// <summary>The editor is up and we are in a song-bearing section.</summary>
    public bool IsEditing => Editor is not null && (IsLibrary || IsLists);
    public bool HasDetail => Detail is not null;
    public bool HasNoDetail => Detail is null;
    public bool HasQuery => Query.Length > 0;
    /// <summary>
    /// True only when a query found nothing; an empty library with no query shows the count line
    /// instead.
    /// </summary>
    public bool HasNoResults => Results.Count == 0 && Query.Length > 0;

    /// <summary>
    /// With a blank query, 250 songs give library.count.all with 250; with "grace" and 3 hits,
    /// library.count.found with 3.
    /// </summary>
    public string ResultSummary => Loc.F(
        Query.Trim().Length == 0 ? "library.count.all" : "library.count.found",
        Results.Count);

    public void ShowHelp(string? topic)
    {
        Help.Show(topic);
        Section = Section.Help;
    }

    public event EventHandler? FocusSearchRequested;
    public event EventHandler? FocusLiveRequested;

    partial void OnSectionChanged(Section value)
    {
        ActionTrail.Add($"Section: {value}");
        if (value == Section.Library)
        {
            // Returning to the library reloads the selected song from the store by id. It falls
            // back to the SongItem's copy when the store no longer has it.
            var selected = SelectedResult;
            Detail = selected is null
                ? null
                : new SongDetailViewModel(Host, Host.Store.FindSong(selected.Song.Id)
                    ?? selected.Song);
        }
        else if (value == Section.Lists)
        {
            // Reload runs before SelectedItem is read, so the preview is built from current list
            // data.
            Lists.Reload();
            var item = Lists.SelectedItem;
            Detail = item is null ? null : new SongDetailViewModel(Host, item.Song);
        }
        if (value == Section.Settings) Settings.Load();
        if (value == Section.Help && Help.Selected is null) Help.Show(null);
        // The Is* flags and the other computed flags raise no notifications of their own. A new
        // flag derived from Section must therefore be added to NotifySection.
        NotifySection();
    }

    private void NotifySection()
    {
        OnPropertyChanged(nameof(IsLibrary));
        OnPropertyChanged(nameof(IsLists));
        OnPropertyChanged(nameof(IsThemes));
        OnPropertyChanged(nameof(IsSettings));
        OnPropertyChanged(nameof(IsHelp));
        OnPropertyChanged(nameof(HasLeftColumn));
        OnPropertyChanged(nameof(ShowSongPane));
        OnPropertyChanged(nameof(IsEditing));
    }

    partial void OnQueryChanged(string value)
    {
        OnPropertyChanged(nameof(HasQuery));
        // Typing from another section first switches to the library, which runs OnSectionChanged
        // before the search is scheduled.
        if (Section != Section.Library) Section = Section.Library;
        searchTimer.Stop();
        searchTimer.Start();
    }

    /// <summary>
    /// Toggling title-only searches at once, without the debounce.
    /// </summary>
    partial void OnTitleOnlyChanged(bool value) => RunSearch();

    partial void OnSelectedResultChanged(SongItem? value)
    {
        // While an editor is open, selection changes leave Detail as it is.
        if (Section == Section.Library && Editor is null)
        {
            Detail = value is null ? null : new SongDetailViewModel(Host, value.Song);
        }
    }

    partial void OnDetailChanged(SongDetailViewModel? value)
    {
        OnPropertyChanged(nameof(HasDetail));
        OnPropertyChanged(nameof(HasNoDetail));
    }

    partial void OnEditorChanged(SongEditorViewModel? value)
    {
        OnPropertyChanged(nameof(ShowSongPane));
        OnPropertyChanged(nameof(IsEditing));
    }

    /// <summary>
    /// Rebuilds Results from scratch. With a query, the first hit is selected. Without one, the
    /// earlier selection is kept by id, else the live song, else the first result. Example: the
    /// query is cleared while song 12 is selected and song 40 is live; 12 stays selected if
    /// present, otherwise 40 is selected.
    /// </summary>
    public void RunSearch()
    {
        searchTimer.Stop();
        // The id is captured before Results is cleared, because the old SongItem objects are
        // discarded and selection is matched by id.
        var selectedId = SelectedResult?.Song.Id;
        var hits = Host.Index.Search(Query, TitleOnly);
        Results.Clear();
        var liveId = Host.Presentation.Song?.Id;
        // Snippets appear only for a non-blank query.
        foreach (var hit in hits)
            Results.Add(new SongItem(hit.Song,
                Query.Trim().Length > 0 ? hit.Snippet : "", hit.Kind));
        SelectedResult = Query.Trim().Length > 0
            ? Results.FirstOrDefault()
            : Results.FirstOrDefault(r => r.Song.Id == selectedId)
                ?? Results.FirstOrDefault(r => r.Song.Id == liveId)
                ?? Results.FirstOrDefault();
        OnPropertyChanged(nameof(ResultSummary));
        OnPropertyChanged(nameof(HasNoResults));
    }

    private void MarkLive() => OnPropertyChanged(nameof(Live));

    private void ShowToast(string message, Action? undo) => Toast.Show(message, undo);

    // ---- Presentation ----

    private PresentationSource CurrentSource()
    {
        // Outside Lists, the source is the results in their current order, labelled with the
        // trimmed query or with the all-songs text.
        if (Section == Section.Lists) return Lists.SourceOfCurrent();
        return new PresentationSource(
            Query.Trim().Length > 0 ? Loc.F("source.search", Query.Trim()) : Loc.T("source.all"),
            Results.Select(r => r.Song).ToList());
    }

    public void Present(Song song, PresentationSource? source = null)
    {
        ActionTrail.Add("Present song");
        Projector.EnsureOpen();
        Host.Presentation.Show(song, source ?? CurrentSource(),
            Host.Settings.ShowNumberSplash, Host.Settings.NumberSplashSeconds);
        FocusLiveRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void PresentSelected()
    {
        // Lists uses its own selection; every other section, Themes and Settings included, uses
        // the search selection.
        var song = Section == Section.Lists ? Lists.SelectedItem?.Song : SelectedResult?.Song;
        if (song is not null) Present(song);
    }

    [RelayCommand]
    private void PresentFirst()
    {
        // Searches immediately instead of waiting for the debounce, so the first hit matches the
        // text just typed.
        RunSearch();
        if (Results.FirstOrDefault() is { } item)
        {
            SelectedResult = item;
            Present(item.Song);
        }
    }

    [RelayCommand]
    private void ClearQuery()
    {
        Query = "";
        // Setting Query starts the debounce timer; this direct call stops it and updates at once.
        RunSearch();
        FocusSearchRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ShowSection(Section section) => Section = section;

    // ---- Song editor ----

    [RelayCommand]
    private void NewSong()
    {
        ActionTrail.Add("Editor: new song");
        Section = Section.Library;
        // A new song takes the next free number with an empty title and text, and it always opens
        // in the library.
        OpenEditor(Song.Create(Host.Store.NextFreeNumber(), "", ""), isNew: true);
    }

    [RelayCommand]
    private void EditSelected()
    {
        if (Detail?.Song is not { } song) return;
        ActionTrail.Add("Editor: edit song");
        // Edits the stored copy when one exists, otherwise the preview's song.
        OpenEditor(Host.Store.FindSong(song.Id) ?? song, isNew: false);
    }

    private void OpenEditor(Song song, bool isNew)
    {
        var editor = new SongEditorViewModel(Host, song, isNew);
        // The editor is removed on every close. Only a non-null saved song reruns the search and
        // reselects by id, keeping the old selection if the song is absent. It also rebuilds the
        // preview and shows a toast.
        editor.Closed += (_, saved) =>
        {
            Editor = null;
            if (saved is not null)
            {
                RunSearch();
                SelectedResult = Results.FirstOrDefault(r => r.Song.Id == saved.Id)
                    ?? SelectedResult;
                Detail = new SongDetailViewModel(Host, saved);
                ShowToast(Loc.F("editor.saved", saved.Number), null);
            }
        };
        Editor = editor;
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        if (Detail?.Song is not { } song) return;
        var deleted = Host.Store.DeleteSong(song.Id);
        ActionTrail.Add("Library: delete song");
        // DeleteSong returns the removed song or null. The action is logged either way, but a null
        // result ends here.
        if (deleted is null) return;
        // A deleted song that is on the projector is stopped.
        if (Host.Presentation.Song?.Id == deleted.Id) Live.StopCommand.Execute(null);
        ShowToast(Loc.F("library.deleted", deleted.Number, deleted.Title),
            () => { Host.Store.SaveSong(deleted); RunSearch(); });
    }

    [RelayCommand]
    private void DuplicateSelected()
    {
        if (Detail?.Song is not { } song) return;
        // The copy takes a new number, a localized title derived from the original, and the
        // original's text, theme, remark and tags. It is saved only if the editor saves it.
        var copy = Song.Create(Host.Store.NextFreeNumber(),
            Loc.F("library.copyTitle", song.Title), song.Text) with
        {
            ThemeId = song.ThemeId, Remark = song.Remark, Tags = song.Tags
        };
        OpenEditor(copy, isNew: true);
    }

    public IReadOnlyList<SongList> AllLists =>
        [.. Host.Store.Lists.Where(l => !l.IsSearch).OrderByDescending(l => l.Created)];

    [RelayCommand]
    private void SearchTag(string tag)
    {
        Section = Section.Library;
        Query = SongTags.Label(tag);
        // Setting Query above switches to the library and schedules a search; this call runs it
        // now.
        RunSearch();
        FocusSearchRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void SaveSearchAsList()
    {
        var query = Query.Trim();
        if (query.Length == 0) return;
        var list = Host.Store.SaveList(
            SongList.CreateSearch(query, query, TitleOnly) with { Author = Environment.UserName });
        ActionTrail.Add("Lists: save search");
        // Switching to Lists reloads the lists before Select, so the new list can be found.
        Section = Section.Lists;
        Lists.Select(list.Id);
        ShowToast(Loc.F("lists.searchSaved", query), null);
    }

    public void AddToList(SongList list)
    {
        // Does nothing when no song is previewed.
        if (Detail?.Song is { } song) Lists.AddSongTo(list, song);
    }
}
