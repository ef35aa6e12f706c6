using System.Runtime.InteropServices;

namespace Dorverex.Core.Updates;

/// <summary>A newer version, already matched to this machine.</summary>
public sealed record UpdateOffer(
    SemVersion Version,
    ReleaseFile File,
    Uri Url,
    string? Notes,
    string? Date)
{
    /// <summary>Whether the file is an installer rather than an archive.</summary>
    public bool IsSetup => UpdateFinder.IsSetup(File);
}

/// <summary>
/// Reads the release manifest — the same file the website lists downloads
/// from — and decides whether this machine is behind it.
/// </summary>
/// <remarks>
/// The contract is boring on purpose: manifest → semver of the running build →
/// platform match, <c>{os}-{arch}</c>. The lookups return null on "nothing to do"
/// rather than a result struct — the caller has nothing to say to the ordinary
/// reasons to stay quiet.
/// </remarks>
public static class UpdateFinder
{
    /// <summary>
    /// The manifest is one env-var away from a mirror or a local file; the
    /// contract — semver, os-arch, sha256, relative path resolved against the
    /// manifest's own address — is identical wherever the bytes are.
    /// </summary>
    public static readonly Uri DefaultManifest = new("https://downloads.jalbetia.app/releases.json");

    /// <summary>The environment variable that overrides the manifest address.</summary>
    public const string ManifestOverrideVariable = "JALBETIA_UPDATE_MANIFEST";

    /// <summary>The installer's id suffix.</summary>
    public const string SetupSuffix = "-setup";

    /// <summary>The product id this application reads out of the manifest.</summary>
    public const string Product = "snap";

    /// <summary>The override becomes the manifest address, or <see cref="DefaultManifest"/>.
    /// A path is accepted too: a local copy of the manifest needs no server.</summary>
    public static Uri ManifestLocation(string? overrideValue)
    {
        // A blank or whitespace-only override means "not set", so the default manifest is used.
        if (string.IsNullOrWhiteSpace(overrideValue))
            return DefaultManifest;

        // Schemes other than http, https or file, and text that is not an absolute URI, are
        // treated as a path. A relative path resolves against the current directory, so
        // "releases.json" becomes a file URI under it.
        var value = overrideValue.Trim();
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url)
            || url.Scheme is not ("http" or "https" or "file"))
            return new Uri(Path.GetFullPath(value));
        return url;
    }

    /// <summary>Reads the manifest from a file or over HTTP; throws on anything
    /// but the release contract.</summary>
    public static async Task<ReleaseManifest> LoadAsync(
        HttpClient http, Uri manifest, CancellationToken ct = default)
    {
        // A file URI is read from disk and never goes through the HttpClient, so a local manifest
        // works with no network.
        string text;
        if (manifest.IsFile)
            text = await File.ReadAllTextAsync(manifest.LocalPath, ct).ConfigureAwait(false);
        else
            text = await http.GetStringAsync(manifest, ct).ConfigureAwait(false);
        // Any parse failure propagates to the caller; nothing here catches it.
        return ReleaseManifest.Parse(text);
    }

    /// <summary>Which row of the manifest is this process.</summary>
    public static (string Os, string Arch) CurrentPlatform() =>
        (OsId(), ArchId(RuntimeInformation.ProcessArchitecture));

    /// <summary>
    /// The manifest's machine naming.
    /// </summary>
    public static string OsId()
    {
        if (OperatingSystem.IsWindows())
            return "windows";
        if (OperatingSystem.IsMacOS())
            return "macos";
        if (OperatingSystem.IsLinux())
            return "linux";
        // An unrecognised OS yields "unknown", which no manifest row is expected to match, so
        // PickFile returns null.
        return "unknown";
    }

    /// <summary>
    /// Architectures without a fixed name fall back to the lowercased enum name, so a new
    /// architecture still gets a stable id.
    /// </summary>
    public static string ArchId(Architecture arch) =>
        arch switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            Architecture.Arm => "arm",
            _ => arch.ToString().ToLowerInvariant()
        };

    /// <summary>
    /// Any one of the three signals is enough. A file whose Path ends in ".exe" counts as an
    /// installer even when its id has no suffix.
    /// </summary>
    public static bool IsSetup(ReleaseFile file) =>
        file.Id.EndsWith(SetupSuffix, StringComparison.OrdinalIgnoreCase)
        || file.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        || file.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The file for this platform: the installer for an installed copy, else the archive.
    /// </summary>
    /// <remarks>
    /// An installer is recognised by its <c>-setup</c> id suffix or an <c>.exe</c>
    /// name, so both are checked. An installed copy falls back to the archive when
    /// no installer is published; a copy that is not installed is never offered an
    /// installer.
    /// </remarks>
    public static ReleaseFile? PickFile(ProductRelease release, string os, string arch, bool installed = false)
    {
        // Exact ids win over the Os/Arch fields: first "{os}-{arch}-setup" when installed, then
        // "{os}-{arch}", e.g. "windows-x64-setup", then "windows-x64".
        var key = $"{os}-{arch}";
        ReleaseFile? Named(string id) =>
            release.Files.FirstOrDefault(f => f.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

        // Only an installed copy looks for the installer id; otherwise the suffixed entry is
        // skipped entirely.
        if (installed && Named($"{key}{SetupSuffix}") is { } setup)
            return setup;
        // An installed copy with no installer id falls back to the plain archive id here.
        if (Named(key) is { } archive)
            return archive;

        // When neither id matches, files are chosen by their Os and Arch fields, in manifest
        // order, with the first match winning.
        var forPlatform = release.Files
            .Where(f => f.Os.Equals(os, StringComparison.OrdinalIgnoreCase)
                        && f.Arch.Equals(arch, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Even in this fallback a non-installed copy only ever gets a non-installer file, and an
        // installed one prefers an installer but accepts an archive.
        return (installed ? forPlatform.FirstOrDefault(IsSetup) : null)
               ?? forPlatform.FirstOrDefault(f => !IsSetup(f));
    }

    /// <summary>
    /// An absolute http(s) path as it stands, else the path resolved against the
    /// manifest's address.
    /// </summary>
    public static Uri FileUrl(Uri manifest, string path)
    {
        // Only http and https pass through unchanged; any other absolute scheme, such as file, is
        // resolved as relative text.
        if (Uri.TryCreate(path, UriKind.Absolute, out var absolute)
            && absolute.Scheme is "https" or "http")
            return absolute;
        return new Uri(manifest, path.TrimStart('/'));
    }

    /// <summary>The manifest's release, when strictly newer than the running build.</summary>
    public static ProductRelease? NewerRelease(
        ReleaseManifest manifest, SemVersion current, string product = Product)
    {
        // A manifest without this product's key is not an error; it simply yields no update.
        if (!manifest.Products.TryGetValue(product, out var release))
            return null;
        // An unparseable remote version is treated as "nothing newer" instead of throwing.
        if (!SemVersion.TryParse(release.Version, out var remote))
            return null;
        // An equal version is not an update, and neither is an older one, so a rollback is never
        // offered.
        return remote > current ? release : null;
    }

    /// <summary>The offer for this machine — or null for "nothing to do".</summary>
    /// <remarks>
    /// Null when the manifest has no release of the product above the running
    /// build's version, or no usable file this machine could run.
    /// </remarks>
    public static UpdateOffer? Find(
        ReleaseManifest manifest,
        Uri manifestLocation,
        SemVersion current,
        string os,
        string arch,
        string product = Product,
        bool installed = false)
    {
        // Every null return below means "stay quiet", not a failure.
        var release = NewerRelease(manifest, current, product);
        if (release is null)
            return null;

        var file = PickFile(release, os, arch, installed);
        if (file is null)
            return null;

        // No size or no checksum is nothing to offer and nothing to verify
        // against: the download would have no progress to show, or no way to
        // prove the bytes it saved are the bytes this found.
        if (file.Size <= 0 || string.IsNullOrWhiteSpace(file.Sha256) || string.IsNullOrWhiteSpace(file.Path))
            return null;

        // Notes are trimmed, and blank notes become null so the UI can omit them.
        var notes = string.IsNullOrWhiteSpace(release.Notes) ? null : release.Notes.Trim();
        return new UpdateOffer(
            SemVersion.Parse(release.Version),
            file,
            FileUrl(manifestLocation, file.Path),
            notes,
            release.Date);
    }
}
