/*
 * Builds the audience window that draws the song through a canvas and, in the two operator modes,
 * stacks a fading overlay over it with the song number, the title and the supplied controls. Each
 * window is shown once through one of three methods: ShowOn for a projector display, ShowWindowed
 * for a plain window, or ShowHere for full screen on the operator's display. The overlay exists
 * only after AddControls, and the hide timer only after WatchPointer, so the pointer and timer
 * code returns early without them. Pointer activity raises the overlay, and a timer fades it after
 * 2.5 seconds. Keys go first to the key hints, then to closing, then to the supplied handler.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Styling;
using Lyra.App.Services;
using Lyra.Core.Model;

namespace Lyra.App.Presentation;

/// <summary>A window showing the verses; full screen on the chosen screen, or
/// a regular window alongside the live view on one screen.</summary>
public sealed class PresentationWindow : Window
{
  /// <summary>
  /// Shared presentation state: the window reads its mode, text opacity and controls flag, and
  /// writes Aspect and line scrolling to it.
  /// </summary>
  private readonly PresentationState _state;
  private readonly SongCanvas _canvas;
  private Control? _controls;
  private Panel? _overlay;
  private Button? _showButton;
  /// <summary>
  /// Handler supplied by the caller; when it returns true, the key is marked handled.
  /// </summary>
  private Func<KeyEventArgs, bool>? _keys;
  /// <summary>
  /// Created only by WatchPointer; while it is null, ShowControls does nothing.
  /// </summary>
  private DispatcherTimer? _hideTimer;
  private static readonly TimeSpan ControlsTime = TimeSpan.FromSeconds(2.5);
  /// <summary>
  /// Set only by ShowWindowed; it makes F5 toggle the live full screen view instead of closing the
  /// window.
  /// </summary>
  private bool _windowed;

  public PresentationWindow(PresentationState state)
  {
    _state = state;
    Title = "Lyra";
    ShowInTaskbar = false;
    CanResize = true;
    Background = Brushes.Black;
    _canvas = SongCanvas.For(state);
    Content = _canvas;
  }

  /// <summary>Shows full screen on the given system display, without taking
  /// focus, always on top and without decorations.</summary>
  public void ShowOn(Screen screen)
  {
    WindowDecorations = WindowDecorations.None;
    Topmost = true;
    Cursor = new Cursor(StandardCursorType.None);
    WindowStartupLocation = WindowStartupLocation.Manual;
    Position = screen.Bounds.Position;
    // Bounds are in physical pixels while Width is in scaled units, so a display 3840 pixels wide
    // at scaling 2 gives a width of 1920.
    Width = screen.Bounds.Width / screen.Scaling;
    Height = screen.Bounds.Height / screen.Scaling;
    ShowActivated = false;
    Show();
    // Full screen is requested after Show, when the window is already placed at the display's
    // origin.
    WindowState = WindowState.FullScreen;
  }

  /// <summary>Shows as a window on a display without a projector.</summary>
  public void ShowWindowed(Control? controls, Func<KeyEventArgs, bool>? keys,
    string? placement)
  {
    _windowed = true;
    _keys = keys;
    // Without controls, no overlay or timer is created, so the window shows only the verses.
    if (controls is not null) { AddControls(controls); WatchPointer(); }
    Width = 1280; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterScreen;
    // The centered 1280×720 defaults are set before the saved placement is handed to Restore.
    WindowPlacement.Restore(this, placement);
    ShowActivated = false;
    SizeChanged += (_, e) =>
    {
      // A zero height is skipped to avoid dividing by zero; a size of 1280×720 gives an aspect of
      // about 1.78.
      if (e.NewSize.Height > 0) _state.Aspect = e.NewSize.Width / e.NewSize.Height;
    };
    Show();
  }

  /// <summary>Shows full screen on the given system display, live, with
  /// buttons that appear when the pointer moves.</summary>
  public void ShowHere(Screen screen, Control controls, Func<KeyEventArgs, bool>? keys)
  {
    _keys = keys;
    AddControls(controls);
    ShowHereWindow(screen);
  }

  /// <summary>Hidden overlay over the verses: song number and title, and the
  /// given controls.</summary>
  public void AddControls(Control controls)
  {
    _controls = controls;
    var number = new TextBlock { Classes = { "number" }, FontSize = 18 };
    number.Bind(TextBlock.TextProperty,
      new Avalonia.Data.Binding("Song.Number") { Source = _state, StringFormat = "{0}" });
    var title = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold, MaxWidth = 720,
      TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    title.Bind(TextBlock.TextProperty,
      new Avalonia.Data.Binding("Song.Title") { Source = _state });
    var blur = new BackdropBlur { State = _state, CornerRadius = new CornerRadius(14) };
    // The mark ignores hit testing, so it never takes pointer input away from what lies under it.
    var mark = new Panel
    {
      Margin = new Thickness(24, 20),
      HorizontalAlignment = HorizontalAlignment.Left,
      VerticalAlignment = VerticalAlignment.Top,
      Opacity = _state.TextOpacity,
      IsHitTestVisible = false,
      Children =
      {
        blur,
        new Border
        {
          Classes = { "overlayBar" }, CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 9),
          Child = new StackPanel
          {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children =
            {
              new TextBlock { Classes = { "songIcon" }, FontSize = 15 },
              number,
              new TextBlock { Text = "·", FontSize = 18, VerticalAlignment = VerticalAlignment.Center },
              title,
            },
          },
        },
      },
    };
    // The theme follows the presentation's color mode.
    RequestedThemeVariant = _state.Mode == ColorMode.Dark
      ? ThemeVariant.Dark : ThemeVariant.Light;
    // Keeps the theme and the mark's opacity in step with later changes to the state.
    System.ComponentModel.PropertyChangedEventHandler follow = (_, e) =>
    {
      if (e.PropertyName == nameof(PresentationState.Mode))
        RequestedThemeVariant = _state.Mode == ColorMode.Dark
          ? ThemeVariant.Dark : ThemeVariant.Light;
      else if (e.PropertyName == nameof(PresentationState.TextOpacity))
        mark.Opacity = _state.TextOpacity;
    };
    _state.PropertyChanged += follow;
    // The overlay starts invisible and fades over 150 ms whenever ShowControls or HideControls
    // changes its opacity.
    _overlay = new Panel
    {
      Opacity = 0,
      Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(150) } },
      Children = { mark, controls, ShowControlsButton(controls) },
    };
    void ApplyControls()
    {
      mark.IsVisible = _state.ControlsOn;
      controls.IsVisible = _state.ControlsOn;
    }
    // Applied now and again on each ControlsOn change; the show button is bound to the inverse, so
    // either the controls or that button are visible.
    ApplyControls();
    System.ComponentModel.PropertyChangedEventHandler followControls = (_, e) =>
    {
      if (e.PropertyName == nameof(PresentationState.ControlsOn)) ApplyControls();
    };
    _state.PropertyChanged += followControls;
    // The shared state outlives the window, so a closed window lets go of it.
    Closed += (_, _) =>
    {
      _state.PropertyChanged -= follow;
      _state.PropertyChanged -= followControls;
      blur.State = null;
    };
    // Replaces the canvas-only content with the canvas under the overlay; the canvas leaves the
    // window's Content first, as a control has one parent.
    Content = null;
    Content = new Panel { Children = { _canvas, _overlay } };
  }

  private Button ShowControlsButton(Control controls)
  {
    var button = new Button
    {
      Classes = { "showControls" },
      Content = new StackPanel
      {
        Orientation = Orientation.Horizontal, Spacing = 6,
        Children =
        {
          new TextBlock { Classes = { "icon" }, FontSize = 11, Text = Application.Current?.FindResource("Icon.Controls") as string },
          new TextBlock { Text = Loc.T("live.controls.show") },
        },
      },
    };
    // Visible only while ControlsOn is false; clicking it turns the controls back on.
    button.Bind(IsVisibleProperty,
      new Avalonia.Data.Binding("ControlsOn") { Source = _state, Converter = Avalonia.Data.Converters.BoolConverters.Not });
    button.Click += (_, _) => _state.ControlsOn = true;
    _showButton = button;
    return button;
  }

  /// <summary>The hidden part appears at once, without animation.</summary>
  public void ShowOverlayNow()
  {
    // Removing the transitions makes this opacity change, and every later one, immediate.
    if (_overlay is not null) { _overlay.Transitions = null; _overlay.Opacity = 1; }
  }

  private void ShowHereWindow(Screen screen)
  {
    WindowDecorations = WindowDecorations.None;
    WindowStartupLocation = WindowStartupLocation.Manual;
    Position = screen.Bounds.Position;
    Width = screen.Bounds.Width / screen.Scaling;
    Height = screen.Bounds.Height / screen.Scaling;
    // Unlike ShowOn, this window appears in the taskbar, is activated, and starts with the overlay
    // shown until the timer fades it.
    ShowInTaskbar = true;
    Cursor = new Cursor(StandardCursorType.None);
    WatchPointer();
    // Key hints shown by Alt are hidden when the window loses focus.
    Deactivated += (_, _) => KeyHints.Instance.Hide();
    Show();
    WindowState = WindowState.FullScreen;
    Activate();
    ShowControls();
  }

  /// <summary>Makes the controls appear for a while when the pointer moves in
  /// the window.</summary>
  private void WatchPointer()
  {
    _hideTimer = new DispatcherTimer { Interval = ControlsTime };
    _hideTimer.Tick += (_, _) => HideControls();
    PointerMoved += (_, _) => ShowControls();
    PointerPressed += (_, _) => ShowControls();
    // The wheel scrolls the lines.
    PointerWheelChanged += (_, e) =>
    {
      // Wheel up (positive Y) passes -2 and wheel down passes 2; the event is marked handled.
      _state.ScrollLines(e.Delta.Y > 0 ? -2 : 2);
      e.Handled = true;
    };
  }

  private void ShowControls()
  {
    if (_overlay is null || _hideTimer is null) return;
    _overlay.Opacity = 1;
    Cursor = Cursor.Default;
    // Stopping before starting restarts the interval, so the overlay hides 2.5 seconds after the
    // last pointer event.
    _hideTimer.Stop();
    _hideTimer.Start();
  }

  private void HideControls()
  {
    _hideTimer?.Stop();
    // As long as the pointer is over the buttons, their clicks stay working.
    if (_overlay is null || _controls is null
      || _controls.IsPointerOver || (_showButton?.IsPointerOver ?? false))
    {
      _hideTimer?.Start();
      return;
    }
    _overlay.Opacity = 0;
    Cursor = new Cursor(StandardCursorType.None);
  }

  protected override void OnKeyDown(KeyEventArgs e)
  {
    // Alt shows the key hints.
    if (e.Key is Key.LeftAlt or Key.RightAlt)
    {
      // Whether Ctrl is held together with Alt is passed on to the key hints.
      KeyHints.Instance.AltDown(e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control));
      return;
    }
    // Any other key hides the hints before it is handled.
    KeyHints.Instance.Hide();

    // Windowed, F5 toggles the full screen view of the live controls.
    if (_windowed && e.Key == Key.F5
        && _controls?.DataContext is ViewModels.LiveViewModel live)
    {
      live.ToggleHereCommand.Execute(null);
      e.Handled = true;
      return;
    }
    // F5 and Escape close; the actions are shared with the live screen.
    if (e.Key is Key.Escape or Key.F5)
    { Close(); e.Handled = true; return; }
    // Remaining keys go to the caller's handler; keys it does not handle reach the base window.
    if (_keys?.Invoke(e) == true) { e.Handled = true; return; }
    base.OnKeyDown(e);
  }

  protected override void OnKeyUp(KeyEventArgs e)
  {
    if (e.Key is Key.LeftAlt or Key.RightAlt) KeyHints.Instance.Hide();
    base.OnKeyUp(e);
  }
}
