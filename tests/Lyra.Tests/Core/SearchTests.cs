/*
 * Builds one SongIndex over three songs and checks how Search ranks hits by number, words, phrases
 * and tags, and how Tags counts tag use.
 */
using Lyra.Core.Model;
using Lyra.Core.Search;

namespace Lyra.Tests.Core;

public class SearchTests
{
    private static readonly SongIndex Index = new([
        Song.Create(12, "Großer Gott, wir loben dich", "Großer Gott, wir loben dich\nHerr, wir preisen deine Stärke")
            with { Tags = ["lob", "morgen"] },
        Song.Create(120, "Mädchen", "Ein Lied\n<aside>Gott</aside>"),
        Song.Create(3, "Gottes Liebe", "Text"),
    ]);

    private static IEnumerable<int> Numbers(string query, bool titleOnly = false) =>
        Index.Search(query, titleOnly).Select(h => h.Song.Number);

    [Fact]
    public void Finds_by_number_words_phrases_and_tags()
    {
        // Leading zeros are ignored, so "012" finds 12 exactly and 120 by prefix.
        Assert.Equal([12, 120], Numbers("012"));
        Assert.Equal([HitKind.ExactNumber, HitKind.NumberPrefix], Index.Search("12").Select(h => h.Kind));
        // Both title hits rank above song 120, which has "Gott" only inside an aside in its text.
        Assert.Equal([12, 3, 120], Numbers("gott"));
        Assert.Equal([12, 3], Numbers("gott", titleOnly: true));
        // "ae" in the query matches "ä" in the title.
        Assert.Equal([120], Numbers("maedchen"));
        // "starke" matches "Stärke", and the snippet is the text line that matched.
        Assert.Equal("Herr, wir preisen deine Stärke", Assert.Single(Index.Search("starke")).Snippet);
        Assert.Equal([12], Numbers("\"wir loben\""));
        // "#mor" matches the tag prefix of "morgen". Every term must match, so "zebra" empties the
        // result.
        Assert.Equal([12], Numbers("#mor gott"));
        Assert.Empty(Numbers("gott zebra"));
        Assert.Equal([("lob", 1), ("morgen", 1)], Index.Tags);
    }
}
