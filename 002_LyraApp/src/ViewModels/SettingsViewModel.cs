/*
 * Mirrors the host's stored settings into bindable properties and writes them back. Load copies
 * the stored values in while the _loading flag is set. Each property's change hook then calls
 * Save, which rebuilds the whole settings record through the host. Language and app theme changes
 * also take effect at once, and the choice lists are rebuilt with translated labels whenever the
 * UI language changes. Backups are listed from the configured folder and made from the store's
 * folder. A restore clears the presentation, unpacks the archive, reloads the host and re-runs
 * Load, with results and errors shown through the toast callback.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lyra.App.Services;
using Lyra.Core;
using Lyra.Core.Backup;
using Lyra.Core.Diagnostics;
using Lyra.Core.Model;
using Lyra.Core.Settings;
using Lyra.Core.Storage;
using Lyra.Core.Updates;

namespace Lyra.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly AppHost _host;
    private readonly Action<string, Action?> _toast;
    /// <summary>
    /// While true, Save and the language and theme hooks return early, so filling properties from
    /// storage or reselecting rebuilt choices neither writes back nor reapplies anything.
    /// </summary>
    private bool _loading;

    public SettingsViewModel(AppHost host, Action<string, Action?> toast)
    {
        _host = host;
        _toast = toast;
        // The backup rows are rebuilt too, as their dates and summaries are in the UI language.
        Loc.Instance.LanguageChanged += (_, _) => { BuildChoices(); RefreshBackups(); };
        // BuildChoices must run before Load, because Load looks up the stored values among the
        // items in these lists.
        BuildChoices();
        Load();
    }

    public ObservableCollection<Choice<string>> LanguageChoices { get; } = [];
    public ObservableCollection<Choice<AppThemeMode>> AppThemeChoices { get; } = [];
    public ObservableCollection<Choice<ColorMode>> PresentationModeChoices { get; } = [];
    public ObservableCollection<BackupEntry> Backups { get; } = [];

    [ObservableProperty] private Choice<string>? language;
    [ObservableProperty] private Choice<AppThemeMode>? appTheme;
    [ObservableProperty] private Choice<ColorMode>? presentationMode;
    [ObservableProperty] private bool reversePageKeys;
    [ObservableProperty] private bool showNumberSplash;
    [ObservableProperty] private double numberSplashSeconds;
    [ObservableProperty] private bool checkForUpdates;
    [ObservableProperty] private string updateSource = "";
    [ObservableProperty] private string crashMailAddress = "";
    [ObservableProperty] private string backupFolder = "";
    [ObservableProperty] private BackupEntry? selectedBackup;

    public string DataFolder => LyraPaths.Display(_host.DataFolder);
    public string Version => _host.Version;
    public string SongCount => Loc.F("settings.counts", _host.Store.Songs.Count, _host.Store.Themes.Count, _host.Store.Lists.Count);
    public bool HasBackupFolder => BackupFolder.Length > 0;
    public string EffectiveUpdateSource =>
        UpdateClient.ResolveSource(UpdateSource, LyraPaths.SourceFile) ?? Loc.T("settings.update.noSource");

    /// <summary>
    /// The old Choice objects are discarded, so each selection is found again by value. If nothing
    /// matches, the previous selection is kept. On the first call every selection is null, so
    /// nothing matches and they stay null until Load.
    /// </summary>
    private void BuildChoices()
    {
        // Reselecting fires the change hooks. The flag stops them from saving or calling
        // SetLanguage, which would raise LanguageChanged again.
        _loading = true;
        var lang = Language?.Value;
        var theme = AppTheme?.Value;
        var mode = PresentationMode?.Value;

        LanguageChoices.Clear();
        LanguageChoices.Add(new Choice<string>("", Loc.T("settings.language.system")));
        LanguageChoices.Add(new Choice<string>("de", "Deutsch"));
        LanguageChoices.Add(new Choice<string>("en", "English"));

        AppThemeChoices.Clear();
        AppThemeChoices.Add(new Choice<AppThemeMode>(AppThemeMode.Auto, Loc.T("settings.theme.auto")));
        AppThemeChoices.Add(new Choice<AppThemeMode>(AppThemeMode.Light, Loc.T("settings.theme.light")));
        AppThemeChoices.Add(new Choice<AppThemeMode>(AppThemeMode.Dark, Loc.T("settings.theme.dark")));

        PresentationModeChoices.Clear();
        PresentationModeChoices.Add(new Choice<ColorMode>(ColorMode.Light, Loc.T("settings.theme.light")));
        PresentationModeChoices.Add(new Choice<ColorMode>(ColorMode.Dark, Loc.T("settings.theme.dark")));

        Language = LanguageChoices.FirstOrDefault(c => c.Value == lang) ?? Language;
        AppTheme = AppThemeChoices.FirstOrDefault(c => c.Value == theme) ?? AppTheme;
        PresentationMode = PresentationModeChoices.FirstOrDefault(c => c.Value == mode) ?? PresentationMode;
        _loading = false;
        OnPropertyChanged(nameof(SongCount));
        OnPropertyChanged(nameof(EffectiveUpdateSource));
    }

    public void Load()
    {
        _loading = true;
        var s = _host.Settings;
        // An unknown stored language falls back to the first entry, the system-default choice with
        // an empty value. Theme and presentation mode use First, so a stored value missing from
        // the lists throws.
        Language = LanguageChoices.FirstOrDefault(c => c.Value == s.Language) ?? LanguageChoices[0];
        AppTheme = AppThemeChoices.First(c => c.Value == s.AppTheme);
        PresentationMode = PresentationModeChoices.First(c => c.Value == s.PresentationMode);
        ReversePageKeys = s.ReversePageKeys;
        ShowNumberSplash = s.ShowNumberSplash;
        NumberSplashSeconds = s.NumberSplashSeconds;
        CheckForUpdates = s.CheckForUpdates;
        UpdateSource = s.UpdateSource;
        CrashMailAddress = s.CrashMailAddress;
        BackupFolder = LyraPaths.Display(s.BackupFolder);
        _loading = false;
        RefreshBackups();
        OnPropertyChanged(nameof(SongCount));
    }

    /// <summary>
    /// Every field is rewritten from the current properties, so one change also persists all the
    /// others. Null choices fall back to system language, Auto theme and Dark presentation. Splash
    /// seconds are clamped to 0.5–10, so 12 is saved as 10 while the property still shows 12. Text
    /// fields are trimmed.
    /// </summary>
    private void Save()
    {
        if (_loading) return;
        _host.UpdateSettings(s => s with
        {
            Language = Language?.Value ?? "",
            AppTheme = AppTheme?.Value ?? AppThemeMode.Auto,
            PresentationMode = PresentationMode?.Value ?? ColorMode.Dark,
            ReversePageKeys = ReversePageKeys,
            ShowNumberSplash = ShowNumberSplash,
            NumberSplashSeconds = Math.Clamp(NumberSplashSeconds, 0.5, 10),
            CheckForUpdates = CheckForUpdates,
            UpdateSource = UpdateSource.Trim(),
            CrashMailAddress = CrashMailAddress.Trim(),
            BackupFolder = BackupFolder.Trim()
        });
        OnPropertyChanged(nameof(EffectiveUpdateSource));
    }

    /// <summary>
    /// Saves before switching, since SetLanguage raises LanguageChanged and that rebuilds the lists
    /// under the loading flag.
    /// </summary>
    partial void OnLanguageChanged(Choice<string>? value)
    {
        if (_loading || value is null) return;
        Save();
        Loc.Instance.SetLanguage(value.Value);
    }

    partial void OnAppThemeChanged(Choice<AppThemeMode>? value)
    {
        if (_loading || value is null) return;
        Save();
        ThemeSwitcher.Apply(value.Value);
    }

    /// <summary>
    /// These hooks rely on the flag check inside Save to stay silent during Load.
    /// </summary>
    partial void OnPresentationModeChanged(Choice<ColorMode>? value) => Save();
    partial void OnReversePageKeysChanged(bool value) => Save();
    partial void OnShowNumberSplashChanged(bool value) => Save();
    partial void OnNumberSplashSecondsChanged(double value) => Save();
    partial void OnCheckForUpdatesChanged(bool value) => Save();
    partial void OnUpdateSourceChanged(string value) => Save();
    partial void OnCrashMailAddressChanged(string value) => Save();
    /// <summary>
    /// Also runs during Load, where Save is skipped but the folder flag and the backup list still
    /// refresh.
    /// </summary>
    partial void OnBackupFolderChanged(string value)
    {
        Save();
        OnPropertyChanged(nameof(HasBackupFolder));
        RefreshBackups();
    }

    [RelayCommand]
    private void RefreshBackups()
    {
        Backups.Clear();
        if (BackupFolder.Length == 0) return;
        foreach (var b in BackupService.List(BackupFolder)) Backups.Add(new BackupEntry(b));
        SelectedBackup = Backups.FirstOrDefault();
    }

    [RelayCommand]
    private void BackupNow()
    {
        if (BackupFolder.Length == 0) return;
        try
        {
            var path = BackupService.Create(_host.Store.Folder, BackupFolder, _host.Version, "manual");
            ActionTrail.Add("Settings: backup");
            RefreshBackups();
            _toast(Loc.F("settings.backup.done", Path.GetFileName(path)), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _toast(Loc.F("settings.backup.error", ex.Message), null);
        }
    }

    /// <summary>
    /// The presentation is cleared before the store folder is restored. Afterwards the host reloads
    /// and Load re-reads every property from the restored settings. Only BackupException and
    /// DataTooNewException are reported; other errors propagate.
    /// </summary>
    public void Restore(string zipPath)
    {
        try
        {
            ActionTrail.Add("Settings: restore");
            _host.Presentation.Clear();
            BackupService.Restore(zipPath, _host.Store.Folder, _host.Version);
            _host.Reload();
            Load();
            _toast(Loc.T("settings.restore.done"), null);
        }
        catch (BackupException ex)
        {
            _toast(Loc.F("settings.restore.error", ex.Message), null);
        }
        catch (DataTooNewException ex)
        {
            _toast(Loc.F("settings.restore.error", ex.Message), null);
        }
    }

    /// <summary>
    /// Reloads the host so the store reads from the new folder. Load is not called, so the other
    /// properties keep their current values. A folder that cannot be used is reported and the
    /// setting goes back to the folder in use.
    /// </summary>
    public void SetDataFolder(string folder)
    {
        var old = _host.Settings.DataFolder;
        _host.UpdateSettings(s => s with { DataFolder = folder });
        try { _host.Reload(); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or DataTooNewException)
        {
            _host.UpdateSettings(s => s with { DataFolder = old });
            _toast(Loc.F("settings.changeFolder.error", ex.Message), null);
            return;
        }
        OnPropertyChanged(nameof(DataFolder));
        OnPropertyChanged(nameof(SongCount));
    }
}
