/*
 * Holds one theme colour as hex text that both typing and the picker write; each change refreshes
 * the derived colour, swatch and validity, and reports valid edits to the owner.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Lyra.App.Services;

namespace Lyra.App.ViewModels;

/// <summary>
/// One colour of the theme being edited. The hex code is the truth; the pipette and the preview
/// both work on it.
/// </summary>
public sealed partial class ColorField : ObservableObject
{
    readonly Action? _changed;

    public ColorField(string key, string value, Action? changed)
    {
        Key = key;
        _changed = changed;
        // Assigned after the callback, so a valid starting value already invokes it here.
        Hex = value;
    }

    public string Key { get; }

    public string Label => Loc.T("themes.color." + Key);

    [ObservableProperty] string _hex = "";

    /// <summary>
    /// Accepts only #RRGGBB: "#FFF" parses but has four characters, and colour names parse but lack
    /// the '#'.
    /// </summary>
    public bool IsValid => Color.TryParse(Hex, out _) && Hex.StartsWith('#') && Hex.Length == 7;

    /// <summary>
    /// The colour, or black if the text does not parse.
    /// </summary>
    public Color Value => Color.TryParse(Hex, out Color color) ? color : Colors.Black;

    /// <summary>
    /// Unparsable text shows as transparent here, while Value falls back to black.
    /// </summary>
    public IBrush Swatch => Color.TryParse(Hex, out Color color) ? new SolidColorBrush(color) : Brushes.Transparent;

    /// <summary>
    /// Replaces the text with what the colour picker chose.
    /// </summary>
    public void Pick(Color color) => Hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Invalid text typed along the way, such as "#12", never reaches the owner.
    /// </summary>
    partial void OnHexChanged(string value)
    {
        OnPropertyChanged(nameof(Swatch));
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(IsValid));
        if (_changed is not null && IsValid)
            _changed();
    }
}
