namespace Dorverex.Core.Updates;

/// <summary>How the running copy was installed.</summary>
public enum InstallKind
{
    /// <summary>
    /// Order gives each kind its numeric value; reordering changes any numbers already stored.
    /// </summary>
    Portable,
    CurrentUser,
    AllUsers,
}
