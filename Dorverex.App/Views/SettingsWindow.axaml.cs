using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Dorverex.App.Services;
using Dorverex.App.ViewModels;

namespace Dorverex.App.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm = new();

    public SettingsWindow()
    {
        InitializeComponent();
        // Bindings in the window's markup resolve against this one view model instance, which the
        // folder handler also updates.
        DataContext = _vm;
        SkinManager.Attach(this);
    }

    private async void OnChangeFolderClick(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
        });
        // A cancelled picker returns an empty list, so FirstOrDefault gives null, and a folder
        // without a local path also gives null; either way the setting stays unchanged.
        var path = folders.FirstOrDefault()?.TryGetLocalPath();
        if (path != null)
        {
            _vm.SetFolder(path);
        }
    }
}
