/*
 * Wires the live lyrics pane: the wheel over the preview scrolls live lyrics two lines per notch,
 * the first live view model attaches position following once, and every layout pass re-caps the
 * jump list's height.
 */
using Avalonia.Controls;
using Lyra.App.ViewModels;

namespace Lyra.App.Views;

public partial class LivePane : UserControl
{
    /// <summary>
    /// Set once, so a later data context never attaches following a second time.
    /// </summary>
    bool _following;

    public LivePane()
    {
        InitializeComponent();
        // Focusable, so FocusLiveRequested can take the focus off the search box and the live keys
        // reach the main window.
        Focusable = true;
        // A clicked button would keep the focus and take Space for itself: the pane takes it back.
        AddHandler(Avalonia.Controls.Button.ClickEvent, (_, _) => Focus());
        PreviewFrame.PointerWheelChanged += (_, e) =>
        {
            if (DataContext is LiveViewModel vm && vm.IsLive && e.Delta.Y != 0)
            {
                // Positive Y (wheel up) scrolls back two lines.
                vm.State.ScrollLines(e.Delta.Y > 0 ? -2 : 2);
                e.Handled = true;
            }
        };
        Root.LayoutUpdated += (_, _) => FitJumpBox();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (!_following && DataContext is LiveViewModel vm)
        {
            _following = true;
            FollowCurrent.Attach(JumpScroll, vm.State);
        }
    }

    // Cap the jump list so its own scroller engages, its bottom clears the transport.
    void FitJumpBox()
    {
        double fixedH = 0;
        for (int i = 0; i < 3; i++) fixedH += Root.RowDefinitions[i].ActualHeight;
        fixedH += ControlsPanel.DesiredSize.Height + JumpBox.Margin.Top + JumpBox.Margin.Bottom;
        // Floored, with a 96 minimum: 600 tall with 450 fixed gives 150, while 520 fixed gives 96.
        double max = System.Math.Max(96, System.Math.Floor(Root.Bounds.Height - fixedH));
        // Skipping changes under one pixel keeps this layout-triggered method from re-laying out
        // endlessly.
        if (System.Math.Abs(JumpBox.MaxHeight - max) >= 1)
            JumpBox.MaxHeight = max;
    }
}
