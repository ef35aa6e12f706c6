/*
 * These tests check UpdateService's update check, download verification and unpacking, using a
 * releases.json and a snap.zip written to a temporary folder for each test. Service writes both
 * files, points UpdateFinder.ManifestOverrideVariable at the manifest only while the service is
 * constructed, and clears it afterwards, so the service must pick up the path when it is built.
 * Each test calls CheckAsync, sometimes followed by UpdateNow, and then asserts the status text,
 * the banner and offer flags, and what is left in the update work folder under
 * AppPaths.DataFolder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Dorverex.App.Services;
using Dorverex.Core.I18n;
using Dorverex.Core.Updates;

namespace Dorverex.App.Tests;

/// <summary>The update check and the download's verification, against a manifest file in a temp folder.</summary>
public class UpdateServiceTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own release folder.
    /// </summary>
    private readonly string _dir = Path.Combine(TestApp.Root, "releases-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The platform as "os-arch", the same form a manifest file id must have to match this machine.
    /// </summary>
    private static readonly string Platform = string.Join('-', UpdateFinder.CurrentPlatform().Os, UpdateFinder.CurrentPlatform().Arch);
    /// <summary>
    /// The folder holding downloads and the staging directory that the damaged-package tests expect
    /// to be removed.
    /// </summary>
    private static string WorkFolder => Path.Combine(AppPaths.DataFolder, "update");

    /// <summary>A service reading a manifest of one release with one file (its size and hash taken from <paramref name="bytes"/>).</summary>
    private UpdateService Service(string version, byte[] bytes, string? fileId = null, long? size = null, string? sha = null, string? json = null)
    {
        // By default the manifest describes the bytes exactly. The size, sha and fileId arguments
        // let a test break one field, and json replaces the whole manifest text.
        Directory.CreateDirectory(_dir);
        File.WriteAllBytes(Path.Combine(_dir, "snap.zip"), bytes);
        // The hash is 64 lowercase hex characters computed from the bytes actually written.
        var file = new { id = fileId ?? Platform, name = "snap.zip", path = "snap.zip", size = size ?? bytes.Length,
            sha256 = sha ?? Convert.ToHexStringLower(SHA256.HashData(bytes)) };
        var manifest = Path.Combine(_dir, "releases.json");
        File.WriteAllText(manifest, json ?? JsonSerializer.Serialize(new { products = new { snap = new { version, notes = "n", files = new[] { file } } } }));
        // The finally clears the variable even if the constructor throws, so no later test reads
        // this manifest by accident.
        Environment.SetEnvironmentVariable(UpdateFinder.ManifestOverrideVariable, manifest);
        try { return new UpdateService(); }
        finally { Environment.SetEnvironmentVariable(UpdateFinder.ManifestOverrideVariable, null); }
    }

    /// <summary>
    /// A newer version gives "available", the running version gives "upToDate", a file id for
    /// another platform gives "noBuild", and invalid JSON gives "checkFailed".
    /// </summary>
    [AvaloniaTheory]
    [InlineData("99.0.0", null, null, "update.available")]
    [InlineData("same", null, null, "update.upToDate")]
    [InlineData("99.0.0", "plan9-x64", null, "update.noBuild")]
    [InlineData("99.0.0", null, "{ not json", "update.checkFailed")]
    public async Task A_check_offers_only_a_newer_build_for_this_machine(string version, string? fileId, string? json, string key)
    {
        var updates = Service(version == "same" ? AppServices.Version : version, [1, 2, 3], fileId, json: json);

        await updates.CheckAsync(manual: true);

        // Each expected message is filled with the same placeholders that the service uses.
        var expected = key switch
        {
            "update.available" => Loc.F(key, ("v", version)),
            "update.upToDate" => Loc.F(key, ("v", AppServices.Version)),
            "update.noBuild" => Loc.F(key, ("v", version), ("platform", Platform)),
            _ => Loc.F(key, ("error", "")),
        };
        // The failure message is built with an empty error, so only its start is compared, since
        // the parser's error text follows it.
        if (key == "update.checkFailed") Assert.StartsWith(expected, updates.CheckStatus);
        else Assert.Equal(expected, updates.CheckStatus);
        // Only an available update sets the offer and the banner, and checking is over once the
        // await returns.
        Assert.Equal(key == "update.available", updates.HasOffer);
        Assert.Equal(key == "update.available", updates.ShowBanner);
        Assert.False(updates.IsChecking);
    }

    [AvaloniaFact]
    public async Task Later_hides_that_version_from_the_banner_and_tray_even_after_the_next_check()
    {
        var updates = Service("99.0.0", [1, 2, 3]);
        await updates.CheckAsync(manual: false);

        // Later dismisses 99.0.0, and the second automatic check finds the same version, so it
        // stays hidden.
        updates.Later();
        await updates.CheckAsync(manual: false);

        Assert.False(updates.HasOffer);
        Assert.False(updates.ShowBanner);
        // Settings still installs it on request.
        Assert.True(updates.CanInstall);
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_damaged_download_is_deleted_and_nothing_is_installed(bool wrongSize)
    {
        byte[] bytes = [1, 2, 3, 4];
        // With wrongSize the manifest lists 5 bytes for a 4-byte file. Otherwise the size is right
        // and only the listed hash is replaced.
        var updates = Service("99.0.0", bytes, size: wrongSize ? 5 : null, sha: wrongSize ? null : new string('0', 64));
        await updates.CheckAsync(manual: true);

        await updates.UpdateNow();

        // The size message names the listed 5 and the actual 4.
        var expected = wrongSize ? Loc.F("update.sizeMismatch", ("expected", 5), ("actual", 4)) : Loc.T("update.hashMismatch");
        Assert.Equal(expected, updates.BannerError);
        Assert.Equal(expected, updates.StatusText);
        // After a failed check neither the download nor a staging folder is left behind.
        Assert.False(File.Exists(Path.Combine(WorkFolder, "snap.zip")));
        Assert.False(Directory.Exists(Path.Combine(WorkFolder, "staging")));
        Assert.False(updates.IsReady);

        // A later check that finds nothing newer leaves no banner with the old error.
        var manifest = Path.Combine(_dir, "releases.json");
        // Lowering the listed version makes the next check find nothing newer.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("99.0.0", "0.0.1"));
        await updates.CheckAsync(manual: true);
        Assert.False(updates.ShowBanner);
    }

    [AvaloniaFact]
    public async Task A_verified_archive_without_the_app_is_refused_before_anything_is_replaced()
    {
        // The archive holds only readme.txt. leaveOpen keeps the stream usable after the archive
        // is disposed, which is when the zip is finished.
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            using (var writer = new StreamWriter(archive.CreateEntry("readme.txt").Open())) writer.Write("no app here");
        // Size and hash are taken from the real zip bytes, so verification passes and the
        // unpacking step is reached.
        var updates = Service("99.0.0", zip.ToArray());
        await updates.CheckAsync(manual: true);

        await updates.UpdateNow();

        // The download passed its size and hash checks and reached the unpacking.
        Assert.Equal(Loc.F("update.badPackage", ("exe", OperatingSystem.IsWindows() ? "JalbetiaSnap.exe" : "JalbetiaSnap")), updates.BannerError);
        // The staging folder is removed once the package is refused.
        Assert.False(Directory.Exists(Path.Combine(WorkFolder, "staging")));
        // The offer stays installable after the refusal.
        Assert.True(updates.CanInstall);
    }
}
