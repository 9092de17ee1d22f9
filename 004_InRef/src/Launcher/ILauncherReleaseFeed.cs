/*
 * Declares an asynchronous, cancellable check of the release feed against the running product
 * version.
 */
namespace InRef.Launcher;

internal interface ILauncherReleaseFeed
{
    Task<LauncherReleaseCheck> CheckAsync(ProductVersion currentVersion, CancellationToken cancellationToken);
}
