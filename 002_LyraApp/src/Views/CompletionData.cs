/*
 * Represents one entry in the editor's completion list, shown with its label and its help text in
 * the current language. When the entry is chosen, Complete replaces the typed segment with the
 * item's insert text and places defaultName at the item's caret position. It selects that name so
 * it can be overtyped, and calls pickImage for items that pick an image.
 */
using Avalonia.Media.Imaging;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using Lyra.Core.Markup;
using Lyra.App.Services;
using System;

namespace Lyra.App.Views;

/// <summary>
/// Entry of the completion drop-down. The description is looked up in the current interface language.
/// </summary>
public sealed class CompletionData : ICompletionData
{
    private CompletionItem item;
    private Action pickImage;
    private string defaultName;

    public CompletionData(CompletionItem item, Action pickImage, string defaultName = null)
    {
        this.item = item;
        this.pickImage = pickImage;
        this.defaultName = defaultName;
    }

    public Avalonia.Media.IImage Image => null;
    public string Text => item.Label;           // also used for filtering by what was typed before the caret
    public object Content => item.Label;
    public object Description => Loc.T(item.HelpKey);
    public double Priority => 0;

    /// <summary>
    /// Example: Insert "ab", Caret 1, name "x", segment offset 10. The text becomes "axb", anchor
    /// is 11, the caret ends at 12 and the selection covers 11 to 12. With no name, nothing is
    /// selected and the caret stays at 11.
    /// </summary>
    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        var name = defaultName ?? "";
        var text = item.Insert.Insert(item.Caret, name);
        var anchor = completionSegment.Offset + item.Caret;   // caret position counting from the inserted tag
        textArea.Document.Replace(completionSegment, text);
        textArea.Caret.Offset = anchor + name.Length;
        if (name.Length > 0)
            textArea.Selection = Selection.Create(textArea, anchor, anchor + name.Length);
        if (item.PicksImage)
            pickImage();
    }
}
