namespace InRef.Launcher;

/// <summary>A normalized update progress sample used by presentation code.</summary>
internal sealed record LauncherUpdateProgress(
    string Stage,
    long CompletedBytes,
    long TotalBytes)
{
    /// <summary>
    /// A zero or negative total yields 0 rather than dividing by zero; overshoot is clamped, so 150
    /// of 100 bytes reports 100.
    /// </summary>
    internal double Percentage => TotalBytes > 0
        ? Math.Clamp(CompletedBytes * 100d / TotalBytes, 0d, 100d)
        : 0d;
}
