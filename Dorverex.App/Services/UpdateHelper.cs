using System.Diagnostics;
using System.IO;
using Dorverex.Core.Branding;
using Dorverex.Core.Updates;

namespace Dorverex.App.Services;

/// <summary>
/// The <c>--apply-update</c> invocation: PelnoRio running as its own update helper, writing the
/// downloaded build over the installed files and starting it again.
///
/// <para>Windows will not let a process replace its own image while it runs, so the install
/// cannot happen inside the app it is updating. This process waits for the app to exit,
/// copies the new files over the installed ones and then starts the app again.</para>
/// </summary>
internal static class UpdateHelper
{
    public static int Run(string[] args)
    {
        UpdateApplyRequest? request = UpdateApplyRequest.Parse(args);
        if (request == null)
        {
            UpdateLog.Write($"helper: bad arguments: {string.Join(' ', args)}");
            // Exit code 2 sets bad arguments apart from the 1 used for a failed apply or relaunch.
            return 2;
        }

        UpdateLog.Write($"helper: waiting for process {request.ProcessId} to exit");
        // The copy needs the old process gone to overwrite its files; after two minutes the apply
        // is tried anyway, and Apply's own failure path handles locked files.
        if (!UpdatePackage.WaitForExit(request.ProcessId, TimeSpan.FromMinutes(2)))
        {
            UpdateLog.Write("helper: the app is still running after 2 minutes; trying anyway");
        }

        bool applied = false;
        try
        {
            UpdatePackage.Apply(request.SourceDir, request.TargetDir, m => UpdateLog.Write($"helper: {m}"));
            applied = true;
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"helper: update failed, previous version kept: {ex}");
        }

        if (applied)
        {
            // Only after a successful apply, so a failed update never loses the pre-rename files
            // it still runs from.
            RemoveLegacyFiles(request.TargetDir);
        }

        // After a swap the executable name may differ from the requested one, so the name is
        // resolved against what is now on disk; after a failure the old name still applies.
        string pelnoRioExe = applied
            ? LegacyMigration.RelaunchExe(request.TargetDir, request.ExeName, File.Exists)
            : request.ExeName;

        string exe = Path.Combine(request.TargetDir, pelnoRioExe);
        try
        {
            // The outcome rides along: "--updated" after a swap, "--update-failed" when the
            // swap did not finish.
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = request.TargetDir,
                ArgumentList = { applied ? "--updated" : "--update-failed" },
            });
            UpdateLog.Write($"helper: started {exe}");
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"helper: could not start {exe}: {ex.Message}");
            // A failed start is reported as 1 whatever the apply outcome, since nothing is running
            // afterwards.
            return 1;
        }
        // Exit non-zero after a failed apply.
        return applied ? 0 : 1;
    }

    /// <summary>
    /// The one-time cleanup for the rename: removes the pre-rename files still on disk in
    /// the install folder. Runs in the update helper, after the new files are in place.
    /// </summary>
    private static void RemoveLegacyFiles(string targetDir)
    {
        foreach (string path in LegacyMigration.LegacyFilesToRemove(targetDir, File.Exists))
        {
            try
            {
                File.Delete(path);
                UpdateLog.Write($"helper: removed the pre-rename {Path.GetFileName(path)}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Leftover, not broken: the file is only logged and left in place.
                UpdateLog.Write($"helper: could not remove {path}: {ex.Message}");
            }
        }
    }
}
