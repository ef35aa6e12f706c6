using System;
using System.Diagnostics;
using System.IO;

namespace Dorverex.App.Services;

/// <summary>Small OS shell helpers: reveal in file manager, open URL.</summary>
public static class Shell
{
    /// <summary>Reveals a file in the platform file manager.</summary>
    public static void RevealInFolder(string path)
    {
        try
        {
            if (AppPaths.IsWindows)
            {
                // The path is quoted so explorer's /select handles spaces in it.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false });
            }
            else if (AppPaths.IsMac)
            {
                // -R reveals the file in Finder instead of opening it; the argument list passes
                // the path unquoted.
                Process.Start(new ProcessStartInfo("open", ["-R", path]) { UseShellExecute = false });
            }
            else // Linux: open the containing folder
            {
                // xdg-open has no select option, so the folder is opened; a path without a
                // directory opens itself.
                var dir = Path.GetDirectoryName(path) ?? path;
                Process.Start(new ProcessStartInfo("xdg-open", [dir]) { UseShellExecute = false });
            }
        }
        catch (Exception)
        {
            // file manager unavailable - nothing actionable
        }
    }

    public static void OpenUrl(string url)
    {
        // Shell execute hands the URL to the default handler; failures are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
