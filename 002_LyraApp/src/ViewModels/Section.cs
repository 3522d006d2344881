namespace Lyra.App.ViewModels;

/// <summary>The sections of the main window; the section buttons pass one of these.</summary>
public enum Section
{
    Library,
    Lists,
    Themes,
    Settings,
    Help
}
