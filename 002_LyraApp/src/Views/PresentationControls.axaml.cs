/*
 * Code-behind for the presentation bar: the first time a LiveViewModel arrives as DataContext, it
 * passes the AnchorScroll viewer and that view model's State to FollowCurrent.Attach.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Lyra.App.ViewModels;

namespace Lyra.App.Views;

/// <summary>
/// Presentation transport bar. Song step buttons sit on either side of a well
/// that shows the current song, slide navigation, the top / page up / page down /
/// end buttons and the section anchors. A column of blank, hide and here buttons
/// follows on the right.
/// </summary>
public partial class PresentationControls : UserControl
{
    private bool _following;

    public PresentationControls()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The flag makes this a one-time step, so later DataContext changes, including a new
        // LiveViewModel, attach nothing further.
        if (!_following && DataContext is LiveViewModel vm)
        {
            _following = true;
            FollowCurrent.Attach(AnchorScroll, vm.State);
        }
    }
}
