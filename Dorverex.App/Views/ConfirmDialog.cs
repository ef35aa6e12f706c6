/*
 * Builds a small fixed-width modal with a wrapping message above a right-aligned button row, and
 * completes the caller's task with the user's choice. The constructor is private, so the two
 * static methods are the only way in. ShowAsync shows both buttons and yields true for the confirm
 * button and false for cancel. InfoAsync hides cancel and gives back a plain Task, so its result
 * is dropped.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Dorverex.App.Services;
using Dorverex.Core.I18n;

namespace Dorverex.App.Views;

// Yes/No & info modal that returns the choice.
public sealed class ConfirmDialog : Window
{
    private ConfirmDialog(string message, string confirmLabel, bool showCancel)
    {
        Title = "Liveora Snap";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Applies the app skin before the controls are built, so they pick up its styles.
        Services.SkinManager.Attach(this);

        var ok = new Button { Content = confirmLabel, MinWidth = 96 };
        ok.Classes.Add("accent");
        var cancel = new Button { Content = Loc.T("common.cancel"), MinWidth = 96, IsVisible = showCancel };
        // Each button closes the window with its own result, which ends the task from ShowDialog.
        ok.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20), Spacing = 16,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, ok }
                }
            }
        };
    }

    public static Task<bool> ShowAsync(Window owner, string message, string confirmLabel)
        => new ConfirmDialog(message, confirmLabel, true).ShowDialog<bool>(owner);

    public static Task InfoAsync(Window owner, string message)
        => new ConfirmDialog(message, Loc.T("common.ok"), false).ShowDialog<bool>(owner);
}
