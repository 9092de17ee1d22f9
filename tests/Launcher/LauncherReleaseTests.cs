/*
 * Checks the launcher's update path from end to end against an in-process server that publishes
 * release 1.2.0. InitializeAsync builds a small zip package, starts the server with it, writes a
 * launcher-config.json with the server URL and the stable channel, and reads that configuration
 * back. Each test then queries the feed as version 1.0.0 and installs into a private install
 * folder. DisposeAsync stops the server and deletes the whole temporary directory.
 */
using System.IO.Compression;
using InRef.Launcher;
using InRef.Tests.Server;
using NorveDor.Collaboration.Server;
using Xunit;

namespace InRef.Tests.Launcher;

/// <summary>
/// The launcher's release feed and installer, configured by a launcher-config.json, against the
/// real server's desktop release endpoints with a configured release package.
/// </summary>
public sealed class LauncherReleaseTests : IAsyncLifetime
{
    private readonly string _directory = ServerTestHost.NewRoot();
    private ServerTestHost? _host;
    /// <summary>
    /// Replaced in InitializeAsync, once the server URL is known.
    /// </summary>
    private LauncherConfiguration _configuration = LauncherConfiguration.Default;

    private string InstallRoot => Path.Combine(_directory, "install");

    public async Task InitializeAsync()
    {
        // The package holds an InRef.exe entry and a release.json whose version and platform match
        // the release the server is given.
        var package = Path.Combine(_directory, "InRef-1.2.0.zip");
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            Write(archive, "InRef.exe", "MZ");
            Write(archive, "release.json", """{"schemaVersion":1,"version":"1.2.0","platform":"win-x64"}""");
        }

        // Latest version 1.2.0 with 1.0.0 as the minimum online version, served from the package
        // file just written.
        _host = await ServerTestHost.StartAsync(release: DesktopReleaseOptions.Validate("1.2.0", "1.0.0", package, null, null, _directory));
        // The $$ raw string keeps single braces as literal JSON, while {{...}} interpolates the
        // URL.
        File.WriteAllText(Path.Combine(_directory, LauncherConfiguration.FileName), $$"""{"serverUrl":"{{_host.Url}}","releaseChannel":"stable"}""");
        _configuration = LauncherConfiguration.Read(_directory);
    }

    public async Task DisposeAsync()
    {
        await _host!.DisposeAsync();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task CheckOffersTheServersReleaseAsAnInstallPackage()
    {
        var check = await CheckAsync();

        // The check runs as 1.0.0, so 1.2.0 is newer and IsLatest is false.
        Assert.Equal("1.2.0", check.LatestVersion.ToString());
        Assert.False(check.IsLatest);
        Assert.True(check.HasInstallPackage);
        // The reported size must equal the length of the zip file on disk.
        Assert.Equal(new FileInfo(Path.Combine(_directory, "InRef-1.2.0.zip")).Length, check.PackageSizeBytes);
    }

    [Fact]
    public async Task InstallDownloadsVerifiesAndActivatesTheRelease()
    {
        using var installer = new LauncherUpdateInstaller(InstallRoot);

        await installer.InstallAsync(await CheckAsync(), null, CancellationToken.None);

        // After installing, the current pointer resolves to 1.2.0, and the executable path is
        // under versions/1.2.0.
        Assert.True(LauncherInstallLayout.TryResolveCurrent(InstallRoot, out var installation));
        Assert.Equal("1.2.0", installation.Version.ToString());
        Assert.Equal(Path.Combine(InstallRoot, "versions", "1.2.0", "InRef.exe"), LauncherInstallLayout.ResolveExecutablePath(InstallRoot));
        Assert.True(installer.HasInstalledApplication);
    }

    [Fact]
    public async Task PackageNotMatchingTheManifestHashIsRefusedAndNothingIsActivated()
    {
        using var installer = new LauncherUpdateInstaller(InstallRoot);
        var check = await CheckAsync();

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            installer.InstallAsync(check with { PackageSha256 = new string('0', 64) }, null, CancellationToken.None));

        // Neither the current marker nor any version folder may remain. The versions folder itself
        // must exist, or the enumeration would throw.
        Assert.False(File.Exists(Path.Combine(InstallRoot, LauncherInstallLayout.CurrentFileName)));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(InstallRoot, "versions")));
    }

    private async Task<LauncherReleaseCheck> CheckAsync()
    {
        using var feed = new LauncherReleaseFeed(_configuration);
        // The running version is given as 1.0.0 with an empty suffix.
        return await feed.CheckAsync(new ProductVersion(1, 0, 0, ""), CancellationToken.None);
    }

    private static void Write(ZipArchive archive, string name, string text)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name).Open());
        writer.Write(text);
    }
}
