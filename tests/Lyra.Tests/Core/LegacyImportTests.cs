/*
 * Tests LegacyImport.Run, which reads a legacy folder of XML files into a LyraStore and returns a
 * report of counts and warnings. Replace swaps the store's contents, Merge adds to them and skips
 * songs whose numbers are taken, and a dry run only fills the report. Songs, styles, translations
 * and lists refer to each other by legacy ids, so list entries whose song was skipped or is
 * missing are dropped.
 */
using System.Text;
using Lyra.Core.Legacy;
using Lyra.Core.Model;
using Lyra.Core.Storage;

namespace Lyra.Tests.Core;

public class LegacyImportTests : TempFolder
{
    private LyraStore Store() => LyraStore.Open(PathOf("data"), "1.0.0");

    /// <summary>A legacy folder: songs in Latin-1, one translation, one default style, one list.</summary>
    private string Legacy()
    {
        // Write only creates the folder and file; the XML is then rewritten in Latin-1, so "ß"
        // comes out right only if the declared encoding is honoured. Song s3 has the number "x".
        File.WriteAllText(Write("old/lyrasongs.xml", ""), """
            <?xml version="1.0" encoding="ISO-8859-1"?>
            <Lyra><Songs>
              <Song id="s1" zus="Tr. 1" style="st1" trans="t1"><Number>1</Number><Title>Großer Gott</Title><Text>Großer Gott, wir &lt;b&gt;loben&lt;/b&gt; dich

            </Text></Song>
              <Song id="s2" style="st2"><Number>2</Number><Title>Zwei</Title><Text>zwei</Text></Song>
              <Song id="s3"><Number>x</Number><Title>Bad</Title><Text /></Song>
            </Songs>
            <Translations><Translation id="t1" lang="en" unform="no"><Title>Holy God</Title><Text>Holy God</Text></Translation></Translations>
            </Lyra>
            """, Encoding.Latin1);
        // st1 is marked as the default style, while s2 points at st2, which is not defined.
        Write("old/lyrastyles.xml", """
            <Lyra><Styles><Style id="st1" name="Night" isdefault="yes">
              <Foreground><color>#FFFFFF</color><font>Arial</font><fontsize>24</fontsize></Foreground>
              <Background><color>#000000</color></Background><Title mode="TitleOnly" />
            </Style></Styles></Lyra>
            """);
        // The list names s9, which no song has, besides s1 and s2.
        Write("old/lists.xml", """
            <Lists><List><Title>Sunday</Title><Author>Ann</Author><Date>2020/01/05</Date><Songs>s1, s2, s9</Songs></List></Lists>
            """);
        return PathOf("old");
    }

    [Fact]
    public void Dry_run_reports_and_replace_imports_songs_themes_and_lists()
    {
        var store = Store();
        store.SaveSong(Song.Create(5, "Before"));

        var report = LegacyImport.Run(Legacy(), store, ImportMode.Replace, dryRun: true);
        // Two of three songs count, the one translation gives one anchor, and the list keeps two
        // of its three entries.
        Assert.Equal((2, 1, 1, 2, 1, 1), (report.Songs, report.Themes, report.Lists, report.ListEntries, report.Translations, report.Anchors));
        // Three warnings are collected even though nothing is written.
        Assert.Equal(3, report.Warnings.Count);
        // The dry run leaves the existing song in place.
        Assert.Equal("Before", Assert.Single(store.Songs).Title);

        LegacyImport.Run(Legacy(), store, ImportMode.Replace, dryRun: false);
        var songs = Store().Songs;
        Assert.Equal([1, 2], songs.Select(s => s.Number));
        // Song 1 used the default style, so it gets no ThemeId of its own, and the zus attribute
        // becomes the remark.
        Assert.Equal(("Großer Gott", "Tr. 1", null), (songs[0].Title, songs[0].Remark, songs[0].ThemeId));
        // Escaped tags become real markup, and the translation is appended after a blank line
        // behind an anchor, with its title in bold.
        Assert.Equal("Großer Gott, wir <b>loben</b> dich\n\n<anchor name=\"Übersetzung (en)\" /><b>Holy God</b>\nHoly God", songs[0].Text);
        var night = store.Themes.Single(t => t.Name == "Night");
        // The legacy font size 24 arrives as 45, and the background colour lands in the Dark
        // variant.
        Assert.Equal((night.Id, 45d, TitleMode.TitleOnly, "#000000"), (store.DefaultThemeId, night.FontSize, night.TitleMode, night.Dark.Background));
        Assert.Equal(("Sunday", "Ann"), (store.Lists.Single().Name, store.Lists.Single().Author));
        Assert.Equal(songs.Select(s => s.Id), store.Lists.Single().SongIds);
    }

    [Fact]
    public void Merge_keeps_the_store_and_skips_taken_numbers_and_a_folder_without_songs_is_refused()
    {
        var store = Store();
        store.SaveSong(Song.Create(2, "Mine"));

        var report = LegacyImport.Run(Legacy(), store, ImportMode.Merge, dryRun: false);

        Assert.Equal(1, report.Songs);
        // Song 2 clashes with the existing "Mine" and is skipped with a warning that names it.
        Assert.Contains(report.Warnings, w => w.StartsWith("Song 2 \"Zwei\""));
        Assert.Equal(["Mine", "Großer Gott"], Store().Songs.Select(s => s.Title));
        // The list keeps only the imported song 1, and the skipped s2 is not mapped onto "Mine".
        Assert.Equal([store.Songs[1].Id], store.Lists.Single().SongIds);
        // A path holding no legacy files throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => LegacyImport.Run(PathOf("none"), store, ImportMode.Merge, false));
    }
}
