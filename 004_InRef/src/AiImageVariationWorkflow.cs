/*
 * Produces an AI-edited variation of one board image and places it, linked, to the right of the
 * original. RunAsync drives the flow on the UI thread: it resolves an API key, prepares a
 * downscaled and cropped reference bitmap, shows the prompt dialog, then encodes the reference as
 * JPEG, sends it to OpenAiImageEditor and decodes the returned PNG under size limits.
 * AddGeneratedImage then writes the PNG to disk, finds a free spot with FindPlacement, adds the
 * new item and a curved link, and rolls both back if any step throws. A static set of item ids
 * blocks a second concurrent run for the same source image.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;
using InRef.Windows;

namespace InRef;

/// <summary>Creates an AI-edited copy of a board image and adds it beside the original.</summary>
internal static class AiImageVariationWorkflow
{
    /// <summary>
    /// Longest edge, in pixels, of the reference sent to the service; larger images are scaled down
    /// to it.
    /// </summary>
    private const int MaximumReferenceEdge = 1536;
    /// <summary>
    /// Limits on the returned image; DecodeOutput rejects a frame over 8192 pixels on either edge
    /// or over 80 million pixels in total.
    /// </summary>
    private const int MaximumDecodedEdge = 8192;
    private const long MaximumDecodedPixels = 80_000_000;

    /// <summary>
    /// Ids of source items with a run in progress. RunAsync adds the id before any await and
    /// removes it in its outer finally, so a second request for the same item returns silently
    /// until the first one ends.
    /// </summary>
    private static readonly HashSet<Guid> InFlightItems = new();

    public static async Task RunAsync(Window owner, MainViewModel viewModel, ImageItemViewModel source)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(source);
        var sourceBoard = source.Owner ?? viewModel.Board;
        // Quietly does nothing when the item has already left its board, for example after a
        // deletion between the menu click and this call.
        if (sourceBoard is null || !sourceBoard.Items.Contains(source)) return;
        if (!source.ParticipatesInCanvas)
        {
            MessageBox.Show(owner, "AI Variation can only use a live board image.",
                "AI Variation", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Add returns false when the id is already present, which is what rejects the duplicate
        // run.
        if (!InFlightItems.Add(source.Id)) return;
        CancellationTokenSource? cancellation = null;
        try
        {
            var keyStore = new OpenAiApiKeyStore();
            OpenAiApiKeyResolution keyResolution;
            try { keyResolution = keyStore.Resolve(); }
            catch (CryptographicException ex)
            {
                MessageBox.Show(owner, ex.Message, "OpenAI API Key Unavailable",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The reference is prepared first so the dialog can preview exactly what is sent.
            BitmapSource referenceSource;
            // No token is passed because the waiting notice, whose closing is the only cancel
            // path, does not exist yet.
            try { referenceSource = await PrepareReferenceBitmapAsync(source, CancellationToken.None).ConfigureAwait(true); }
            catch (Exception ex)
            {
                MessageBox.Show(owner, $"AI Variation failed: {ex.Message}", "AI Variation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The dialog takes the prompt, the quality and the key (a stored or environment key is
            // filled in); it returns null when cancelled.
            var prompt = AiImageVariationWindow.Prompt(owner, referenceSource,
                $"{source.DisplayName} ({source.GetExportSizeLabel()})", keyResolution);
            // A null result means the dialog was cancelled; the outer finally still clears the
            // in-flight id.
            if (prompt is null) return;

            cancellation = new CancellationTokenSource();
            var waitingWindow = new AiImageVariationNotice { Owner = owner };
            // Closing the notice, whether by the user or by the finally block below, cancels every
            // awaited step that takes this token.
            waitingWindow.Closed += (_, _) => cancellation.Cancel();
            waitingWindow.Show();
            try
            {
                // The key is saved only after the dialog is accepted, so a cancelled dialog never
                // writes to the key store.
                if (prompt.RememberKey) keyStore.Save(prompt.ApiKey);
                // Quality 88 JPEG encoding runs on a pool thread; this needs the reference to be
                // frozen, which PrepareReferenceBitmapAsync guarantees through ApplyCrop or
                // LimitBitmap.
                var referenceBytes = await Task.Run(() => WicDecode.EncodeJpeg(referenceSource, 88, cancellation.Token),
                    cancellation.Token).ConfigureAwait(true);
                var editService = new OpenAiImageEditor();
                var result = await editService.EditAsync(prompt.ApiKey, referenceBytes, prompt.Prompt,
                    ChooseOutputSize(source.PixelWidth, source.PixelHeight), prompt.Quality,
                    cancellation.Token).ConfigureAwait(true);
                // The bytes are decoded off the UI thread; DecodeOutput returns a frozen frame, so
                // it can be used back on the UI thread after the await.
                var generatedBitmap = await Task.Run(() => DecodeOutput(result.PngBytes),
                    cancellation.Token).ConfigureAwait(true);
                // The source may have been removed during the request; the result is then dropped
                // instead of letting AddGeneratedImage throw.
                if (!sourceBoard.Items.Contains(source)) return;
                AddGeneratedImage(sourceBoard, source, generatedBitmap, prompt.Prompt);
            }
            catch (OperationCanceledException)
            {
                // Closing the notice is the cancel action.
            }
            catch (OpenAiImageEditException ex)
            {
                MessageBox.Show(owner, ex.Message, "AI Variation Failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, $"AI Variation failed: {ex.Message}", "AI Variation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                waitingWindow.Close();
            }
        }
        finally
        {
            // Runs after the notice is closed, because closing raises the Closed handler that
            // calls Cancel, which must happen before the source is disposed.
            cancellation?.Dispose();
            InFlightItems.Remove(source.Id);
        }
    }

    internal static async Task<BitmapSource> PrepareReferenceBitmapAsync(
        ImageItemViewModel source, CancellationToken cancellationToken)
    {
        BitmapSource referenceSource;
        // A raster composite, when present, is used as is, since LimitBitmap below still caps its
        // size.
        if (source.RasterCompositeBitmap is not null)
        {
            referenceSource = source.RasterCompositeBitmap;
        }
        else
        {
            var width = Math.Max(1, source.PixelWidth);
            var height = Math.Max(1, source.PixelHeight);
            var longestEdge = Math.Max(width, height);
            // Only shrinks, never enlarges: a 4000x3000 image gives scale 0.384 and a target width
            // of 1536, while an 800x600 image keeps scale 1 and width 800.
            var scale = Math.Min(1.0, (double)MaximumReferenceEdge / longestEdge);
            var targetWidth = Math.Max(1, (int)Math.Ceiling(width * scale));
            referenceSource = await WicDecode.DecodeToWidthAsync(
                source.GetPreferredImageSource(), targetWidth, cancellationToken).ConfigureAwait(true);
            if (WicDecode.IsFailurePlaceholder(referenceSource))
            {
                throw new InvalidDataException("InRef could not prepare this image for OpenAI.");
            }
        }

        // Cropping is applied after decoding because the crop uses fractions of the width and
        // height, which fit any decoded resolution.
        referenceSource = ApplyCrop(source, referenceSource);
        return LimitBitmap(referenceSource, MaximumReferenceEdge);
    }

    internal static AiImagePlacementResult AddGeneratedImage(
        BoardViewModel board, ImageItemViewModel source, BitmapSource outputBitmap, string prompt,
        string? outputRoot = null)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(outputBitmap);
        if (!board.Items.Contains(source))
            throw new ArgumentException("The source image is no longer on this board.", nameof(source));

        var savedPath = SaveGeneratedPng(outputBitmap, outputRoot);
        ImageItemViewModel? variation = null;
        try
        {
            var pixelWidth = Math.Max(1, outputBitmap.PixelWidth);
            var pixelHeight = Math.Max(1, outputBitmap.PixelHeight);
            // The variation is sized to match the source's on-board height, with at least 48 world
            // units: a 1536x1024 output beside a source 300 units tall gets scale about 0.293 and
            // a width of about 450.
            var targetHeight = Math.Max(48, source.WorldBounds.Height);
            var scale = targetHeight / pixelHeight;
            var worldSize = new Size(pixelWidth * scale, pixelHeight * scale);
            var placement = FindPlacement(board, source, worldSize.Width, worldSize.Height);
            variation = new ImageItemViewModel(
                savedPath, FileStamp.FromPath(savedPath), pixelWidth, pixelHeight, false, false, false, null)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Image,
                Name = BuildGeneratedName(prompt),
                X = placement.X,
                Y = placement.Y,
                Scale = scale,
                Z = board.NextZ(),
                FolderId = source.FolderId
            };
            // The item and its link are each added with two true flags, the same arguments passed
            // to both calls.
            board.Add(variation, true, true);

            var link = new BoardLinkViewModel
            {
                FromId = source.Id,
                ToId = variation.Id,
                FromEndpointKind = BoardLinkViewModel.EndpointKind.Attached,
                ToEndpointKind = BoardLinkViewModel.EndpointKind.Attached,
                FromPort = BoardLinkViewModel.Port.Right,
                ToPort = BoardLinkViewModel.Port.Left,
                Style = BoardLinkViewModel.ArrowStyle.Curved
            };
            board.AddLink(link, true, true);
            return new AiImagePlacementResult(variation, link, savedPath);
        }
        catch
        {
            // Rollback undoes whatever was done: it removes the item if it was added and deletes
            // the saved file, then rethrows so callers still see the error.
            if (variation is not null && board.Items.Contains(variation)) board.Remove(variation);
            try { File.Delete(savedPath); } catch { /* best effort cleanup */ }
            throw;
        }
    }

    /// <summary>
    /// Tries up to 36 slots starting 120 units right of the source's rotated bounds and vertically
    /// centred on it, filling columns of nine rows that step down by the height plus 48 before
    /// moving right by the width plus 120. A slot is taken when, padded by 24 on each side, it
    /// touches no other live item. With every slot blocked it falls back to a fifth column at the
    /// centred top.
    /// </summary>
    internal static Point FindPlacement(BoardViewModel board, ImageItemViewModel source, double width, double height)
    {
        var sourceBounds = source.RotatedWorldAabb;
        var left = sourceBounds.Right + 120;
        var top = sourceBounds.Top + (sourceBounds.Height - height) * 0.5;
        var obstacles = board.Items
            .Where(item => !ReferenceEquals(item, source) && item.ParticipatesInCanvas)
            .Select(item => item.RotatedWorldAabb)
            .ToArray();
        for (var index = 0; index < 36; index++)
        {
            var column = index / 9;
            var row = index % 9;
            var candidate = new Rect(left + column * (width + 120), top + row * (height + 48), width, height);
            var padded = candidate;
            padded.Inflate(24, 24);
            if (!obstacles.Any(padded.IntersectsWith)) return candidate.Location;
        }
        return new Point(left + 4 * (width + 120), top);
    }

    /// <summary>
    /// Picks one of three output sizes by aspect ratio: 3000x2000 (ratio 1.5) gives landscape,
    /// 1000x1400 (about 0.71) gives portrait, and 1000x1100 (about 0.91) falls between the
    /// thresholds and gets the square size. A zero height is treated as 1.
    /// </summary>
    internal static string ChooseOutputSize(int width, int height)
    {
        var ratio = (double)width / Math.Max(1, height);
        if (ratio >= 1.2) return "1536x1024";
        if (ratio <= 0.83) return "1024x1536";
        return "1024x1024";
    }

    private static BitmapSource ApplyCrop(ImageItemViewModel source, BitmapSource bitmap)
    {
        if (!source.HasCrop) return bitmap;
        // The clamps keep the rectangle inside the bitmap and at least one pixel wide and tall:
        // with width 1000, U0 0.25 and U1 0.6 give columns 250 to 600, and U1 equal to U0 still
        // yields a one-pixel column.
        var left = Math.Clamp((int)Math.Floor(source.CropU0 * bitmap.PixelWidth), 0, bitmap.PixelWidth - 1);
        var top = Math.Clamp((int)Math.Floor(source.CropV0 * bitmap.PixelHeight), 0, bitmap.PixelHeight - 1);
        var right = Math.Clamp((int)Math.Ceiling(source.CropU1 * bitmap.PixelWidth), left + 1, bitmap.PixelWidth);
        var bottom = Math.Clamp((int)Math.Ceiling(source.CropV1 * bitmap.PixelHeight), top + 1, bitmap.PixelHeight);
        var cropped = new CroppedBitmap(bitmap, new Int32Rect(left, top, right - left, bottom - top));
        cropped.Freeze();
        return cropped;
    }

    private static BitmapSource LimitBitmap(BitmapSource bitmap, int maximumEdge)
    {
        var longestEdge = Math.Max(bitmap.PixelWidth, bitmap.PixelHeight);
        if (longestEdge <= maximumEdge)
        {
            // Small bitmaps are returned as they are but frozen when possible, so later
            // pool-thread work can read them.
            if (bitmap.CanFreeze && !bitmap.IsFrozen) bitmap.Freeze();
            return bitmap;
        }

        // A 3072x2048 bitmap with a 1536 maximum gets scale 0.5 and becomes 1536x1024.
        var scale = (double)maximumEdge / longestEdge;
        var scaled = new TransformedBitmap(bitmap, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }

    private static BitmapSource DecodeOutput(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        var decoder = BitmapDecoder.Create(
            stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0) throw new InvalidDataException("OpenAI returned an empty image.");
        var frame = decoder.Frames[0];
        if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 ||
            frame.PixelWidth > MaximumDecodedEdge || frame.PixelHeight > MaximumDecodedEdge ||
            (long)frame.PixelWidth * frame.PixelHeight > MaximumDecodedPixels)
        {
            throw new InvalidDataException("OpenAI returned image dimensions that are too large to use safely.");
        }
        frame.Freeze();
        return frame;
    }

    private static string SaveGeneratedPng(BitmapSource bitmap, string? outputRoot)
    {
        // Without an output root, files go to a per-day folder under local application data, named
        // from the UTC date.
        var directory = string.IsNullOrWhiteSpace(outputRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "InRef", "Generated", DateTime.UtcNow.ToString("yyyyMMdd"))
            : Path.GetFullPath(outputRoot);
        Directory.CreateDirectory(directory);

        var path = Path.Combine(directory,
            $"ai_{DateTime.UtcNow:HHmmss}_{Guid.NewGuid():N}.png");

        // CreateNew never overwrites an existing file; the random GUID in the name makes a clash
        // unlikely.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
        return path;
    }

    private static string BuildGeneratedName(string prompt)
    {
        // Passing a null separator array splits on any whitespace, so runs of spaces, tabs and
        // newlines collapse to single spaces.
        var trimmedPrompt = string.Join(" ", (prompt ?? string.Empty)
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        // Long prompts are cut to 93 characters plus an ellipsis, 96 characters in all.
        if (trimmedPrompt.Length > 96) trimmedPrompt = trimmedPrompt[..93] + "...";
        return string.IsNullOrWhiteSpace(trimmedPrompt)
            ? "AI variation (GPT Image 2)"
            : "AI variation (GPT Image 2) - " + trimmedPrompt;
    }
}
