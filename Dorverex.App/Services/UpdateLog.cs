using System.IO;
using Dorverex.Core.Branding;

namespace Dorverex.App.Services;

/// <summary>
/// An append-only trail of what the update machinery did, in <c>update.log</c> in the
/// app's data folder.
///
/// <para>The helper runs detached as its own process, so when an update gets stuck there is
/// nothing on screen to say how far it got. This file is the record of it.</para>
/// </summary>
internal static class UpdateLog
{
    // The file is trimmed to empty rather than its oldest lines dropped: a stuck update is
    // reported in minutes, not days, so the tail is what anyone will ever ask for.
    private const long MaxBytes = 256 * 1024;

    /// <summary>
    /// Computed on each access from the data folder rather than stored.
    /// </summary>
    public static string Path => System.IO.Path.Combine(AppPaths.DataFolder, "update.log");

    /// <summary>Append one line. Never throws: a log that cannot be written must not be the reason an update dies.</summary>
    public static void Write(string message)
    {
        try
        {
            // Created first so the first write works on a fresh install.
            System.IO.Directory.CreateDirectory(AppPaths.DataFolder);
            var info = new FileInfo(Path);
            // Checked before appending, so the file can exceed 256 KiB by one line before the next
            // write clears it.
            if (info.Exists && info.Length > MaxBytes)
            {
                File.Delete(Path);
            }
            // Local time, to the second; each line ends with the platform newline.
            File.AppendAllText(Path, $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{System.Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No recorder on the recorder.
        }
    }
}
