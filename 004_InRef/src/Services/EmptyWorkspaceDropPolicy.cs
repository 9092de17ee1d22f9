/*
 * Decides whether a drag or paste onto an empty workspace can start a board, and what kind of
 * input it carries: a single board package, media files, browser image data, or other clipboard
 * content. File-drop lists are capped at 256 entries and normalized through
 * ClipboardExternalInputPolicy. Board packages take precedence: a single package is accepted
 * alone, and a package mixed with other files blocks media handling. For pastes, table and
 * code-block content is checked first and wins over images, and HTML whose image URLs parse as
 * video is not treated as an image paste. Most probes catch exceptions and answer false.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using InRef.Services.AssetLibrary;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Governs first canvas assets and board packages from Explorer or clipboard sources.
/// </summary>
internal static class EmptyWorkspaceDropPolicy
{
    private sealed record DropPreview(bool Supported);

    /// <summary>
    /// Preview results are cached per data-object instance, so repeated drag-over queries classify
    /// only once. Because the table holds keys weakly, an entry disappears with its data object.
    /// </summary>
    private static readonly ConditionalWeakTable<IDataObject, DropPreview> DropPreviewCache =
        new();

    internal static bool HasSupportedDropPreview(IDataObject data) =>
        DropPreviewCache.GetValue(data, static source => new DropPreview(ClassifyDropPreview(source))).Supported;
    /// <summary>
    /// Vault intent overrides every other check. File paths here get only syntactic normalization,
    /// with no existence check, unlike GetNormalizedDroppedFiles. The method accepts exactly one
    /// board path, or media or browser image data with no board path at all; for example, a package
    /// plus a PNG is rejected.
    /// </summary>
    private static bool ClassifyDropPreview(IDataObject data)
    {
        try
        {
            if (VaultBoardDropRouter.HasVaultIntent(data))
            {
                return VaultBoardDropRouter.CanCreateBoardForAsset(data);
            }

            if (!data.GetDataPresent(DataFormats.FileDrop))
                return HasSupportedNonFileDropData(data);
            // An empty list, or one with more than 256 entries, is rejected outright.
            if (data.GetData(DataFormats.FileDrop) is not string[] files
                || files.Length is > 256 or 0)
            {
                return false;
            }

            var paths = files
                .Select(static path => ClipboardExternalInputPolicy
                    .TryNormalizeLocalFileDropPathSyntax(path, out var normalized)
                    ? normalized
                    : null)
                .Where(static path => path is not null)
                .Select(static path => path!)
                .ToArray();

            return paths.Length == 1 && IsSupportedBoardPath(paths[0]) ||
                   !paths.Any(IsSupportedBoardPath) &&
                   (paths.Any(IsSupportedMediaPath) || HasBrowserImageRepresentation(data));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A file drop counts if its files qualify or if it also carries browser image data. Non-file
    /// drops only need one of the listed formats to be present.
    /// </summary>
    internal static bool HasSupportedDropData(IDataObject data)
    {
        return data.GetDataPresent(DataFormats.FileDrop)
            ? HasSupportedFileDrop(data) || HasBrowserImageRepresentation(data)
            : HasSupportedNonFileDropData(data);
    }

    /// <summary>
    /// Unlike HasSupportedDropData, this excludes a single board package, which
    /// TryGetSingleBoardPackage handles separately.
    /// </summary>
    internal static bool CanCreateBoardFromDrop(IDataObject data)
    {
        if (!data.GetDataPresent(DataFormats.FileDrop))
            return HasSupportedNonFileDropData(data);

        var files = GetNormalizedDroppedFiles(data);
        return !files.Any(IsSupportedBoardPath) &&
               (files.Any(IsSupportedMediaPath) || HasBrowserImageRepresentation(data));
    }

    /// <summary>
    /// Answers true for a bitmap, a Pinterest pin URL candidate, HTML (read up to 4 MiB) with an
    /// image element and at least one source group, or any extracted source that is a pin URL.
    /// </summary>
    private static bool HasBrowserImageRepresentation(IDataObject data)
    {
        if (data.GetDataPresent(DataFormats.Bitmap))
            return true;
        if (PinterestPinImageResolver.IsPinUrl(
                BrowserImageClipboardParser.ReadUrlCandidate(data)))
        {
            return true;
        }
        if (!data.GetDataPresent(DataFormats.Html))
        {
            return false;
        }
        var html = ClipboardNativePayloadService.ReadDataAsString(
            data.GetData(DataFormats.Html),
            4 * 1024 * 1024);

        var groups = BrowserImageClipboardParser.ExtractImageSourceGroups(html);
        if (BrowserImageClipboardParser.HasImageElement(html) && groups.Count > 0)
            return true;
        return groups.SelectMany(static group => group)
            .Any(PinterestPinImageResolver.IsPinUrl);
    }

    internal static bool CanCreateBoardFromImagePaste(IDataObject data)
    {
        // Table and code content outrank images, so such a paste never starts an image board.
        if (HasHigherPriorityNonImagePaste(data))
            return false;

        // Whenever the clipboard holds a usable file drop, that classification decides the answer
        // and the bitmap and HTML checks are skipped.
        if (TryClassifyFileDropImagePaste(data, out var isImagePaste))
            return isImagePaste;

        try
        {
            if (data.GetDataPresent(DataFormats.Bitmap))
                return true;

            if (data.GetDataPresent(DataFormats.Html))
            {
                var html = ClipboardNativePayloadService.ReadDataAsString(
                    data.GetData(DataFormats.Html),
                    4 * 1024 * 1024);
                if (!string.IsNullOrWhiteSpace(html))
                {
                    var urls = MainViewModel.ExtractImageUrlsFromHtml(html);
                    // HTML whose image URLs include a recognized video URL is left to video
                    // handling.
                    if (VideoUrlParser.TryParseAny(out _, urls.ToArray()))
                        return false;
                    if (HasPublicHtmlImageSource(html))
                        return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false, letting other checks run, when there is no file drop, no existing normalized
    /// path, or no media path. A board path returns true with isImagePaste false. Otherwise
    /// isImagePaste is true if any image decodes, and each decode check blocks the calling thread.
    /// </summary>
    internal static bool TryClassifyFileDropImagePaste(IDataObject data, out bool isImagePaste)
    {
        isImagePaste = false;
        try
        {
            if (!data.GetDataPresent(DataFormats.FileDrop))
                return false;
        }
        catch
        {
            return false;
        }

        var paths = GetNormalizedDroppedFiles(data);
        if (paths.Length is 0) return false;
        if (paths.Any(IsSupportedBoardPath))
            return true;
        if (!paths.Any(IsSupportedMediaPath))
            return false;

        isImagePaste = paths.Any(IsDecodableImagePath);
        return true;
    }

    /// <summary>
    /// This is an async counterpart, but a board path gives (true, true, false). Images are checked
    /// one at a time on the thread pool and the loop stops at the first safe one; PSD and PSB count
    /// by extension alone. Exceptions are not caught here, and cancellation throws. For example,
    /// two PNGs that both fail give (true, false, true), while a failing PNG plus an MP4 gives
    /// (true, false, false).
    /// </summary>
    internal static async Task<(bool FileDrop, bool DecodableImage, bool ImageLoadFailed)>
        ClassifyFileDropImagePasteAsync(IDataObject data, CancellationToken cancellationToken)
    {
        var paths = GetNormalizedDroppedFiles(data);
        if (paths.Length is 0) return default;
        if (paths.Any(IsSupportedBoardPath))
            return (true, true, false);
        if (!paths.Any(IsSupportedMediaPath))
            return default;

        var imagePaths = paths.Where(MainViewModel.IsSupportedImagePath).ToArray();
        var hasDecodableImage = false;
        foreach (var path in imagePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var extension = Path.GetExtension(path);
            var safe = extension.Equals(".psd", StringComparison.OrdinalIgnoreCase) ||
                       extension.Equals(".psb", StringComparison.OrdinalIgnoreCase) ||
                       await Task.Run(
                           () => BoundedImageIngressPolicy.IsSafeDecodedImageAsync(
                               path,
                               cancellationToken,
                               int.MaxValue,
                               long.MaxValue),
                           cancellationToken).ConfigureAwait(false);
            if (!safe) continue;
            hasDecodableImage = true;
            break;
        }

        // ImageLoadFailed is set only when every file is an image path and none decodes.
        return (true, hasDecodableImage, imagePaths.Length == paths.Length && !hasDecodableImage);
    }

    internal static bool HasSupportedImageFileDrop(IDataObject data)
    {
        return GetNormalizedDroppedFiles(data).Any(MainViewModel.IsSupportedImagePath);
    }

    /// <summary>
    /// Yields a URL only when neither a file drop nor table or code content claims the paste. A
    /// single image URL in the HTML is preferred, otherwise the clipboard URL candidate is used.
    /// The result must be public http(s) and not a video URL, and it is returned as the normalized
    /// AbsoluteUri.
    /// </summary>
    internal static bool TryGetPublicImageUrlPasteCandidate(IDataObject data, out string url)
    {
        url = string.Empty;
        try
        {
            if (TryClassifyFileDropImagePaste(data, out _) ||
                HasHigherPriorityNonImagePaste(data))
            {
                return false;
            }

            string? candidate = null;
            if (data.GetDataPresent(DataFormats.Html))
            {
                var html = ClipboardNativePayloadService.ReadDataAsString(
                    data.GetData(DataFormats.Html),
                    4 * 1024 * 1024);
                if (!string.IsNullOrWhiteSpace(html))
                {
                    var urls = MainViewModel.ExtractImageUrlsFromHtml(html);
                    if (VideoUrlParser.TryParseAny(out _, urls.ToArray()))
                        return false;
                    // With several image URLs in the HTML, none is chosen from it, and the plain
                    // URL candidate is used instead.
                    if (urls.Count == 1)
                        candidate = urls[0];
                }
            }

            candidate ??= ReadClipboardUrlCandidate(data);
            if (!ClipboardExternalInputPolicy.TryValidatePublicHttpUri(
                    candidate,
                    out var uri) ||
                VideoUrlParser.TryParse(uri.AbsoluteUri, out _))
            {
                return false;
            }

            url = uri.AbsoluteUri;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool HasPublicHtmlImageSource(string html)
    {
        return BrowserImageClipboardParser.HasImageElement(html) &&
               BrowserImageClipboardParser.ExtractImageSourceGroups(html).Count > 0;
    }

    /// <summary>
    /// An explicit code block always wins, and so does a parsed table. An inferred code block
    /// counts only when there is no CSV, including an HTML table, and the Unicode text (read up to
    /// 1 MiB) does not look like a JSON array with a "Kind" key.
    /// </summary>
    private static bool HasHigherPriorityNonImagePaste(IDataObject data)
    {
        try
        {
            if (CodeBlockClipboardParser.TryParseExplicit(data, out _))
                return true;

            var hasCsv = data.GetDataPresent(DataFormats.CommaSeparatedValue);
            var unicodeText = data.GetDataPresent(DataFormats.UnicodeText)
                ? ClipboardNativePayloadService.ReadDataAsString(
                    data.GetData(DataFormats.UnicodeText),
                    1024 * 1024)
                : null;
            var graphNodeJson = unicodeText?.TrimStart().StartsWith("[", StringComparison.Ordinal) == true &&
                                unicodeText.Contains("\"Kind\"", StringComparison.Ordinal);

            if (!hasCsv && data.GetDataPresent(DataFormats.Html))
            {
                hasCsv = ClipboardTableParser.TryParseHtml(
                    ClipboardNativePayloadService.ReadDataAsString(
                        data.GetData(DataFormats.Html),
                        4 * 1024 * 1024),
                    out _);
            }

            return ClipboardTableParser.TryParse(data, out _) ||
                   (!hasCsv && !graphNodeJson &&
                    CodeBlockClipboardParser.TryParseInferred(data, out _));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// PSD and PSB are accepted by extension without decoding. Other images are decoded with no
    /// size limits, and the call blocks until that finishes.
    /// </summary>
    private static bool IsDecodableImagePath(string path)
    {
        if (!MainViewModel.IsSupportedImagePath(path)) return false;
        var extension = Path.GetExtension(path);
        if (extension.Equals(".psd", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".psb", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return BoundedImageIngressPolicy.IsSafeDecodedImageAsync(
            path,
            CancellationToken.None,
            int.MaxValue,
            long.MaxValue).GetAwaiter().GetResult();
    }

    private static string ReadClipboardUrlCandidate(IDataObject data)
    {
        return BrowserImageClipboardParser.ReadUrlCandidate(data);
    }

    internal static bool TryGetSingleBoardPackage(IDataObject data, out string packagePath)
    {
        packagePath = string.Empty;
        try
        {
            // The raw list must hold exactly one entry before normalization, so a package dropped
            // with other files is rejected even if those files fail normalization.
            if (!data.GetDataPresent(DataFormats.FileDrop) ||
                data.GetData(DataFormats.FileDrop) is not string[] droppedFiles ||
                droppedFiles.Length != 1)
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        var files = GetNormalizedDroppedFiles(data);
        if (files.Length != 1 || !IsSupportedBoardPath(files[0]))
            return false;

        packagePath = files[0];
        return true;
    }

    private static bool HasSupportedFileDrop(IDataObject data)
    {
        if (TryGetSingleBoardPackage(data, out _)) return true;

        var files = GetNormalizedDroppedFiles(data);
        return files.Length is not 0 &&
               !files.Any(IsSupportedBoardPath) &&
               files.Any(IsSupportedMediaPath);
    }

    /// <summary>
    /// Applies full local-path normalization and keeps only files that exist. Lists that are empty,
    /// unreadable, or longer than 256 entries give an empty array.
    /// </summary>
    private static string[] GetNormalizedDroppedFiles(IDataObject data)
    {
        string[] files;
        try
        {
            files = data.GetData(DataFormats.FileDrop) as string[] ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }

        return files is { Length: <= 256 and > 0 }
            ? files.Select(static path => ClipboardExternalInputPolicy
                    .TryNormalizeLocalFileDropPath(path, out var normalized)
                    ? normalized
                    : null)
                .Where(static path => path is not null)
                .Select(static path => path!)
                .Where(File.Exists)
                .ToArray()
            : Array.Empty<string>();
    }

    private static bool IsSupportedMediaPath(string path)
    {
        return MainViewModel.IsSupportedImagePath(path)
               || MainViewModel.IsSupportedVideoPath(path)
               || MainViewModel.IsSupportedModelPath(path)
               || MainViewModel.IsSupportedAudioPath(path);
    }

    private static bool IsSupportedBoardPath(string path)
    {
        return InRefProjectFormat.IsPackagePath(path)
               || PureRefSceneImportService.IsPureRefScenePath(path);
    }

    /// <summary>
    /// Checks only whether formats are present and parses nothing, so any HTML or text is enough.
    /// </summary>
    private static bool HasSupportedNonFileDropData(IDataObject data)
    {
        return data.GetDataPresent(DataFormats.Bitmap)
               || data.GetDataPresent(DataFormats.Html)
               || data.GetDataPresent(DataFormats.CommaSeparatedValue)
               || data.GetDataPresent(DataFormats.UnicodeText)
               || data.GetDataPresent(DataFormats.Text)
               || BrowserImageClipboardParser.HasUrlFormat(data);
    }
}
