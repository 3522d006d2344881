using CommunityToolkit.Mvvm.ComponentModel;

namespace Lyra.App.ViewModels;

/// <summary>
/// One clickable spot in the top toolbar — shared by the Anchor points and the
/// Slides rows. It is a thin view-model: `Index` is the logical slot/slide to
/// jump to, and only `IsCurrent` changes at runtime.
/// </summary>
public abstract partial class PlaceButton(int index, string name) : ObservableObject
{
    /// <summary>
    /// Highlight this spot as the one currently in use.
    /// </summary>
    [ObservableProperty]
    private bool _isCurrent;

    /// <summary>Zero-based slot/slide this button jumps to when clicked.</summary>
    public int Index { get; } = index;

    /// <summary>Name given to this spot, e.g. "AP1".</summary>
    public string Name { get; } = name;
}

/// <summary>
/// A numbered/named Anchor point in the quick-access toolbar.
/// </summary>
public sealed class AnchorButton(int index, string name) : PlaceButton(index, name)
{
    /// <summary>
    /// Digit shortcut shown on the button. Only the first nine anchors get a
    /// digit; past that the button is name-only.
    /// </summary>
    public string Key => Index < 9 ? (Index + 1).ToString() : "";
}

/// <summary>
/// A Slide button in the quick-access toolbar.
/// </summary>
public sealed class SlideButton(int index, string name) : PlaceButton(index, name)
{
    /// <summary>What the button shows — its given name, else its slot number.</summary>
    public string Label => Name.Length > 0 ? Name : (Index + 1).ToString();
}
