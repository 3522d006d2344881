/*
 * Turns raw library search text into a SearchQuery by splitting it on double quotes and sorting
 * the pieces into numbers, words, phrases and tags. Text between quote pairs becomes phrases,
 * while everything else is split on spaces, tabs, commas and semicolons and sorted token by token.
 * Words and tags are de-duplicated at the end; numbers and phrases keep duplicates and input
 * order.
 */
using Lyra.Core.Model;

namespace Lyra.Core.Search;

/// <summary>
/// One parsed search query: number tokens, words, <c>"quoted phrases"</c>
/// and <c>#tags</c>. Number texts are kept without leading zeros, so
/// <c>007</c> gives <c>7</c>.
/// </summary>
public sealed record SearchQuery(
    IReadOnlyList<int> Numbers,
    IReadOnlyList<string> NumberTexts,
    IReadOnlyList<string> Words,
    IReadOnlyList<IReadOnlyList<string>> Phrases,
    IReadOnlyList<string> Tags) {
    public bool IsEmpty => Numbers.Count == 0 && Words.Count == 0 && Phrases.Count == 0 && Tags.Count == 0;

    public static SearchQuery Parse(string query) {
        List<int> numbers = [];
        List<string> numberTexts = [];
        List<string> words = [];
        List<IReadOnlyList<string>> phrases = [];
        List<string> tags = [];

        query ??= "";
        string[] parts = query.Split('"');
        for (int i = 0; i < parts.Length; i++) {
            // Odd indices lie inside quotes: a "b c" d splits into a, b c and d, so only b c at
            // index 1 is a phrase; with an unclosed quote, the text after it also lands at an odd
            // index.
            if (i % 2 == 1) {
                // inside quotes: a phrase
                IReadOnlyList<string> phraseWords = TextNormalizer.Tokens(parts[i]);
                if (phraseWords.Count == 1) {
                    // a one-word phrase is just a word
                    words.Add(phraseWords[0]);
                } else if (phraseWords.Count > 1) {
                    phrases.Add(phraseWords);
                }
                continue;
            }
            foreach (string token in parts[i].Split(
                [' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries)) {
                if (token.StartsWith('#')) {
                    string tag = SongTags.Normalize(token);
                    if (tag is { Length: > 0 }) {
                        tags.Add(tag);
                    }
                } else if (token.All(char.IsAsciiDigit) && token.Length <= 6 && int.TryParse(token, out int number)) {
                    numbers.Add(number);
                    numberTexts.Add(token.TrimStart('0') is { Length: > 0 } text ? text : "0");
                } else {
                    words.AddRange(TextNormalizer.Tokens(token));
                }
            }
        }

        return new SearchQuery(
            numbers,
            numberTexts,
            words.Distinct().ToList(),
            phrases,
            tags.Distinct().ToList());
    }
}

/// <summary>One library hit.</summary>
public sealed record SearchHit(Song Song, HitKind Kind, double Score, string Snippet);
