/*
 * The short message at the bottom of the main window. A new message replaces the old one; it hides
 * itself after a few seconds. A message with an undo action offers an Undo button, which runs the
 * action once and hides the message.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lyra.App.ViewModels;

public sealed partial class ToastViewModel : ObservableObject
{
    private static readonly TimeSpan Plain = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan WithUndo = TimeSpan.FromSeconds(8);

    private readonly DispatcherTimer _timer;
    private Action? _undo;

    public ToastViewModel()
    {
        _timer = new DispatcherTimer { Interval = Plain };
        _timer.Tick += (_, _) => Hide();
    }

    [ObservableProperty] public partial string Message { get; private set; } = "";
    [ObservableProperty] public partial bool IsVisible { get; private set; }
    [ObservableProperty] public partial bool HasUndo { get; private set; }

    public void Show(string message, Action? undo)
    {
        Message = message;
        _undo = undo;
        HasUndo = undo is not null;
        IsVisible = true;
        _timer.Stop();
        _timer.Interval = undo is null ? Plain : WithUndo;
        _timer.Start();
    }

    [RelayCommand]
    private void Undo()
    {
        var undo = _undo;
        Hide();
        undo?.Invoke();
    }

    [RelayCommand]
    private void Hide()
    {
        _timer.Stop();
        _undo = null;
        HasUndo = false;
        IsVisible = false;
    }
}
