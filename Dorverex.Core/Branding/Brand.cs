namespace Dorverex.Core.Branding;

/// <summary>File names of the product before and after the rename.</summary>
public static class Brand
{
    /// <summary>The files the pre-rename build installed, which the renamed build replaces.</summary>
    public static readonly IReadOnlyList<string> LegacyAppFiles =
    [
        "Dorverex.exe", "Dorverex.dll", "Dorverex.pdb", "Dorverex.deps.json", "Dorverex.runtimeconfig.json",
    ];
}
