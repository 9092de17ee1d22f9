/*
 * Applies background-prepared packed image data to board items and re-reads board items when their
 * source file changes on disk. A preparation result is checked against the item's tab, board
 * membership, path and file stamp before it is applied, so results for a removed or since-modified
 * item are dropped. Source reload walks the active board's items whose path matches and branches
 * by kind: audio, 3D model, image with a raster document, missing file, or image re-read for its
 * pixel size. Preview changes are reported to the streamer so views redraw, and both async paths
 * swallow every exception.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using InRef.Services.Package;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Refreshes linked folders under rootPath with no cancellation; any failure is swallowed, so
    /// the returned task never faults.
    /// </summary>
    private async Task RestoreLinkedFolderForSourcePathAsync(string rootPath, bool mergeIntoCurrentHistory)
    {
        try
        {
            await RefreshLinkedFoldersAsync(rootPath, CancellationToken.None, mergeIntoCurrentHistory).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    private void ApplyPreparedPackedImage(BoardViewModel targetBoard, ImageItemViewModel item, PackedImagePreparationKey key, InRefPackedImageInitialization initialization)
    {
        // All five checks must hold. For example, if the file was rewritten after preparation
        // started, item.SourceStamp no longer equals initialization.SourceStamp and the result is
        // ignored; the same happens if the board's tab was closed or the item was removed.
        if (!BoardTabs.Any(tab => tab.Board == targetBoard) ||
            !targetBoard.Items.Contains(item) ||
            !PathsEqual(item.Path, key.SourcePath) ||
            item.SourceStamp != initialization.SourceStamp ||
            !initialization.SourceStamp.Matches(key.SourcePath))
        {
            return;
        }

        // The item is already packed for this exact stamp, so only the pending flag is cleared and
        // a redraw raised; the initialization is not applied again.
        if (!string.IsNullOrWhiteSpace(item.PackedContentHash) && item.PackedSourceStamp == initialization.SourceStamp)
        {
            item.SetPackedPreviewPreparationPending(false);
            _streamer.RaiseInvalidated();
            return;
        }

        // The preview source is read before and after applying. When it changes (compared ignoring
        // case), the old source is evicted from the streamer. An empty previous source needs no
        // eviction.
        string previousPreviewSource = item.GetPreferredPreviewSource();
        InRefImageImportService.ApplyPackedImageInitialization(item, initialization);
        string currentPreviewSource = item.GetPreferredPreviewSource();
        if (!string.IsNullOrWhiteSpace(previousPreviewSource) && !string.Equals(previousPreviewSource, currentPreviewSource, StringComparison.OrdinalIgnoreCase))
        {
            _streamer.InvalidateSourcePath(previousPreviewSource);
        }

        _streamer.RaiseInvalidated();
        // Autosave is scheduled only when applying left the board dirty.
        if (targetBoard.IsDirty)
        {
            ScheduleAutosave(targetBoard);
        }
    }

    /// <summary>
    /// Only clears the pending flag. With no initialization passed, the file match is checked
    /// against the write ticks and size recorded in the key.
    /// </summary>
    private void ClearPackedImagePreparationPending(BoardViewModel targetBoard, ImageItemViewModel item, PackedImagePreparationKey key)
    {
        if (!BoardTabs.Any(tab => tab.Board == targetBoard) ||
            !targetBoard.Items.Contains(item) ||
            !PathsEqual(item.Path, key.SourcePath) ||
            item.SourceStamp.LastWriteTicks != key.LastWriteTicks ||
            item.SourceStamp.FileSize != key.FileSize)
        {
            return;
        }

        item.SetPackedPreviewPreparationPending(false);
        _streamer.RaiseInvalidated();
    }

    private async Task ReloadItemsForUpdatedSourceAsync(string path)
    {
        try
        {
            // Only the active Board is scanned, and paths are matched ignoring case.
            foreach (ImageItemViewModel item in Board.Items.Where(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                string pyramidId = item.PyramidId;
                // Kept only for linked-folder items, so their old preview can be evicted after the
                // refresh below.
                string previousPreviewSource = item.IsLinkedFolderItem ? item.GetPreferredPreviewSource() : string.Empty;
                bool exists = File.Exists(path);

                if (item.Kind == ImageItemViewModel.BoardObjectKind.Audio)
                {
                    if (IsAudioPlaybackActiveFor(item))
                    {
                        StopActiveAudioPlayback(false);
                    }

                    bool unsupportedAudio = exists && !IsSupportedAudioPath(path);
                    // A missing file gets a zero stamp and keeps its current pixel size. It is
                    // flagged unsupported only when it exists but has an unsupported extension.
                    item.UpdateSource(path, exists ? FileStamp.FromPath(path) : new FileStamp(0L, 0L), item.PixelWidth, item.PixelHeight, false, !exists, unsupportedAudio, unsupportedAudio ? "Unsupported audio format" : null);
                    if (!exists || !IsSupportedAudioPath(path))
                    {
                        continue;
                    }

                    // If the duration cannot be read, the previous value is kept.
                    item.AudioDurationSeconds = AudioFileSupport.TryReadDurationSeconds(path) ?? item.AudioDurationSeconds;
                    _packedAudioImportService.InitializePackedAudio(item, path);
                    continue;
                }

                if (item.Kind == ImageItemViewModel.BoardObjectKind.Model)
                {
                    bool unsupportedModel = exists && !IsSupportedModelPath(path);
                    item.UpdateSource(path, exists ? FileStamp.FromPath(path) : new FileStamp(0L, 0L), item.PixelWidth, item.PixelHeight, false, !exists, unsupportedModel, unsupportedModel ? "Unsupported 3D model format" : null);
                    if (!exists || !IsSupportedModelPath(path))
                    {
                        continue;
                    }

                    // The model preview is refreshed first because its path is passed to the
                    // packing step.
                    await RefreshModelPreviewAsync(item, default).ConfigureAwait(true);
                    await _packedModelImportService.InitializePackedModelAsync(item, path, item.ModelPreviewPath, default).ConfigureAwait(true);
                    continue;
                }

                // Images that carry a raster document are left untouched by a source reload.
                if (item.Kind == ImageItemViewModel.BoardObjectKind.Image && item.RasterDocument != null)
                {
                    continue;
                }

                if (!exists)
                {
                    // Linked-folder items with a packed preview asset keep their packed data so
                    // they can still display. Other items become a 512x512 missing placeholder
                    // with their packed data cleared.
                    if (!item.IsLinkedFolderItem || string.IsNullOrWhiteSpace(item.PackedPreviewAssetId))
                    {
                        item.UpdateSource(path, new FileStamp(0L, 0L), 512, 512, false, true, false, null);
                        item.PackedContentHash = string.Empty;
                        item.PackedSourceStamp = null;
                        item.PackedSourcePathHint = string.Empty;
                        item.SetPackedPreviewBytes(null);
                    }

                    continue;
                }

                FileStamp stamp = FileStamp.FromPath(path);
                bool unsupported = false;
                string unsupportedReason = "";
                // A failed size read marks the item unsupported only for a known-unsupported file
                // or a NotSupportedException, direct or inner. Other errors keep it supported with
                // a 512x512 size.
                if (!WicDecode.TryReadPixelSize(path, out int pixelWidth, out int pixelHeight, out Exception? readError))
                {
                    unsupported = WicDecode.IsKnownUnsupported(path) ||
                                  readError is NotSupportedException ||
                                  readError?.InnerException is NotSupportedException;
                    unsupportedReason = unsupported ? readError?.Message ?? "Unsupported format" : "";
                    pixelWidth = pixelHeight = 512;
                }

                // Unsupported items are never huge. With a threshold of 8192, a 10000x4000 image
                // gives max 10000 > 8192, so it is huge.
                bool isHuge = !unsupported && Math.Max(pixelWidth, pixelHeight) > Board.Settings.HugeImageThreshold;
                // Cached tiles and the pyramid are evicted before the item takes its new stamp.
                _streamer.InvalidateSourcePath(path);
                if (!string.IsNullOrWhiteSpace(pyramidId))
                {
                    _streamer.InvalidatePyramid(pyramidId);
                }

                item.UpdateSource(path, stamp, pixelWidth, pixelHeight, isHuge, false, unsupported, unsupportedReason);
                if (item.IsLinkedFolderItem)
                {
                    if (!string.IsNullOrWhiteSpace(previousPreviewSource))
                    {
                        _streamer.InvalidateSourcePath(previousPreviewSource);
                    }

                    _packedImageImportService.InitializeLinkedFolderPreview(item, path, Board.Settings.PreviewDecodeWidth);
                }
                else
                {
                    // Packed data is reset and the path kept as a hint. Re-preparation is queued
                    // unless the format is unsupported, and its result returns through
                    // ApplyPreparedPackedImage.
                    item.PackedContentHash = string.Empty;
                    item.PackedSourceStamp = null;
                    item.PackedSourcePathHint = path;
                    item.SetPackedPreviewBytes(null);
                    if (!unsupported)
                    {
                        QueuePackedImagePreparation(Board, item, path, stamp, Board.Settings.PreviewDecodeWidth);
                    }
                }
            }

            // Set once after the loop, even when no item matched. If an exception is thrown, it is
            // not set.
            StatusText = "Updated: " + Path.GetFileName(path);
        }
        catch
        {
        }
    }
}
