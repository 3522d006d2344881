/*
 * Builds the first-start data from an embedded songs resource. Each song's text is normalised and
 * its tags are normalised, with missing tags becoming none. Two sample lists are then made from
 * those songs.
 */
namespace Lyra.App.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Lyra.Core.Markup;
using Lyra.Core.Model;
using Lyra.Core.Storage;

/// <summary>
/// The songs the app shows on the first start so that an empty screen does not leave
/// the newcomer with nothing.
/// </summary>
public static class SampleData
{
    private sealed record SampleFile(List<SampleSong> Songs);
    private sealed record SampleSong(int Number, string Title, string Text, List<string> Tags);

    public static SeedData Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lyra.Samples.songs.json")!;
        // Property names match case-insensitively, so number and Number both fill the record.
        var file = JsonSerializer.Deserialize<SampleFile>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

        var songs = file.Songs.Select(s => Song.Create(s.Number, s.Title, MarkupWriter.Normalize(s.Text))
            with { Tags = (s.Tags ?? []).Select(SongTags.Normalize).ToList() }).ToList();

        // A song list that holds a few of them, and one that finds them again by tag, so that the
        // newcomer can see right away what a plain list and what a search list are.
        var evening = SongList.Create("Beispiel-Gottesdienst", [songs[1].Id, songs[2].Id, songs[9].Id, songs[3].Id]);
        // The plain list above takes songs at index 1, 2, 9 and 3 in that order, so the resource
        // must hold at least ten songs or Load throws.
        var english = SongList.CreateSearch("Englische Lieder", "#englisch", titleOnly: false);

        return new SeedData { Songs = songs, Lists = [evening, english] };
    }
}
