/*
 * Edits a working copy of a song as plain strings and a tag collection, and the stored song stays
 * untouched until Save. Each change to the number, title, text or theme restarts a 250 ms
 * background timer. When the timer fires, the fields are built into a candidate song that feeds
 * the preview, its theme, the presentation mode and the anchor list. Save checks the number and
 * title, normalises the text, stores the song and raises Closed with what the store returned.
 * Cancel raises Closed with null, and Present shows the last preview candidate rather than the
 * saved song.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Lyra.App.Services;
using Lyra.Core.Model;
using Lyra.Core.Markup;
using Lyra.Core.Storage;

namespace Lyra.App.ViewModels;

/// <summary>A tag in the editor's tag list — one keyed so the item containers stay stable while tags are added and removed.</summary>
public sealed record TagItem(string Tag)
{
    /// <summary>How the tag is shown and words are capitalised.</summary>
    public string Label => SongTags.Label(Tag);
}

/// <summary>One choice in the theme drop-down; <c>Id</c> is <c>null</c> for “no theme of its own”.</summary>
public sealed record ThemeChoice(Guid? Id, string Name)
{
    /// <summary>
    /// Returns Name, so anything that shows a choice as plain text shows the theme's name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Edits one song: number, title, text with the presentation markup, theme and remark, with a live preview.</summary>
public sealed partial class SongEditorViewModel : ObservableObject
{
    private readonly AppHost _host;
    /// <summary>
    /// The song as opened; Build copies it with `with`, so every field the editor does not edit
    /// carries over unchanged into the preview and the saved song.
    /// </summary>
    private readonly Song _original;
    /// <summary>
    /// Each tick stops the timer before rebuilding, so a burst of edits gives a single rebuild 250
    /// ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _previewTimer;

    /// <summary>The song's number as typed.</summary>
    [ObservableProperty]
    public partial string Number { get; set; }

    [ObservableProperty]
    public partial string Title { get; set; }

    [ObservableProperty]
    public partial string Text { get; set; }

    [ObservableProperty]
    public partial string Remark { get; set; }

    [ObservableProperty]
    public partial ThemeChoice SelectedTheme { get; set; }

    [ObservableProperty]
    public partial string Error { get; private set; } = "";

    /// <summary>The song the preview draws — rebuilt from the fields while the editor is open.</summary>
    [ObservableProperty]
    public partial Song? PreviewSong { get; private set; }

    /// <summary>The presentation mode the preview uses — the one chosen in Settings.</summary>
    [ObservableProperty]
    public partial ColorMode PreviewMode { get; private set; }

    /// <summary>The theme of the edited song — falls back on the <c>-nl</c> / <c>-de</c> rule and the built-in default.</summary>
    [ObservableProperty]
    public partial Theme? PreviewTheme { get; private set; }

    public SongEditorViewModel(AppHost host, Song song, bool isNew)
    {
        _host = host; _original = song; IsNew = isNew;
        // The number is held as text so the field can hold anything while typing; it is parsed
        // only in UpdatePreview and Save.
        Number = song.Number.ToString();
        Title = song.Title;
        Text = song.Text;
        Remark = song.Remark;
        Tags = new ObservableCollection<TagItem>(song.Tags.Select(t => new TagItem(t)));
        var themes = new List<ThemeChoice> { new(null, Loc.T("editor.theme.default")) };
        themes.AddRange(host.Store.Themes.Select(t => new ThemeChoice(t.Id, t.Name)));
        ThemeChoices = new(themes);
        // A ThemeId that no longer matches a stored theme falls back to the first choice, the one
        // with a null Id.
        SelectedTheme = ThemeChoices.FirstOrDefault(c => c.Id == song.ThemeId) ?? ThemeChoices[0];
        // Debounce: rebuilding the preview parses the markup and resolves the theme, which on a long
        // song is too slow to run on every keystroke — a modal over a blocked screen is worse than a
        // half-second wait while the rest of the window stays responsive.
        _previewTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => { _previewTimer.Stop(); UpdatePreview(); });
        // The fields above were assigned while the timer was still null, so their change handlers
        // did nothing; the first preview is built directly here.
        UpdatePreview();
    }

    public bool IsNew { get; }

    /// <summary>Imports an image into the library and returns the markup tag that shows it — the view
    /// drops this at the cursor. Null (after setting <see cref="Error"/>) when the file cannot be read.</summary>
    public string? ImportImage(string path)
    {
        // Only I/O and access errors become an Error message; any other exception reaches the
        // caller.
        try { return SongImage.Create(_host.Store.ImportImage(path)).Tag; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Error = Loc.F("image.error", ex.Message); return null; }
    }

    /// <summary>The tags in the song's own order, shown and editable in the tag row.</summary>
    public ObservableCollection<TagItem> Tags { get; }

    /// <summary>Every tag already used elsewhere in the library, capitalised — the suggestion list under the entry,
    /// so a tag is reused (“Christmas”) rather than retyped differently (“xmas”, “christmas”, “Christmas ”).</summary>
    public IReadOnlyList<string> KnownTags => _host.Index.Tags.Select(t => SongTags.Label(t.Tag)).ToList();

    /// <summary>Adds the typed tag to the song — capitalised, kept once; <c>true</c> when anything was added, so the
    /// view can clear the entry.</summary>
    public bool AddTag(string text)
    {
        IReadOnlyList<string> grown = SongTags.Add(Tags.Select(t => t.Tag), text ?? "");
        // The entry is still checked after SongTags.Add has run, and an entry that normalises to
        // nothing returns false and leaves the list as it was; any other entry returns true, even
        // one already present.
        if (SongTags.Normalize(text).Length == 0) return false;
        // The collection is rebuilt from SongTags.Add's result rather than appended to, so its
        // ordering and de-duplication decide the tag order.
        Tags.Clear();
        foreach (string tag in grown) Tags.Add(new TagItem(tag));
        return true;
    }

    /// <summary>Removes one tag from the song.</summary>
    public void RemoveTag(TagItem tag) => Tags.Remove(tag);

    public ObservableCollection<ThemeChoice> ThemeChoices { get; }

    /// <summary>True while <see cref="Error"/> has text — the save button and its message bind to this.</summary>
    public bool HasError => Error.Length > 0;

    /// <summary>The marked anchors in the song's text — offered along the editor's ruler while live, so a
    /// presenter can jump to one while setting the song up as well as while presenting it.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> Anchors { get; private set; } = Array.Empty<string>();

    // The preview and the anchors follow the fields as they are typed — kept separate from the
    // song's real value until Save, so an empty number cannot throw away the old one and a half-typed
    // title does not rename the song as it is written.
    partial void OnNumberChanged(string value) => RestartPreview();
    partial void OnTitleChanged(string value) => RestartPreview();
    partial void OnTextChanged(string value) => RestartPreview();
    partial void OnSelectedThemeChanged(ThemeChoice value) => RestartPreview();
    /// <summary>
    /// HasError is computed from Error, so bindings only see it change when it is raised here.
    /// </summary>
    partial void OnErrorChanged(string value) => OnPropertyChanged(nameof(HasError));

    private void RestartPreview()
    {
        if (_previewTimer is null) return;          // set-up assigns the fields before the timer exists
        // Stopping before starting resets the interval, so the wait always counts from the latest
        // change.
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    private void UpdatePreview()
    {
        // An unreadable number previews as 0; for example, "12a" shows as song 0 while the stored
        // number is untouched. Build trims the title and remark, turns CRLF into LF and copies the
        // tags into a new list.
        Song candidate = Build(int.TryParse(Number, out int n) ? n : 0) with { Modified = DateTimeOffset.Now };
        PreviewSong = candidate;
        PreviewTheme = _host.Store.ThemeFor(candidate);
        PreviewMode = _host.Settings.PresentationMode;
        // The anchors come from the raw Text, not from the candidate's newline-normalised copy.
        Anchors = SongDocument.Parse(Text).Anchors.Select(a => a.Name).ToList();
    }

    /// <summary>The original song with the edited fields and the given number.</summary>
    private Song Build(int number) => _original with
    {
        Number = number,
        Title = Title.Trim(),
        Text = Text.Replace("\r\n", "\n"),
        Remark = Remark.Trim(),
        ThemeId = SelectedTheme?.Id,
        Tags = Tags.Select(t => t.Tag).ToList()
    };

    [RelayCommand]
    private void Save()
    {
        // Zero, negative and non-numeric input is refused, and checking stops at the first
        // failure, so only one message is shown at a time.
        if (!int.TryParse(Number.Trim(), out int n) || n <= 0) { Error = Loc.T("editor.error.number"); return; }
        // A title of only whitespace is refused here; Build trims any other title before it is
        // stored.
        if (string.IsNullOrWhiteSpace(Title)) { Error = Loc.T("editor.error.title"); return; }
        try
        {
            // The text is written normalised — the list chords lined up in columns, as the editor's
            // "Format list" writes them — so a song saved as one line reads properly everywhere else.
            Song candidate = Build(n) with { Text = MarkupWriter.Normalize(Text.Replace("\r\n", "\n")) };
            Song saved = _host.Store.SaveSong(candidate);
            // The error is cleared before Closed fires, so a listener never sees a stale message
            // on a successful save.
            Error = "";
            Closed?.Invoke(this, saved);
        }
        catch (SongNumberTakenException ex)
        {
            // Only a taken number is caught; the editor stays open with the message, and any other
            // exception from the store propagates.
            Error = Loc.F("editor.error.taken", ex.Number, ex.Title);
        }
    }

    /// <summary>
    /// Nothing is stored, and listeners tell cancel from save by the null song.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Closed?.Invoke(this, null);

    // Shows the edited song on the output — the edit, not what is saved, as with the live preview:
    // a song is usually tried out once before it is kept.
    [RelayCommand]
    private void Present()
    {
        // PreviewSong is set in the constructor and can lag up to 250 ms behind the fields, so the
        // last rebuilt candidate is what gets shown.
        if (PreviewSong is not null) _host.Presentation.Show(PreviewSong);
    }

    /// <summary>Raised with the saved song, or null when the editor was cancelled.</summary>
    public event EventHandler<Song?>? Closed;
}
