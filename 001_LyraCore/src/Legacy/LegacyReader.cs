/*
 * Loads the legacy data folder into one LegacyData value. The songs file is required and supplies
 * both songs and translations; the styles and lists files are optional. Each file goes through
 * Load, which picks the text encoding and parses the XML. Small readers then map elements and
 * attributes to records, turning absent values into empty strings and unparsable numbers into
 * zero.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Lyra.Core.Legacy;

/// <summary>
/// Reads the legacy application's data folder into plain records, and nothing
/// else: no writes, no storage layer. The file format:
/// <list type="bullet">
/// <item><c>lyrasongs.xml</c> — <c>&lt;Songs&gt;</c> of <c>&lt;Song id zus style trans&gt;</c>
/// with <c>&lt;Number&gt;&lt;Title&gt;&lt;Text&gt;</c>;
/// <c>&lt;Translations&gt;</c> of <c>&lt;Translation id lang unform&gt;</c> with <c>&lt;Title&gt;&lt;Text&gt;</c>.</item>
/// <item><c>lyrastyles.xml</c> — <c>&lt;Styles&gt;</c> of <c>&lt;Style id name isdefault&gt;</c>.</item>
/// <item><c>lists.xml</c> — <c>&lt;List&gt;</c> of <c>&lt;Title&gt;&lt;Author&gt;&lt;Date&gt;&lt;Songs&gt;</c>.</item>
/// </list>
/// </summary>
public static class LegacyReader
{
    public const string SongsFile = "lyrasongs.xml";
    public const string StylesFile = "lyrastyles.xml";
    public const string ListsFile = "lists.xml";

    public static LegacyData Read(string folder)
    {
        string songsPath = Path.Combine(folder, SongsFile);
        if (!File.Exists(songsPath))
            throw new FileNotFoundException("The folder has no lyrasongs.xml.", songsPath);
        XDocument songs = Load(songsPath);
        string stylesPath = Path.Combine(folder, StylesFile);
        string listsPath = Path.Combine(folder, ListsFile);
        // The songs document is loaded once and read twice. An absent styles or lists file gives
        // an empty list; only a missing songs file throws.
        return new LegacyData(
            ReadSongs(songs),
            ReadTranslations(songs),
            File.Exists(stylesPath) ? ReadStyles(Load(stylesPath)) : [],
            File.Exists(listsPath) ? ReadLists(Load(listsPath)) : []);
    }

    /// <summary>
    /// Decodes the file as strict UTF-8, falling back to Latin-1 for legacy 8-bit files,
    /// drops a leading byte-order mark and parses it with DTDs ignored and no resolver.
    /// </summary>
    internal static XDocument Load(string path)
    {
        byte[] raw = File.ReadAllBytes(path);
        string text;
        // Latin-1 maps every byte value to a character, so the fallback cannot fail. A file that
        // is valid UTF-8 is always read as UTF-8.
        try { text = new UTF8Encoding(false, true).GetString(raw); }   // throws on bytes outside UTF-8
        catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(raw); }   // legacy 8-bit
        // GetString does not remove a byte-order mark, so it is stripped here before parsing.
        text = text.TrimStart('\uFEFF');
        // XmlReader, not XDocument.Parse(string): legacy files declare encoding="ISO-8859-1",
        // and Parse(string) rejects any text carrying an encoding declaration outright
        // ("Cannot specify the encoding").
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = false };
        using var sr = new StringReader(text);
        using var xr = XmlReader.Create(sr, settings);
        // PreserveWhitespace keeps the line breaks and spacing inside song and translation texts,
        // which are read untrimmed.
        return XDocument.Load(xr, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Value returns the element's concatenated text, or empty when the element is absent, so
    /// chains through missing parents end in empty strings.
    /// </summary>
    private static string Value(XElement? e) => e?.Value ?? "";
    private static string Attr(XElement e, string name) => e.Attribute(name)?.Value ?? "";

    /// <summary>
    /// A missing root or Songs container gives an empty list. The trans attribute is a comma list:
    /// pieces are trimmed and empty ones dropped, so " 12, ,7 " gives 12 and 7. The last field only
    /// records whether a Background or FontColor element exists; their contents are not read.
    /// </summary>
    private static List<LegacySong> ReadSongs(XDocument doc) =>
        doc.Root?.Element("Songs")?.Elements("Song").Select(s => new LegacySong(
            Attr(s, "id"),
            Value(s.Element("Number")).Trim(),
            Value(s.Element("Title")).Trim(),
            Value(s.Element("Text")),
            Attr(s, "zus").Trim(),
            Attr(s, "style").Trim(),
            Attr(s, "trans").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            s.Element("Background") is not null || s.Element("FontColor") is not null)).ToList()
        ?? [];

    private static List<LegacyTranslation> ReadTranslations(XDocument doc)
    {
        var result = new List<LegacyTranslation>();
        foreach (var t in doc.Root?.Element("Translations")?.Elements("Translation") ?? [])
            result.Add(new LegacyTranslation(
                Attr(t, "id"), Attr(t, "lang").Trim(),
                Attr(t, "unform").Trim().Equals("yes", StringComparison.OrdinalIgnoreCase),
                Value(t.Element("Title")).Trim(), Value(t.Element("Text"))));
        return result;
    }

    private static List<LegacyStyle> ReadStyles(XDocument doc)
    {
        var result = new List<LegacyStyle>();
        foreach (var s in doc.Root?.Element("Styles")?.Elements("Style") ?? [])
        {
            var fg = s.Element("Foreground");
            var bg = s.Element("Background");
            var image = bg?.Element("image");
            var title = s.Element("Title");
            // Missing elements give empty strings and zero sizes, but a missing Title or mode
            // attribute gives the mode None. The cast truncates transparency toward zero; for
            // example, 37.9 becomes 37.
            result.Add(new LegacyStyle(
                Attr(s, "id"), Attr(s, "name"),
                Attr(s, "isdefault").Equals("yes", StringComparison.OrdinalIgnoreCase),
                Value(fg?.Element("color")).Trim(), Value(fg?.Element("font")).Trim(), Number(fg?.Element("fontsize")),
                Value(bg?.Element("color")).Trim(), Value(image?.Element("uri")).Trim(), (int)Number(image?.Element("transparency")),
                title?.Attribute("mode")?.Value ?? "None",
                Value(title?.Element("Foreground")?.Element("color")).Trim(),
                Value(title?.Element("Background")?.Element("color")).Trim(),
                Value(title?.Element("Foreground")?.Element("font")).Trim(),
                Number(title?.Element("Foreground")?.Element("fontsize"))));
        }
        return result;
    }

    private static double Number(XElement? e) =>
        double.TryParse(Value(e).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// List elements sit directly under the root, not under a container. Their Songs text is a
    /// comma list, split and trimmed like the trans attribute.
    /// </summary>
    private static List<LegacyList> ReadLists(XDocument doc) =>
        doc.Root?.Elements("List").Select(l => new LegacyList(
            Value(l.Element("Title")).Trim(), Value(l.Element("Author")).Trim(),
            Value(l.Element("Date")).Trim(),
            Value(l.Element("Songs")).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))).ToList()
        ?? [];
}
