/*
 * Tracks the single presentation window and decides where it opens: on a saved or automatically
 * chosen projector display, as a plain window when no display is free, or full screen on the owner
 * window's display. Attach must be called first; without an owner, EnsureOpen and OpenHere do
 * nothing, and Screens returns an empty list. Every open and close raises StateChanged. Each
 * window's Closed handler clears _window only if it still refers to that window, so a replacement
 * assigned in between is kept. Leaving the full screen view reopens a projector window that was
 * open before it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Lyra.App.Services;
using Lyra.Core.Diagnostics;

namespace Lyra.App.Presentation;

/// <summary>A screen in the list: a stable id, a label, main screen info.</summary>
public sealed record ScreenOption(string Id, string Label, bool IsPrimary)
{
  public override string ToString() => Label;
}

/// <summary>Maintains the presentation window on the chosen display.</summary>
public sealed class ProjectorService
{
  private readonly AppHost _host;
  private PresentationWindow? _window;
  private Window? _owner;
  /// <summary>
  /// Set by LeaveHere so that the full screen window's Closed handler still reopens the projector,
  /// even though _window was already cleared.
  /// </summary>
  private bool _leaving;

  public ProjectorService(AppHost host) => _host = host;

  public event EventHandler? StateChanged;

  public bool IsOpen => _window is not null;
  /// <summary>True when it is displayed in the main window.</summary>
  public bool IsHere { get; private set; }
  public Func<Avalonia.Input.KeyEventArgs, bool>? KeyHandler { get; set; }
  public Func<Control>? ControlsFactory { get; set; }
  /// <summary>True when the presentation is a window without a projector.</summary>
  public bool IsWindowed { get; private set; }

  public void Attach(Window owner) => _owner = owner;

  /// <summary>The detected screens.</summary>
  public IReadOnlyList<ScreenOption> Screens()
  {
    // Empty until Attach has been called.
    var screens = _owner?.Screens.All ?? Array.Empty<Screen>();
    return screens.Select((s, i) => new ScreenOption(Id(s, i), Label(s, i), s.IsPrimary)).ToList();
  }

  /// <summary>Opens the presentation if it is not open; it does not follow
  /// changes in the screens after that.</summary>
  public void EnsureOpen()
  {
    // Does nothing when a window is already open or no owner is attached.
    if (_window is not null || _owner is null) return;
    var screens = _owner.Screens.All;
    var screen = Choose(screens);
    // Held in a local until it shows, so a window that fails to show does not count as open.
    var window = new PresentationWindow(_host.Presentation);
    if (screen is null)
    {
      // No free screen: a regular window.
      IsWindowed = true;
      // The plain window's position and size are saved into the settings as it closes.
      window.Closing += (_, _) => _host.UpdateSettings(s =>
        s with { ProjectorWindowPlacement = WindowPlacement.Capture(window) });
      window.ShowWindowed(ControlsFactory?.Invoke(), KeyHandler, _host.Settings.ProjectorWindowPlacement);
    }
    else
    {
      IsWindowed = false;
      // Cast to double, so 1920×1080 gives about 1.78 rather than the integer 1.
      _host.Presentation.Aspect = (double)screen.Bounds.Width / screen.Bounds.Height;
      window.ShowOn(screen);
    }
    _window = window;
    // The comparison keeps _window pointing at a newer window if one was assigned before this
    // window's Closed event.
    window.Closed += (_, _) => { if (_window == window) _window = null; StateChanged?.Invoke(this, EventArgs.Empty); };
    // Focus returns to the owner; both show paths above set ShowActivated to false.
    _owner.Activate();
    Log.Info("Projector opened on " + (screen is null ? "a window" : screen.DisplayName) + ".");
    StateChanged?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>Closes the presentation.</summary>
  public void Close()
  {
    var window = _window;
    // _window is cleared before closing, so the Closed handlers neither clear a newer window nor
    // reopen the projector.
    _window = null;
    IsHere = false;
    window?.Close();
    StateChanged?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>Leaves the full screen presentation; a projector that was open
  /// before opens again.</summary>
  public void LeaveHere()
  {
    if (!IsHere) return;
    _leaving = true;
    var window = _window;
    _window = null;
    IsHere = false;
    window?.Close();
  }

  /// <summary>Shows the presentation full screen on the main window's display;
  /// if a projector window is open, it is closed and, once this ends, the
  /// projector opens again. F5 or Escape returns.</summary>
  public void OpenHere(Control controls)
  {
    if (_owner is null || IsHere) return;
    // Captured before Close clears _window; it decides whether the projector reopens when this
    // view ends.
    var reopen = _window is not null;
    Close();
    // Falls back to the primary display when the owner's display is unknown; with neither, nothing
    // more is shown after the projector was closed.
    var screen = _owner.Screens.ScreenFromWindow(_owner) ?? _owner.Screens.Primary;
    if (screen is null) return;
    var window = new PresentationWindow(_host.Presentation);
    _window = window;
    IsHere = true;
    IsWindowed = false;
    _host.Presentation.Aspect = (double)screen.Bounds.Width / screen.Bounds.Height;
    window.Closed += (_, _) =>
    {
      var stillThere = _window == window;
      if (stillThere) { _window = null; IsHere = false; }
      _owner?.Activate();
      // Reopens only if the window closed by itself or through LeaveHere, a projector was open
      // before, and no other window took its place; after Close, stillThere and _leaving are both
      // false.
      if ((stillThere || _leaving) && reopen && _window is null) EnsureOpen();
      _leaving = false;
      StateChanged?.Invoke(this, EventArgs.Empty);
    };
    window.ShowHere(screen, controls, KeyHandler);
    Log.Info("Presentation full screen on " + screen.DisplayName + ".");
    StateChanged?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>Closes and reopens a presentation that is already open (after
  /// switching the screen).</summary>
  public void Reopen()
  {
    if (_window is null) return;
    Close();
    EnsureOpen();
  }

  /// <summary>The display for the presentation: the one chosen in the
  /// settings, else the first one that is not the main one and not the live
  /// view's one.</summary>
  private Screen? Choose(IReadOnlyList<Screen> screens)
  {
    var saved = _host.Settings.PresentationScreen;
    if (saved.Length > 0)
    {
      for (var i = 0; i < screens.Count; i++)
      {
        if (Id(screens[i], i) != saved) continue;
        // A saved display is used unless it is the only display, in which case the presentation
        // falls back to a plain window; a lone display need not report itself as primary (Xvfb).
        return screens.Count == 1 ? null : screens[i];
      }
    }
    // An empty or unmatched saved id falls through to the automatic choice.
    if (screens.Count < 2) return null;
    var ownerScreen = _owner?.Screens.ScreenFromWindow(_owner);
    // Example: with primary A and the owner window on non-primary B, the first pass finds nothing
    // and the second returns A; with the owner on A, B is returned at once.
    return screens.FirstOrDefault(s => !s.IsPrimary && !Same(s, ownerScreen))
      ?? screens.FirstOrDefault(s => !Same(s, ownerScreen))
      ?? screens.FirstOrDefault(s => !s.IsPrimary);
  }

  /// <summary>
  /// Displays are compared by their bounds, not by reference.
  /// </summary>
  private static bool Same(Screen a, Screen? b) => b is not null && a.Bounds == b.Bounds;

  /// <summary>The display name from the system, or a generic one.</summary>
  private static string Id(Screen s, int index) =>
    string.IsNullOrEmpty(s.DisplayName) ? $"screen-{index}" : s.DisplayName;

  private static string Label(Screen s, int index)
  {
    var name = string.IsNullOrEmpty(s.DisplayName) ? Loc.F("screen.name", index + 1) : s.DisplayName;
    // The label is the display name, the pixel size in parentheses, and a localized suffix for the
    // primary display.
    return $"{name} ({s.Bounds.Width}×{s.Bounds.Height})" + (s.IsPrimary ? " · " + Loc.T("screen.primary") : "");
  }
}
