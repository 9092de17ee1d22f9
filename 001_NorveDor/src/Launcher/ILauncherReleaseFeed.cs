/*
 * Declares an asynchronous check of a current product version, cancellable by token, plus enums
 * for the check's states and the launcher's choices.
 */
using System.Net.Http;
using System.Text.Json;

namespace InRef.Launcher;

internal interface ILauncherReleaseFeed
{
    Task<LauncherReleaseCheck> CheckAsync(ProductVersion currentVersion, CancellationToken cancellationToken);
}

internal enum LauncherCheckState
{
    /// <summary>
    /// Checking is the first member, so it is the enum's default value.
    /// </summary>
    Checking,
    Latest,
    UpdateAvailable,
    Unavailable,
    Offline
}

internal enum LauncherDecision
{
    Exit,
    Online,
    LocalAccountServer,
    Offline
}
