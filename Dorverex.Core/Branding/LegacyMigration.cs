namespace Dorverex.Core.Branding;

public sealed record DataMigrationResult(string Folder, bool Moved, string Note)
{
    /// <summary>
    /// Only notes that begin "using " without " also exists" are routine; a move, a fresh profile,
    /// a kept legacy folder or a leftover old folder all count.
    /// </summary>
    public bool IsNoteworthy => Moved || !Note.StartsWith("using ", StringComparison.Ordinal)
        || Note.Contains(" also exists", StringComparison.Ordinal);
}

/// <summary>The outcome of reconciling the two "start with Windows" entries.</summary>
public sealed record RunKeyPlan(string? WriteNew, bool DeleteLegacy)
{
    /// <summary>
    /// Shared instance for "change nothing"; IsNothing compares fields, so a plan built elsewhere
    /// with null and false is equally empty.
    /// </summary>
    public static readonly RunKeyPlan Nothing = new(null, false);
    public bool IsNothing => WriteNew is null && !DeleteLegacy;
}

/// <summary>
/// The rename from Dorverex to Jalbetia Snap, as pure path logic.
/// Every branch is here, testable and injected; the app supplies the delegates
/// and the registry I/O.
/// </summary>
public static class LegacyMigration
{
    /// <summary>The single argument that asks us to come up in the tray.</summary>
    public const string MinimizedArg = "--minimized";

    /// <summary>Where Jalbetia Snap keeps its data.</summary>
    public static string NewDataFolder(string parent) => Path.Combine(parent, "Jalbetia Snap");

    /// <summary>Where the unrenamed build kept its data.</summary>
    public static string LegacyDataFolder(string parent) => Path.Combine(parent, "Dorverex");

    /// <summary>
    /// Which of the two data folders to run under: the new one if it exists,
    /// otherwise the legacy one if that exists (without moving it), otherwise the new one.
    /// </summary>
    public static string ResolveDataFolder(string parent, Func<string, bool> directoryExists)
    {
        var new_data = NewDataFolder(parent);
        // The new folder wins even when the legacy one also exists, so once data has moved the old
        // folder is never read again.
        if (directoryExists(new_data)) return new_data;
        var legacy = LegacyDataFolder(parent);
        return directoryExists(legacy) ? legacy : new_data;
    }

    /// <summary>
    /// Carry the data folder across without abandoning it where it is.
    ///
    /// The move is retried a number of times, since the old folder may still be
    /// locked; if it never succeeds, the legacy folder is used for this run.
    /// </summary>
    public static DataMigrationResult MigrateDataFolder(
        string parent, Func<bool>? isBlocked = null, int attempts = 15, int delayMs = 250)
    {
        var new_data = NewDataFolder(parent);
        var legacy = LegacyDataFolder(parent);

        // An existing new folder is never merged with the legacy one; the legacy folder stays
        // where it is and is only reported.
        if (Directory.Exists(new_data))
            return new(new_data, false,
                Directory.Exists(legacy) ? $"using {new_data}; {legacy} also exists and is left alone" : $"using {new_data}");

        if (!Directory.Exists(legacy))
            return new(new_data, false, $"new profile: {new_data}");

        string? why = null;
        // Math.Max guarantees at least one try even when attempts is zero or negative.
        for (var attempt = 1; attempt <= Math.Max(1, attempts); attempt++)
        {
            // The sleep comes before each retry, not after the last one, so 15 attempts at 250 ms
            // wait at most 14 × 250 = 3500 ms.
            if (attempt > 1) Thread.Sleep(delayMs);
            // A blocked attempt still uses up one try and waits, so a copy that keeps running ends
            // in the legacy fallback with this reason.
            if (isBlocked?.Invoke() == true) { why = "another copy of the app is running"; continue; }

            try
            {
                Directory.Move(legacy, new_data);
                return new(new_data, true, $"moved {legacy} to {new_data} (attempt {attempt})");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The last failure's message is kept for the fallback note; earlier ones are
                // overwritten.
                why = ex.Message;
                // Something else made the new folder while we were trying, which is
                // still what the user wants — and reading the old one again would
                // resurrect the data the rename is supposed to leave behind.
                if (Directory.Exists(new_data) && !Directory.Exists(legacy))
                    return new(new_data, false, $"using {new_data}");
            }
        }

        // Read where the data is. The old build writes through its own path, so
        // leaving it put keeps both builds working on one copy of the truth.
        return new(legacy, false, $"kept {legacy} for now ({why}); the move is tried again at the next start");
    }

    /// <summary>
    /// Re-point a capture-folder path that still sits under the old data folder.
    /// Only a path under the old root is rebased; a capture folder the user
    /// pointed anywhere else is theirs and untouched.
    /// </summary>
    public static string RebaseIntoNewDataFolder(string captureFolder, string legacyDataFolder, string newDataFolder)
    {
        // Empty or blank input comes back unchanged, so "not set" stays "not set" instead of
        // becoming the new folder.
        if (string.IsNullOrWhiteSpace(captureFolder)) return captureFolder;
        var value = Trim(captureFolder);
        var legacy = Trim(legacyDataFolder);
        // Both sides are trimmed of trailing separators, so "C:\\Data\\Dorverex\\" matches the
        // legacy root "C:\\Data\\Dorverex".
        if (string.Equals(value, legacy, StringComparison.OrdinalIgnoreCase)) return newDataFolder;
        // The separator in the prefix keeps a sibling such as "Dorverex2" from matching "Dorverex".
        var prefix = legacy + Path.DirectorySeparatorChar;
        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(newDataFolder, value[prefix.Length..])
            : captureFolder;
    }

    /// <summary>
    /// The capture folder a fresh default points at: the new pictures folder if it
    /// exists, otherwise the old one if that exists, otherwise the new one.
    /// </summary>
    public static string DefaultCaptureFolder(string pictures, Func<string, bool> directoryExists)
    {
        var new_shots = Path.Combine(pictures, "Jalbetia Snap");
        var old_shots = Path.Combine(pictures, "Dorverex");
        if (directoryExists(new_shots)) return new_shots;
        return directoryExists(old_shots) ? old_shots : new_shots;
    }

    /// <summary>
    /// A stored capture folder that is empty, or is the old build's default and no
    /// longer exists, is replaced by the current default; any other is kept.
    /// </summary>
    public static string AdoptCaptureFolder(string? stored, string pictures, Func<string, bool> directoryExists)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return DefaultCaptureFolder(pictures, directoryExists);
        var old_shots = Path.Combine(pictures, "Dorverex");
        // The old default is only replaced once it is gone; while it still exists the user's
        // captures stay there.
        return string.Equals(Trim(stored), Trim(old_shots), StringComparison.OrdinalIgnoreCase)
            && !directoryExists(old_shots)
                ? DefaultCaptureFolder(pictures, directoryExists)
                : stored;
    }

    /// <summary>How the new autostart entry starts the app: into the tray.</summary>
    public static string RunCommand(string exePath) => $"\"{exePath}\" {MinimizedArg}";

    /// <summary>The program a Run-key command line names, whatever shape it has.</summary>
    public static string? ExeFromCommand(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var c = command.Trim();
        if (c.StartsWith('"'))
        {
            var end = c.IndexOf('"', 1);
            // An opening quote with no closing one, or an empty pair "\"\"", yields null.
            return end > 1 ? c[1..end] : null;
        }
        // An unquoted path with arguments: the program is everything up to ".exe".
        var exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // The first ".exe" ends the program, so "C:\\My App\\a.exe -x" yields "C:\\My App\\a.exe"
        // despite the space.
        if (exe > 0) return c[..(exe + 4)];
        var space = c.IndexOf(' ');
        // With no ".exe" and no space, the whole trimmed command is the program.
        return space > 0 ? c[..space] : c;
    }

    /// <summary>
    /// What the "start with Windows" entry should become across a rename.
    /// </summary>
    public static RunKeyPlan PlanRunKey(
        string? legacyCommand, string? newCommand, string appDir, string exePath, Func<string, bool> fileExists)
    {
        var new_exe = ExeFromCommand(newCommand);
        string? write = null;
        // Repair the new entry too: one in this install folder that names
        // another program is stale.
        if (new_exe is not null && InFolder(new_exe, appDir) && !SamePath(new_exe, exePath))
            write = RunCommand(exePath);

        var legacy_exe = ExeFromCommand(legacyCommand);
        // Checked after parsing: a blank legacy value means there is nothing to delete, only the
        // new entry may need rewriting.
        if (string.IsNullOrWhiteSpace(legacyCommand))
            return write is null ? RunKeyPlan.Nothing : new(write, false);

        // Only our own old entry is touched: a key we did not write is not ours to
        // delete, and one that points at an install that is still there is working.
        var of_this_app = legacy_exe is not null && InFolder(legacy_exe, appDir);
        // An unparseable legacy command counts as dangling, so it is deleted.
        var dangling = legacy_exe is null || !fileExists(legacy_exe);
        if (!of_this_app && !dangling)
            return write is null ? RunKeyPlan.Nothing : new(write, false);

        // A new entry is only added when none exists; one pointing elsewhere outside this folder
        // is left as the user set it.
        if (new_exe is null) write = RunCommand(exePath);
        return new(write, true);
    }

    /// <summary>
    /// Whether this start is a Dorverex.exe from the install folder while the renamed
    /// exe is installed beside it; that one hands over and yields. A Dorverex.exe from
    /// anywhere else is unrelated and starts.
    /// </summary>
    public static bool ShouldForward(string? processPath, string appDir, Func<string, bool> fileExists)
    {
        if (string.IsNullOrWhiteSpace(processPath)) return false;
        if (!string.Equals(Path.GetFileName(processPath), "Dorverex.exe", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!InFolder(processPath, appDir)) return false;
        // Only the exe's presence is checked, not whether it starts.
        return fileExists(Path.Combine(appDir, "JalbetiaSnap.exe"));
    }

    /// <summary>
    /// What the second instance should launch once it has left: the renamed exe
    /// when it is installed, otherwise the requested one.
    /// </summary>
    public static string RelaunchExe(string appDir, string requestedExe, Func<string, bool> fileExists)
    {
        var new_exe = Path.Combine(appDir, "JalbetiaSnap.exe");
        // Returns a bare file name, not a full path, when the renamed exe is present.
        return fileExists(new_exe) ? "JalbetiaSnap.exe" : requestedExe;
    }

    /// <summary>
    /// The old build's files still present in the install folder, once the renamed
    /// build is installed there.
    /// </summary>
    public static IReadOnlyList<string> LegacyFilesToRemove(string appDir, Func<string, bool> fileExists) =>
        fileExists(Path.Combine(appDir, "JalbetiaSnap.dll"))
            ? Brand.LegacyAppFiles.Select(f => Path.Combine(appDir, f)).Where(fileExists).ToList()
            : [];

    private static bool InFolder(string file, string folder) =>
        string.Equals(Trim(Path.GetDirectoryName(Normalize(file)) ?? ""), Trim(Normalize(folder)), StringComparison.OrdinalIgnoreCase);

    private static bool SamePath(string a, string b) =>
        string.Equals(Trim(Normalize(a)), Trim(Normalize(b)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Resolve "..". GetFileName and GetDirectoryName do not — by design,
    /// they work on the string.</summary>
    private static string Normalize(string path)
    {
        var value = path.Trim().Trim('"');
        try { return Path.GetFullPath(value); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return value; }
    }

    /// <summary>
    /// Trailing separators are stripped so "C:\\A\\" and "C:\\A" compare equal; a drive root loses
    /// its separator too.
    /// </summary>
    private static string Trim(string path) => path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
