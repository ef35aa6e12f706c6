namespace Dorverex.Tests;

/// <summary>A fresh folder under the system temp path per test, deleted afterwards.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "dorverex-tests-" + Guid.NewGuid().ToString("N"));

    protected TempFolder() => Directory.CreateDirectory(Root);

    /// <summary>A path under <see cref="Root"/>; "/" in <paramref name="rel"/> is the platform separator.</summary>
    protected string P(string rel) => Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));

    protected string Write(string rel, string text)
    {
        var path = P(rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true);
        GC.SuppressFinalize(this);
    }
}
