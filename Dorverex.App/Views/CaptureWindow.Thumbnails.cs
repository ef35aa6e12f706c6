/*
 * Builds the capture window's thumbnail strip: a horizontal panel holds one button per item, and
 * each button shows the item's Thumbnail image and sends the item to the ancestor ItemsControl's
 * OpenCaptureCommand. Pressing the left button on the window starts a window drag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Dorverex.App.ViewModels;

namespace Dorverex.App.Views;

public partial class CaptureWindow : Window
{
    private static readonly FuncTemplate<Panel?> ThumbnailsPanelTemplate = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8
    });

    private static readonly FuncDataTemplate<object> ThumbnailItemTemplate = new((item, _) =>
    {
        var button = new Button();
        button.Classes.Add("thumb");
        // The button's own DataContext is the item, so this binding walks up to the nearest
        // ItemsControl and reads the command from that control's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenCaptureCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding passes the item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(ToolTip.TipProperty, new Binding("FileName"));

        // UniformToFill fills the frame and may overflow, so the 124×76 Border crops it via
        // ClipToBounds.
        var image = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));

        button.Content = new Border
        {
            Width = 124,
            Height = 76,
            ClipToBounds = true,
            CornerRadius = new CornerRadius(4),
            Child = image
        };

        return button;
    });

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only a left-button press starts the drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
