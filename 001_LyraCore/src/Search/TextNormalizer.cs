/*
 * Cuts text into words made of letters and digits, then folds each word through Normalize so
 * spelling variants compare equal. SongIndex tokenizes titles and lyric runs with the same method.
 */
using System.Globalization;
using System.Text;

namespace Lyra.Core.Search;

public static class TextNormalizer
{
    /// <summary>Zerlegt Text in normalisierte Wörter (für Suche und Drucksatz).</summary>
    public static IReadOnlyList<string> Tokens(string? text)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return tokens;
        }

        var current = new StringBuilder();
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch))
            {
                current.Append(ch);
            }
            else if (current.Length > 0 && ch is not '\'' and not '\u2019')
            {
                tokens.Add(Normalize(current.ToString()));
                current.Clear();
            }
        }

        // Flushes a word that runs to the end of the text.
        if (current.Length > 0)
        {
            tokens.Add(Normalize(current.ToString()));
        }

        return tokens;
    }

    /// <summary>
    /// Kleinschreiben, ß zu ss, Akzente entfernen und ae/oe/ue zu a/o/u
    /// zusammenziehen: „Mädchen“ und „Maedchen“ treffen sich.
    /// </summary>
    public static string Normalize(string word)
    {
        // FormD splits "ä" into "a" plus a combining mark, and the loop below drops that mark.
        var decomposed = word.ToLowerInvariant().Replace("ß", "ss").Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(ch);
            }
        }

        // Runs after the accents are removed, so "Mädchen" and "Maedchen" both end as "madchen".
        return builder.ToString().Replace("ae", "a").Replace("oe", "o").Replace("ue", "u");
    }
}
