using Dorverex.Core.Updates;

namespace Dorverex.Tests;

public class UpdatePackageTests : TempFolder
{
    private readonly List<string> _log = [];

    [Fact]
    public void Apply_replaces_and_adds_files_and_removes_the_backup()
    {
        Write("src/app.dll", "new app");
        Write("src/lang/hu.json", "new hu");
        Write("dst/app.dll", "old app");
        Write("dst/user.cfg", "mine");
        // A backup folder left from an earlier run must not block the apply and is gone
        // afterwards.
        Write($"dst/{UpdatePackage.BackupFolder}/stale.dll", "stale");

        UpdatePackage.Apply(P("src"), P("dst"), _log.Add);

        Assert.Equal("new app", File.ReadAllText(P("dst/app.dll")));
        Assert.Equal("new hu", File.ReadAllText(P("dst/lang/hu.json")));
        // Files the update does not carry are left untouched.
        Assert.Equal("mine", File.ReadAllText(P("dst/user.cfg")));
        Assert.False(Directory.Exists(P($"dst/{UpdatePackage.BackupFolder}")));
    }

    [Fact]
    public void Apply_rolls_back_when_a_copy_fails_and_rethrows()
    {
        Write("src/a.dll", "new a");
        Write("src/a2.dll", "new a2");  // no old copy: must be removed again
        Write("src/b.dll", "new b");
        Write("dst/a.dll", "old a");
        Directory.CreateDirectory(P("dst/b.dll")); // a directory where the update has a file: the copy fails

        // The failure must restore replaced files, delete files it newly added, and log a line
        // starting with "copy failed".
        Assert.ThrowsAny<IOException>(() => UpdatePackage.Apply(P("src"), P("dst"), _log.Add));

        Assert.Equal("old a", File.ReadAllText(P("dst/a.dll")));
        Assert.False(File.Exists(P("dst/a2.dll")));
        Assert.True(Directory.Exists(P("dst/b.dll")));
        Assert.Contains(_log, l => l.StartsWith("copy failed"));
    }

    [Fact]
    public void UpdateApplyRequest_round_trips_through_its_arguments()
    {
        // Paths with spaces check that the arguments survive quoting both ways.
        var request = new UpdateApplyRequest(4321, P("new build"), P("Jalbetia Snap"), "JalbetiaSnap.exe");
        string[] args = [.. request.ToArgs()];
        Assert.True(UpdateApplyRequest.IsRequest(args));
        Assert.Equal(request, UpdateApplyRequest.Parse(args));
    }

    /// <summary>
    /// Rejected cases: an extra argument, the wrong switch, a negative number and a blank path.
    /// </summary>
    [Theory]
    [InlineData("--apply-update|12|src|dst|app.exe|extra")]
    [InlineData("--update|12|src|dst|app.exe")]
    [InlineData("--apply-update|-12|src|dst|app.exe")]
    [InlineData("--apply-update|12|src| |app.exe")]
    public void UpdateApplyRequest_Parse_rejects_bad_arguments(string joined) =>
        Assert.Null(UpdateApplyRequest.Parse(joined.Split('|')));

    [Theory]
    [InlineData("apps/snap", "\"apps/snap/\"", null, false, InstallKind.CurrentUser)]   // quoted, trailing separator
    [InlineData("apps/snap", null, "apps/snap", false, InstallKind.AllUsers)]
    [InlineData("apps/snap", "other", "other", false, InstallKind.Portable)]
    [InlineData("pf/Jalbetia Snap", null, null, true, InstallKind.AllUsers)]   // Inno under Program Files
    [InlineData("pf2/Jalbetia Snap", null, null, true, InstallKind.CurrentUser)] // a sibling of Program Files
    public void Installation_Detect_reads_the_install_kind(string baseDir, string? user, string? machine, bool inno, InstallKind kind)
    {
        // A quoted value stays quoted, with only the path inside made absolute.
        string? Abs(string? rel) => rel is null ? null : rel.StartsWith('"') ? $"\"{P(rel.Trim('"'))}\"" : P(rel);
        // The empty entry must not match every folder. A prefix match on the text alone would
        // wrongly put pf2 under pf.
        Assert.Equal(kind, Installation.Detect(P(baseDir), Abs(user), Abs(machine), inno, [P("pf"), "", P("pf86")]));
    }
}
