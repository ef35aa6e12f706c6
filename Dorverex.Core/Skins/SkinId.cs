/*
 * Five built-in skins; Dark is the default value zero.
 */
namespace Dorverex.Core.Skins;

/// <summary>Built-in skins.</summary>
public enum SkinId
{
    Dark,
    Light,
    Winamp,
    Matrix,
    Aurora,
}
