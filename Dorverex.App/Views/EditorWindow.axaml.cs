using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dorverex.App.ViewModels;
using Dorverex.Core.I18n;

namespace Dorverex.App.Views;

// The image editor.
public partial class EditorWindow : Window
{
}
