/*
 * The running program's shared state: the settings, the data store, the search index over its
 * songs, the history and the one presentation. Start opens the settings file and the data folder;
 * a folder that cannot be used ends in one of the four exception types App.Start catches. Every
 * change of the store rebuilds the index when songs changed and is passed on synchronously, so a
 * caller can read the result right after the store call. Reload opens the data folder again (after
 * a restore or a change of folder) and raises StoreReplaced.
 */
using System.Text.Json;
using Lyra.App.Presentation;
using Lyra.Core;
using Lyra.Core.Search;
using Lyra.Core.Settings;
using Lyra.Core.Storage;

namespace Lyra.App.Services;

public sealed class AppHost
{
    private readonly SettingsStore _settingsStore;

    private AppHost(string version, SettingsStore settingsStore)
    {
        Version = version;
        _settingsStore = settingsStore;
        Settings = settingsStore.Load();
        Store = OpenStore(DataFolder, version);
        Store.Changed += OnStoreChanged;
        Index = new SongIndex(Store.Songs);
        Presentation.ThemeResolver = song => Store.ThemeFor(song);
        Presentation.ThemeById = id => Store.Themes.FirstOrDefault(t => t.Id == id);
        Presentation.Mode = Settings.PresentationMode;
    }

    /// <summary>The host of this run; set by <see cref="Start"/>.</summary>
    public static AppHost Current { get; private set; } = null!;

    public string Version { get; }
    public AppSettings Settings { get; private set; }
    public LyraStore Store { get; private set; }
    public SongIndex Index { get; private set; }
    public PresentationState Presentation { get; } = new();
    public History History { get; } = new();

    /// <summary>The data folder from the settings, else the default one.</summary>
    public string DataFolder => ResolveDataFolder(Settings);

    public event EventHandler? SettingsChanged;
    public event EventHandler? IndexChanged;
    public event EventHandler<StoreChange>? StoreChanged;
    public event EventHandler? StoreReplaced;

    public static AppHost Start(string version) =>
        Current = new AppHost(version, new SettingsStore(LyraPaths.SettingsFile));

    public static string ResolveDataFolder(AppSettings settings) =>
        string.IsNullOrWhiteSpace(settings.DataFolder) ? LyraPaths.DefaultDataFolder : settings.DataFolder;

    /// <summary>Opens the store; damaged JSON is reported as <see cref="InvalidDataException"/>.</summary>
    public static LyraStore OpenStore(string folder, string version)
    {
        try { return LyraStore.Open(folder, version, SampleData.Load); }
        catch (JsonException e) { throw new InvalidDataException(e.Message, e); }
    }

    public void UpdateSettings(Func<AppSettings, AppSettings> change)
    {
        Settings = change(Settings);
        _settingsStore.Save(Settings);
        Presentation.Mode = Settings.PresentationMode;
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Reload()
    {
        var store = OpenStore(DataFolder, Version);
        Store.Changed -= OnStoreChanged;
        Store = store;
        Store.Changed += OnStoreChanged;
        Index = new SongIndex(Store.Songs);
        Presentation.Refresh();
        StoreReplaced?.Invoke(this, EventArgs.Empty);
        IndexChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnStoreChanged(object? sender, StoreChange change)
    {
        if (change.HasFlag(StoreChange.Songs))
        {
            Index = new SongIndex(Store.Songs);
            IndexChanged?.Invoke(this, EventArgs.Empty);
        }
        if (change.HasFlag(StoreChange.Themes)) Presentation.Refresh();
        StoreChanged?.Invoke(this, change);
    }
}
