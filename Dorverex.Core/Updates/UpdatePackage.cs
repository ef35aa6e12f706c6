using System.Diagnostics;

namespace Dorverex.Core.Updates;

/// <summary>The helper's file work: wait for the app to go, then copy the new build over it.</summary>
public static class UpdatePackage
{
    /// <summary>The folder inside the install that holds the replaced files until the copy is done.</summary>
    public const string BackupFolder = ".update-backup";

    /// <summary>True once the process is gone (or never ran); false if it is still running at the timeout.</summary>
    public static bool WaitForExit(int processId, TimeSpan timeout)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.WaitForExit(timeout);
        }
        catch (ArgumentException) { return true; }
        catch (InvalidOperationException) { return true; }
    }

    /// <summary>
    /// Copies every file of <paramref name="sourceDir"/> into <paramref name="targetDir"/>. Each file
    /// it replaces is first moved aside; if any copy fails, the new files are removed, the old ones
    /// put back, and the error is rethrown.
    /// </summary>
    public static void Apply(string sourceDir, string targetDir, Action<string> log)
    {
        var backup = Path.Combine(targetDir, BackupFolder);
        if (Directory.Exists(backup)) Directory.Delete(backup, recursive: true);
        var files = Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(sourceDir, f)).Order(StringComparer.Ordinal).ToList();
        var done = new List<(string Rel, bool HadOld)>();
        try
        {
            foreach (var rel in files)
            {
                var dest = Path.Combine(targetDir, rel);
                var hadOld = File.Exists(dest);
                if (hadOld)
                {
                    var aside = Path.Combine(backup, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(aside)!);
                    File.Move(dest, aside);
                }
                done.Add((rel, hadOld));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(Path.Combine(sourceDir, rel), dest);
            }
        }
        catch (Exception ex)
        {
            log($"copy failed ({ex.Message}); restoring {done.Count} file(s)");
            for (var i = done.Count - 1; i >= 0; i--)
            {
                var dest = Path.Combine(targetDir, done[i].Rel);
                if (File.Exists(dest)) File.Delete(dest);
                if (done[i].HadOld) File.Move(Path.Combine(backup, done[i].Rel), dest);
            }
            throw;
        }
        log($"copied {files.Count} file(s) into {targetDir}");
        try { Directory.Delete(backup, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DirectoryNotFoundException)
        {
            log($"could not remove {backup}: {ex.Message}");
        }
    }
}
