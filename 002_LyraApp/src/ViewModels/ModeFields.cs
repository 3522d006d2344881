/*
 * Holds one colour mode's editable colours, background image and opacity. Fill loads them from a
 * ThemeColors and Read builds a new ThemeColors from them. Every edit made after loading goes
 * through Changed to the owner's callback. Until Fill has run, Read finds no fields and keeps the
 * old colours.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lyra.App.Services;
using Lyra.Core.Model;

namespace Lyra.App.ViewModels;

public sealed partial class ModeFields : ObservableObject
{
    private readonly System.Action _changed;
    /// <summary>
    /// True while Fill repopulates, so that the setters and field callbacks it triggers are not
    /// reported as user changes.
    /// </summary>
    private bool _loading;

    [ObservableProperty]
    private string _backgroundImage;

    [ObservableProperty]
    private double _imageOpacity;

    public ModeFields(ColorMode mode, System.Action changed)
    {
        _changed = changed;
        Mode = mode;
        Colors = [];
        _backgroundImage = "";
        _imageOpacity = 1.0;
    }

    public ColorMode Mode { get; }

    public string Title => Loc.T(Mode == ColorMode.Dark ? "themes.colorsDark" : "themes.colorsLight");

    public ObservableCollection<ColorField> Colors { get; }

    public bool HasImage => BackgroundImage.Length > 0;

    public void Fill(ThemeColors colors)
    {
        _loading = true;
        Colors.Clear();
        Colors.Add(new ColorField("text", colors.Text, Changed));
        Colors.Add(new ColorField("background", colors.Background, Changed));
        Colors.Add(new ColorField("aside", colors.Aside, Changed));
        Colors.Add(new ColorField("accent", colors.Accent, Changed));
        Colors.Add(new ColorField("titleText", colors.TitleText, Changed));
        Colors.Add(new ColorField("titleBackground", colors.TitleBackground, Changed));
        BackgroundImage = colors.BackgroundImage;
        ImageOpacity = colors.BackgroundImageOpacity;
        _loading = false;
    }

    public ThemeColors Read(ThemeColors old)
    {
        // Uses the field's hex, upper-cased, only when a field with that key exists and is valid;
        // otherwise keeps the old value, so an invalid text field leaves old.Text.
        string HexOr(string key, string fallback)
        {
            var field = Colors.FirstOrDefault(f => f.Key == key);
            return field is null || !field.IsValid ? fallback : field.Hex.ToUpperInvariant();
        }

        // Opacity is clamped, so 1.4 becomes 1 and -0.2 becomes 0; the image path is copied
        // unchecked.
        return new ThemeColors
        {
            Text = HexOr("text", old.Text), Background = HexOr("background", old.Background), Aside = HexOr("aside", old.Aside),
            Accent = HexOr("accent", old.Accent), TitleText = HexOr("titleText", old.TitleText), TitleBackground = HexOr("titleBackground", old.TitleBackground),
            BackgroundImage = BackgroundImage,
            BackgroundImageOpacity = System.Math.Clamp(ImageOpacity, 0, 1)
        };
    }

    private void Changed()
    {
        if (!_loading) _changed();
    }

    [RelayCommand]
    private void RemoveImage() => BackgroundImage = "";

    partial void OnBackgroundImageChanged(string value)
    {
        // HasImage is derived from BackgroundImage rather than generated, so it needs its own
        // notification.
        OnPropertyChanged(nameof(HasImage));
        Changed();
    }

    partial void OnImageOpacityChanged(double value) => Changed();
}
