/*
 * Shows one song read-only. Its text is parsed once into a SongDocument at construction, and the
 * getters derive tags, anchors and theme name from the song and that document. The Has flags let
 * empty sections be hidden.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Lyra.App.Services;
using Lyra.Core.Markup;
using Lyra.Core.Model;

namespace Lyra.App.ViewModels;

public sealed class SongDetailViewModel : ObservableObject
{
    private readonly AppHost _host;

    public SongDetailViewModel(AppHost host, Song song)
    {
        _host = host;
        Song = song;
        Document = SongDocument.Parse(song.Text);
    }

    public Song Song { get; }
    public string Title => Song.Title;
    public int Number => Song.Number;
    public string Remark => Song.Remark;
    public bool HasRemark => Song.Remark.Length > 0;
    /// <summary>
    /// A new list of wrappers is built on every read.
    /// </summary>
    public IReadOnlyList<TagItem> Tags => Song.Tags.Select(t => new TagItem(t)).ToList();
    public bool HasTags => Song.Tags.Count > 0;
    public SongDocument Document { get; }
    public IReadOnlyList<string> Anchors => Document.Anchors.Select(a => a.Name).ToList();
    public bool HasAnchors => Document.Anchors.Count > 0;
    /// <summary>
    /// A song without its own theme shows a localized label naming the store's default theme;
    /// otherwise the store resolves the theme.
    /// </summary>
    public string ThemeName =>
        Song.ThemeId is null ? Loc.F("detail.theme.default", _host.Store.DefaultTheme.Name) : _host.Store.ThemeFor(Song).Name;
}
