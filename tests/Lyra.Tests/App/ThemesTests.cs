/*
 * Tests ThemesViewModel through the main view model: picking a theme fills the form and the
 * preview, and edits show in the preview before saving. Saving clamps and stores the edits, cancel
 * returns to the saved theme, and the delete and default rules are checked. A fresh store holds
 * three built-in themes, and New and Duplicate each add one.
 */
using Avalonia.Headless.XUnit;
using Lyra.App.Presentation;
using Lyra.App.Services;
using Lyra.App.ViewModels;
using Lyra.Core.Model;

namespace Lyra.Tests.App;

public class ThemesTests
{
    private static (AppHost Host, MainViewModel Main, ThemesViewModel Themes) Open()
    {
        var host = AppTestHost.Start();
        var main = new MainViewModel(host, new ProjectorService(host), new UpdateService(host));
        return (host, main, main.Themes);
    }

    /// <summary>
    /// Selecting a theme returns it, so its values can be compared with the form's.
    /// </summary>
    private static Theme Pick(ThemesViewModel t, Guid id) => t.Selected = t.Themes.First(x => x.Id == id);

    [AvaloniaFact]
    public void Picking_a_theme_fills_the_form_and_the_preview()
    {
        var (_, _, t) = Open();
        var paper = Pick(t, BuiltInThemes.PaperId);
        Assert.Equal((52.0, RefrainStyle.AccentBar, TitleMode.NumberAndTitle), (t.FontSize, t.RefrainStyle, t.TitleMode));
        Assert.Equal(paper.Dark.Background, t.Dark.Colors.Single(c => c.Key == "background").Hex);
        Assert.Same(paper, t.PreviewTheme);
    }

    [AvaloniaFact]
    public void New_and_duplicate_add_a_theme_open_for_editing()
    {
        var (host, _, t) = Open();
        t.NewCommand.Execute(null);
        Assert.True(t.IsEditing);
        // New stores the theme at once, taking the count from 3 to 4; Cancel ends editing but
        // keeps the theme, so duplicating then gives 5.
        Assert.Equal(4, host.Store.Themes.Count);
        t.CancelCommand.Execute(null);
        var paper = Pick(t, BuiltInThemes.PaperId);
        t.DuplicateCommand.Execute(null);
        Assert.Equal((5, true, paper.FontSize), (t.Themes.Count, t.IsEditing, t.Selected!.FontSize));
        Assert.NotEqual(paper.Id, t.Selected.Id);
    }

    [AvaloniaFact]
    public void Edits_show_in_the_preview_and_save_writes_them_clamped()
    {
        var (host, _, t) = Open();
        // Nothing has been picked, so Edit opens the default theme, Night, and the save below
        // replaces its stored entry.
        t.EditCommand.Execute(null);
        (t.Name, t.FontSize, t.RefrainStyle, t.TitleMode, t.CenterText) = ("Mine", 200, RefrainStyle.BoldAndBar, TitleMode.TitleOnly, false);
        t.Dark.Colors[0].Pick(Avalonia.Media.Color.FromRgb(0x11, 0x22, 0x33));
        // The invalid hex #12 is not applied, so the preview keeps Night's light background.
        t.Light.Colors[1].Hex = "#12";
        // Font size 200 is clamped to 160 in the preview, and after saving also in the form.
        Assert.Equal(("Mine", 160.0, RefrainStyle.BoldAndBar, TitleMode.TitleOnly, false), (t.PreviewTheme!.Name, t.PreviewTheme.FontSize, t.PreviewTheme.RefrainStyle, t.PreviewTheme.TitleMode, t.PreviewTheme.CenterText));
        Assert.Equal(("#112233", BuiltInThemes.Night.Light.Background), (t.PreviewTheme.Dark.Text, t.PreviewTheme.Light.Background));
        t.SaveCommand.Execute(null);
        Assert.False(t.IsEditing);
        Assert.Equal(t.PreviewTheme, host.Store.Themes.Single(x => x.Id == BuiltInThemes.NightId));
        Assert.Equal(160, t.FontSize);
    }

    [AvaloniaFact]
    public void A_background_image_is_imported_and_a_missing_file_is_reported()
    {
        var (_, main, t) = Open();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Bild.PNG");
        // The file content is not checked here, and the imported name ends in lower-case .png even
        // though the source ends in .PNG.
        File.WriteAllBytes(file, [1, 2, 3]);
        t.EditCommand.Execute(null);
        t.SetImage(t.Light, file);
        t.Light.ImageOpacity = 1.4;
        // Opacity 1.4 reaches the preview as 1.0.
        Assert.Equal((t.Light.BackgroundImage, 1.0), (t.PreviewTheme!.Light.BackgroundImage, t.PreviewTheme.Light.BackgroundImageOpacity));
        Assert.EndsWith(".png", t.Light.BackgroundImage);
        t.SetImage(t.Dark, file + ".gone");
        // A missing file shows a toast without undo and leaves the dark image empty.
        Assert.Equal((true, false, ""), (main.Toast.IsVisible, main.Toast.HasUndo, t.Dark.BackgroundImage));
    }

    [AvaloniaFact]
    public void Cancel_returns_the_form_and_preview_to_the_saved_theme()
    {
        var (host, _, t) = Open();
        t.EditCommand.Execute(null);
        t.FontSize = 90;
        t.Dark.Colors[0].Hex = "#000000";
        t.CancelCommand.Execute(null);
        // 56 is the saved font size of Night, the default theme, and cancel brings that size and
        // the dark text colour back.
        Assert.Equal((56.0, BuiltInThemes.Night.Dark.Text, false), (t.FontSize, t.Dark.Colors[0].Hex, t.IsEditing));
        Assert.Equal(host.Store.DefaultTheme, t.PreviewTheme);
    }

    [AvaloniaFact]
    public void A_shown_song_takes_the_new_default_theme_and_its_saved_edits()
    {
        var (host, _, t) = Open();
        // The shown song has no theme of its own, so it follows the default: making Lake the
        // default changes the live theme, and a saved Lake edit reaches it too.
        host.Presentation.Show(host.Store.Songs.First(s => s.ThemeId is null));
        Pick(t, BuiltInThemes.LakeId);
        t.MakeDefaultCommand.Execute(null);
        Assert.Equal((true, false, BuiltInThemes.LakeId), (t.IsDefault, t.CanDelete, host.Store.DefaultThemeId));
        Assert.Equal(BuiltInThemes.LakeId, host.Presentation.Theme!.Id);
        t.EditCommand.Execute(null);
        t.FontSize = 80;
        t.SaveCommand.Execute(null);
        Assert.Equal(80, host.Presentation.Theme!.FontSize);
    }

    [AvaloniaFact]
    public void Delete_offers_undo_and_built_in_and_default_themes_refuse()
    {
        var (host, main, t) = Open();
        Pick(t, BuiltInThemes.PaperId);
        // Built-in Paper cannot be deleted, and Delete leaves it in place; a new theme that is
        // still being edited cannot be deleted either.
        Assert.False(t.CanDelete);
        t.DeleteCommand.Execute(null);
        t.NewCommand.Execute(null);
        Assert.False(t.CanDelete);
        t.CancelCommand.Execute(null);
        var mine = t.Selected!;
        t.DeleteCommand.Execute(null);
        Assert.Equal((3, true), (host.Store.Themes.Count, main.Toast.HasUndo));
        main.Toast.UndoCommand.Execute(null);
        Assert.Contains(mine, t.Themes);
        Pick(t, mine.Id);
        t.MakeDefaultCommand.Execute(null);
        t.DeleteCommand.Execute(null);
        // Once mine is the default, Delete leaves all four themes in the store.
        Assert.Equal(4, host.Store.Themes.Count);
    }
}
