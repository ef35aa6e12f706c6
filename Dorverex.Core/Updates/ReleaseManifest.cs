using System.Text.Json;

namespace Dorverex.Core.Updates;

/// <summary>One installable build of a product.</summary>
public sealed record ReleaseFile
{
    /// <summary>The <c>os-arch</c> key, possibly suffixed:
    /// <c>windows-x64-setup</c> is the Windows installer.</summary>
    public string Id { get; init; } = "";

    /// <summary>Compared to the running machine's operating system.</summary>
    public string Os { get; init; } = "";

    /// <summary>Compared to the running process's architecture.</summary>
    public string Arch { get; init; } = "";

    /// <summary>
    /// The file name, spaces included.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>Byte count for the download's progress bar; the bytes themselves
    /// are checked by <see cref="Sha256"/>.</summary>
    public long Size { get; init; }

    /// <summary>
    /// The URL is not the trust anchor; this hash is.
    /// </summary>
    public string Sha256 { get; init; } = "";

    /// <summary>
    /// Relative to the manifest's address, or an absolute http(s) address.
    /// </summary>
    public string Path { get; init; } = "";
}

/// <summary>One shipped version of one product.</summary>
/// <remarks>
/// The manifest is one object keyed by product, so a second application is a key
/// and a binary. The website reads the same objects for its download buttons:
/// one list, two readers.
/// </remarks>
public sealed record ProductRelease
{
    /// <summary>Compared, with SemVersion, to the running build's own.</summary>
    public string Version { get; init; } = "";

    /// <summary>Display text only.</summary>
    public string Date { get; init; } = "";

    /// <summary>Display text only.</summary>
    public string Commit { get; init; } = "";

    /// <summary>Release notes; trimmed, and dropped when blank.</summary>
    public string Notes { get; init; } = "";

    /// <summary>
    /// Whatever this release ships, for any subset of platforms.
    /// </summary>
    public IReadOnlyList<ReleaseFile> Files { get; init; } = Array.Empty<ReleaseFile>();
}

/// <summary>
/// The whole manifest: one object keyed by product.
/// </summary>
/// <remarks>
/// A second application is a key and a binary. The website reads the same
/// objects for its download buttons: one list, two readers.
/// </remarks>
public sealed record ReleaseManifest
{
    /// <summary>
    /// Manifest keys are matched regardless of case, so "files", "Files" and "FILES" all bind to
    /// the same property. Product ids stay dictionary keys and keep the JSON's exact case.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>All releases keyed by product id.</summary>
    public IReadOnlyDictionary<string, ProductRelease> Products { get; init; } =
        new Dictionary<string, ProductRelease>();

    /// <summary>Read a manifest's JSON.</summary>
    /// <exception cref="JsonException">The text does not match this contract.</exception>
    /// <exception cref="FormatException">The JSON is <c>null</c>.</exception>
    public static ReleaseManifest Parse(string json) =>
        JsonSerializer.Deserialize<ReleaseManifest>(json, Options)
            ?? throw new FormatException("The release manifest is empty.");
}
