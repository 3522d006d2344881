/*
 * Builds one search entry per song when constructed and answers queries against that list; nothing
 * is updated afterwards. The constructor runs Build on every song and keeps the entries ordered by
 * song number. Search parses the query, calls Find, and filters the result by tags afterwards.
 * Find first collects exact song numbers, then either number prefixes or scored text hits,
 * tracking song ids so that no song appears twice. Score and SnippetOf both rely on the parallel
 * LineTokens and Lines arrays that Build fills together.
 */
using Lyra.Core.Markup;
using Lyra.Core.Model;

namespace Lyra.Core.Search;

/// <summary>
/// Aus den gelesenen Liedern gebauter Suchindex. Persistiert wird nichts: Das
/// Index wird beim Start aus den Liedtexten gebaut – bei ein paar tausend Liedern
/// ist das in Millisekunden erledigt.
/// </summary>
public sealed class SongIndex
{
    // Wichtigkeit der Felder: Treffer im Titel zählen mehr als ein Treffer
    // im Liedtext, der Nebentext am wenigsten.
    private const double TitleWeight = 5;
    private const double FirstLineWeight = 3;
    private const double TextWeight = 2;
    private const double AsideWeight = 1;

    /// <summary>
    /// Kept sorted by song number: All returns songs in this order, and number-prefix hits come out
    /// in ascending number order because Find walks this list.
    /// </summary>
    private readonly List<Entry> _entries;

    public SongIndex(IEnumerable<Song> songs)
    {
        _entries = songs.Select(Build).OrderBy(e => e.Song.Number).ToList();
    }

    /// <summary>Anzahl der an den Index übergebenen Lieder.</summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Turns one song into search fields: title and first line are tokenized directly, and the
    /// remaining runs are split into Text or Aside by style. Blank lines are skipped for both
    /// per-line lists, so LineTokens[i] always belongs to Lines[i].
    /// </summary>
    private static Entry Build(Song song)
    {
        var document = SongDocument.Parse(song.Text);
        var text = new List<string>();
        var aside = new List<string>();
        var tokensByLine = new List<string[]>();
        var lines = new List<string>();

        foreach (var line in document.Lines)
        {
            if (line.IsBlank)
            {
                continue;
            }

            var lineTokens = new List<string>();
            // Anchor runs contribute no words. Every other run's tokens go to the current line and
            // also to either Aside or Text, depending on its style.
            foreach (var run in line.Runs.Where(r => !r.IsAnchor))
            {
                var tokens = TextNormalizer.Tokens(run.Text);
                (run.Style.HasFlag(RunStyle.Aside) ? aside : text).AddRange(tokens);
                lineTokens.AddRange(tokens);
            }

            tokensByLine.Add([.. lineTokens]);
            lines.Add(line.PlainText.Trim());
        }

        // Text and Aside are de-duplicated because FieldScore only asks whether a token occurs.
        // LineTokens keep word order and repeats, which phrase matching needs.
        return new Entry(
            song,
            [.. TextNormalizer.Tokens(song.Title)],
            [.. TextNormalizer.Tokens(document.FirstLine)],
            [.. text.Distinct()],
            [.. aside.Distinct()],
            [.. tokensByLine],
            [.. lines]);
    }

    /// <summary>
    /// Alle im Index befindlichen Lieder, nach Liednummer geordnet.
    /// </summary>
    public IReadOnlyList<Song> All => [.. _entries.Select(e => e.Song)];

    /// <summary>
    /// Alle im Index vorkommenden Etiketten mit der Anzahl ihrer Vorkommen,
    /// nach Etikett sortiert (Ordinal).
    /// </summary>
    public IReadOnlyList<(string Tag, int Count)> Tags =>
        [.. _entries.SelectMany(e => e.Song.Tags)
            .GroupBy(t => t)
            .Select(g => (Tag: g.Key, Count: g.Count()))
            .OrderBy(t => t.Tag, StringComparer.Ordinal)];

    /// <param name="titleOnly">
    /// Nur im Titel suchen: erste Zeile, Liedtext und Nebentext bleiben dann außen vor.
    /// </param>
    public IReadOnlyList<SearchHit> Search(string? query, bool titleOnly = false, int limit = 500)
    {
        var parsed = SearchQuery.Parse(query);
        var all = Find(parsed, titleOnly, parsed.Tags.Count == 0 ? limit : int.MaxValue);

        // Etiketten werden pro Treffer geprüft: gefiltert wird das Ergebnis der
        // Textsuche. Damit dabei keine Treffer verloren gehen, läuft die Suche dann
        // ohne Limit, und das Limit greift erst nach dem Filter.
        return parsed.Tags.Count == 0 ? all : [.. all.Where(h => HasTags(h.Song, parsed.Tags)).Take(limit)];
    }

    /// <summary>
    /// Every query tag must be an ordinal, case-sensitive prefix of at least one song tag. For
    /// example, "Adv" accepts a song tagged "Advent" but not one tagged "advent".
    /// </summary>
    private static bool HasTags(Song song, IReadOnlyList<string> tags) =>
        tags.All(t => song.Tags.Any(s => s.StartsWith(t, StringComparison.Ordinal)));

    private List<SearchHit> Find(SearchQuery parsed, bool titleOnly, int limit)
    {
        // A query with no numbers, words or phrases (for example only tags) lists every song with
        // score 0, in index order, with its first line as the snippet.
        if (parsed.Numbers.Count == 0 && parsed.Words.Count == 0 && parsed.Phrases.Count == 0)
        {
            return [.. _entries.Select(e => new SearchHit(e.Song, HitKind.Text, 0, FirstLineOf(e)))];
        }

        var results = new List<SearchHit>();
        // Ids of songs already in results. Later passes skip them, and a number given twice in the
        // query still adds its song only once.
        var found = new HashSet<Guid>();

        // Zahlen haben Vorrang: sie wollen genau diese Liednummer.
        foreach (var number in parsed.Numbers)
        {
            var matches = _entries.Where(e => e.Song.Number == number);
            foreach (var entry in matches)
            {
                if (found.Add(entry.Song.Id))
                {
                    // double.MaxValue keeps exact-number hits above any text score. They are added
                    // first and never re-sorted.
                    results.Add(new SearchHit(entry.Song, HitKind.ExactNumber, double.MaxValue, FirstLineOf(entry)));
                }
            }
        }

        // Ohne Wörter und Phrasen gilt eine Zahl auch als Anfang einer Liednummer.
        if (parsed.Words.Count == 0 && parsed.Phrases.Count == 0)
        {
            foreach (var digits in parsed.NumberTexts)
            {
                // Matches on the decimal text of the song number: "12" matches 12, 120 and 123.
                // Song 12 was already taken as an exact hit and is skipped through found.
                var matches = _entries.Where(e => e.Song.Number.ToString().StartsWith(digits, StringComparison.Ordinal));
                foreach (var entry in matches)
                {
                    if (found.Add(entry.Song.Id))
                    {
                        // 1,000,000,000 minus the number ranks smaller numbers higher: 120 scores
                        // 999,999,880 and 123 scores 999,999,877.
                        results.Add(new SearchHit(entry.Song, HitKind.NumberPrefix, 1_000_000_000 - entry.Song.Number, FirstLineOf(entry)));
                    }
                }
            }

            return [.. results.Take(limit)];
        }

        var textHits = new List<SearchHit>();
        foreach (var entry in _entries)
        {
            // Songs already found by number are not scored again, so they keep their place at the
            // front.
            if (found.Contains(entry.Song.Id))
            {
                continue;
            }

            var score = Score(entry, parsed, titleOnly);
            if (score > 0)
            {
                textHits.Add(new SearchHit(entry.Song, HitKind.Text, score, SnippetOf(entry, parsed)));
            }
        }

        // Only the text hits are sorted, by highest score first and then by song number. Number
        // hits stay in front, in the order they were added.
        results.AddRange(textHits.OrderByDescending(h => h.Score).ThenBy(h => h.Song.Number));
        return [.. results.Take(limit)];
    }

    /// <summary>
    /// Sums the scores of all words and phrases, but any word or phrase that matches nowhere makes
    /// the whole score 0, so every term must match. Each word counts only its best field. For
    /// example, "lob" against title token "lobet" (prefix, 5) and text token "lob" (exact, 2 × 1.5
    /// = 3) scores 5.
    /// </summary>
    private static double Score(Entry e, SearchQuery q, bool titleOnly)
    {
        var score = 0d;

        foreach (var word in q.Words)
        {
            var best = 0d;
            best = Math.Max(best, FieldScore(e.Title, word, TitleWeight));
            if (!titleOnly)
            {
                best = Math.Max(best, FieldScore(e.FirstLine, word, FirstLineWeight));
                best = Math.Max(best, FieldScore(e.Text, word, TextWeight));
                best = Math.Max(best, FieldScore(e.Aside, word, AsideWeight));
            }

            if (best == 0)
            {
                return 0;
            }

            score += best;
        }

        foreach (var phrase in q.Phrases)
        {
            var phraseScore = 0d;
            // A phrase scores its field weight times its word count: a three-word phrase in the
            // title gives 15, and found only in a lyric line it gives 6. Lyric phrases are matched
            // one line at a time, so they cannot span a line break. Aside words take part here as
            // well, since they are also in LineTokens.
            if (ContainsPhrase(e.Title, phrase))
            {
                phraseScore = TitleWeight * phrase.Count;
            }
            else if (!titleOnly && e.LineTokens.Any(l => ContainsPhrase(l, phrase)))
            {
                phraseScore = TextWeight * phrase.Count;
            }

            if (phraseScore == 0)
            {
                return 0;
            }

            score += phraseScore;
        }

        // Beginnt der Titel mit dem ersten Suchwort: leichter Zuschlag.
        if (q.Words.Count > 0 && e.Title.Length > 0 && e.Title[0].StartsWith(q.Words[0], StringComparison.Ordinal))
        {
            score += 2;
        }

        return score;
    }

    /// <summary>
    /// Returns weight × 1.5 as soon as a token equals the word; otherwise weight if some token
    /// starts with it, else 0. With weight 5, "gott" against ["gottes", "gott"] gives 7.5.
    /// </summary>
    private static double FieldScore(string[] tokens, string word, double weight)
    {
        var best = 0d;
        foreach (var token in tokens)
        {
            if (token == word)
            {
                return weight * 1.5; // exakter Treffer schlägt Teilwort
            }

            if (token.StartsWith(word, StringComparison.Ordinal))
            {
                best = weight;
            }
        }

        return best;
    }

    private static bool ContainsPhrase(string[] tokens, IReadOnlyList<string> phrase)
    {
        // Slides a window the length of the phrase over the tokens. Every word must match exactly
        // except the last, which may be a prefix, so "grosser got" matches "grosser gott".
        for (var start = 0; start + phrase.Count <= tokens.Length; start++)
        {
            var matches = true;
            for (var i = 0; i < phrase.Count && matches; i++)
            {
                matches = i == phrase.Count - 1
                    ? tokens[start + i].StartsWith(phrase[i], StringComparison.Ordinal)
                    : tokens[start + i] == phrase[i];
            }

            if (matches)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first non-blank line containing a phrase or a token that starts with any query
    /// word; otherwise it falls back to the first line. A song found only through its title
    /// therefore shows its first line.
    /// </summary>
    private static string SnippetOf(Entry e, SearchQuery q)
    {
        for (var i = 0; i < e.LineTokens.Length; i++)
        {
            var tokens = e.LineTokens[i];
            if (q.Phrases.Any(p => ContainsPhrase(tokens, p))
                || q.Words.Any(w => tokens.Any(t => t.StartsWith(w, StringComparison.Ordinal))))
            {
                return e.Lines[i];
            }
        }

        return FirstLineOf(e);
    }

    /// <summary>
    /// Empty string when the song has no non-blank lines.
    /// </summary>
    private static string FirstLineOf(Entry e) => e.Lines.Length > 0 ? e.Lines[0] : "";

    private sealed record Entry(
        Song Song,
        string[] Title,
        string[] FirstLine,
        string[] Text,
        string[] Aside,
        string[][] LineTokens,
        string[] Lines);
}
