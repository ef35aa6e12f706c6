namespace Dorverex.Core.Updates;

/// <summary>How this copy was installed, as pure logic over what the app reads from the system.</summary>
public static class Installation
{
    /// <summary>
    /// The uninstaller entry's folder decides first (per-user, then machine-wide); without one, an
    /// Inno uninstaller beside the exe marks an install, machine-wide under Program Files.
    /// Anything else is a portable unpack.
    /// </summary>
    public static InstallKind Detect(string baseDir, string? userLocation, string? machineLocation,
        bool hasInnoUninstaller, IEnumerable<string> programFilesDirs)
    {
        if (SameFolder(baseDir, userLocation)) return InstallKind.CurrentUser;
        if (SameFolder(baseDir, machineLocation)) return InstallKind.AllUsers;
        if (!hasInnoUninstaller) return InstallKind.Portable;
        var dir = Trim(baseDir);
        return programFilesDirs.Where(p => !string.IsNullOrWhiteSpace(p))
            .Any(p => dir.StartsWith(Trim(p) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            ? InstallKind.AllUsers
            : InstallKind.CurrentUser;
    }

    /// <summary>Inno Setup leaves unins000.exe beside the installed program.</summary>
    public static bool HasInnoUninstaller(string dir, Func<string, bool> fileExists) =>
        fileExists(Path.Combine(dir, "unins000.exe"));

    private static bool SameFolder(string a, string? b) =>
        !string.IsNullOrWhiteSpace(b) && string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);

    private static string Trim(string path) =>
        path.Trim().Trim('"').TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
