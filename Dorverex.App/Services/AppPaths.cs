using System.Diagnostics;
using Dorverex.Core.Branding;

namespace Dorverex.App.Services;

/// <summary>Where the app keeps its data, and which desktop it runs on.</summary>
public static class AppPaths
{
    public static bool IsWindows => OperatingSystem.IsWindows();
    public static bool IsMac => OperatingSystem.IsMacOS();

    /// <summary>
    /// The user's application-data folder, the parent of both the new and the legacy data folder;
    /// named even where it does not exist yet (a fresh Linux home has no ~/.config).
    /// </summary>
    internal static string AppDataParent =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>The data folder in use: the new one, or the legacy one while it could not be moved yet.</summary>
    public static string DataFolder => LegacyMigration.ResolveDataFolder(AppDataParent, Directory.Exists);

    /// <summary>Moves the legacy data folder to the new name, unless the old build is still running.</summary>
    public static DataMigrationResult MigrateLegacyData() =>
        LegacyMigration.MigrateDataFolder(AppDataParent, () => Process.GetProcessesByName("Dorverex").Length > 0);
}
