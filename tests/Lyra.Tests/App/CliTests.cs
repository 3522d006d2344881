/*
 * Runs the import-legacy command in process with console output captured and checks it against a
 * fresh host. A dry run reports counts and changes nothing, --merge adds the legacy songs to the
 * samples, and a plain import replaces all songs. A folder without lyrasongs.xml exits with 2 and
 * prints the usage.
 */
using Avalonia.Headless.XUnit;
using Lyra.App.Services;

namespace Lyra.Tests.App;

public class CliTests
{
    /// <summary>
    /// Output and error share one writer, and the finally block restores both console writers even
    /// if Cli.Run throws, so later tests keep the real console.
    /// </summary>
    private static int Run(out string output, params string[] args)
    {
        var (writer, before, beforeError) = (new StringWriter(), Console.Out, Console.Error);
        Console.SetOut(writer);
        Console.SetError(writer);
        try { return Cli.Run(["import-legacy", .. args], "1.2.3"); }
        finally { output = writer.ToString(); Console.SetOut(before); Console.SetError(beforeError); }
    }

    [AvaloniaFact]
    public void Import_legacy_reports_in_a_dry_run_merges_and_replaces_the_songs_of_the_data_folder()
    {
        var host = AppTestHost.Start();
        var samples = host.Store.Songs.Count;
        var old = Directory.CreateTempSubdirectory("lyra-old-").FullName;
        File.WriteAllText(Path.Combine(old, "lyrasongs.xml"), """
            <Lyra><Songs><Song id="a"><Number>101</Number><Title>Alt eins</Title><Text>eins</Text></Song>
            <Song id="b"><Number>102</Number><Title>Alt zwei</Title><Text>zwei</Text></Song></Songs></Lyra>
            """);
        // Reloading before counting reads what the command wrote to the data folder.
        int Songs() { host.Reload(); return host.Store.Songs.Count; }

        Assert.Equal(0, Run(out var output, old, "--dry-run"));
        Assert.Contains("songs 2,", output);
        Assert.Equal(samples, Songs());
        Assert.Equal(0, Run(out _, "--merge", old));
        Assert.Equal(samples + 2, Songs());
        Assert.True(host.Index.Search("Alt eins", true).Count > 0);
        Assert.Equal(0, Run(out _, old));
        Assert.Equal(2, Songs());
    }

    [Fact]
    public void A_folder_without_lyrasongs_xml_prints_why_and_the_usage()
    {
        Assert.Equal(2, Run(out var output, Path.GetTempPath()));
        Assert.Contains("holds no lyrasongs.xml", output);
        Assert.Contains("Usage: Lyra import-legacy <folder>", output);
    }
}
