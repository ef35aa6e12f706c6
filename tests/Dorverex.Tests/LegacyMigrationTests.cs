using Dorverex.Core.Branding;

namespace Dorverex.Tests;

public class LegacyMigrationTests : TempFolder
{
    [Fact]
    public void MigrateDataFolder_moves_the_legacy_folder_to_the_new_name()
    {
        Write("Dorverex/settings.json", "{}");

        var result = LegacyMigration.MigrateDataFolder(Root, attempts: 1, delayMs: 0);

        Assert.Equal((P("Jalbetia Snap"), true), (result.Folder, result.Moved));
        Assert.True(File.Exists(P("Jalbetia Snap/settings.json")));
        Assert.False(Directory.Exists(P("Dorverex")));
    }

    [Fact]
    public void MigrateDataFolder_keeps_the_new_folder_when_both_exist()
    {
        Write("Dorverex/settings.json", "old");
        Write("Jalbetia Snap/settings.json", "new");

        var result = LegacyMigration.MigrateDataFolder(Root, attempts: 1, delayMs: 0);

        Assert.Equal((P("Jalbetia Snap"), false), (result.Folder, result.Moved));
        Assert.True(result.IsNoteworthy);
        Assert.Equal("new", File.ReadAllText(P("Jalbetia Snap/settings.json")));
        Assert.Equal("old", File.ReadAllText(P("Dorverex/settings.json")));
    }

    [Fact]
    public void MigrateDataFolder_falls_back_to_the_legacy_folder_while_another_copy_runs()
    {
        Write("Dorverex/settings.json", "{}");

        var result = LegacyMigration.MigrateDataFolder(Root, isBlocked: () => true, attempts: 2, delayMs: 0);

        Assert.Equal((P("Dorverex"), false), (result.Folder, result.Moved));
        Assert.True(Directory.Exists(P("Dorverex")));
        Assert.False(Directory.Exists(P("Jalbetia Snap")));
    }

    [Theory]
    [InlineData("Data/Dorverex", "Data/Jalbetia Snap")]
    [InlineData("Data/DORVEREX/Shots", "Data/Jalbetia Snap/Shots")]
    [InlineData("Data/Dorverex2/Shots", "Data/Dorverex2/Shots")]  // a sibling is not under the old root
    public void RebaseIntoNewDataFolder_moves_only_paths_under_the_old_root(string capture, string expected) =>
        Assert.Equal(P(expected), LegacyMigration.RebaseIntoNewDataFolder(P(capture), P("Data/Dorverex"), P("Data/Jalbetia Snap")));

    [Fact]
    public void RebaseIntoNewDataFolder_leaves_an_unset_folder_unset() =>
        Assert.Equal("", LegacyMigration.RebaseIntoNewDataFolder("", P("Data/Dorverex"), P("Data/Jalbetia Snap")));

    [Theory]
    [InlineData("App", true, true)]     // ours, still there: replaced by the renamed exe
    [InlineData("Other", false, true)]  // someone else's, dangling: removed
    [InlineData("Other", true, false)]  // someone else's and working: left alone
    public void PlanRunKey_replaces_a_stale_legacy_entry(string legacyFolder, bool legacyExists, bool replaced)
    {
        var exe = P("App/JalbetiaSnap.exe");
        var legacyExe = P(legacyFolder + "/Dorverex.exe");
        var plan = LegacyMigration.PlanRunKey($"\"{legacyExe}\" --minimized", null, P("App"), exe,
            f => legacyExists && f == legacyExe);

        Assert.Equal(replaced ? new RunKeyPlan($"\"{exe}\" --minimized", true) : RunKeyPlan.Nothing, plan);
    }

    [Fact]
    public void PlanRunKey_repairs_a_new_entry_naming_another_exe_in_the_install_folder()
    {
        var exe = P("App/JalbetiaSnap.exe");
        Assert.Equal(new RunKeyPlan(LegacyMigration.RunCommand(exe), false),
            LegacyMigration.PlanRunKey(null, P("App/Old.exe"), P("App"), exe, _ => true));
        Assert.True(LegacyMigration.PlanRunKey(null, LegacyMigration.RunCommand(exe), P("App"), exe, _ => true).IsNothing);
    }

    [Theory]
    [InlineData("App/dorverex.EXE", true, true)]
    [InlineData("App/Dorverex.exe", false, false)]      // renamed exe not installed
    [InlineData("Other/Dorverex.exe", true, false)]     // an unrelated copy
    [InlineData("App/JalbetiaSnap.exe", true, false)]   // already the new exe
    public void ShouldForward_and_RelaunchExe_hand_over_to_the_installed_renamed_exe(string process, bool installed, bool forward)
    {
        var app = P("App");
        bool FileExists(string f) => installed && f == Path.Combine(app, "JalbetiaSnap.exe");

        Assert.Equal(forward, LegacyMigration.ShouldForward(P(process), app, FileExists));
        Assert.Equal(installed ? "JalbetiaSnap.exe" : "Dorverex.exe", LegacyMigration.RelaunchExe(app, "Dorverex.exe", FileExists));
    }
}
