using Dorverex.Core.Updates;

namespace Dorverex.Tests;

public class UpdateFinderTests
{
    private static readonly Uri Location = new("https://downloads.example/app/releases.json");

    /// <summary>
    /// Four files test the filters. The linux entry has a blank hash, so it is never offered. The
    /// notes carry surrounding whitespace that the offer must trim to "Fixes.".
    /// </summary>
    private static readonly ReleaseManifest Manifest = ReleaseManifest.Parse("""
        {
          "products": {
            "snap": {
              "version": "1.2.0", "date": "2025-01-02", "notes": "  Fixes.\n ",
              "files": [
                { "id": "windows-x64", "os": "windows", "arch": "x64", "name": "Jalbetia Snap.zip",
                  "size": 10, "sha256": "aa", "path": "1.2.0/Jalbetia Snap.zip" },
                { "id": "windows-x64-setup", "os": "windows", "arch": "x64", "name": "setup.exe",
                  "size": 20, "sha256": "bb", "path": "https://cdn.example/setup.exe" },
                { "id": "linux-x64", "os": "linux", "arch": "x64", "name": "snap.tar.gz",
                  "size": 5, "sha256": " ", "path": "1.2.0/snap.tar.gz" },
                { "id": "mac", "os": "macos", "arch": "arm64", "name": "snap.zip",
                  "size": 5, "sha256": "cc", "path": "1.2.0/mac.zip" }
              ]
            }
          }
        }
        """);

    [Theory]
    [InlineData("1.1.9", "windows", false, "windows-x64", "https://downloads.example/app/1.2.0/Jalbetia%20Snap.zip")]
    [InlineData("1.2.0-rc.1", "windows", true, "windows-x64-setup", "https://cdn.example/setup.exe")]
    [InlineData("1.1.0", "macos", false, "mac", "https://downloads.example/app/1.2.0/mac.zip")] // matched by Os/Arch
    [InlineData("1.2.0", "windows", false, null, null)]      // equal
    [InlineData("1.1.0", "linux", false, null, null)]        // no hash
    [InlineData("1.1.0", "freebsd", false, null, null)]      // no file for the platform
    public void Find_offers_the_platform_file_of_a_newer_release(string current, string os, bool installed,
        string? fileId, string? url)
    {
        // Only the mac entry is arm64, so the arch follows the os.
        var arch = os == "macos" ? "arm64" : "x64";
        var offer = UpdateFinder.Find(Manifest, Location, SemVersion.Parse(current), os, arch, installed: installed);

        Assert.Equal(fileId, offer?.File.Id);
        if (offer is null) return;
        Assert.Equal(url, offer.Url.AbsoluteUri);
        Assert.Equal((SemVersion.Parse("1.2.0"), "Fixes.", "2025-01-02"), (offer.Version, offer.Notes, offer.Date));
        Assert.Equal(installed, offer.IsSetup);
    }

    [Fact]
    public void Find_ignores_other_products() =>
        Assert.Null(UpdateFinder.Find(Manifest, Location, SemVersion.Parse("0.1.0"), "windows", "x64", product: "other"));

    /// <summary>
    /// A leading slash still resolves under the manifest folder, giving h.example/a/1.0/x.zip
    /// rather than the host root.
    /// </summary>
    [Theory]
    [InlineData("https://h.example/a/releases.json", "/1.0/x.zip", "https://h.example/a/1.0/x.zip")]
    [InlineData("https://h.example/a/releases.json", "http://cdn.example/x.zip", "http://cdn.example/x.zip")]
    public void FileUrl_resolves_a_relative_path_against_the_manifest(string manifest, string path, string expected) =>
        Assert.Equal(expected, UpdateFinder.FileUrl(new Uri(manifest), path).AbsoluteUri);
}
