using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Avalonia;
using Dorverex.App.Services;
using Dorverex.Core.Branding;
using Dorverex.Core.Updates;

namespace Dorverex.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Update-apply mode: this process only applies the downloaded update
        // and exits. It must not start the UI, touch the data folder or take
        // the running mutex.
        if (UpdateApplyRequest.IsRequest(args))
            return UpdateHelper.Run(args);

        // When started under the legacy executable name, hand over to the
        // current executable and exit.
        if (OperatingSystem.IsWindows() && ForwardToCurrentExe(args))
            return 0;

        // Move data left by earlier builds into the current data folder
        // before anything reads or writes it.
        try
        {
            var result = AppPaths.MigrateLegacyData();
            // A null result or one with nothing noteworthy writes no log line.
            if (result is not null && result.IsNoteworthy)
                UpdateLog.Write("data folder: " + result.Note);
        }
        catch (Exception ex)
        {
            // A failed move is not grounds for refusing to start.
            UpdateLog.Write("data folder: migration skipped: " + ex.Message);
        }

        // Named mutex held for the life of the process to mark the app as running.
        using var mutex = OperatingSystem.IsWindows()
            ? new Mutex(initiallyOwned: false, "PelnoRio.Running")
            : null;
        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // Record the startup failure in the data folder, then rethrow.
            try
            {
                // This path is built inside the catch, so a startup failure in any step before the
                // UI still gets logged if the folder can be created.
                var log = Path.Combine(AppPaths.DataFolder, "crash.log");
                Directory.CreateDirectory(AppPaths.DataFolder);
                File.AppendAllText(log, $"{DateTime.Now:O} {ex}\n");
            }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// Starts the current executable from this folder with the same arguments
    /// when this process is running under the legacy name. True means the
    /// launch was handed over; on failure this process keeps running.
    /// </summary>
    static bool ForwardToCurrentExe(string[] args)
    {
        var processPath = Environment.ProcessPath;
        var dir = AppContext.BaseDirectory;

        if (!LegacyMigration.ShouldForward(processPath, dir, File.Exists))
            return false;

        try
        {
            var psi = new ProcessStartInfo(Path.Combine(dir, "JalbetiaSnap.exe"))
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
            };
            // ArgumentList passes each argument separately, so values with spaces or quotes reach
            // the new process unchanged.
            foreach (var a in args) psi.ArgumentList.Add(a);

            // Process.Start can return null without throwing; that counts as a failed handover and
            // this process keeps running.
            using var p = Process.Start(psi);
            return p is not null;
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"could not hand over to JalbetiaSnap.exe, running as Dorverex.exe: {ex.Message}");
            return false;
        }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}
