/*
 * Turns asset-pack append requests into a validated, ordered list of payloads, and provides
 * helpers that put board state and history back to earlier snapshots. It captures linked-folder
 * image sizes and previews against file stamps, adds material-ball model cards to the active
 * board, and packs linked-folder items into the board. The async packing path holds
 * `_linkedFolderRefreshGate`, requires an authoritative refresh, and builds capture requests from
 * the current linked items. It then captures snapshots on the thread pool and re-checks that the
 * board did not change before calling `ApplyLinkedFolderPack`. Any staged captures are deleted
 * whenever packing stops after capture.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using InRef.Collaboration;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.Services.Package;
using InRef.UI;
using SharpDX.Direct3D11;
using SkiaSharp;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Checks run in a fixed order: schema version, non-board payloads, an empty payload list,
    /// layout validation, count overflow, then per-payload revalidation and an importer probe.
    /// Rejections raised before the count is computed report 0 board items; later ones report the
    /// computed count. On success the payloads are sorted by Order, then AssetId (ordinal), then
    /// input index.
    /// </summary>
    private bool TryPrepareAssetPackAppend(
        AssetPackAppendRequest request,
        out PreparedAssetPackAppend? prepared,
        out AssetPackAppendResult rejection)
    {
        prepared = null;
        // The default rejection covers a null request and any schema version other than 1, so
        // those early returns need no message of their own.
        rejection = AssetPackAppendResult.Rejected(
            AssetPackAppendFailureKind.InvalidRequest,
            "The pack request is unavailable.",
            0);
        if (request is null || request.SchemaVersion != 1)
            return false;
        // When NonBoardPayloads is null, `?.Count > 0` is false, so a null list is treated as
        // empty. Distinct collapses repeated kinds into a single mention in the message.
        if (request.NonBoardPayloads?.Count > 0)
        {
            string kinds = string.Join(", ", request.NonBoardPayloads
                .Select(payload => payload.Kind)
                .Distinct());
            rejection = AssetPackAppendResult.Rejected(
                AssetPackAppendFailureKind.UnsupportedPayload,
                "The pack contains non-board payloads (" + kinds +
                "). Route fonts and brushes through their apply/install workflows; no fake board cards were created.",
                0);
            return false;
        }
        // The property pattern rejects both a null list and an empty one.
        if (request.Payloads is not { Count: > 0 })
        {
            rejection = AssetPackAppendResult.Rejected(
                AssetPackAppendFailureKind.InvalidRequest,
                "The pack contains no board media.",
                0);
            return false;
        }
        if (!AssetPackLayoutPlanner.TryValidatePayloads(request.Payloads, out string layoutError))
        {
            rejection = AssetPackAppendResult.Rejected(
                AssetPackAppendFailureKind.InvalidRequest,
                layoutError,
                0);
            return false;
        }
        int requiredBoardItemCount;
        try
        {
            // The result is the payload count plus three extra board items. It is checked so that
            // a count near int.MaxValue throws instead of wrapping negative. For example, 10
            // payloads require 13 board items.
            requiredBoardItemCount = checked(request.Payloads.Count + 3);
        }
        catch (OverflowException)
        {
            rejection = AssetPackAppendResult.Rejected(
                AssetPackAppendFailureKind.InvalidRequest,
                "The pack contains too many payload records.",
                0);
            return false;
        }

        var payloads = new List<PreparedAssetPackPayload>(request.Payloads.Count);
        for (int i = 0; i < request.Payloads.Count; i++)
        {
            ResolvedAssetPackPayload payload = request.Payloads[i];
            // The failure kind depends on what revalidation reports: a video payload that fails is
            // UnsupportedPayload, and any other failure is InvalidRequest.
            if (!AssetPackManifestResolver.TryRevalidatePayload(payload, i,
                out string fullPath, out bool isVideo, out string preflightError))
            {
                rejection = AssetPackAppendResult.Rejected(
                    isVideo ? AssetPackAppendFailureKind.UnsupportedPayload : AssetPackAppendFailureKind.InvalidRequest,
                    preflightError,
                    requiredBoardItemCount);
                return false;
            }
            VideoSourceDescriptor? video = null;
            switch (payload.Kind)
            {
                case AssetPackPayloadKind.Image:
                    // Only the probe's success matters here; the width and height it reads are
                    // discarded.
                    if (!WicDecode.TryReadPixelSize(fullPath, out _, out _, out Exception? imageError))
                    {
                        rejection = AssetPackAppendResult.Rejected(
                            AssetPackAppendFailureKind.UnsupportedPayload,
                            $"The image importer rejected {Path.GetFileName(fullPath)}: {imageError?.Message ?? "unsupported image"}",
                            requiredBoardItemCount);
                        return false;
                    }
                    break;
                case AssetPackPayloadKind.Video:
                    // The path must parse as a video and resolve to a local file, so a
                    // successfully parsed non-local source is still rejected. The descriptor is
                    // kept on the prepared payload, and it stays null for images and models.
                    if (!VideoUrlParser.TryParse(fullPath, out video) || video.SourceKind != VideoSourceKind.LocalFile)
                    {
                        rejection = AssetPackAppendResult.Rejected(
                            AssetPackAppendFailureKind.UnsupportedPayload,
                            $"The video importer rejected {Path.GetFileName(fullPath)}.",
                            requiredBoardItemCount);
                        return false;
                    }
                    break;
                case AssetPackPayloadKind.Model:
                    if (!IsSupportedModelPath(fullPath))
                    {
                        rejection = AssetPackAppendResult.Rejected(
                            AssetPackAppendFailureKind.UnsupportedPayload,
                            $"The 3D model importer rejected {Path.GetFileName(fullPath)}.",
                            requiredBoardItemCount);
                        return false;
                    }
                    break;
                // Any kind outside image, video and model is rejected. The message uses a 1-based
                // position, so i = 0 is reported as payload 1.
                default:
                    rejection = AssetPackAppendResult.Rejected(
                        AssetPackAppendFailureKind.UnsupportedPayload,
                        $"Pack payload {i + 1} has an unsupported media kind.",
                        requiredBoardItemCount);
                    return false;
            }
            payloads.Add(new PreparedAssetPackPayload
            {
                Source = payload,
                FullPath = fullPath,
                InputIndex = i,
                Video = video,
            });
        }

        string title = string.IsNullOrWhiteSpace(request.Title) ? "Asset pack" : request.Title.Trim();
        // With no description, the text is built from the count and provider. For example, 4
        // payloads with a blank ProviderId give "4 assets from InRef."
        string description = !string.IsNullOrWhiteSpace(request.Description)
            ? request.Description.Trim()
            : $"{payloads.Count} assets from {(string.IsNullOrWhiteSpace(request.ProviderId) ? "InRef" : request.ProviderId.Trim())}.";
        // InputIndex is the final sort key, so payloads that tie on Order and AssetId keep their
        // request order.
        prepared = new PreparedAssetPackAppend
        {
            Title = title,
            Description = description,
            AuthoredFrame = request.AuthoredFrame,
            Payloads = payloads
                .OrderBy(payload => payload.Source.Order)
                .ThenBy(payload => payload.Source.AssetId, StringComparer.Ordinal)
                .ThenBy(payload => payload.InputIndex)
                .ToArray(),
            RequiredBoardItemCount = requiredBoardItemCount,
        };
        // On success `rejection` is null, so callers must read it only when this method returns
        // false.
        rejection = null!;
        return true;
    }

    /// <summary>
    /// Removes every item whose Id is not in the original set, inside a bulk load. It then
    /// reselects the recorded items, skipping ids that no longer exist. A surviving selected link
    /// takes precedence over the primary item. The dirty flag is assigned last, so it ends at its
    /// earlier value whatever the removals and selection calls did to it.
    /// </summary>
    private static void RollBackAssetPackAppend(
        BoardViewModel board,
        HashSet<Guid> originalItemIds,
        IReadOnlyCollection<Guid> selectedItemIds,
        Guid? primaryItemId,
        Guid? selectedLinkId,
        bool wasDirty)
    {
        using (board.BeginBulkLoad())
        {
            // ToArray snapshots the matches so removing items does not modify the sequence being
            // enumerated. Removal runs from the newest board position backwards.
            foreach (ImageItemViewModel item in board.Items.Where(item => !originalItemIds.Contains(item.Id)).Reverse().ToArray())
                board.Remove(item);
        }
        board.ClearSelection();
        foreach (Guid id in selectedItemIds)
        {
            ImageItemViewModel? item = board.FindItem(id);
            if (item is not null)
                item.IsSelected = true;
        }
        // If the recorded link no longer exists, control falls through to restoring the primary
        // item, which may also be gone and then becomes null.
        if (selectedLinkId is Guid linkId &&
            board.Links.FirstOrDefault(link => link.Id == linkId) is { } link)
        {
            board.SetPrimaryLinkSelection(link);
        }
        else
        {
            board.UpdateSelection();
            board.SetPrimarySelection(primaryItemId is Guid itemId ? board.FindItem(itemId) : null);
        }
        board.IsDirty = wasDirty;
    }

    /// <summary>
    /// Replaces the current snapshot, both stacks and the saved hash wholesale by clearing each
    /// list before refilling it.
    /// </summary>
    private static void RestoreAssetPackHistory(
        HistoryState history,
        HistorySnapshot current,
        IReadOnlyList<HistorySnapshot> undo,
        IReadOnlyList<HistorySnapshot> redo,
        string savedHash)
    {
        history.Current = current;
        history.Undo.Clear();
        history.Undo.AddRange(undo);
        history.Redo.Clear();
        history.Redo.AddRange(redo);
        history.SavedHash = savedHash;
    }

    /// <summary>
    /// Returns false and leaves the DTO untouched for items that are not linked-folder items.
    /// Otherwise the DTO points at the item's path with no packed original. If a preview record can
    /// be built, it is added only when its id is not already in the map, and the media ref carries
    /// an empty PackedAssetId so that only the preview is packed. A preview failure is logged and
    /// still returns true.
    /// </summary>
    private bool TryStabilizeHistoryLinkedFolderReference(
        BoardViewModel board,
        ImageItemViewModel item,
        BoardDocument.BoardItemDto dto,
        BoardDocument doc,
        IDictionary<string, PackedAssetRecord> packedAssetsById)
    {
        if (!item.IsLinkedFolderItem)
            return false;

        dto.Path = item.Path;
        dto.PackedMedia = null;
        try
        {
            PackedAssetRecord? preview = _packedImageImportService.BuildLinkedFolderPreviewRecord(item, board.Settings.PreviewDecodeWidth);
            if (preview is not null)
            {
                AddPackedAssetIfMissing(doc.PackedAssets, packedAssetsById, preview, "linked-folder preview");
                dto.PackedMedia = new PackedBoardMediaRef { PackedAssetId = string.Empty, PreviewAssetId = preview.PackedAssetId };
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("LinkedFolder", "Could not capture a linked-folder preview for board history.", ex);
        }
        return true;
    }

    /// <summary>
    /// Duplicate full paths are collapsed case-insensitively, keeping the first file. The result
    /// dictionary is also case-insensitive, so lookups in `RequireLinkedFolderImageCapture` match
    /// regardless of path casing.
    /// </summary>
    private IReadOnlyDictionary<string, LinkedFolderImageCapture> CaptureLinkedFolderImages(
        IEnumerable<LinkedFolderFile> files,
        int previewDecodeWidth,
        CancellationToken cancellationToken)
    {
        var captures = new Dictionary<string, LinkedFolderImageCapture>(StringComparer.OrdinalIgnoreCase);
        foreach (LinkedFolderFile file in files.GroupBy(file => file.FullPath, StringComparer.OrdinalIgnoreCase).Select(group => group.First()))
        {
            cancellationToken.ThrowIfCancellationRequested();
            captures.Add(file.FullPath, CaptureLinkedFolderImage(file, previewDecodeWidth, cancellationToken));
        }
        return captures;
    }

    /// <summary>
    /// Each attempt stamps the file before and after reading its size and preview, and retries if
    /// the stamp changed in between. After three changing attempts it throws IOException.
    /// </summary>
    private LinkedFolderImageCapture CaptureLinkedFolderImage(
        LinkedFolderFile file,
        int previewDecodeWidth,
        CancellationToken cancellationToken)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool exists = File.Exists(file.FullPath);
            // A missing file reuses its scanned stamp, and since `after` equals `before`, the
            // first attempt returns a capture marked missing with no preview.
            FileStamp before = exists ? FileStamp.FromPath(file.FullPath) : file.Stamp;
            int width = 512, height = 512;
            bool unsupported = false;
            string unsupportedReason = string.Empty;
            if (exists && !WicDecode.TryReadPixelSize(file.FullPath, out width, out height, out Exception? sizeError))
            {
                // A size failure counts as unsupported only for known-unsupported files or a
                // NotSupportedException, direct or inner. Other failures still yield a normal
                // capture at the 512-pixel default.
                unsupported = WicDecode.IsKnownUnsupported(file.FullPath) ||
                    sizeError is NotSupportedException ||
                    sizeError?.InnerException is NotSupportedException;
                // `?:` binds looser than `??`, so the reason is the error message, or the fallback
                // text, only when the file is unsupported.
                unsupportedReason = unsupported ? sizeError?.Message ?? "Unsupported image format" : string.Empty;
                // The failed size read may have written its out values, so both dimensions are
                // reset to the default.
                width = height = 512;
            }
            byte[]? preview = exists
                ? _packedImageImportService.CaptureLinkedFolderPreviewBytes(file.FullPath, previewDecodeWidth, cancellationToken)
                : null;
            FileStamp after = exists ? FileStamp.FromPath(file.FullPath) : before;
            if (before != after)
                continue;
            return new LinkedFolderImageCapture(
                file.FullPath,
                after,
                width,
                height,
                !exists,
                unsupported,
                unsupportedReason,
                preview);
        }

        throw new IOException("The linked image kept changing while it was being prepared: " + file.RelativePath);
    }

    /// <summary>
    /// Only groups whose scan is present and authoritative are considered. A scanned file needs
    /// imaging when the group has no image item at its normalized relative path, or when that
    /// item's stamp or path differs. When several items share a path, the first one is compared.
    /// </summary>
    private static LinkedFolderFile[] GetLinkedFolderFilesRequiringImaging(
        BoardViewModel board,
        IReadOnlyList<ImageItemViewModel> groups,
        IReadOnlyDictionary<Guid, LinkedFolderScan> scans)
    {
        var files = new List<LinkedFolderFile>();
        foreach (ImageItemViewModel group in groups)
        {
            if (!scans.TryGetValue(group.Id, out LinkedFolderScan? scan) || !scan.IsAuthoritative)
                continue;
            Dictionary<string, ImageItemViewModel> existing = board.Items
                .Where(item => item.LinkedFolderGroupId == group.Id && item.Kind == ImageItemViewModel.BoardObjectKind.Image)
                .Where(item => !string.IsNullOrWhiteSpace(item.LinkedFolderRelativePath))
                .GroupBy(item => NormalizeRelativePath(item.LinkedFolderRelativePath), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(set => set.Key, set => set.First(), StringComparer.OrdinalIgnoreCase);
            foreach (LinkedFolderFile file in scan.Files)
            {
                string key = NormalizeRelativePath(file.RelativePath);
                if (!existing.TryGetValue(key, out ImageItemViewModel? item) || item.SourceStamp != file.Stamp || !PathsEqual(item.Path, file.FullPath))
                    files.Add(file);
            }
        }
        return files.ToArray();
    }

    /// <summary>
    /// A missing entry means the capture step skipped this file, so the board transaction stops
    /// here instead of using absent metadata.
    /// </summary>
    private static LinkedFolderImageCapture RequireLinkedFolderImageCapture(
        IReadOnlyDictionary<string, LinkedFolderImageCapture> captures,
        LinkedFolderFile file)
    {
        if (captures.TryGetValue(file.FullPath, out LinkedFolderImageCapture? capture))
            return capture;
        throw new InvalidDataException("Linked image metadata was not captured before the board transaction: " + file.RelativePath);
    }

    /// <summary>
    /// Checks capacity for one item, then awaits the template and the shading icons on the captured
    /// context. It throws if the target board is no longer active or no longer open in a tab. The
    /// card is centred on the drop point and becomes the only selection.
    /// </summary>
    internal async Task<ImageItemViewModel?> AddBoardReadyMaterialAssetAsync(
        LocalAssetMaterial material,
        string previewPath,
        string assetId,
        int assetRevision,
        string providerId,
        string displayName,
        Point dropWorld,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(material);
        if (!EnsureCanCreateBoardItems(1, "add a material asset"))
            return null;
        BoardViewModel destinationBoard = Board;
        // The icon task starts before the template await, so both run concurrently.
        Task shadingIcons = InRef.UI.Icons.PrepareModelShadingIconsAsync();
        BoardReadyMaterialAssetTemplate template = await BoardReadyMaterialAssetCache
            .GetAsync(previewPath, cancellationToken)
            .ConfigureAwait(true);
        await shadingIcons.WaitAsync(cancellationToken).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        if (!ReferenceEquals(Board, destinationBoard) ||
            !BoardTabs.Any(tab => ReferenceEquals(tab.Board, destinationBoard)))
        {
            throw new InvalidOperationException("The active board changed while the material asset was being prepared.");
        }

        // The settings are cloned so the source material's own settings are not altered by the
        // identity fields set next.
        var settings = material.Settings.Clone();
        settings.SourceAssetId = BoundMaterialAssetIdentity(assetId, 256);
        // A negative revision is clamped to 0.
        settings.SourceAssetRevision = Math.Max(0, assetRevision);
        settings.SourceProviderId = BoundMaterialAssetIdentity(providerId, 128);
        settings.IsMaterialAssetSpecimen = true;
        string name = string.IsNullOrWhiteSpace(displayName) ? material.Title : displayName.Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = "Material";
        var item = new ImageItemViewModel(
            template.SphereSourcePath,
            FileStamp.FromPath(template.SphereSourcePath),
            DefaultMaterialAssetCardSize,
            DefaultMaterialAssetCardSize,
            false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Model,
            Name = name,
            X = dropWorld.X - DefaultMaterialAssetCardSize / 2.0,
            Y = dropWorld.Y - DefaultMaterialAssetCardSize / 2.0,
            Z = destinationBoard.NextZ(),
            ModelPreviewPath = template.PreviewPath,
            ModelPreviewBitmapOverride = template.PreviewBitmap,
            ModelMaterial = settings,
        };
        // The packed ids come from the lowercased content hashes, so cards built from the same
        // template share the same model and preview ids.
        item.ConfigurePackedModel(
            "material-ball-model-" + template.SphereContentHash.ToLowerInvariant(),
            "material-ball-preview-" + template.PreviewContentHash.ToLowerInvariant(),
            "InRef Material Ball.obj",
            "model/obj",
            ".obj",
            template.SphereContentHash,
            string.Empty,
            template.SphereSourcePath,
            template.PreviewPath);
        item.SetPackedOriginalBytes(template.SphereSourceBytes);
        item.SetPackedPreviewBytes(template.PreviewBytes);
        _packedModelImportService.RememberValidatedMaterialTextureSources(item, material);
        destinationBoard.Add(item);
        destinationBoard.ReplaceSelectionWithSingleItem(item);
        PreferSelectionDetails();
        BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
        return item;
    }

    internal InRefModelImportDiagnostics GetModelImportDiagnostics() =>
        _packedModelImportService.GetDiagnostics();

    /// <summary>
    /// Null becomes empty, and the trimmed value is cut to the limit. For example, a 300-character
    /// id with limit 256 keeps its first 256 characters.
    /// </summary>
    private static string BoundMaterialAssetIdentity(string? value, int maximumLength)
    {
        string identity = value?.Trim() ?? string.Empty;
        return identity.Length <= maximumLength ? identity : identity[..maximumLength];
    }

    public async Task<LinkedFolderOperationResult> PackLinkedFoldersIntoBoardAsync(
        CancellationToken cancellationToken = default)
    {
        // The gate serializes this operation with other linked-folder refreshes and is released in
        // the finally block on every exit.
        await _linkedFolderRefreshGate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            // The flag is reset before the refresh so that only this refresh can mark the result
            // authoritative.
            _lastLinkedFolderRefreshWasAuthoritative = false;
            LinkedFolderOperationResult refresh = await RefreshLinkedFoldersCoreAsync(null, cancellationToken, false)
                .ConfigureAwait(true);
            if (!refresh.Success)
                return LinkedFolderOperationResult.Rejected(refresh.FailureKind, refresh.Message, refresh.LinkedFolderCount);
            if (!_lastLinkedFolderRefreshWasAuthoritative)
            {
                return LinkedFolderOperationResult.Rejected(
                    LinkedFolderFailureKind.MissingFolder,
                    refresh.Message,
                    refresh.LinkedFolderCount);
            }

            BoardViewModel board = Board;
            LinkedFolderPackCaptureRequest[] captureRequests = CreateLinkedFolderPackCaptureRequests(board);
            IReadOnlyDictionary<Guid, InRefPackedImageSnapshot> captures;
            try
            {
                // Capture runs on the thread pool. ConfigureAwait(true) returns to the caller's
                // context before the board is checked again.
                captures = await Task.Run(
                    () => CaptureLinkedFolderSources(captureRequests, board.Settings.PreviewDecodeWidth, cancellationToken),
                    cancellationToken).ConfigureAwait(true);
            }
            catch (FileNotFoundException ex)
            {
                return MissingLinkedFolderPackSource(board, ex.FileName);
            }
            catch (DirectoryNotFoundException ex)
            {
                // DirectoryNotFoundException carries no file name, so its message is passed as the
                // path. That usually matches no item and is reported as given.
                return MissingLinkedFolderPackSource(board, ex.Message);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return LinkedFolderOperationResult.Rejected(
                    LinkedFolderFailureKind.OperationFailed,
                    "The linked sources could not be captured for packing: " + ex.Message,
                    GetLinkedFolderGroups(board).Count);
            }

            // A different active board, or any change to the set of linked items or their paths,
            // discards the staged captures rather than packing stale data.
            if (!ReferenceEquals(board, Board) || !PackCaptureStillMatchesBoard(board, captureRequests))
            {
                DeleteCapturedLinkedFolderStages(captures.Values);
                return LinkedFolderOperationResult.Rejected(
                    LinkedFolderFailureKind.BoardBusy,
                    "The board changed while linked sources were being captured. Every link was left intact.",
                    GetLinkedFolderGroups(Board).Count);
            }
            return ApplyLinkedFolderPack(board, captures, cancellationToken);
        }
        finally
        {
            _linkedFolderRefreshGate.Release();
        }
    }

    /// <summary>Synchronous counterpart of <see cref="PackLinkedFoldersIntoBoardAsync"/>.
    /// It captures and packs the linked sources on the calling thread without
    /// refreshing the linked folders first.</summary>
    internal LinkedFolderOperationResult PackLinkedFoldersIntoBoard(
        CancellationToken cancellationToken = default)
    {
        // Unlike the async path, this neither takes the refresh gate nor re-checks the board after
        // capture.
        BoardViewModel board = Board;
        LinkedFolderPackCaptureRequest[] captureRequests = CreateLinkedFolderPackCaptureRequests(board);
        IReadOnlyDictionary<Guid, InRefPackedImageSnapshot> captures;
        try
        {
            captures = CaptureLinkedFolderSources(captureRequests, board.Settings.PreviewDecodeWidth, cancellationToken);
        }
        catch (FileNotFoundException ex)
        {
            return MissingLinkedFolderPackSource(board, ex.FileName);
        }
        catch (DirectoryNotFoundException ex)
        {
            return MissingLinkedFolderPackSource(board, ex.Message);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return LinkedFolderOperationResult.Rejected(
                LinkedFolderFailureKind.OperationFailed,
                "The linked sources could not be captured for packing: " + ex.Message,
                GetLinkedFolderGroups(board).Count);
        }

        return ApplyLinkedFolderPack(board, captures, cancellationToken);
    }

    /// <summary>
    /// Each request records an item's id, paths and packed ids at capture time, which
    /// `PackCaptureStillMatchesBoard` later compares against.
    /// </summary>
    private static LinkedFolderPackCaptureRequest[] CreateLinkedFolderPackCaptureRequests(BoardViewModel board)
    {
        return board.Items
            .Where(item => item.IsLinkedFolderItem)
            .Select(item => new LinkedFolderPackCaptureRequest(
                item.Id,
                item.Path,
                item.LinkedFolderRelativePath,
                item.PackedAssetId,
                item.PackedPreviewAssetId))
            .ToArray();
    }

    /// <summary>
    /// If any capture fails, including by cancellation, the snapshots captured so far have their
    /// stages deleted before the exception propagates.
    /// </summary>
    private IReadOnlyDictionary<Guid, InRefPackedImageSnapshot> CaptureLinkedFolderSources(
        IReadOnlyList<LinkedFolderPackCaptureRequest> requests,
        int previewDecodeWidth,
        CancellationToken cancellationToken)
    {
        var captures = new Dictionary<Guid, InRefPackedImageSnapshot>(requests.Count);
        try
        {
            foreach (LinkedFolderPackCaptureRequest request in requests)
            {
                cancellationToken.ThrowIfCancellationRequested();
                captures.Add(
                    request.ItemId,
                    _packedImageImportService.CapturePackedImageSnapshot(
                        request.SourcePath,
                        request.PackedAssetId,
                        request.PackedPreviewAssetId,
                        previewDecodeWidth,
                        cancellationToken));
            }
            return captures;
        }
        catch
        {
            DeleteCapturedLinkedFolderStages(captures.Values);
            throw;
        }
    }

    private static bool PackCaptureStillMatchesBoard(
        BoardViewModel board,
        IReadOnlyList<LinkedFolderPackCaptureRequest> requests)
    {
        Dictionary<Guid, ImageItemViewModel> current = board.Items
            .Where(item => item.IsLinkedFolderItem)
            .ToDictionary(item => item.Id);
        // The counts must match, and each request's item must still exist with the same path and
        // the same relative path, compared case-insensitively. Packed asset ids are not compared.
        return current.Count == requests.Count && requests.All(request =>
            current.TryGetValue(request.ItemId, out ImageItemViewModel? item) &&
            PathsEqual(item.Path, request.SourcePath) &&
            string.Equals(item.LinkedFolderRelativePath, request.RelativePath, StringComparison.OrdinalIgnoreCase));
    }

    private static LinkedFolderOperationResult MissingLinkedFolderPackSource(
        BoardViewModel board,
        string? unavailablePath)
    {
        // A blank path short-circuits the predicate, so no item matches and the fallback text is
        // used instead.
        string? relativePath = board.Items.FirstOrDefault(candidate => candidate.IsLinkedFolderItem &&
            !string.IsNullOrWhiteSpace(unavailablePath) &&
            PathsEqual(candidate.Path, unavailablePath))?.LinkedFolderRelativePath;
        if (string.IsNullOrWhiteSpace(relativePath))
            relativePath = string.IsNullOrWhiteSpace(unavailablePath) ? "an external image" : unavailablePath;
        return LinkedFolderOperationResult.Rejected(
            LinkedFolderFailureKind.MissingSource,
            "Packing stopped because a linked source is unavailable: " + relativePath + ". Every link was left intact.",
            GetLinkedFolderGroups(board).Count);
    }
}
