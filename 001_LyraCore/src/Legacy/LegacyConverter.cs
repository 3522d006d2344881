/*
 * Converts legacy backup data into seed data in three passes: styles become themes, then songs are
 * validated, normalized and extended with their translations, then lists are rebuilt from the
 * songs that were kept. Each pass fills a case-insensitive map from legacy ids to new Guids, and a
 * later pass reads that map, so the passes must run in this order. Every skipped, trimmed or
 * repaired item is counted or described in one shared report.
 */
using Lyra.Core.Model;
using Lyra.Core.Storage;

namespace Lyra.Core.Legacy;

/// <summary>
/// Ueberfuehrt gelesene Altdaten (<see cref="LegacyData"/>) in <see cref="SeedData"/>: Lieder, Themes und
/// Listen, mit einem <see cref="ImportReport"/>.
/// </summary>
public static class LegacyConverter
{
  /// <summary>
  /// Umrechnungsfaktor der alten Schriftgroesse auf Referenzpixel.
  /// </summary>
  public const double PointsToReferencePixels = 1.875;

  /// <summary>
  /// The now parameter fixes the Created and Modified times of every song and the fallback list
  /// date; without it, the current UTC time is read once for the whole import.
  /// </summary>
  public static (SeedData Data, ImportReport Report) Convert(LegacyData legacy, DateTimeOffset? now = null)
  {
    var at = now ?? DateTimeOffset.UtcNow;
    var report = new ImportReport();

    var themes = new List<Theme>();
    var themeIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
    Guid? defaultTheme = null;
    foreach (var legacyStyle in legacy.Styles)
    {
      var theme = ConvertStyle(legacyStyle);
      themes.Add(theme);
      themeIds[legacyStyle.Id] = theme.Id;
      // Only the first style flagged as default becomes the default theme.
      if (legacyStyle.IsDefault && defaultTheme is null) defaultTheme = theme.Id;
      if (!string.IsNullOrEmpty(legacyStyle.ImageUri))
        report.Warnings.Add(
            $"Theme \"{legacyStyle.Name}\": the background image {legacyStyle.ImageUri} is not imported. Add it again in the theme editor.");
    }
    report.Themes = themes.Count;

    // ToDictionary throws on duplicate translation ids, compared case-insensitively, which ends
    // the conversion.
    var translations = legacy.Translations.ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);

    var songs = new List<Song>();
    var songIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
    var numbers = new HashSet<int>();

    foreach (var legacySong in legacy.Songs)
    {
      // Integer style allows surrounding whitespace and a sign, so " 12" becomes 12. A song that
      // fails here never enters songIds, so list entries pointing at it are dropped later.
      if (!int.TryParse(legacySong.NumberText, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var number))
      {
        report.Warnings.Add(
            $"Song {legacySong.Id} \"{legacySong.Title}\": the number \"{legacySong.NumberText}\" is not valid. Song skipped.");
        continue;
      }

      // The first song with a given number is kept and any later one is skipped.
      if (!numbers.Add(number))
      {
        report.Warnings.Add(
            $"Song {legacySong.Id} \"{legacySong.Title}\": the number {number} occurs two times. Song skipped.");
        continue;
      }

      var text = ConvertText(legacySong.Text, report);

      foreach (var translationId in legacySong.TranslationIds)
      {
        if (!translations.TryGetValue(translationId, out var translation))
        {
          report.Warnings.Add($"Song {number}: the translation {translationId} does not exist.");
          continue;
        }
        // Translations are appended in TranslationIds order, each with its own anchor, and those
        // anchors are included in the count taken below.
        text = AppendTranslation(text, translation, report);
        report.Translations++;
      }

      if (legacySong.HasOldChildren) report.IgnoredOldElements++;

      Guid? themeId = null;
      if (!string.IsNullOrEmpty(legacySong.StyleId))
      {
        // A song on the default style stores no theme id and so follows DefaultThemeId; an unknown
        // style also leaves it null.
        if (themeIds.TryGetValue(legacySong.StyleId, out var themeGuid))
          themeId = themeGuid == defaultTheme ? null : themeGuid;
        else
          report.Warnings.Add(
              $"Song {number}: the style {legacySong.StyleId} does not exist. The song uses the default theme.");
      }

      var song = new Song
      {
          Id = Guid.NewGuid(),
          Number = number,
          Title = legacySong.Title,
          Text = text,
          Remark = legacySong.Remark,
          ThemeId = themeId,
          Created = at,
          Modified = at,
      };
      songs.Add(song);
      songIds[legacySong.Id] = song.Id;
      report.Anchors += Markup.SongDocument.Parse(text).Anchors.Count;
    }
    report.Songs = songs.Count;

    var lists = new List<SongList>();
    foreach (var legacyList in legacy.Lists)
    {
      var entries = new List<Guid>();
      foreach (var legacySongId in legacyList.SongIds)
      {
        if (songIds.TryGetValue(legacySongId, out var songGuid)) entries.Add(songGuid);
        else report.Warnings.Add($"List \"{legacyList.Title}\": the song {legacySongId} does not exist. Entry skipped.");
      }

      // A blank title becomes "Liste", and an unreadable date becomes the import time.
      lists.Add(new SongList
      {
          Id = Guid.NewGuid(),
          Name = string.IsNullOrWhiteSpace(legacyList.Title) ? "Liste" : legacyList.Title,
          Author = legacyList.Author,
          Created = ParseDate(legacyList.Date) ?? at,
          SongIds = entries,
      });
      report.ListEntries += entries.Count;
    }
    report.Lists = lists.Count;

    var data = new SeedData
    {
        Songs = songs.OrderBy(s => s.Number).ToList(),
        Themes = themes,
        Lists = lists,
        DefaultThemeId = defaultTheme ?? themes.FirstOrDefault()?.Id,
    };
    return (data, report);
  }

  /// <summary>
  /// Normiert den Text eines Liedes mit <see cref="Markup.MarkupWriter.Normalize"/> und entfernt leere
  /// Zeilen am Ende; <paramref name="report"/> zaehlt gekappte Texte und Texte mit unausgeglichenen Tags.
  /// </summary>
  public static string ConvertText(string legacyText, ImportReport? report = null)
  {
    // Turning CR LF and lone CR into LF lets Normalize, the trimming and the tag count all work on
    // single-character line breaks.
    var normalized = legacyText.Replace("\r\n", "\n").Replace('\r', '\n');
    var markup = Markup.MarkupWriter.Normalize(normalized);
    var text = TrimEnd(markup);
    if (report is not null)
    {
      // A text counts as trimmed when TrimEnd shortened the normalized result. Tags are counted on
      // the input before normalizing.
      if (text.Length != markup.Length) report.TrimmedTexts++;
      if (!TagsBalanced(normalized)) report.RepairedTexts++;
    }
    return text;
  }

  /// <summary>
  /// Drops trailing lines that are empty or whitespace, then trailing spaces (not tabs) on each
  /// kept line; e.g. the lines "a  ", "" and "  " become just "a", and an all-blank text becomes
  /// empty.
  /// </summary>
  private static string TrimEnd(string text)
  {
    var lines = text.Split('\n').ToList();
    while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1])) lines.RemoveAt(lines.Count - 1);
    return string.Join('\n', lines.Select(l => l.TrimEnd(' ')));
  }

  /// <summary>
  /// Compares the opening and closing counts per tag, case-insensitively; only the counts are
  /// compared, not the order.
  /// </summary>
  private static bool TagsBalanced(string text)
  {
    foreach (var tag in new[] { "refrain", "special", "b", "i" })
    {
      var open = CountOf(text, "<" + tag + ">");
      var close = CountOf(text, "</" + tag + ">");
      if (open != close) return false;
    }
    return true;
  }

  private static int CountOf(string text, string value)
  {
    // Counts non-overlapping matches by restarting the search just past each hit.
    var count = 0;
    for (var i = text.IndexOf(value, StringComparison.OrdinalIgnoreCase);
         i >= 0;
         i = text.IndexOf(value, i + value.Length, StringComparison.OrdinalIgnoreCase))
      count++;
    return count;
  }

  /// <summary>
  /// Haengt eine Uebersetzung mit einer Sprungmarke und optionalem fetten Titel an den Liedtext an.
  /// </summary>
  private static string AppendTranslation(string text, LegacyTranslation t, ImportReport report)
  {
    // Unformatierte Uebersetzungen werden als Beistellung angehaengt.
    var body = t.Unformatted
        ? "<aside>" + TrimEnd(Markup.SongDocument.Parse(t.Text).PlainText) + "</aside>"
        : ConvertText(t.Text, report);
    // A formatted translation goes through ConvertText with the same report, so its trimming and
    // tag counts add to the song totals.
    var result = new System.Text.StringBuilder(text);
    // A blank line separates the translation from the song, and the anchor is named after its
    // language.
    result.Append("\n\n<anchor name=\"").Append(TranslationLabel(t.Language)).Append("\" />");
    if (!string.IsNullOrWhiteSpace(t.Title)) result.Append("<b>").Append(t.Title).Append("</b>\n");
    result.Append(body);
    return result.ToString();
  }

  /// <summary>
  /// Maps legacy language codes case-insensitively: dt and de give de, lt gives la, hb gives he,
  /// and unknown codes get the bare label.
  /// </summary>
  private static string TranslationLabel(string language) =>
      language.ToLowerInvariant() switch
      {
          "en" => "Übersetzung (en)",
          "fr" => "Übersetzung (fr)",
          "it" => "Übersetzung (it)",
          "es" => "Übersetzung (es)",
          "dt" or "de" => "Übersetzung (de)",
          "lt" => "Übersetzung (la)",
          "hb" => "Übersetzung (he)",
          _ => "Übersetzung",
      };

  /// <summary>
  /// Accepts only yyyy/MM/dd read as local time, so the offset comes from the machine's time zone;
  /// other input gives null.
  /// </summary>
  private static DateTimeOffset? ParseDate(string value)
  {
    return DateTime.TryParseExact(value, "yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.AssumeLocal, out var t)
        ? new DateTimeOffset(t)
        : null;
  }

  /// <summary>
  /// When the background is dark, the legacy colors go into the Dark slot and the derived set into
  /// Light, so the legacy colors sit in the slot that matches their brightness.
  /// </summary>
  internal static Theme ConvertStyle(LegacyStyle s)
  {
    var text = Color(s.TextColor, "#000000");
    var background = Color(s.BackgroundColor, "#ffffff");
    var titleColor = Color(s.TitleColor, "#4682b4");
    var titleBackground = Color(s.TitleBackground, background);

    // Aside lies 35% of the way from text to background, e.g. black on white gives #595959 because
    // 255 × 0.35 = 89.25 rounds to 89.
    var lightColors = new ThemeColors
    {
        Text = text,
        Background = background,
        Aside = Mix(text, background, 0.35),
        Accent = IsDark(background) ? "#4DB8A4" : "#1F7A6C",
        TitleText = titleColor,
        TitleBackground = titleBackground,
    };
    // Starts from Inverted(), then recomputes Aside from the swapped pair and flips the accent
    // choice.
    var darkColors = lightColors.Inverted() with
    {
        Aside = Mix(background, text, 0.35),
        Accent = IsDark(background) ? "#1F7A6C" : "#4DB8A4",
    };

    var darkTheme = IsDark(background);
    // A legacy id that parses as a Guid is kept. A size of 30 scales to 56.25 and rounds to 56,
    // the same as the fallback. A missing title size uses the main size plus 2, e.g. 24 gives 26 ×
    // 1.875 = 48.75, rounded to 49.
    return new Theme
    {
        Id = Guid.TryParse(s.Id, out var guid) ? guid : Guid.NewGuid(),
        Name = string.IsNullOrWhiteSpace(s.Name) ? "Theme" : s.Name,
        FontFamily = s.Font,
        FontSize = s.FontSize > 0 ? Math.Round(s.FontSize * PointsToReferencePixels) : 56,
        TitleMode = s.TitleMode switch
        {
            "NumberAndTitle" => TitleMode.NumberAndTitle,
            "TitleOnly" => TitleMode.TitleOnly,
            _ => TitleMode.None,
        },
        TitleFontFamily = s.TitleFont,
        TitleFontSize = s.TitleFontSize > 0
            ? Math.Round(s.TitleFontSize * PointsToReferencePixels)
            : Math.Round(((s.FontSize > 0 ? s.FontSize : 30) + 2) * PointsToReferencePixels),
        RefrainStyle = RefrainStyle.Bold,
        Light = darkTheme ? darkColors : lightColors,
        Dark = darkTheme ? lightColors : darkColors,
    };
  }

  /// <summary>
  /// Liefert eine gueltige HTML-Hexfarbe (<c>#RRGGBB</c>) in Grossbuchstaben, sonst den Ersatzwert.
  /// </summary>
  private static string Color(string value, string fallback)
  {
    // Accepts only # followed by exactly six hex digits after trimming, e.g. " #a0b1c2 " gives
    // "#A0B1C2"; three-digit forms get the fallback.
    var text = value.Trim();
    if (text.StartsWith('#') && text.Length == 7 && text[1..].All(Uri.IsHexDigit))
      return text.ToUpperInvariant();
    return fallback.ToUpperInvariant();
  }

  private static (int r, int g, int b) Rgb(string hex) => (
      System.Convert.ToInt32(hex.Substring(1, 2), 16),
      System.Convert.ToInt32(hex.Substring(3, 2), 16),
      System.Convert.ToInt32(hex.Substring(5, 2), 16));

  internal static bool IsDark(string hex)
  {
    var (r, g, b) = Rgb(hex);
    // Weights the channels with Rec. 709 luminance coefficients, so white (255) is light and black
    // (0) is dark.
    return 0.2126 * r + 0.7152 * g + 0.0722 * b < 128;
  }

  private static string Mix(string a, string b, double amount)
  {
    var (ar, ag, ab) = Rgb(a);
    var (br, bg, bb) = Rgb(b);
    // Moves each channel the given fraction from a toward b, rounds it and writes it as two
    // uppercase hex digits.
    static int MixChannel(int x, int y, double amount) => (int)Math.Round(x + (y - x) * amount);
    return $"#{MixChannel(ar, br, amount):X2}{MixChannel(ag, bg, amount):X2}{MixChannel(ab, bb, amount):X2}";
  }
}
