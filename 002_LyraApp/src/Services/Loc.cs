/*
 * Holds the German and English UI texts, read once from embedded JSON resources, and switches
 * between them. The indexer looks in the current language, then in English, and otherwise returns
 * the key itself. SetLanguage swaps the current table and raises change events so that bindings
 * and listeners redraw.
 */
namespace Lyra.App.Services;

using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

/// <summary>
/// The UI language. The texts are in the JSON files of <c>Lang/</c>; <see cref="Loc"/> resolves
/// them and tells the application that the language has changed, so that the UI is redrawn.
/// </summary>
public sealed class Loc : System.ComponentModel.INotifyPropertyChanged
{
    public static readonly string[] Languages = ["de", "en"];

    public static Loc Instance { get; } = new();

    private readonly Dictionary<string, Dictionary<string, string>> _all = new();
    private Dictionary<string, string> _current;

    /// <summary>
    /// Both languages load up front, so a missing resource throws on first use of Instance. German
    /// is the starting language.
    /// </summary>
    private Loc()
    {
        foreach (var lang in Languages)
            _all[lang] = Read(lang);
        _current = _all["de"];
        Language = "de";
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public event System.EventHandler? LanguageChanged;

    public string Language { get; private set; }

    public CultureInfo Culture => CultureInfo.GetCultureInfo(Language == "de" ? "de-CH" : "en-GB");

    /// <summary>
    /// For example, a key missing in German but present in English shows the English text, and a
    /// key found in neither comes back unchanged.
    /// </summary>
    public string this[string key] =>
        _current.TryGetValue(key, out var value) ? value : _all["en"].GetValueOrDefault(key, key);

    public void SetLanguage(string language)
    {
        // An empty value follows the system UI language. Any other value not equal to de becomes
        // en, so fr gives en.
        var normalized = string.IsNullOrWhiteSpace(language)
            ? (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en")
            : (language == "de" ? "de" : "en");

        Language = normalized;
        _current = _all[normalized];
        // Item[] is the name bindings use for the indexer, so every bound text is read again.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Language)));
        LanguageChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public static string T(string key) => Instance[key];

    /// <summary>
    /// Formats with de-CH or en-GB, so numbers and dates in the arguments follow the current
    /// language.
    /// </summary>
    public static string F(string key, params object[] args) =>
        string.Format(Instance.Culture, Instance[key], args);

    /// <summary>
    /// Only de and en exist; any other value throws KeyNotFoundException.
    /// </summary>
    public System.Collections.Generic.IReadOnlyCollection<string> Keys(string language) => _all[language].Keys;

    private static Dictionary<string, string> Read(string lang)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"Lyra.Lang.{lang}.json")
            ?? throw new System.InvalidOperationException($"Missing language file {lang}.json.");
        // A JSON null document gives an empty table, so every lookup in that language falls back.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }
}
