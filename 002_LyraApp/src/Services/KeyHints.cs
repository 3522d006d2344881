/*
 * Shows shortcut captions over controls while ALT is held. A control opts in by setting the Keys
 * attached property; the class handler then adds a KeyCaps adorner at its top-right corner while
 * it is in the visual tree and removes it when it leaves. One shared instance drives every hint:
 * AltDown starts a timer, the timer's tick sets IsShown, and each adorner listens to the
 * instance's PropertyChanged to fade in or out. AlwaysShow keeps every hint up regardless of ALT.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;

namespace Lyra.App.Services;

using Avalonia.Layout;
using Lyra.App.Controls;

/// <summary>
/// Shows the keyboard shortcuts on demand. Holding ALT shows the shortcuts on the screen.
/// </summary>
public sealed class KeyHints : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>How long does ALT has to be held before the shortcuts are shown.</summary>
    public static readonly System.TimeSpan RevealDelay = System.TimeSpan.FromSeconds(0.8);

    /// <summary>
    /// Acts as a one-shot timer: AltDown starts it, and its tick stops it before showing, so one
    /// held ALT reveals the hints once.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private bool _isShown;

    /// <summary>
    /// The keys a control has. <c>null</c> is the control is not making part of the
    /// global shortcuts.
    /// </summary>
    public static readonly AttachedProperty<string?> KeysProperty =
        AvaloniaProperty.RegisterAttached<KeyHints, Control, string?>("Keys");

    /// <summary>
    /// Runs when Instance is initialised. Static fields initialise in text order, so RevealDelay
    /// and KeysProperty, declared above Instance, are already set here. The class handler is
    /// registered once and covers all controls.
    /// </summary>
    private KeyHints()
    {
        _timer = new DispatcherTimer { Interval = RevealDelay };
        _timer.Tick += (_, _) => { _timer.Stop(); IsShown = true; };
        KeysProperty.Changed.AddClassHandler<Control>(OnKeysChanged);
    }

    /// <summary>The single instance.</summary>
    public static KeyHints Instance { get; } = new();

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Shows the shortcut. <see cref="AlwaysShow"/> holds it up all the time.</summary>
    public bool IsShown
    {
        // AlwaysShow affects only the getter. The setter's change check looks at the ALT state
        // alone, so IsShown can read true while _isShown is false.
        get => _isShown || AlwaysShow;
        private set
        {
            if (_isShown == value) return;
            _isShown = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsShown)));
        }
    }

    /// <summary>Shows the shortcuts all the time.</summary>
    public static bool AlwaysShow
    {
        get => _alwaysShow;
        set
        {
            _alwaysShow = value;
            // Notifies under the name IsShown, because the value of IsShown depends on this flag.
            // The event fires even when the flag did not change.
            Instance.PropertyChanged?.Invoke(Instance, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsShown)));
        }
    }
    private static bool _alwaysShow;

    public static string GetKeys(Control control) => control.GetValue(KeysProperty);
    public static void SetKeys(Control control, string? value) => control.SetValue(KeysProperty, value);

    /// <summary>
    /// Call on every ALT. ALT together with CTRL hides the list. ALT on its own, held
    /// for a moment, shows it.
    /// </summary>
    public void AltDown(bool ctrl)
    {
        // Ctrl+Alt is not the reveal gesture: it cancels a pending reveal and hides the hints.
        if (ctrl) { Hide(); return; }
        // Repeated ALT events while the key is held do not restart the timer, so the 0.8 s delay
        // counts from the first press. Nothing starts while the hints are already up.
        if (!_timer.IsEnabled && !_isShown) _timer.Start();
    }

    public void Hide()
    {
        _timer.Stop();
        IsShown = false;
    }

    /// <summary>
    /// Hooks the hint in when a control first gets keys, and updates the hint when the keys change.
    /// </summary>
    private static void OnKeysChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        // Only a change from null to a value wires the tree events. If the control already has a
        // TopLevel, it is already in a tree and no attach event will follow, so the adorner is
        // added at once.
        if (e.OldValue is null && e.NewValue is not null)
        {
            control.AttachedToVisualTree += (_, _) => OnAttachedToVisualTree(control);
            control.DetachedFromVisualTree += (_, _) => OnDetachedFromVisualTree(control);
            if (TopLevel.GetTopLevel(control) is not null)
                OnAttachedToVisualTree(control);
        }

        // An existing hint takes the new keys text; with no adorner yet, nothing further happens
        // here.
        if (AdornerLayer.GetAdorner(control) is KeyCaps hint)
            hint.Keys = e.NewValue as string;
    }

    private static void OnAttachedToVisualTree(Control control)
    {
        // Keeps a single adorner per control when attach runs again.
        if (AdornerLayer.GetAdorner(control) is not null) return;
        var keys = GetKeys(control);
        if (keys is null) return;

        var hint = new KeyCaps { Keys = keys };
        hint.Classes.Add("hint");
        hint.HorizontalAlignment = HorizontalAlignment.Right;
        hint.VerticalAlignment = VerticalAlignment.Top;
        // The negative margin lifts the hint 11 units above and 8 units to the right of the
        // control's corner. Clipping is turned off below so this overhang stays visible.
        hint.Margin = new Thickness(0, -11, -8, 0);
        // Clicks pass through the hint to the control underneath.
        hint.IsHitTestVisible = false;
        hint.Opacity = ShowsOn(control) ? 1 : 0;
        hint.Transitions =
        [
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = System.TimeSpan.FromMilliseconds(120) }
        ];

        System.ComponentModel.PropertyChangedEventHandler onChanged = (_, _) =>
            hint.Opacity = ShowsOn(control) ? 1 : 0;
        Instance.PropertyChanged += onChanged;
        // The handler is kept in Tag so OnDetachedFromVisualTree can remove it. Otherwise the
        // lasting instance would keep each hint and its control referenced after they leave the
        // tree.
        hint.Tag = onChanged;

        AdornerLayer.SetIsClipEnabled(hint, false);
        AdornerLayer.SetAdorner(control, hint);
    }

    /// <summary>
    /// Hidden or disabled controls keep their hint at opacity 0, even while the hints are shown.
    /// </summary>
    private static bool ShowsOn(Control control) =>
        Instance.IsShown && control.IsEffectivelyVisible && control.IsEffectivelyEnabled;

    private static void OnDetachedFromVisualTree(Control control)
    {
        if (AdornerLayer.GetAdorner(control) is not KeyCaps hint) return;
        if (hint.Tag is System.ComponentModel.PropertyChangedEventHandler onChanged)
        {
            Instance.PropertyChanged -= onChanged;
            // With the adorner removed, a later attach passes the check in OnAttachedToVisualTree
            // and builds a new hint.
            AdornerLayer.SetAdorner(control, null);
        }
    }
}
