/*
 * Parses, orders and prints semantic versions: TryParse removes one optional leading v, splits off
 * build metadata and then the pre-release, and checks for two or three numeric parts. CompareTo
 * ranks by major, minor and patch, then by pre-release identifiers. Equality and hashing follow
 * that ordering, so build metadata never affects them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Dorverex.Core.Updates;

/// <summary>
/// A semantic version, <c>major.minor.patch[-prerelease][+build]</c>, ordered by semver
/// precedence: a pre-release sorts below its release, build metadata is ignored.
/// </summary>
public sealed class SemVersion : IEquatable<SemVersion>
{
    private SemVersion(int major, int minor, int patch, string preRelease, string build)
    {
        Major = major; Minor = minor; Patch = patch; PreRelease = preRelease; Build = build;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string PreRelease { get; }
    public string Build { get; }

    /// <exception cref="FormatException">The text is not a semantic version.</exception>
    public static SemVersion Parse(string text) =>
        TryParse(text, out var v) ? v : throw new FormatException($"Not a semantic version: '{text}'.");

    /// <summary>A leading "v" and a missing patch ("1.4") are accepted.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out SemVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();
        if (s.StartsWith('v') || s.StartsWith('V')) s = s[1..];
        var build = "";
        var plus = s.IndexOf('+');
        // Build metadata is split off first, at the first '+', so a hyphen inside it is not read
        // as a pre-release: "1.2.3-rc.1+exp-7" gives build "exp-7" and pre-release "rc.1".
        if (plus >= 0) { build = s[(plus + 1)..]; s = s[..plus]; if (!ValidIdentifiers(build, false)) return false; }
        var pre = "";
        var dash = s.IndexOf('-');
        // Only the first '-' separates the pre-release, so "1.0.0-alpha-2" has pre-release
        // "alpha-2".
        if (dash >= 0) { pre = s[(dash + 1)..]; s = s[..dash]; if (!ValidIdentifiers(pre, true)) return false; }
        var parts = s.Split('.');
        if (parts.Length is < 2 or > 3) return false;
        // A missing patch stays 0, so "1.4" parses as 1.4.0.
        var numbers = new int[3];
        // IsNumber rejects empty parts and leading zeros such as "01". NumberStyles.None rejects
        // signs and spaces. A value past int.MaxValue fails TryParse, so the whole parse returns
        // false.
        for (var i = 0; i < parts.Length; i++)
            if (!IsNumber(parts[i]) || !int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        version = new SemVersion(numbers[0], numbers[1], numbers[2], pre, build);
        return true;
    }

    private static bool IsNumber(string s) => s.Length > 0 && s.All(char.IsAsciiDigit) && (s.Length == 1 || s[0] != '0');

    /// <summary>
    /// In a pre-release, an identifier made only of digits must not start with zero; "0a" passes
    /// because it is not all digits.
    /// </summary>
    private static bool ValidIdentifiers(string s, bool noLeadingZeros) => s.Split('.').All(id =>
        id.Length > 0 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
        && (!noLeadingZeros || !id.All(char.IsAsciiDigit) || IsNumber(id)));

    public int CompareTo(SemVersion? other)
    {
        // A null counts as lower than any version.
        if (other is null) return 1;
        var c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;
        // A release outranks any of its pre-releases.
        if (PreRelease.Length == 0 || other.PreRelease.Length == 0)
            return (PreRelease.Length == 0 ? 1 : 0) - (other.PreRelease.Length == 0 ? 1 : 0);
        var a = PreRelease.Split('.');
        var b = other.PreRelease.Split('.');
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            // Leading zeros are rejected for numeric identifiers, so a longer digit string is the
            // larger number, and "10" beats "9" without parsing. For example, alpha.1 sorts below
            // alpha.beta because 1 is numeric.
            var an = a[i].All(char.IsAsciiDigit);
            var bn = b[i].All(char.IsAsciiDigit);
            // Numeric identifiers compare as numbers and sort below alphanumeric ones.
            c = an && bn ? a[i].Length != b[i].Length ? a[i].Length.CompareTo(b[i].Length) : string.CompareOrdinal(a[i], b[i])
                : an ? -1 : bn ? 1 : string.CompareOrdinal(a[i], b[i]);
            // Math.Sign turns the size of CompareOrdinal's result into -1 or 1.
            if (c != 0) return Math.Sign(c);
        }
        // When every shared identifier is equal, the longer list ranks higher, so alpha sorts
        // below alpha.1.
        return a.Length.CompareTo(b.Length);
    }

    /// <summary>
    /// 1.0.0+a equals 1.0.0+b.
    /// </summary>
    public bool Equals(SemVersion? other) => other is not null && CompareTo(other) == 0;
    public override bool Equals(object? obj) => Equals(obj as SemVersion);
    /// <summary>
    /// Build is left out of the hash so the hash agrees with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch, PreRelease);

    public static bool operator <(SemVersion a, SemVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(SemVersion a, SemVersion b) => a.CompareTo(b) > 0;

    /// <summary>
    /// The output is always the full form, so "v1.4" prints as "1.4.0".
    /// </summary>
    public override string ToString() =>
        $"{Major}.{Minor}.{Patch}" + (PreRelease.Length > 0 ? "-" + PreRelease : "") + (Build.Length > 0 ? "+" + Build : "");
}
