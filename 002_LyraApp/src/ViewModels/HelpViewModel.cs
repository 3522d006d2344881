/*
 * Runs the help window: each Show reads the embedded help text for the current language, parses it
 * into topics and fills the visible list through the filter. Open jumps to any topic and clears
 * the filter when it hides the target. A language change re-runs Show so the open page is
 * rewritten. Refill is the one place that rebuilds the list and keeps or replaces the selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using Lyra.App.Services;
using Lyra.Core.Help;

namespace Lyra.App.ViewModels;

/// <summary>
/// The help window: what the app can do and how to operate it, offline and in the
/// user's own language. The topics come from <c>Help/&lt;language&gt;.md</c>, which is
/// embedded; links between topics navigate inside the window instead of opening a
/// browser. The help window carries its own update row; it is the same machine as the
/// one in the settings dialog.
/// </summary>
public sealed partial class HelpViewModel : ObservableObject
{
    readonly Func<IReadOnlyDictionary<string, string>> _variables;
    /// <summary>
    /// Every parsed topic, empty until the first Show; the language handler checks this so it loads
    /// nothing before the window was ever opened.
    /// </summary>
    IReadOnlyList<HelpTopic> _all = Array.Empty<HelpTopic>();

    public HelpViewModel(
        Func<IReadOnlyDictionary<string, string>> variables,
        UpdateViewModel update,
        string version)
    {
        _variables = variables;
        Update = update;
        Version = version;
        Loc.Instance.LanguageChanged += delegate
        {
            // The topic page already sits in the object model and must be rewritten in the
            // new language; the window stays open.
            if (_all.Count > 0)
                Show(Selected?.Id);
        };
    }

    /// <summary>
    /// The running application version that the help window shows in its meta bar.
    /// </summary>
    public string Version { get; }

    /// <summary>
    /// The update of this very version, showing in the help window's meta bar.
    /// </summary>
    public UpdateViewModel Update { get; }

    /// <summary>
    /// The topics matching the filter line, in the order the file names them in.
    /// </summary>
    public ObservableCollection<HelpTopic> Topics { get; } = new();

    /// <summary>
    /// What the limiter line lets through.
    /// </summary>
    [ObservableProperty] string _filter = "";

    /// <summary>
    /// The topic that is open, null if nothing matches the filter.
    /// </summary>
    [ObservableProperty] HelpTopic? _selected;

    /// <summary>
    /// True if nothing matches the filter.
    /// </summary>
    public bool HasNoTopics => Topics.Count == 0;

    /// <summary>
    /// Opens the help with <paramref name="id"/>, or on the topic that is open, or on the
    /// start. The file is read again every time the window is called: a running app must not
    /// hold on to a text another version has already replaced, and after a language change the
    /// same code reads the other file.
    /// </summary>
    /// <param name="id">What to open, null keeps the open topic.</param>
    public void Show(string? id)
    {
        // Explicit id first, then the open topic, then "start"; Show(null) while "lists" is open
        // reopens "lists".
        var keep = id ?? Selected?.Id ?? "start";
        // The variables are fetched anew on every read, so the parser sees their current values.
        _all = HelpDocument.Parse(Read(Loc.Instance.Language), _variables());
        // Resetting an already empty filter raises no change, so OnFilterChanged would not refill;
        // hence the explicit Refill below.
        Filter = "";
        Refill();
        // An id the new text lacks falls back to the first topic; a file without topics leaves
        // nothing selected.
        Selected = _all.FirstOrDefault(t => t.Id == keep) ?? _all.FirstOrDefault();
    }

    /// <summary>
    /// Opens a topic by its id. A topic the filter line hides shows even so: the filter must
    /// narrow the list, not switch off the links inside it.
    /// </summary>
    /// <param name="id">What to open.</param>
    public void Open(string id)
    {
        var topic = _all.FirstOrDefault(t => t.Id == id);
        if (topic is null)
            return;
        // Clearing the filter refills the full list, so the target is listed before it is
        // selected.
        if (!Topics.Contains(topic))
            Filter = "";
        Selected = topic;
    }

    void Refill()
    {
        var before = Selected;
        Topics.Clear();
        // Surrounding spaces in the filter line do not affect matching.
        foreach (var topic in _all.Where(t => t.Matches(Filter.Trim())))
            Topics.Add(topic);
        // The open topic stays open as long as the filter line lets it through; otherwise the
        // first matching topic opens.
        Selected = before is not null && Topics.Contains(before) ? before : Topics.FirstOrDefault();
        // Computed from Topics, which does not notify for it, so the change is raised by hand.
        OnPropertyChanged(nameof(HasNoTopics));
    }

    /// <summary>
    /// Language "en" looks up the resource "Lyra.Help.en.md"; a missing resource throws instead of
    /// showing an empty window.
    /// </summary>
    static string Read(string language)
    {
        using Stream stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Lyra.Help." + language + ".md")
            ?? throw new InvalidOperationException("Missing help file " + language + ".md.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    partial void OnFilterChanged(string value) => Refill();
}
