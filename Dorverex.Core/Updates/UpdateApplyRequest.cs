using System.Globalization;

namespace Dorverex.Core.Updates;

/// <summary>
/// The helper's command line: <c>--apply-update &lt;pid&gt; &lt;source&gt; &lt;target&gt; &lt;exe&gt;</c>.
/// The app writes it when it hands over an unpacked update; the helper reads it back.
/// </summary>
public sealed record UpdateApplyRequest(int ProcessId, string SourceDir, string TargetDir, string ExeName)
{
    public const string Flag = "--apply-update";

    public static bool IsRequest(string[] args) => args.Length > 0 && args[0] == Flag;

    /// <summary>Null unless the arguments are the flag and the four values.</summary>
    public static UpdateApplyRequest? Parse(string[] args)
    {
        if (args.Length != 5 || !IsRequest(args)) return null;
        if (!int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid)) return null;
        if (args.Skip(2).Any(string.IsNullOrWhiteSpace)) return null;
        return new UpdateApplyRequest(pid, args[2], args[3], args[4]);
    }

    public IReadOnlyList<string> ToArgs() =>
        [Flag, ProcessId.ToString(CultureInfo.InvariantCulture), SourceDir, TargetDir, ExeName];
}
