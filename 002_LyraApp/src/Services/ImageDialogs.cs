using Avalonia.Platform.Storage;

namespace Lyra.App.Services;

/// <summary>The options of the file dialog that picks a picture for a song or a theme.</summary>
public static class ImageDialogs
{
    public static FilePickerOpenOptions Open() => new()
    {
        Title = Loc.T("dialog.image.title"),
        AllowMultiple = false,
        FileTypeFilter = [FilePickerFileTypes.ImageAll, FilePickerFileTypes.All]
    };
}
