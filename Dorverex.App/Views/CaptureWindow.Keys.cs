/*
 * Runs the view model's pause command on Ctrl+P in the capture window, but only when the command
 * can currently execute.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Dorverex.App.Views;

public partial class CaptureWindow : Window
{
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if ((e.KeyModifiers & KeyModifiers.Control) != 0 && e.Key == Key.P
            && DataContext is ViewModels.MainWindowViewModel vm
            && vm.ZoomIt.PauseCommand.CanExecute(null))
        {
            // The returned task is discarded, so the handler marks the key handled without waiting
            // for the pause to finish.
            _ = vm.ZoomIt.PauseCommand.ExecuteAsync(null);
            e.Handled = true;
        }
    }
}
