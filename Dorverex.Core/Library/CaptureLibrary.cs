using System.IO;

namespace Dorverex.Core.Library;

/// <summary>
/// The captures library: a plain folder of screenshots, each optionally paired with a JSON sidecar
/// (<c>&lt;name&gt;.jalbetia.json</c>, legacy <c>&lt;name&gt;.dorverex.json</c> still read) holding
/// the snap metadata.
/// </summary>
public sealed record CaptureEntry(string ImagePath, string? SidecarPath, DateTime Created)
{
    public string Name => Path.GetFileNameWithoutExtension(ImagePath);
}

public sealed class CaptureStore
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg"];
    public const string SidecarSuffix = ".jalbetia.json";
    public const string LegacySidecarSuffix = ".dorverex.json";

    public CaptureStore(string folder) => Folder = folder;

    public string Folder { get; }

    public void EnsureFolder() => Directory.CreateDirectory(Folder);

    /// <summary>A non-colliding image path for a new capture (defaults to .png).</summary>
    public string NewImagePath(DateTime now, string extension = ".png")
    {
        EnsureFolder();
        // Hyphens in the time keep the name free of colons, which Windows file names reject.
        var baseName = $"Jalbetia Snap {now:yyyy-MM-dd HH-mm-ss}";
        var path = Path.Combine(Folder, baseName + extension);
        var n = 2;
        // Collisions get " (2)", " (3)" and so on, e.g. "Jalbetia Snap 2024-05-01 10-00-00
        // (2).png", because the name only has one-second resolution.
        while (File.Exists(path))
            path = Path.Combine(Folder, $"{baseName} ({n++}){extension}");
        return path;
    }

    /// <summary>
    /// Matching ignores case, so ".PNG" and ".Jpg" files are listed too.
    /// </summary>
    public static bool IsImage(string path) => Array.Exists(ImageExtensions, e =>
        string.Equals(e, Path.GetExtension(path), StringComparison.OrdinalIgnoreCase));

    /// <summary>Candidate sidecar paths, preferred (.jalbetia.json) first, then the legacy .dorverex.json.</summary>
    public static IReadOnlyList<string> SidecarCandidates(string imagePath)
    {
        // With no directory part the sidecar paths are relative to the current directory.
        var dir = Path.GetDirectoryName(imagePath) ?? "";
        var stem = Path.GetFileNameWithoutExtension(imagePath);
        return [Path.Combine(dir, stem + SidecarSuffix), Path.Combine(dir, stem + LegacySidecarSuffix)];
    }

    /// <summary>The first existing sidecar for the image, or null.</summary>
    public static string? FindSidecar(string imagePath) => SidecarCandidates(imagePath).FirstOrDefault(File.Exists);

    /// <summary>
    /// The sidecar to save THIS image to: wherever its sidecar already lives, else the new
    /// .jalbetia.json name. The load/save pair must resolve the preferred name the same way or
    /// they split between an old and new sidecar and annotations half-vanish.
    /// </summary>
    public static string SidecarFor(string imagePath) => FindSidecar(imagePath) ?? SidecarCandidates(imagePath)[0];

    /// <summary>Every image in the folder with its sidecar if present, newest first.</summary>
    public IReadOnlyList<CaptureEntry> List()
    {
        // A folder that was never created reads as an empty library rather than an error.
        if (!Directory.Exists(Folder)) return [];
        return Directory.EnumerateFiles(Folder)
            .Where(IsImage)
            .Select(p => new CaptureEntry(p, FindSidecar(p), File.GetCreationTime(p)))
            .OrderByDescending(e => e.Created)
            .ToList();
    }

    public void Delete(CaptureEntry entry)
    {
        if (File.Exists(entry.ImagePath)) File.Delete(entry.ImagePath);
        // The listed sidecar is deleted first; the loop then removes whichever candidate is left,
        // so an image with both a new and a legacy sidecar leaves neither behind.
        if (entry.SidecarPath is not null && File.Exists(entry.SidecarPath)) File.Delete(entry.SidecarPath);
        // also clear a legacy sidecar if the preferred one was the one listed
        foreach (var candidate in SidecarCandidates(entry.ImagePath))
            if (File.Exists(candidate)) File.Delete(candidate);
    }
}
