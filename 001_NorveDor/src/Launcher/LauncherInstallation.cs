namespace InRef.Launcher;

/// <summary>
/// An installed release: its version, its versions/&lt;version&gt; directory and the InRef.exe inside it.
/// Activated is true once current.json names this release.
/// </summary>
internal sealed record LauncherInstallation(
    ProductVersion Version,
    string Directory,
    string ExecutablePath,
    bool Activated);
