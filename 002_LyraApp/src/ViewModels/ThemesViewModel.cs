/*
 * Backs an editor for lyric display designs in which a selected theme is copied into bindable form
 * fields, and every field change rebuilds a clamped copy of that theme as the live preview. Save
 * writes the copy to the store and swaps it into the list. The list mirrors the store and is
 * rebuilt by Reload after the store is replaced, a theme is added or one is deleted, keeping the
 * current selection where possible. A loading flag stops preview rebuilds while a theme is being
 * copied into the fields. Deleting offers an undo through the toast callback, which saves the
 * removed theme again.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lyra.App.Services;
using Lyra.Core.Diagnostics;
using Lyra.Core.Model;
using System.Collections.ObjectModel;

namespace Lyra.App.ViewModels
{
    public sealed partial class ThemesViewModel : ObservableObject
    {
        private readonly AppHost _host;

        /// <summary>
        /// Takes a message and an optional undo action; SetImage passes null when there is nothing
        /// to undo.
        /// </summary>
        private readonly Action<string, Action?> _toast;

        /// <summary>
        /// True only while Load writes the fields one by one, so the Changed handler each write
        /// triggers does not build a preview from a half-filled form.
        /// </summary>
        private bool _loading;

        public ObservableCollection<Theme> Themes { get; } = [];

        public IReadOnlyList<TitleMode> TitleModes { get; } = Enum.GetValues<TitleMode>();

        public IReadOnlyList<RefrainStyle> RefrainStyles { get; } = Enum.GetValues<RefrainStyle>();

        public ModeFields Dark { get; }

        public ModeFields Light { get; }

        public IReadOnlyList<string> Fonts { get; }

        [ObservableProperty]
        public partial Theme? Selected { get; set; }

        /// <summary>Bearbeitet das gewählte Design gerade? Bis dahin ist es nur anzusehen.</summary>
        [ObservableProperty]
        public partial bool IsEditing { get; private set; }

        [ObservableProperty]
        public partial string Name { get; set; } = "";

        [ObservableProperty]
        public partial string FontFamily { get; set; } = "";

        [ObservableProperty]
        public partial double FontSize { get; set; }

        [ObservableProperty]
        public partial double LineHeight { get; set; }

        [ObservableProperty]
        public partial bool CenterText { get; set; }

        [ObservableProperty]
        public partial TitleMode TitleMode { get; set; }

        [ObservableProperty]
        public partial double TitleFontSize { get; set; }

        [ObservableProperty]
        public partial RefrainStyle RefrainStyle { get; set; }

        [ObservableProperty]
        public partial double AsideScale { get; set; }

        [ObservableProperty]
        public partial Theme? PreviewTheme { get; private set; }

        [ObservableProperty]
        public partial Song? PreviewSong { get; private set; }

        /// <summary>
        /// Computed from the store rather than from an observable field, so OnSelectedChanged and
        /// MakeDefault must raise its change by hand.
        /// </summary>
        public bool IsDefault => Selected?.Id == _host.Store.DefaultThemeId;

        /// <summary>
        /// A theme can be deleted only outside edit mode, and never if it is the default or one of
        /// the built-in themes.
        /// </summary>
        public bool CanDelete => !IsEditing && Selected is { } t && !IsDefault && !BuiltInThemes.Contains(t.Id);

        public bool IsViewing => !IsEditing;

        private static Song SampleSong() => Song.Create(1, Loc.T("themes.sample.title"), Loc.T("themes.sample.text"));

        public ThemesViewModel(AppHost host, Action<string, Action?> toast)
        {
            _host = host;
            _toast = toast;
            // Each mode gets Changed as a callback, so colour and image edits refresh the preview
            // the same way as the other fields.
            Dark = new ModeFields(ColorMode.Dark, Changed);
            Light = new ModeFields(ColorMode.Light, Changed);
            // Inter is prepended so it is always offered even when not installed; Distinct drops
            // the duplicate when it is installed, and the result is sorted by name.
            Fonts = FontManager.Current.SystemFonts.Select(f => f.Name).Prepend("Inter").Distinct().OrderBy(n => n).ToList();
            host.StoreReplaced += (_, _) => Reload();
            Loc.Instance.LanguageChanged += (_, _) => PreviewSong = SampleSong();
            PreviewSong = SampleSong();
            Reload();
        }

        public void Reload()
        {
            // The id is captured before the list is cleared so the same theme can be reselected
            // afterwards; otherwise selection falls back to the default theme, then the first,
            // then null for an empty store.
            Guid? wanted = Selected?.Id;
            IsEditing = false;
            Themes.Clear();
            foreach (var theme in _host.Store.Themes)
            {
                Themes.Add(theme);
            }

            Selected = Themes.FirstOrDefault(t => t.Id == wanted) ?? Themes.FirstOrDefault(t => t.Id == _host.Store.DefaultThemeId) ?? Themes.FirstOrDefault();
        }

        private void Load(Theme value)
        {
            _loading = true;
            Name = value.Name;
            // An empty font family is stored to mean Inter; Current maps Inter back to an empty
            // string when building the theme.
            FontFamily = string.IsNullOrWhiteSpace(value.FontFamily) ? "Inter" : value.FontFamily;
            FontSize = value.FontSize;
            LineHeight = value.LineHeight;
            CenterText = value.CenterText;
            TitleMode = value.TitleMode;
            TitleFontSize = value.TitleFontSize;
            RefrainStyle = value.RefrainStyle;
            AsideScale = value.AsideScale;
            Dark.Fill(value.Dark);
            Light.Fill(value.Light);
            _loading = false;
            // Set after the flag is cleared, and to the stored theme itself rather than a rebuilt
            // copy.
            PreviewTheme = value;
        }

        private Theme? Current()
        {
            if (Selected is not { } selected)
            {
                return null;
            }

            // Built with with from the selected theme, so values not on the form, such as Id,
            // carry over unchanged. Out-of-range input is clamped, e.g. FontSize 200 becomes 160
            // and LineHeight 0.8 becomes 1.0; a blank name keeps the old one.
            return selected with
            {
                Name = string.IsNullOrWhiteSpace(Name) ? selected.Name : Name.Trim(),
                FontFamily = FontFamily == "Inter" ? "" : FontFamily ?? "",
                FontSize = Math.Clamp(FontSize, 20, 160),
                LineHeight = Math.Clamp(LineHeight, 1.0, 2.0),
                CenterText = CenterText,
                TitleMode = TitleMode,
                TitleFontSize = Math.Clamp(TitleFontSize, 16, 120),
                RefrainStyle = RefrainStyle,
                AsideScale = Math.Clamp(AsideScale, 0.5, 1.0),
                Light = Light.Read(selected.Light),
                Dark = Dark.Read(selected.Dark),
            };
        }

        private void Changed()
        {
            if (!_loading)
            {
                PreviewTheme = Current();
            }
        }

        [RelayCommand]
        private void Edit()
        {
            if (Selected is not null)
            {
                IsEditing = true;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            IsEditing = false;

            // Zurück zu dem, was gespeichert ist — sonst liefe die Vorschau
            // mit nicht zurückgenommenen Eingaben weiter.
            if (Selected is { } saved)
            {
                Load(saved);
            }
        }

        [RelayCommand]
        private void Save()
        {
            if (Current() is not { } theme)
            {
                return;
            }

            // The edited theme replaces its list entry at the same index instead of reloading.
            // Reassigning Selected then reloads the form with the clamped values, and the
            // presentation refresh shows the change on the live display.
            _host.Store.SaveTheme(theme);
            ActionTrail.Add("Themes: save");
            IsEditing = false;
            var index = Themes.IndexOf(Themes.First(t => t.Id == theme.Id));
            Themes[index] = theme;
            Selected = theme;
            _host.Presentation.Refresh();
        }

        [RelayCommand]
        private void New()
        {
            // A new theme starts as a copy of the built-in Night design with a fresh id.
            Add(BuiltInThemes.Night with { Id = Guid.NewGuid(), Name = Loc.T("themes.newName") });
        }

        [RelayCommand]
        private void Duplicate()
        {
            if (Selected is { } selected)
            {
                Add(selected with { Id = Guid.NewGuid(), Name = Loc.F("themes.copyName", selected.Name) });
            }
        }

        private void Add(Theme theme)
        {
            _host.Store.SaveTheme(theme);
            ActionTrail.Add("Themes: new");
            // Reload would restore the previous selection, so the new theme is selected by id
            // afterwards and opened straight in edit mode.
            Reload();
            Selected = Themes.First(t => t.Id == theme.Id);
            IsEditing = true;
        }

        [RelayCommand]
        private void Delete()
        {
            if (Selected is not { } theme || !CanDelete)
            {
                return;
            }

            if (_host.Store.DeleteTheme(theme.Id))
            {
                ActionTrail.Add("Themes: delete");
                // The undo closure holds the removed theme and saves it back under its original
                // id.
                _toast(Loc.F("themes.deleted", theme.Name), () =>
                {
                    _host.Store.SaveTheme(theme);
                    Reload();
                });
                // Clearing the selection first keeps Reload from looking for the deleted id, so it
                // falls back to the default or first theme.
                Selected = null;
                Reload();
            }
        }

        [RelayCommand]
        private void MakeDefault()
        {
            if (Selected is not { } theme || IsEditing)
            {
                return;
            }

            _host.Store.SetDefaultTheme(theme.Id);
            // Changing the default does not touch Selected, so both dependent properties are
            // raised manually.
            OnPropertyChanged(nameof(IsDefault));
            OnPropertyChanged(nameof(CanDelete));
            _host.Presentation.Refresh();
        }

        public void SetImage(ModeFields mode, string sourcePath)
        {
            try
            {
                // Only I/O and access errors are caught and reported as a toast without undo; any
                // other exception propagates to the caller.
                mode.BackgroundImage = _host.Store.ImportImage(sourcePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _toast(Loc.F("image.error", ex.Message), null);
            }
        }

        partial void OnSelectedChanged(Theme? value)
        {
            // A null selection leaves the form fields holding their previous values.
            if (value is not null)
            {
                Load(value);
            }

            OnPropertyChanged(nameof(IsDefault));
            OnPropertyChanged(nameof(CanDelete));
        }

        partial void OnIsEditingChanged(bool value)
        {
            OnPropertyChanged(nameof(IsViewing));
            // Deletion is blocked while editing, so CanDelete has to be re-evaluated whenever edit
            // mode changes.
            OnPropertyChanged(nameof(CanDelete));
        }

        /// <summary>
        /// Every form field routes its change to Changed, which rebuilds the preview unless a load
        /// is in progress.
        /// </summary>
        partial void OnNameChanged(string value) => Changed();

        partial void OnFontFamilyChanged(string value) => Changed();

        partial void OnFontSizeChanged(double value) => Changed();

        partial void OnLineHeightChanged(double value) => Changed();

        partial void OnCenterTextChanged(bool value) => Changed();

        partial void OnTitleModeChanged(TitleMode value) => Changed();

        partial void OnTitleFontSizeChanged(double value) => Changed();

        partial void OnRefrainStyleChanged(RefrainStyle value) => Changed();

        partial void OnAsideScaleChanged(double value) => Changed();
    }
}
