/*
 * Decides whether a link string may be handed to the Windows shell, and launches it. TryResolve
 * trims and screens the candidate, then tries it as a local file, then as an absolute http or
 * https address, then, for text hyperlinks only, as a mailto address; anything else fails with a
 * user-facing reason. TryLaunch resolves first and passes only the normalized target to a launcher
 * delegate, which by default uses shell execution and can be replaced by callers. Local files must
 * be fully qualified, not UNC or device paths, carry an allowed extension, and exist as ordinary
 * files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace InRef.Services;

/// <summary>
/// Value is the normalized target: a full local path, an absolute http or https URI string, or the
/// mailto URI.
/// </summary>
internal readonly record struct ExternalLaunchTarget(string Value, ExternalLaunchTargetKind Kind);

internal static class ExternalLaunchPolicy
{
    /// <summary>
    /// Candidates longer than this after trimming are refused before any parsing.
    /// </summary>
    internal const int MaximumTargetCharacters = 8192;

    /// <summary>
    /// Extensions accepted for every purpose except Video: documents, images, audio and video
    /// formats. Matching ignores case, so "REPORT.PDF" passes.
    /// </summary>
    private static readonly HashSet<string> TextFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".pdf", ".csv", ".tsv", ".docx", ".xlsx", ".pptx",
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff",
        ".mp3", ".wav", ".flac", ".m4a", ".ogg",
        ".mp4", ".m4v", ".webm", ".mov", ".wmv", ".avi", ".mkv", ".mpeg", ".mpg"
    };

    /// <summary>
    /// Video purpose accepts only these, so a .pdf link used for video is refused.
    /// </summary>
    private static readonly HashSet<string> VideoFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".webm", ".mov", ".wmv", ".avi", ".mkv", ".mpeg", ".mpg"
    };

    /// <summary>
    /// On success the target is filled and the reason stays empty. On failure the target stays
    /// default and the reason holds a message for the user.
    /// </summary>
    internal static bool TryResolve(
        string? candidate,
        ExternalLaunchPurpose purpose,
        bool allowLocalFile,
        out ExternalLaunchTarget target,
        out string rejectionReason)
    {
        target = default;
        rejectionReason = string.Empty;

        var trimmed = candidate?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            rejectionReason = "The link target is empty.";
            return false;
        }
        // A control character anywhere, NUL or a line break included, rejects the whole candidate.
        if (trimmed.Length > MaximumTargetCharacters || ContainsUnsafeCharacters(trimmed))
        {
            rejectionReason = "The link target is malformed or too long.";
            return false;
        }

        // A UNC or device path fails here and falls through to URI parsing. Its file scheme then
        // ends in the unsupported-scheme rejection.
        if (TryGetLocalFilePath(trimmed, out var localPath))
        {
            if (!allowLocalFile)
            {
                rejectionReason = "Opening this local file requires an explicit selection in the current session.";
                return false;
            }
            // With requireExistingFile set, the file must exist now and must not be a directory or
            // a reparse point.
            if (!IsSupportedLocalFile(localPath, purpose, requireExistingFile: true))
            {
                rejectionReason = purpose == ExternalLaunchPurpose.Video
                    ? "Only an existing supported video file can be opened externally."
                    : "This local file type cannot be opened from a board link.";
                return false;
            }

            target = new ExternalLaunchTarget(localPath, ExternalLaunchTargetKind.LocalFile);
            return true;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            rejectionReason = "The link target is not an absolute web address.";
            return false;
        }

        if (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            // Refuses an http or https URI that parsed with no host.
            if (string.IsNullOrWhiteSpace(uri.Host))
            {
                rejectionReason = "The web address does not contain a host.";
                return false;
            }

            // AbsoluteUri is the escaped, normalized form, so the launched string can differ from
            // the typed one; for example, a space becomes %20.
            target = new ExternalLaunchTarget(uri.AbsoluteUri, ExternalLaunchTargetKind.Web);
            return true;
        }

        // Mail links are allowed only for text hyperlinks. For any other purpose a mailto target
        // reaches the unsupported-scheme rejection.
        if (purpose == ExternalLaunchPurpose.TextHyperlink
            && string.Equals(uri.Scheme, Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase)
            && TryValidateMailTarget(uri, trimmed, out var mailTarget))
        {
            target = new ExternalLaunchTarget(mailTarget, ExternalLaunchTargetKind.Email);
            return true;
        }

        rejectionReason = "The link scheme is not supported.";
        return false;
    }

    internal static bool TryLaunch(
        string? candidate,
        ExternalLaunchPurpose purpose,
        bool explicitlyTrustedLocalFile,
        out string message)
        => TryLaunch(
            candidate,
            purpose,
            explicitlyTrustedLocalFile,
            launchTarget =>
            {
                // Shell execution lets Windows choose the handler for the URL or file. Any
                // returned process handle is disposed at once, and a null result still counts as
                // success.
                Process.Start(new ProcessStartInfo(launchTarget) { UseShellExecute = true })?.Dispose();
                return true;
            },
            out message);

    internal static bool TryLaunch(
        string? candidate,
        ExternalLaunchPurpose purpose,
        bool explicitlyTrustedLocalFile,
        Func<string, bool> launcher,
        out string message)
    {
        ArgumentNullException.ThrowIfNull(launcher);

        // A resolution failure passes the resolver's reason through unchanged in message.
        if (!TryResolve(candidate, purpose, explicitlyTrustedLocalFile, out var target, out message))
        {
            return false;
        }

        try
        {
            if (!launcher(target.Value))
            {
                message = "Windows did not accept the link target.";
                return false;
            }

            message = "Opened link.";
            return true;
        }
        catch (Exception ex)
        {
            // A launcher exception becomes a false result carrying its message, so callers never
            // see the throw.
            message = "Could not open link: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks the normalized full path, so the candidate may be a file URI or a fully qualified
    /// path. Any exception during the checks counts as unsupported.
    /// </summary>
    internal static bool IsSupportedLocalFile(string? candidate, ExternalLaunchPurpose purpose, bool requireExistingFile)
    {
        if (!TryGetLocalFilePath(candidate, out var fullPath))
        {
            return false;
        }

        try
        {
            var fileName = Path.GetFileName(fullPath);
            // A name ending in a space or dot is rejected, as is any colon after the root, which
            // marks an NTFS alternate stream such as a.txt:hidden.
            if (string.IsNullOrWhiteSpace(fileName) ||
                fileName.EndsWith(' ') ||
                fileName.EndsWith('.') ||
                ContainsAlternateDataStream(fullPath))
            {
                return false;
            }

            var extension = Path.GetExtension(fileName);
            var allowed = purpose == ExternalLaunchPurpose.Video
                ? VideoFileExtensions.Contains(extension)
                : TextFileExtensions.Contains(extension);
            if (!allowed)
            {
                return false;
            }

            if (!requireExistingFile)
            {
                return true;
            }

            if (!File.Exists(fullPath))
            {
                return false;
            }

            var attributes = File.GetAttributes(fullPath);
            // A match on either attribute rejects the file, so a symbolic link is refused even
            // when it points to an ordinary file.
            return (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts a file URI or a fully qualified path and yields its full path. Relative paths, UNC
    /// locations and device-style prefixes return false with fullPath empty.
    /// </summary>
    private static bool TryGetLocalFilePath(string? candidate, out string fullPath)
    {
        fullPath = string.Empty;
        var trimmed = candidate?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        try
        {
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                if (uri.IsUnc)
                {
                    return false;
                }
                trimmed = uri.LocalPath;
            }
            else if (!Path.IsPathFullyQualified(trimmed))
            {
                // Rooted but not fully qualified paths stop here, e.g. \a.pdf or C:a.pdf.
                return false;
            }

            if (IsDeviceOrNetworkPath(trimmed))
            {
                return false;
            }

            // The prefix checks run again after normalization because GetFullPath can rewrite the
            // string. A result that is no longer fully qualified is also refused.
            fullPath = Path.GetFullPath(trimmed);
            if (!Path.IsPathFullyQualified(fullPath) || IsDeviceOrNetworkPath(fullPath))
            {
                fullPath = string.Empty;
                return false;
            }

            return true;
        }
        catch
        {
            fullPath = string.Empty;
            return false;
        }
    }

    private static bool TryValidateMailTarget(Uri uri, string original, out string target)
    {
        target = string.Empty;
        try
        {
            // The first colon is the one after "mailto", so the slice starts at the recipients.
            var withoutScheme = original[(original.IndexOf(':') + 1)..];
            var recipientPortion = withoutScheme.Split('?', 2)[0];
            // The whole remainder, query included, is decoded, so escaped control characters in a
            // subject or body are caught too.
            var decodedRecipients = Uri.UnescapeDataString(withoutScheme);
            if (string.IsNullOrWhiteSpace(recipientPortion) || decodedRecipients.Any(char.IsControl))
            {
                return false;
            }

            target = uri.AbsoluteUri;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when any character is a Unicode control character, NUL among them.
    /// </summary>
    private static bool ContainsUnsafeCharacters(string value)
        => value.IndexOf('\0') >= 0 || value.Any(char.IsControl);

    /// <summary>
    /// A leading double backslash covers UNC shares and the \\?\ and \\.\ device forms. \??\ is the
    /// NT namespace form, and the GLOBALROOT test ignores case.
    /// </summary>
    private static bool IsDeviceOrNetworkPath(string value)
        => value.StartsWith("\\\\", StringComparison.Ordinal)
            || value.StartsWith("\\??\\", StringComparison.Ordinal)
            || value.StartsWith("GLOBALROOT\\", StringComparison.OrdinalIgnoreCase);

    private static bool ContainsAlternateDataStream(string fullPath)
    {
        // Skipping the root ignores the drive colon in C:\, so any later colon, as in C:\a.txt:s,
        // marks a stream.
        var pathRoot = Path.GetPathRoot(fullPath) ?? string.Empty;
        return fullPath.AsSpan(pathRoot.Length).IndexOf(':') >= 0;
    }
}
