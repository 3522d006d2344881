/*
 * The song editor's view. The text lives in AvaloniaEdit's TextEditor, which has no bindable text:
 * each new view model's text is put into it once, and every edit is written back to Text. The
 * MarkupColorizer paints the tags; a typed character offers MarkupCompletion.At's items (and the
 * next character closes them again). "Insert image" and the completion's image entry pick a file,
 * import it into the store and put its tag at the caret; a double click on an image line shows
 * the picture. Enter in the tag box adds the tag.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AvaloniaEdit.CodeCompletion;
using Lyra.App.Services;
using Lyra.App.ViewModels;
using Lyra.Core.Markup;

namespace Lyra.App.Views;

public partial class SongEditorView : UserControl
{
    private readonly MarkupColorizer _colorizer = new();
    private CompletionWindow? _completion;

    public SongEditorView()
    {
        InitializeComponent();
        TextEditor.TextArea.TextView.LineTransformers.Add(_colorizer);
        TextEditor.TextChanged += (_, _) =>
        {
            _colorizer.Update(TextEditor.Document);
            if (Vm is { } vm) vm.Text = TextEditor.Text;
        };
        TextEditor.TextArea.TextEntered += (_, _) => OfferCompletion();
        TextEditor.TextArea.AddHandler(PointerPressedEvent, (_, e) => { if (e.ClickCount == 2) ShowPictureAtCaret(); },
            RoutingStrategies.Bubble, handledEventsToo: true);
        ActualThemeVariantChanged += (_, _) =>
        {
            _colorizer.Theme = ActualThemeVariant;
            TextEditor.TextArea.TextView.Redraw();
        };
        TagBox.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || Vm is not { } vm) return;
            if (vm.AddTag(TagBox.Text ?? "")) TagBox.Text = "";
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
    }

    private SongEditorViewModel? Vm => DataContext as SongEditorViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (Vm is not { } vm) return;
        _colorizer.Theme = ActualThemeVariant;
        TextEditor.Text = vm.Text;
        TextEditor.Document.UndoStack.ClearAll();
        Avalonia.Threading.Dispatcher.UIThread.Post(() => TitleBox.Focus());
    }

    private void OfferCompletion()
    {
        _completion?.Close();
        var (start, items) = MarkupCompletion.At(TextEditor.Text, TextEditor.CaretOffset);
        if (items.Count == 0) return;
        var window = new CompletionWindow(TextEditor.TextArea) { StartOffset = start };
        foreach (var item in items) window.CompletionList.CompletionData.Add(new CompletionData(item, PickImage));
        window.CompletionList.SelectedItem = window.CompletionList.CompletionData[0];
        window.Closed += (_, _) => { if (_completion == window) _completion = null; };
        _completion = window;
        window.Show();
    }

    private void OnInsertImage(object? sender, RoutedEventArgs e) => PickImage();

    private async void PickImage()
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage || Vm is not { } vm) return;
        var files = await storage.OpenFilePickerAsync(ImageDialogs.Open());
        if (files.FirstOrDefault()?.TryGetLocalPath() is not { } path) return;
        if (vm.ImportImage(path) is { } tag) TextEditor.Document.Insert(TextEditor.CaretOffset, tag);
    }

    private void ShowPictureAtCaret()
    {
        var line = TextEditor.Document.GetLineByOffset(TextEditor.CaretOffset);
        var match = Regex.Match(TextEditor.Document.GetText(line), "<image\\b[^<>]*\\bkey=\"([^\"]*)\"");
        if (match.Success) _ = Dialogs.ShowPicture(this, match.Groups[1].Value);
    }

    private void OnRemoveTag(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is TagItem tag) Vm?.RemoveTag(tag);
    }
}
