/*
 * Loads this window's XAML markup into the instance through AvaloniaXamlLoader.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Dorverex.App.Views;

public partial class SettingsWindow : Window
{
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
