global using Xunit;
using Avalonia;
using Avalonia.Headless;
using Dorverex.App.Services;

[assembly: AvaloniaTestApplication(typeof(Dorverex.App.Tests.TestApp))]

namespace Dorverex.App.Tests;

/// <summary>
/// The app on Avalonia's headless platform, with its data folder and capture folder in a fresh
/// temporary folder, so no test touches the user's own.
/// </summary>
public static class TestApp
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dorverex-tests-" + Guid.NewGuid().ToString("N"));

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>Points the capture store at an empty folder of its own.</summary>
    public static string FreshCaptureFolder()
    {
        var folder = Path.Combine(Root, "captures-" + Guid.NewGuid().ToString("N"));
        AppServices.Update(s => s with { CaptureFolder = folder });
        return folder;
    }
}
