namespace Lyra.Core.Legacy;

/// <summary>
/// Bericht des Imports: was uebernommen, repariert, gekappt oder verworfen wurde.
/// </summary>
public sealed class ImportReport
{
  /// <summary>Aufgenommene Lieder.</summary>
  public int Songs { get; set; }

  /// <summary>Sprungmarken in den aufgenommenen Liedtexten.</summary>
  public int Anchors { get; set; }

  /// <summary>Aufgenommene Themes.</summary>
  public int Themes { get; set; }

  /// <summary>Uebernommene Listen.</summary>
  public int Lists { get; set; }

  /// <summary>Uebernommene Listeneintraege.</summary>
  public int ListEntries { get; set; }

  /// <summary>Uebernommene Uebersetzungen.</summary>
  public int Translations { get; set; }

  /// <summary>Texte, deren Tags nicht ausgeglichen waren.</summary>
  public int RepairedTexts { get; set; }

  /// <summary>Texte, die am Ende gekuerzt wurden (Leerzeilen, Leerzeichen am Zeilenende).</summary>
  public int TrimmedTexts { get; set; }

  /// <summary>Lieder mit alten Elementen, die nicht uebernommen wurden.</summary>
  public int IgnoredOldElements { get; set; }

  /// <summary>Alle Warnungen des Imports.</summary>
  public List<string> Warnings { get; } = new();
}
