using Avalonia.Controls;
using Dorverex.App.Services;
using Dorverex.App.ViewModels;

namespace Dorverex.App.Views;

public partial class CaptureWindow : Window
{
    public CaptureWindow()
    {
        InitializeComponent();
        DataContext = new MainWindowViewModel();
        SkinManager.Attach(this);
        KeyDown += OnKeyDown;
        // Runs on every focus gain, so the recent list also refreshes after returning from another
        // window.
        Activated += (_, _) => (DataContext as MainWindowViewModel)?.RefreshRecent();
        // Minimised to tray: restore the normal state and hide the window instead.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty && WindowState == WindowState.Minimized
                && AppServices.Settings.ShowTray)
            {
                // Setting Normal before hiding means the window comes back at normal size when
                // shown from the tray; left minimised, it would reappear still minimised.
                WindowState = WindowState.Normal;
                Hide();
            }
        };
    }

    /// <summary>
    /// A close that does not come from code is passed to
    /// <see cref="AppServices.CapturePanelCloseRequested"/>, which may cancel it.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!e.IsProgrammatic && AppServices.CapturePanelCloseRequested())
        {
            // Cancelling here returns before base.OnClosing, so the Closing event is not raised
            // for a close the shared check stopped.
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }
}
