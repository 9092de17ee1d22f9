/*
 * Data shapes for an add-on install: a result with a success flag, message and optional path and
 * version details, a mutable receipt recording the add-on, the application version, paths and
 * install time, and optional execution settings for a process timeout and callbacks.
 */
using System.Diagnostics;

namespace InRef.Services.Bridges;

/// <summary>
/// The trailing fields default to empty strings, so a failure result needs only the flag and a
/// message.
/// </summary>
internal sealed record BlenderAddonInstallResult(
    bool Succeeded,
    string Message,
    string ExecutablePath = "",
    string BlenderVersion = "",
    string AddonPath = "");

internal sealed class BlenderAddonInstallReceipt
{
    public bool Success { get; set; }
    public int ManifestVersion { get; set; }
    public string AddonVersion { get; set; } = string.Empty;
    public string AddonFingerprint { get; set; } = string.Empty;
    public string BlenderVersion { get; set; } = string.Empty;
    public string AddonPath { get; set; } = string.Empty;
    public string BlenderExecutable { get; set; } = string.Empty;
    public DateTime InstalledUtc { get; set; }
}

internal sealed class BlenderAddonInstallExecutionOptions
{
    internal TimeSpan? Timeout { get; init; }
    internal Action<ProcessStartInfo, string>? ConfigureProcess { get; init; }
    internal Action<int>? ProcessStarted { get; init; }
}
