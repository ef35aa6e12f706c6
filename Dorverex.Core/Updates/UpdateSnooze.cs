namespace Dorverex.Core.Updates;

/// <summary>
/// Remembers declined prompts, per version, for the life of the process.
/// </summary>
/// <remarks>
/// Snoozing is per-version: a <i>newer</i> release is still announced.
/// </remarks>
public sealed class UpdateSnooze
{
    /// <summary>
    /// This is in memory only, so every snooze is forgotten when the process exits.
    /// </summary>
    private readonly HashSet<SemVersion> _snoozed = new();

    /// <summary>
    /// Snoozing a version twice is harmless because the set ignores duplicates.
    /// </summary>
    public void Snooze(SemVersion version) => _snoozed.Add(version);

    /// <summary>
    /// The match is exact, so a different version, whether newer or older, is not snoozed.
    /// </summary>
    public bool IsSnoozed(SemVersion version) => _snoozed.Contains(version);
}
