/*
 * Checks SettingsViewModel on a fresh host, with toast messages collected through the callback it
 * is given. Changes are saved and applied, a refused data folder keeps the old one, and backups
 * need a chosen folder. A fatal error leaves one report that can be zipped with the data.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using Lyra.App.Services;
using Lyra.App.ViewModels;
using Lyra.Core.Diagnostics;
using Lyra.Core.Model;
using Lyra.Core.Settings;

namespace Lyra.Tests.App;

public class SettingsTests
{
    private static (AppHost Host, SettingsViewModel Vm, List<string> Toasts) Start()
    {
        var host = AppTestHost.Start();
        var toasts = new List<string>();
        return (host, new SettingsViewModel(host, (message, _) => toasts.Add(message)), toasts);
    }

    [AvaloniaFact]
    public void Changed_settings_are_saved_and_take_effect()
    {
        var (host, vm, _) = Start();
        var language = Loc.Instance.Language;
        vm.Language = vm.LanguageChoices.First(c => c.Value == "en");
        vm.AppTheme = vm.AppThemeChoices.First(c => c.Value == AppThemeMode.Light);
        vm.PresentationMode = vm.PresentationModeChoices.First(c => c.Value == ColorMode.Light);
        (vm.ReversePageKeys, vm.ShowNumberSplash, vm.NumberSplashSeconds) = (true, true, 12);
        (vm.CheckForUpdates, vm.UpdateSource, vm.CrashMailAddress) = (false, "http://127.0.0.1:5077", " a@b.ch ");
        var s = host.Settings;
        // NumberSplashSeconds set to 12 is saved as 10, and the mail address is saved without its
        // surrounding spaces.
        Assert.Equal(("en", AppThemeMode.Light, ColorMode.Light, true, true, 10d, false, "a@b.ch"),
            (s.Language, s.AppTheme, s.PresentationMode, s.ReversePageKeys, s.ShowNumberSplash, s.NumberSplashSeconds,
             s.CheckForUpdates, s.CrashMailAddress));
        // Language and presentation mode apply at once, and the typed update source is the one in
        // effect.
        Assert.Equal(("en", ColorMode.Light, "http://127.0.0.1:5077"),
            (Loc.Instance.Language, host.Presentation.Mode, vm.EffectiveUpdateSource));
        // Loc is shared, so the language found at the start is put back.
        Loc.Instance.SetLanguage(language);
    }

    [AvaloniaFact]
    public void A_refused_data_folder_is_reported_and_not_kept_and_a_usable_one_is_loaded()
    {
        var (host, vm, toasts) = Start();
        var (old, bad, fresh) = (host.Settings.DataFolder, Directory.CreateTempSubdirectory().FullName,
            Directory.CreateTempSubdirectory().FullName);
        // A folder that holds only a songs.json is refused: one toast names lyra.json, and both
        // the settings and the store stay on the old folder.
        File.WriteAllText(Path.Combine(bad, "songs.json"), "{}");
        vm.SetDataFolder(bad);
        Assert.Equal((old, old), (host.Settings.DataFolder, host.Store.Folder.Root));
        Assert.Contains("lyra.json", Assert.Single(toasts));
        vm.SetDataFolder(fresh);
        Assert.Equal((fresh, fresh), (host.Settings.DataFolder, host.Store.Folder.Root));
    }

    [AvaloniaFact]
    public void Backups_are_made_only_into_a_chosen_folder_and_restore_the_data_folder()
    {
        var (host, vm, _) = Start();
        var song = host.Store.Songs[0];
        vm.BackupFolder = "";
        // With no backup folder set, the backup writes nothing.
        vm.BackupNowCommand.Execute(null);
        Assert.Empty(vm.Backups);

        vm.BackupFolder = Directory.CreateTempSubdirectory().FullName;
        vm.BackupNowCommand.Execute(null);
        host.Store.DeleteSong(song.Id);
        // Restoring the one backup brings back the song deleted after it was made.
        vm.Restore(Assert.Single(vm.Backups).Info.FilePath);
        Assert.NotNull(host.Store.FindSong(song.Id));
    }

    [AvaloniaFact]
    public void A_fatal_error_leaves_one_report_for_the_next_start_and_the_data_can_be_added()
    {
        AppTestHost.Start();
        // Logging stays silent when its folder cannot be made or today's file cannot be written.
        Log.Initialize("/sys/lyra-logs");
        var logs = Directory.CreateTempSubdirectory().FullName;
        // A directory named like today's log file keeps that file from being written.
        Directory.CreateDirectory(Path.Combine(logs, $"lyra-{DateTime.Now:yyyy-MM-dd}.log"));
        Log.Initialize(logs);
        CrashHandler.WriteFatal(new InvalidOperationException("boom"), "test");
        var report = CrashHandler.TakePending();
        // The report is handed over once, and the next call returns null.
        Assert.Null(CrashHandler.TakePending());
        // The zip holds the data folder's songs.json and a report text with the error message.
        using var zip = ZipFile.OpenRead(CrashHandler.AddData(report!)!);
        Assert.Contains("data/songs.json", zip.Entries.Select(e => e.FullName));
        Assert.Contains("boom", new StreamReader(zip.GetEntry("report.txt")!.Open()).ReadToEnd());
    }
}
