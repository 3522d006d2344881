/*
 * The command-line tasks, run by Program.Main before any window opens. The one task imports a
 * legacy data folder (lyrasongs.xml, lyrastyles.xml, lists.xml) into the current data folder,
 * replacing its songs or merging them in, or only reporting what it would import (--dry-run).
 * It prints the import report and returns the exit code: 0 done, 1 failed, 2 wrong arguments.
 */
using Lyra.Core.Legacy;
using Lyra.Core.Settings;
using Lyra.Core;

namespace Lyra.App.Services;

public static class Cli
{
    private const string Usage = """
        Usage: Lyra import-legacy <folder> [--merge] [--dry-run]
          <folder>    a legacy data folder holding lyrasongs.xml (lyrastyles.xml and lists.xml optional)
          --merge     add the songs to the current data; numbers in use are skipped (default: replace)
          --dry-run   only report what would be imported
        """;

    public static bool IsCommand(string arg0) => arg0 == "import-legacy";

    public static int Run(string[] args, string version)
    {
        var options = args.Skip(1).Where(a => a.StartsWith("--", StringComparison.Ordinal)).ToList();
        var folders = args.Skip(1).Except(options).ToList();
        var unknown = options.Except(["--merge", "--dry-run"]).ToList();
        if (folders.Count != 1 || unknown.Count > 0)
            return Fail(unknown.Count > 0 ? "Unknown option: " + unknown[0] : "Give exactly one legacy folder.");
        if (!File.Exists(Path.Combine(folders[0], LegacyReader.SongsFile)))
            return Fail($"{folders[0]} holds no {LegacyReader.SongsFile}.");

        var mode = options.Contains("--merge") ? ImportMode.Merge : ImportMode.Replace;
        var dryRun = options.Contains("--dry-run");
        try
        {
            var dataFolder = AppHost.ResolveDataFolder(new SettingsStore(LyraPaths.SettingsFile).Load());
            var store = AppHost.OpenStore(dataFolder, version);
            var report = LegacyImport.Run(folders[0], store, mode, dryRun);
            Console.WriteLine($"{(dryRun ? "Dry run, nothing stored" : mode + " into " + dataFolder)}:");
            Console.WriteLine($"  songs {report.Songs}, anchors {report.Anchors}, translations {report.Translations}, " +
                              $"themes {report.Themes}, lists {report.Lists} with {report.ListEntries} entries");
            Console.WriteLine($"  repaired texts {report.RepairedTexts}, trimmed texts {report.TrimmedTexts}, " +
                              $"ignored old elements {report.IgnoredOldElements}");
            foreach (var warning in report.Warnings) Console.WriteLine("  warning: " + warning);
            return 0;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException
                                      or System.Xml.XmlException or Lyra.Core.Storage.DataTooNewException)
        {
            Console.Error.WriteLine("Import failed: " + e.Message);
            return 1;
        }
    }

    private static int Fail(string why)
    {
        Console.Error.WriteLine(why);
        Console.Error.WriteLine(Usage);
        return 2;
    }
}
