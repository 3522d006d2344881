namespace Lyra.Core.Legacy;

/// <summary>
/// Gelesene Altdaten: Lieder, Uebersetzungen, Stile und Listen. Was davon uebernommen wird und wie,
/// entscheidet <see cref="LegacyConverter"/>.
/// </summary>
public sealed record LegacyData(
    IReadOnlyList<LegacySong> Songs,
    IReadOnlyList<LegacyTranslation> Translations,
    IReadOnlyList<LegacyStyle> Styles,
    IReadOnlyList<LegacyList> Lists);
