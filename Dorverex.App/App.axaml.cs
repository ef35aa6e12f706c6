using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Dorverex.App.Services;
using Dorverex.Core.I18n;

namespace Dorverex.App;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        LoadStrings();
        // Loc raises an empty name once for a language switch; the indexer names follow it.
        Loc.Instance.PropertyChanged += (_, e) => { if (string.IsNullOrEmpty(e.PropertyName)) LoadStrings(); };
    }

    /// <summary>Every interface string as an application resource under its key, in the current language.</summary>
    private void LoadStrings()
    {
        foreach (var key in Strings.En.Keys.Union(Strings.Hu.Keys))
            Resources[key] = Loc.Get(key);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            AppServices.Start(desktop);
        base.OnFrameworkInitializationCompleted();
    }
}
