/*
 * Copies a browser extension bundled with the application into a per-user folder, checks the copy,
 * and can then open Chrome or Brave on its extensions page. InspectBundle checks a folder for the
 * required files and a valid manifest. PrepareExtension runs InspectBundle on the source, copies
 * every file through a temporary name, runs InspectBundle again on the copy, and compares SHA-256
 * hashes of the required files. PrepareAndOpen prepares the default folders, then finds the
 * browser through App Paths registry entries and usual install folders, preferring the highest
 * file version. Failures come back as result records with user-facing messages instead of
 * exceptions.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace InRef.Services.Bridges;

internal static class BrowserExtensionInstaller
{
    /// <summary>
    /// Joined to AppContext.BaseDirectory to form BundledExtensionPath.
    /// </summary>
    internal const string ExtensionRelativePath = @"BrowserExtensions\Chrome";
    /// <summary>
    /// Every one of these names must sit directly in the folder for InspectBundle to report it
    /// available. After copying, these are also the only files whose hashes are compared; other
    /// files in the bundle are copied but not hashed.
    /// </summary>
    internal static readonly string[] RequiredFiles =
    [
        "background.js",
        "manifest.json",
        "options.css",
        "options.html",
        "options.js",
        "README.md"
    ];

    internal static string BundledExtensionPath
    {
        get
        {
            return Path.Combine(AppContext.BaseDirectory, ExtensionRelativePath);
        }
    }

    /// <summary>
    /// Per-user target under local application data; PrepareExtension() copies the bundle here by
    /// default.
    /// </summary>
    internal static string InstalledExtensionPath
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "InRef",
                "BrowserBridge",
                "Extension");
        }
    }

    internal static BrowserExtensionBundleInfo InspectBundle()
    {
        return InspectBundle(BundledExtensionPath);
    }

    /// <summary>
    /// Returns availability, version, full path and message. Exceptions from path resolution, file
    /// reading or JSON parsing all become an unavailable result, so callers never see a throw from
    /// here.
    /// </summary>
    internal static BrowserExtensionBundleInfo InspectBundle(string sourcePath)
    {
        try
        {
            var fullSourcePath = Path.GetFullPath(sourcePath);
            // Files are checked in array order, so only the first missing name appears in the
            // message.
            foreach (var requiredFile in RequiredFiles)
            {
                var candidate = Path.Combine(fullSourcePath, requiredFile);
                if (!File.Exists(candidate))
                {
                    return new BrowserExtensionBundleInfo(
                        false,
                        string.Empty,
                        fullSourcePath,
                        $"The bundled browser extension is missing {requiredFile}.");
                }
            }

            var manifestText = File.ReadAllText(Path.Combine(fullSourcePath, "manifest.json"));
            using var document = JsonDocument.Parse(manifestText);
            var root = document.RootElement;
            // Conditions short-circuit: manifest_version must be the number 3 and version a
            // non-blank string. A non-numeric manifest_version or a non-string version makes
            // GetInt32 or GetString throw, and the catch below reports that as unreadable.
            if (!root.TryGetProperty("manifest_version", out var manifestVersion) ||
                manifestVersion.GetInt32() != 3 ||
                !root.TryGetProperty("version", out var versionProperty) ||
                string.IsNullOrWhiteSpace(versionProperty.GetString()))
            {
                return new BrowserExtensionBundleInfo(
                    false,
                    string.Empty,
                    fullSourcePath,
                    "The bundled browser extension manifest is invalid.");
            }

            var version = versionProperty.GetString()!;
            return new BrowserExtensionBundleInfo(
                true,
                version,
                fullSourcePath,
                $"InRef Browser Bridge {version} is carried inside this InRef installation.");
        }
        catch (Exception ex)
        {
            // The raw sourcePath is reported because GetFullPath itself may be what failed.
            return new BrowserExtensionBundleInfo(
                false,
                string.Empty,
                sourcePath,
                "The bundled browser extension could not be read: " + ex.Message);
        }
    }

    internal static BrowserExtensionInstallResult PrepareExtension()
    {
        return PrepareExtension(BundledExtensionPath, InstalledExtensionPath);
    }

    /// <summary>
    /// Steps run in a fixed order: inspect source, reject overlapping folders, copy all files,
    /// re-inspect the copy, compare versions, compare hashes. Any exception along the way becomes a
    /// failed result; files already copied stay in the destination.
    /// </summary>
    internal static BrowserExtensionInstallResult PrepareExtension(string sourcePath, string destinationPath)
    {
        var bundle = InspectBundle(sourcePath);
        if (!bundle.IsAvailable)
        {
            return new BrowserExtensionInstallResult(false, bundle.Message);
        }

        try
        {
            // Trailing separators are trimmed so that, for example, C:\App\Chrome\ and
            // C:\App\Chrome compare equal in the overlap check.
            var source = Path.GetFullPath(bundle.SourcePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var destination = Path.GetFullPath(destinationPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Rejects a destination equal to or inside the source; otherwise the recursive
            // enumeration of the source would include the destination. Appending the separator
            // means C:\App\Chrome2 is not treated as inside C:\App\Chrome. Comparison ignores
            // case, as Windows paths do.
            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase) ||
                destination.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return new BrowserExtensionInstallResult(false, "The installed extension folder must be separate from InRef's bundled source folder.");
            }

            Directory.CreateDirectory(destination);
            // Copies the whole tree, including subfolders, not only RequiredFiles.
            foreach (var sourceFile in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var relativePath = Path.GetRelativePath(source, sourceFile);
                // A relative path starting with .. or rooted would point outside the source
                // folder, so the copy stops with an exception.
                if (relativePath.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relativePath))
                {
                    throw new InvalidDataException("The extension bundle contains an invalid file path.");
                }

                var destinationFile = Path.GetFullPath(Path.Combine(destination, relativePath));
                // Second guard on the fully resolved target path, which must lie strictly under
                // the destination folder.
                if (!destinationFile.StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The extension bundle attempted to escape its install folder.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)
                    ?? throw new InvalidDataException("The extension destination folder could not be resolved."));
                CopyFileAtomically(sourceFile, destinationFile);
            }

            // Re-reading the copied manifest confirms it parses and carries the same version
            // string, compared ordinally.
            var copied = InspectBundle(destination);
            if (!copied.IsAvailable || !string.Equals(copied.Version, bundle.Version, StringComparison.Ordinal))
            {
                return new BrowserExtensionInstallResult(false, "The bundled browser extension could not be verified after it was copied.");
            }

            // Compares whole-file SHA-256 hashes of each required file in source and destination;
            // the first mismatch ends with a failure naming that file.
            foreach (var requiredFile in RequiredFiles)
            {
                var from = Path.Combine(source, requiredFile);
                var to = Path.Combine(destination, requiredFile);
                var fromHash = SHA256.HashData(File.ReadAllBytes(from));
                var toHash = SHA256.HashData(File.ReadAllBytes(to));
                if (!CryptographicOperations.FixedTimeEquals(fromHash, toHash))
                {
                    return new BrowserExtensionInstallResult(false, $"The installed browser extension did not match the bundled {requiredFile} file.");
                }
            }

            // ExtensionPath is the trimmed full destination path.
            return new BrowserExtensionInstallResult(
                true,
                $"InRef Browser Bridge {bundle.Version} is ready to load.",
                destination,
                bundle.Version);
        }
        catch (Exception ex)
        {
            return new BrowserExtensionInstallResult(false, "The bundled browser extension could not be prepared: " + ex.Message);
        }
    }

    /// <summary>
    /// Always uses the default bundled and installed paths. A failed preparation is returned
    /// unchanged. Later failures keep the prepared ExtensionPath and Version but set Succeeded to
    /// false, so the folder can still be loaded by hand.
    /// </summary>
    internal static BrowserExtensionInstallResult PrepareAndOpen(ChromiumBrowserKind browser)
    {
        var prepared = PrepareExtension();
        if (!prepared.Succeeded)
        {
            return prepared;
        }

        var executable = FindBrowserExecutable(browser);
        if (string.IsNullOrWhiteSpace(executable))
        {
            return prepared with
            {
                Succeeded = false,
                Message = $"{DisplayName(browser)} was not found. The local extension is ready, but InRef could not open the browser."
            };
        }

        try
        {
            // The extensions page URL is passed as the only argument to the browser executable.
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = true
            };
            startInfo.ArgumentList.Add(ExtensionsPage(browser));
            var process = Process.Start(startInfo);
            // Process.Start can return null when no new process is started; throwing sends that
            // case to the failure result below.
            if (process == null)
            {
                throw new InvalidOperationException("Windows did not start the browser.");
            }

            return prepared with
            {
                Message = $"Opened {DisplayName(browser)} Extensions. The local InRef extension folder is ready to load.",
                BrowserExecutable = executable
            };
        }
        catch (Exception ex)
        {
            return prepared with
            {
                Succeeded = false,
                Message = $"The local extension is ready, but {DisplayName(browser)} could not be opened: {ex.Message}",
                BrowserExecutable = executable
            };
        }
    }

    /// <summary>
    /// Candidates come from the current-user App Paths key, the 64-bit and 32-bit local-machine
    /// keys, then local app data and both Program Files folders. Only existing files are kept. They
    /// are normalized, de-duplicated ignoring case, and ordered by file version. Returns null when
    /// none exist. Any kind other than Brave is treated as Chrome.
    /// </summary>
    internal static string? FindBrowserExecutable(ChromiumBrowserKind browser)
    {
        var executableName = browser == ChromiumBrowserKind.Brave ? "brave.exe" : "chrome.exe";
        var candidates = new List<string>();
        AddRegistryAppPath(candidates, RegistryHive.CurrentUser, RegistryView.Default, executableName);
        AddRegistryAppPath(candidates, RegistryHive.LocalMachine, RegistryView.Registry64, executableName);
        AddRegistryAppPath(candidates, RegistryHive.LocalMachine, RegistryView.Registry32, executableName);

        var relativeInstall = browser == ChromiumBrowserKind.Brave
            ? Path.Combine("BraveSoftware", "Brave-Browser", "Application", executableName)
            : Path.Combine("Google", "Chrome", "Application", executableName);
        AddCandidate(candidates, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), relativeInstall);
        AddCandidate(candidates, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), relativeInstall);
        AddCandidate(candidates, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), relativeInstall);

        // Unreadable versions count as 0.0. Distinct keeps the first occurrence and
        // OrderByDescending is stable, so among equal versions the earlier candidate wins, with
        // registry entries ahead of folder guesses.
        return candidates
            .Where(File.Exists)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(GetFileVersion)
            .FirstOrDefault();
    }

    internal static string DisplayName(ChromiumBrowserKind browser)
    {
        return browser == ChromiumBrowserKind.Brave ? "Brave" : "Chrome";
    }

    internal static string ExtensionsPage(ChromiumBrowserKind browser)
    {
        return browser == ChromiumBrowserKind.Brave
            ? "brave://extensions/"
            : "chrome://extensions/";
    }

    /// <summary>
    /// The file is copied under a unique temporary name beside the destination, then moved over the
    /// destination name. Process id and a 32-hex-digit GUID keep concurrent runs from sharing a
    /// temporary name. The finally block removes the temporary file if the move did not consume it.
    /// </summary>
    private static void CopyFileAtomically(string sourceFile, string destinationFile)
    {
        var temporaryFile = destinationFile + $".tmp-{Environment.ProcessId}-{Guid.NewGuid():N}";
        try
        {
            File.Copy(sourceFile, temporaryFile, overwrite: true);
            File.Move(temporaryFile, destinationFile, overwrite: true);
        }
        finally
        {
            try
            {
                if (File.Exists(temporaryFile))
                {
                    File.Delete(temporaryFile);
                }
            }
            catch
            {
                // Cleanup failure must not mask the original copy error.
            }
        }
    }

    private static void AddRegistryAppPath(ICollection<string> candidates, RegistryHive hive, RegistryView view, string executableName)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            // GetValue(null) reads the key's default value, which holds the executable path.
            using var appKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + executableName);
            if (appKey?.GetValue(null) is string path && !string.IsNullOrWhiteSpace(path))
            {
                // Trims whitespace and then any surrounding double quotes, so a quoted path such
                // as "C:\Apps\chrome.exe" becomes a plain path.
                candidates.Add(path.Trim().Trim('"'));
            }
        }
        catch
        {
            // Registry lookup is only one way to find the browser.
        }
    }

    /// <summary>
    /// GetFolderPath returns an empty string for folders unavailable on this system; those roots
    /// are skipped.
    /// </summary>
    private static void AddCandidate(ICollection<string> candidates, string root, string relativePath)
    {
        if (!string.IsNullOrWhiteSpace(root))
        {
            candidates.Add(Path.Combine(root, relativePath));
        }
    }

    /// <summary>
    /// A missing or unparsable FileVersion yields version 0.0, which sorts last in
    /// FindBrowserExecutable.
    /// </summary>
    private static Version GetFileVersion(string path)
    {
        try
        {
            var version = FileVersionInfo.GetVersionInfo(path).FileVersion;
            return Version.TryParse(version, out var parsed) ? parsed : new Version();
        }
        catch
        {
            return new Version();
        }
    }
}

internal sealed record BrowserExtensionBundleInfo(
    bool IsAvailable,
    string Version,
    string SourcePath,
    string Message);

/// <summary>
/// The optional fields default to empty strings, which failed results leave unset.
/// </summary>
internal sealed record BrowserExtensionInstallResult(
    bool Succeeded,
    string Message,
    string ExtensionPath = "",
    string Version = "",
    string BrowserExecutable = "");
