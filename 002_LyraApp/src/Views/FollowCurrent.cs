/*
 * Listens for changes to the presentation state and, at most once per burst of changes, scrolls
 * the service list so that the last button marked current is visible.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lyra.App.Presentation;

namespace Lyra.App.Views;

/// <summary>Keeps the button marked current on screen inside a scrolling jump list; on a long
/// list it could otherwise sit off-screen.</summary>
public static class FollowCurrent
{
    /// <summary>Step highlighting fires several times per step (offset, slide index and
    /// song) and a song change rebuilds the flow, so this lands on the dispatcher and
    /// scrolls only when the current card actually changed.</summary>
    public static void Attach(ScrollViewer scroll, PresentationState state)
    {
        // These are captured per Attach call, so each scroll viewer keeps its own last card and
        // queued flag.
        Button? last = null;
        bool pending = false;
        state.PropertyChanged += (_, e) =>
        {
            // While a pass is queued, further notifications are dropped; the queued pass reads the
            // visual tree as it is when it runs, so later changes are still seen.
            if (pending || e.PropertyName is not (nameof(PresentationState.Offset)
                or nameof(PresentationState.SlideIndex) or nameof(PresentationState.Song))) return;
            pending = true;
            Dispatcher.UIThread.Post(() =>
            {
                pending = false;
                // At Background priority this runs after pending higher-priority dispatcher work,
                // including layout, so rebuilt cards are found.
                var current = scroll.GetVisualDescendants().OfType<Button>()
                    .LastOrDefault(b => b.Classes.Contains("current"));
                // An unchanged card is not scrolled again, so the user's own scrolling is left
                // alone.
                if (current is not null && current != last) current.BringIntoView();
                last = current;
            }, DispatcherPriority.Background);
        };
    }
}
