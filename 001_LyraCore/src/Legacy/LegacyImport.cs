/*
 * Records model the legacy songs, translations, styles and lists; Run reads the folder, converts
 * it into store data plus a report, then replaces or merges the store and adjusts the report.
 */
namespace Lyra.Core.Legacy;

using System.Text;
using Lyra.Core.Model;

public sealed record LegacySong(
    string Id, string NumberText, string Title, string Text, string Remark,
    string StyleId, IReadOnlyList<string> TranslationIds, bool HasOldChildren);

public sealed record LegacyTranslation(
    string Id, string Language, bool Unformatted, string Title, string Text);

public sealed record LegacyStyle(
    string Id, string Name, bool IsDefault, string TextColor, string Font, double FontSize,
    string BackgroundColor, string ImageUri, int ImageTransparency, string TitleMode,
    string TitleColor, string TitleBackground, string TitleFont, double TitleFontSize);

public sealed record LegacyList(string Title, string Author, string Date, IReadOnlyList<string> SongIds);

public static class LegacyImport
{
    /// <summary>Reads a legacy data folder, converts and optionally stores it.</summary>
    public static ImportReport Run(string legacyFolder, Core.Storage.LyraStore store,
        ImportMode mode, bool dryRun)
    {
        var (data, report) = LegacyConverter.Convert(LegacyReader.Read(legacyFolder));
        // Returns before touching the store, so the report's counts show what would be imported.
        if (dryRun || store is null) return report;
        if (mode == ImportMode.Replace) store.ReplaceAll(data);
        else
        {
            // Merge returns the songs it skipped; each gets one warning.
            var skipped = store.Merge(data);
            foreach (var s in skipped)
                report.Warnings.Add($"Song {s.Number} \"{s.Title}\": the number is in use. Song skipped.");
            // Keeps the song count equal to what was merged, e.g. 10 converted with 2 skipped
            // reports 8.
            report.Songs -= skipped.Count;
        }
        return report;
    }
}
