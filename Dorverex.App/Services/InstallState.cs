using System;
using System.IO;
using Dorverex.Core.Updates;
using Microsoft.Win32;
using System.Security;

namespace Dorverex.App.Services;

/// <summary>This run's view of its own install: whether the updater may
/// offer it to itself.
///
/// A portable unpack has neither a registry entry nor an uninstaller, so it is
/// not installed. The Inno uninstaller's entry is read from
/// Uninstall\{appId}_is1 in the current user's and the machine's hive.</summary>
public static class InstallState
{
    /// <summary>
    /// Lazy runs detection once, on first use, and every later read gets the same result.
    /// </summary>
    static readonly System.Lazy<InstallKind> Detected = new(Detect);

    /// <summary>How this copy of the app got on this machine. Held for the
    /// process's life: it does not change while the process runs.</summary>
    public static InstallKind Kind => Detected.Value;

    public static bool IsInstalled => Kind != InstallKind.Portable;

    static InstallKind Detect()
    {
        // Registry and installer detection apply only on Windows; everywhere else the app counts
        // as portable.
        if (!AppPaths.IsWindows) return InstallKind.Portable;

        try
        {
            var baseDir = AppContext.BaseDirectory;
            // Both hives are checked because a per-user install and an all-users install register
            // in different places.
            var kind = Installation.Detect(
                baseDir,
                ReadInstallLocation(false),
                ReadInstallLocation(true),
                Installation.HasInnoUninstaller(baseDir, File.Exists),
                [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                 Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)]);
            UpdateLog.Write($"install kind: {kind} ({baseDir})");
            return kind;
        }
        catch (Exception ex)
        {
            // Unknowable counts as portable.
            UpdateLog.Write("install kind: detection failed, treated as portable: " + ex.Message);
            return InstallKind.Portable;
        }
    }

    static string? ReadInstallLocation(bool machine)
    {
        // Registry APIs are Windows-only; this guard also satisfies platform analysis.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = (machine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{88F26B4F-BB2C-4CBE-B50C-430744B05DA4}_is1");
            return key?.GetValue("InstallLocation") as string;
        }
        catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
        {
            return null;
        }
    }
}
