using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Dorverex.App.Services;
using Dorverex.App.Platform.Windows;
using Dorverex.Core.Geometry;

namespace Dorverex.App.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Loads the compiled XAML markup that pairs with this class into this window instance.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
