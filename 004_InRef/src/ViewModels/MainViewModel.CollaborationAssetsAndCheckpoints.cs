/*
 * Recovers from failed package writes, probes package protection, and moves collaboration assets
 * between board items and a local content-addressed cache. Outgoing item edits that carry a
 * collaborationAsset get a source captured on the UI thread and resolved to a file off it.
 * CollaborationAssetCache hashes that file into a descriptor, a managed working copy is moved into
 * the blob cache, and the item is pointed at the cached blob back on the UI thread. Visible items
 * without a usable source are queued for materialization in bounded passes, and a pass re-runs
 * when the active session reports free capacity. Per-board checkpoints are saved, restored and
 * selected by persistence key, while a legacy single checkpoint is kept quarantined and never
 * selected.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using WpfControls = System.Windows.Controls;
using WpfStatusBarItem = System.Windows.Controls.Primitives.StatusBarItem;
using InRef.Collaboration.Infrastructure;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;
using SharpDX;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using UiImage = System.Windows.Controls.Image;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaRect = System.Windows.Rect;
using TransformGroup = System.Windows.Media.TransformGroup;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Keeps the board recoverable after a write whose audit failed. It stays dirty with autosave
    /// scheduled, and the report reaches the log, the status bar, a toast and an error dialog.
    /// </summary>
    private void PreserveRecoverableBoardStateAfterWriteAuditFailure(BoardViewModel board, InRefPackageWriteAuditResult audit)
    {
        board.IsDirty = true;
        ScheduleAutosave(board);
        InvalidateActivePackageValidationState();
        RefreshPackageCommandSurfaces();
        // Prefers the validation report's summary and falls back to the audit's own status
        // message, built with the verb "Wrote".
        var report = audit.ValidationReport?.BuildSummaryText() ?? audit.BuildStatusMessage("Wrote");
        // Newlines become " | " so a multi-line report lands on a single log line.
        AppLog.Error("Package", report.Replace(Environment.NewLine, " | "));
        StatusText = "Package validation failed. Your board remains unsaved and recovery data was retained.";
        ShowTransientStatus(StatusText, 6000, showToast: true);
        MessageBox.Show(
            GetPackageDialogOwner(),
            report + Environment.NewLine + Environment.NewLine +
            "The board remains dirty and its recovery state was retained. Save to a new package path before closing.",
            "Package Write Validation Failed",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    /// <summary>
    /// Returns false for a blank path, a missing file, or any exception thrown by the reader's
    /// probe, so callers get a plain yes or no with no try/catch of their own.
    /// </summary>
    private static bool SafeIsEncryptedPackage(string? path)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(path)
                && File.Exists(path)
                && InRefPackageReader.IsEncryptedPackage(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same guard pattern as SafeIsEncryptedPackage, applied to the packed-package probe.
    /// </summary>
    private static bool SafeIsPackedPackage(string? path)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(path)
                && File.Exists(path)
                && InRefPackageReader.IsPackedPackage(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Raises change notifications for the four protection properties together, so bound labels and
    /// status text refresh as a set.
    /// </summary>
    private void RaisePackageProtectionBindings()
    {
        Raise(nameof(IsActivePackageEncrypted));
        Raise(nameof(IsActivePackageSessionUnlocked));
        Raise(nameof(ActivePackageProtectionLabel));
        Raise(nameof(ActivePackageProtectionStatusText));
    }

    private static Window? GetPackageDialogOwner()
    {
        // Uses the currently active window as the dialog owner and falls back to MainWindow. The
        // result is null when no Application exists.
        return Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
            ?? Application.Current?.MainWindow;
    }

    /// <summary>
    /// Logs the report on one line, copies the full text to the clipboard, then shows it without an
    /// owner. The icon is a warning when the report has errors and information otherwise.
    /// </summary>
    private static void PresentPackageReport(string title, InRefPackageValidationReport report)
    {
        var text = report.BuildSummaryText();
        AppLog.Info("Package", text.Replace(Environment.NewLine, " | "));
        ClipboardUtil.TrySetText(text);
        MessageBox.Show(text, title, MessageBoxButton.OK, report.HasErrors ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>
    /// Only item upserts whose payload object has a collaborationAsset property need an upload.
    /// Everything else returns a cloned payload with an empty upload path. For uploads: snapshot on
    /// the UI thread, resolve a file off it, build the descriptor, promote any managed working copy
    /// into the blob cache, apply the result to the item on the UI thread, then return the prepared
    /// payload and the path to upload.
    /// </summary>
    private async Task<CollaborationPreparedAssetPayload> PrepareCollaborationOutgoingAssetAsync(BoardTabViewModel tab, string entityKind, string entityId, string action, JsonElement payload, CancellationToken cancellationToken)
    {
        // Clone makes the returned element independent of the caller's JsonDocument, so it stays
        // valid after that document is disposed.
        if (entityKind != "item" || action == "delete" || payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("collaborationAsset", out _))
            return new(payload.Clone(), string.Empty);
        // Both unparsable ids and Guid.Empty are rejected, because neither can identify a board
        // item.
        if (!Guid.TryParse(entityId, out var itemId) || itemId == Guid.Empty)
            throw new InvalidDataException("The collaboration asset operation has an invalid item id.");
        // Board items are read on the UI dispatcher. If the item has been removed, the snapshot is
        // null and the payload passes through unchanged.
        var snapshot = await RunCollaborationAssetOnUiAsync(() =>
        {
            var item = tab.Board.Items.FirstOrDefault(candidate => candidate.Id == itemId);
            return item is null ? null : CaptureCollaborationAssetSource(item);
        }).ConfigureAwait(false);
        if (snapshot is null) return new(payload.Clone(), string.Empty);
        var resolved = await ResolveCollaborationUploadSourceAsync(snapshot, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(resolved.Path)) return new(payload.Clone(), string.Empty);
        // Holds a temp file this method owns. The finally block deletes it unless ownership was
        // handed on first.
        var managedWorkingPath = resolved.IsManagedWorkingFile ? resolved.Path : string.Empty;
        try
        {
            var preparedPayload = await CollaborationAssetCache.PrepareLocalDescriptorAsync(payload, resolved.Path, cancellationToken).ConfigureAwait(false);
            if (!CollaborationAssetCache.TryReadDescriptor(preparedPayload, out var descriptor))
                throw new InvalidDataException("The prepared collaboration asset descriptor is missing.");
            var uploadPath = resolved.IsManagedWorkingFile
                ? PromoteCollaborationUploadSource(resolved.Path, descriptor)
                : resolved.Path;
            // Promotion has either moved the working file into the cache or deleted it as a
            // duplicate, so the path is cleared here. If promotion throws, the path is still set
            // and finally removes the leftover file.
            managedWorkingPath = string.Empty;
            // Applying on the UI thread points the local item at the cached blob straight away,
            // matching what will be uploaded.
            await RunCollaborationAssetOnUiAsync(() =>
            {
                ApplyCollaborationMaterializedAsset(tab, entityId, preparedPayload);
                return true;
            }).ConfigureAwait(false);
            return new(preparedPayload, uploadPath);
        }
        finally { TryDeleteManagedCollaborationSource(managedWorkingPath); }
    }

    /// <summary>
    /// Candidates are ordered by preference. The collaboration-materialized path comes first, then
    /// the kind-specific packed materialized path (plus the video URL only for local-file video),
    /// then Path and the source hint, and last a package media source identity. Blank entries are
    /// dropped and case-insensitive duplicates collapse to their first occurrence. The identity is
    /// the first candidate, or the item id in "N" format (32 hex digits, no hyphens) when there are
    /// none. The packed original bytes are kept as a last-resort source.
    /// </summary>
    private static CollaborationAssetSourceSnapshot CaptureCollaborationAssetSource(ImageItemViewModel item)
    {
        List<string?> value = [item.CollaborationMaterializedPath];
        switch (item.Kind)
        {
            case ImageItemViewModel.BoardObjectKind.Video:
                value.Add(item.PackedVideoMaterializedPath);
                if (item.VideoSourceKind == VideoSourceKind.LocalFile) value.Add(item.VideoUrl);
                break;
            case ImageItemViewModel.BoardObjectKind.Model:
                value.Add(item.PackedModelMaterializedPath);
                break;
            case ImageItemViewModel.BoardObjectKind.Audio:
                value.Add(item.PackedAudioMaterializedPath);
                break;
        }
        value.Add(item.Path);
        value.Add(item.PackedSourcePathHint);
        if (!string.IsNullOrWhiteSpace(item.PackedPackagePath) && !string.IsNullOrWhiteSpace(item.PackedAssetId))
            value.Add(InRefPackageMediaSource.Create(item.PackedPackagePath, item.PackedAssetId, item.PackedExtension, item.PackedOriginalName));
        var candidates = value.Where(candidate => !string.IsNullOrWhiteSpace(candidate)).Distinct(StringComparer.OrdinalIgnoreCase)!
            .Cast<string>().ToArray();
        return new CollaborationAssetSourceSnapshot(
            item.Id,
            candidates.FirstOrDefault() ?? item.Id.ToString("N"),
            candidates,
            item.GetPackedOriginalBytes());
    }

    /// <summary>
    /// Tries candidates in order. A package media source is extracted into a managed working file
    /// (IsManagedWorkingFile true). A plain path is used in place only if it exists. Path errors
    /// are swallowed so one malformed candidate is just skipped. If nothing resolves, the transient
    /// bytes are written to a working file. With no bytes either, the result has an empty path,
    /// which the caller treats as nothing to upload.
    /// </summary>
    private async Task<CollaborationResolvedUploadSource> ResolveCollaborationUploadSourceAsync(
        CollaborationAssetSourceSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        foreach (var candidate in snapshot.Candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (InRefPackageMediaSource.IsPackageMediaSource(candidate))
            {
                var packaged = await MaterializeCollaborationPackageSourceAsync(candidate, cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(packaged))
                    return new CollaborationResolvedUploadSource(packaged, true);
            }
            else
            {
                try
                {
                    var fullPath = Path.GetFullPath(candidate);
                    if (File.Exists(fullPath)) return new CollaborationResolvedUploadSource(fullPath, false);
                }
                catch { }
            }
        }
        if (snapshot.TransientBytes is { Length: > 0 } transientBytes)
        {
            var workingPath = CreateCollaborationUploadWorkingPath();
            try
            {
                // CreateNew fails on a name collision instead of overwriting. WriteThrough and
                // flushToDisk push the bytes to disk before the file is handed on for hashing and
                // moving.
                await using (var destination = new FileStream(
                    workingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan | FileOptions.WriteThrough))
                {
                    await destination.WriteAsync(transientBytes, cancellationToken).ConfigureAwait(false);
                    await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
                    destination.Flush(flushToDisk: true);
                }
                return new CollaborationResolvedUploadSource(workingPath, true);
            }
            catch
            {
                // On any failure, including cancellation, the partly written working file is
                // removed before the exception propagates.
                TryDeleteManagedCollaborationSource(workingPath);
                throw;
            }
        }
        return new CollaborationResolvedUploadSource(string.Empty, false);
    }

    /// <summary>
    /// Returns an empty string when the source does not resolve to a package path and asset.
    /// Otherwise it copies the blob into a new working file on a thread-pool thread. The token is
    /// checked before and after the copy but is not passed into CopyBlobToStream.
    /// </summary>
    private async Task<string> MaterializeCollaborationPackageSourceAsync(string source, CancellationToken cancellationToken)
    {
        if (!InRefPackageMediaSource.TryResolveAsset(source, out var packagePath, out var asset) || asset is null)
            return string.Empty;
        var workingPath = CreateCollaborationUploadWorkingPath();
        try
        {
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var destination = new FileStream(
                    workingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    1024 * 1024, FileOptions.SequentialScan | FileOptions.WriteThrough);
                InRefBlobStore.CopyBlobToStream(packagePath, asset, destination);
                destination.Flush(flushToDisk: true);
                cancellationToken.ThrowIfCancellationRequested();
            }, cancellationToken).ConfigureAwait(false);
            return workingPath;
        }
        catch
        {
            TryDeleteManagedCollaborationSource(workingPath);
            throw;
        }
    }

    /// <summary>
    /// Each working file gets a random GUID name ending in .tmp under &lt;cache
    /// root&gt;/UploadSources/working, and the directory is created on demand.
    /// </summary>
    private string CreateCollaborationUploadWorkingPath()
    {
        var directory = Path.Combine(_collaborationAssetCacheRoot, "UploadSources", "working");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
    }

    /// <summary>
    /// Files land content-addressed at blobs/&lt;first two hash
    /// chars&gt;/&lt;hash&gt;&lt;extension&gt;; for example, a hash starting "3f" with extension
    /// ".png" goes to blobs/3f/3f….png. An existing file of the same length counts as the same
    /// content, so the working copy is deleted and the existing path returned. Otherwise the
    /// working file is moved in with overwrite.
    /// </summary>
    private string PromoteCollaborationUploadSource(
        string workingPath,
        CollaborationAssetDescriptor descriptor)
    {
        var cacheRoot = Path.GetFullPath(_collaborationAssetCacheRoot);
        // Hash and extension come from the descriptor, so both derived paths are checked to stay
        // under the cache root. The [..2] slice throws if the hash is shorter than two characters.
        var shardDirectory = ConstrainCollaborationCachePath(
            cacheRoot,
            Path.Combine(cacheRoot, "blobs", descriptor.Sha256[..2]));
        Directory.CreateDirectory(shardDirectory);
        var destination = ConstrainCollaborationCachePath(
            cacheRoot,
            Path.Combine(shardDirectory, descriptor.Sha256 + descriptor.Extension));
        if (File.Exists(destination) && new FileInfo(destination).Length == descriptor.Length)
        {
            TryDeleteManagedCollaborationSource(workingPath);
            return destination;
        }
        File.Move(workingPath, destination, overwrite: true);
        return destination;
    }

    /// <summary>
    /// Validates the id, the descriptor and a string "path" property, and confines that path to the
    /// cache root. It then requires the item's normalized PackedContentHash to equal the descriptor
    /// hash (ordinal) before updating metadata and source and admitting the item to the viewport.
    /// It touches board items, and its shown caller runs it through RunCollaborationAssetOnUiAsync.
    /// </summary>
    private void ApplyCollaborationMaterializedAsset(
        BoardTabViewModel tab,
        string entityId,
        JsonElement materializedState)
    {
        if (!Guid.TryParse(entityId, out var itemId) || itemId == Guid.Empty)
            throw new InvalidDataException("The materialized collaboration asset has an invalid item id.");
        if (!CollaborationAssetCache.TryReadDescriptor(materializedState, out var descriptor)
            || !materializedState.TryGetProperty("path", out var pathElement)
            || pathElement.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("The materialized collaboration asset state is incomplete.");
        var path = pathElement.GetString() ?? string.Empty;
        var resolvedPath = ConstrainCollaborationCachePath(_collaborationAssetCacheRoot, path);
        var item = tab.Board.Items.FirstOrDefault(candidate => candidate.Id == itemId)
            ?? throw new InvalidOperationException("The materialized collaboration item no longer exists.");
        // If the item's content hash changed after the asset was prepared, this throws rather than
        // pointing the item at a blob of other content.
        if (!string.Equals(NormalizeSha256(item.PackedContentHash), descriptor.Sha256, StringComparison.Ordinal))
            throw new InvalidOperationException("The materialized collaboration asset is stale.");
        ApplyCollaborationAssetMetadata(item, descriptor);
        item.SetCollaborationMaterializedSource(resolvedPath, descriptor.Length);
        AdmitMaterializedCollaborationAssetToCurrentViewport(tab, item);
    }

    /// <summary>
    /// Bad ids and missing items are ignored silently. The expected path is passed on so TryClear
    /// can compare it with the item's current source.
    /// </summary>
    private static void ClearCollaborationMaterializedAsset(
        BoardTabViewModel tab,
        string entityId,
        string expectedPath)
    {
        if (!Guid.TryParse(entityId, out var itemId) || itemId == Guid.Empty) return;
        var item = tab.Board.Items.FirstOrDefault(candidate => candidate.Id == itemId);
        if (item is null) return;
        CollaborationMaterializedSourceLifecycle.TryClear(item, expectedPath);
    }

    private void QueueVisibleCollaborationAssetMaterialization(
        IEnumerable<ImageItemViewModel> candidates,
        Rect visibleWorldRect)
    {
        if (!_collaborationSessions.TryGetValue(ActiveBoardTab, out var session)) return;
        // Removing the handler before adding it keeps this handler attached only once per session,
        // however many passes run.
        session.AssetMaterializationCapacityAvailable -= OnCollaborationAssetMaterializationCapacityAvailable;
        session.AssetMaterializationCapacityAvailable += OnCollaborationAssetMaterializationCapacityAvailable;
        if (!session.HasAvailableAssetMaterializationCapacity) return;

        // Indexed lists go through the rotating-cursor pass. Other enumerables are scanned from
        // their start up to the same per-pass cap.
        if (candidates is IReadOnlyList<ImageItemViewModel> indexed)
        {
            QueueIndexedVisibleCollaborationAssets(session, indexed, visibleWorldRect);
            return;
        }

        var examined = 0;
        foreach (var item in candidates)
        {
            // Every examined item counts toward the cap, skipped ones included, so the cap bounds
            // scanning work and not just requests.
            if (examined++ >= MaxCollaborationAssetCandidatesPerViewportPass) break;
            if (!ShouldMaterializeVisibleCollaborationAsset(item, visibleWorldRect)) continue;
            var result = session.TryRequestAssetMaterialization(item.Id);
            // Exhausted capacity stops the pass. A start that used up the last slot also ends it.
            // Any other result moves on to the next item.
            if (result == CollaborationAssetMaterializationRequestResult.CapacityExhausted) break;
            if (result == CollaborationAssetMaterializationRequestResult.Started
                && !session.HasAvailableAssetMaterializationCapacity) return;
        }
    }

    /// <summary>
    /// Each pass resumes where the previous one stopped, so items late in a long list are not
    /// starved by repeatedly rescanning the first ones. For example, with 10 items, a cursor of 8
    /// and a limit of 4, items 8, 9, 0 and 1 are examined and the cursor becomes 2.
    /// </summary>
    private void QueueIndexedVisibleCollaborationAssets(
        CollaborationTabSession session,
        IReadOnlyList<ImageItemViewModel> candidates,
        Rect visibleWorldRect)
    {
        if (candidates.Count == 0)
        {
            // An empty list resets the cursor so the next non-empty list starts at its first item.
            _collaborationAssetCandidateCursor = 0;
            return;
        }
        // Taking the modulo re-bases a cursor left over from a longer list, and Math.Abs keeps the
        // start index non-negative.
        var start = Math.Abs(_collaborationAssetCandidateCursor % candidates.Count);
        var examined = 0;
        var limit = Math.Min(candidates.Count, MaxCollaborationAssetCandidatesPerViewportPass);
        while (examined < limit)
        {
            var item = candidates[(start + examined) % candidates.Count];
            examined++;
            if (!ShouldMaterializeVisibleCollaborationAsset(item, visibleWorldRect)) continue;
            var result = session.TryRequestAssetMaterialization(item.Id);
            if (result == CollaborationAssetMaterializationRequestResult.CapacityExhausted
                || result == CollaborationAssetMaterializationRequestResult.Started
                    && !session.HasAvailableAssetMaterializationCapacity)
                break;
        }
        // The cursor moves past every examined item, including the one at which the loop broke.
        _collaborationAssetCandidateCursor = (start + examined) % candidates.Count;
    }

    /// <summary>
    /// Reacts only to the active tab's session and only once a viewport has been recorded. It then
    /// runs a fresh pass over that tab's items using the last visible rectangle.
    /// </summary>
    private void OnCollaborationAssetMaterializationCapacityAvailable(CollaborationTabSession session)
    {
        if (!_collaborationSessions.TryGetValue(ActiveBoardTab, out var activeSession)
            || !ReferenceEquals(activeSession, session)
            || _lastViewport is not { } viewport) return;
        QueueVisibleCollaborationAssetMaterialization(
            session.Tab.Board.Items,
            viewport.VisibleWorldRect);
    }

    /// <summary>
    /// An item qualifies when its rotated bounds touch the view, its packed hash has 64 characters
    /// (the hex length of a SHA-256), and it has no usable local source.
    /// </summary>
    private static bool ShouldMaterializeVisibleCollaborationAsset(
        ImageItemViewModel item,
        Rect visibleWorldRect)
    {
        if (!item.RotatedWorldAabb.IntersectsWith(visibleWorldRect)) return false;
        var hash = item.PackedContentHash;
        return hash is { Length: 64 } && !HasUsableCollaborationAssetSource(item);
    }

    /// <summary>
    /// Materialized paths count whether or not the item is missing. Path and a video URL count only
    /// for items that are not missing. A package path paired with an asset id always counts.
    /// </summary>
    private static bool HasUsableCollaborationAssetSource(ImageItemViewModel item)
    {
        if (!string.IsNullOrWhiteSpace(item.CollaborationMaterializedPath)
            || !string.IsNullOrWhiteSpace(item.PackedVideoMaterializedPath)
            || !string.IsNullOrWhiteSpace(item.PackedModelMaterializedPath)
            || !string.IsNullOrWhiteSpace(item.PackedAudioMaterializedPath))
            return true;
        if (!item.IsMissing)
        {
            if (!string.IsNullOrWhiteSpace(item.Path)) return true;
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Video
                && !string.IsNullOrWhiteSpace(item.VideoUrl))
                return true;
        }
        return !string.IsNullOrWhiteSpace(item.PackedPackagePath)
            && !string.IsNullOrWhiteSpace(item.PackedAssetId);
    }

    private void AdmitMaterializedCollaborationAssetToCurrentViewport(
        BoardTabViewModel tab,
        ImageItemViewModel item)
    {
        // Admits only for the active tab, and only while a viewport and a request ordering both
        // exist.
        if (tab != ActiveBoardTab || _lastViewport is not { } viewport || _viewportRequestOrderViewport is null) return;
        // Only image, video and model items take part in viewport requests, so audio is never
        // admitted here.
        if (item.Kind is not (ImageItemViewModel.BoardObjectKind.Image
            or ImageItemViewModel.BoardObjectKind.Video
            or ImageItemViewModel.BoardObjectKind.Model)
            || !item.RotatedWorldAabb.IntersectsWith(viewport.VisibleWorldRect))
            return;
        if (_viewportRequestOrder.Contains(item)) return;
        // Inserting at the current request cursor, clamped to 0..Count for Insert, makes the newly
        // materialized item the next one requested. Items already in the order are left where they
        // are.
        var revealIndex = Math.Clamp(_viewportRequestCursor, 0, _viewportRequestOrder.Count);
        _viewportRequestOrder.Insert(revealIndex, item);
    }

    /// <summary>
    /// Re-captures the item's candidates and checks that the given identity is still among them,
    /// compared case-insensitively like the de-duplication in the capture.
    /// </summary>
    private static bool CollaborationAssetSourceStillMatches(ImageItemViewModel item, string sourceIdentity)
    {
        var snapshot = CaptureCollaborationAssetSource(item);
        return snapshot.Candidates.Any(candidate =>
            string.Equals(candidate, sourceIdentity, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<T> RunCollaborationAssetOnUiAsync<T>(Func<T> action)
    {
        // Runs inline when already on the UI thread and skips a dispatcher round-trip. Otherwise
        // it queues the work at DataBind priority. Because of ConfigureAwait(false), callers
        // continue off the UI thread.
        return _uiDispatcher.CheckAccess()
            ? action()
            : await _uiDispatcher.InvokeAsync(action, DispatcherPriority.DataBind).Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves both paths to full form and requires the candidate to begin with the root plus a
    /// separator, so the root itself and siblings such as "cache2" next to "cache" are rejected.
    /// The comparison ignores case, and the full candidate path is returned.
    /// </summary>
    private static string ConstrainCollaborationCachePath(string root, string candidate)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullCandidate = Path.GetFullPath(candidate);
        var rootPrefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!fullCandidate.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A collaboration cache path escaped its root.");
        return fullCandidate;
    }

    /// <summary>
    /// Best-effort delete: blank paths are ignored and errors are swallowed, so cleanup inside
    /// catch and finally blocks never replaces the exception already in flight.
    /// </summary>
    private static void TryDeleteManagedCollaborationSource(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Writes the board's checkpoints ordered by persistence key (ordinal) for stable output, or an
    /// empty list when there are none. The quarantined legacy checkpoint is written back as a deep
    /// clone, or as null.
    /// </summary>
    private void CaptureCollaborationCheckpoint(BoardViewModel board, BoardDocument document)
    {
        document.CollaborationCheckpoints = _collaborationCheckpoints.TryGetValue(board, out var checkpoints)
            ? checkpoints.Values.OrderBy(value => value.PersistenceKey, StringComparer.Ordinal)
                .Select(value => value.ToDocument()).ToList()
            : [];
        document.CollaborationCheckpoint = _quarantinedLegacyCollaborationCheckpoints
            .TryGetValue(board, out var singular) ? CloneCheckpointDocument(singular) : null;
    }

    private void RestoreCollaborationCheckpoint(BoardViewModel board, BoardDocument document)
    {
        // Clearing first makes a restore replace earlier state instead of merging into it.
        ClearCollaborationCheckpoint(board);
        var loadedCheckpoints = new Dictionary<string, CollaborationClientCheckpointState>(StringComparer.Ordinal);
        foreach (var dto in document.CollaborationCheckpoints ?? [])
        {
            if (CollaborationClientCheckpoint.TryLoad(dto, out var value, out var error))
            {
                // On a repeated persistence key, the first loaded checkpoint is kept and the later
                // one only raises a warning.
                if (!loadedCheckpoints.TryAdd(value!.PersistenceKey, value))
                    error = "The board repeats a collaboration checkpoint authorization scope.";
            }
            // Warnings overwrite one another, so only the last problem found for the board
            // survives.
            if (!string.IsNullOrWhiteSpace(error))
                _collaborationCheckpointWarnings[board] = error;
        }
        if (loadedCheckpoints.Count > 0) _collaborationCheckpoints[board] = loadedCheckpoints;
        if (document.CollaborationCheckpoint is null) return;
        // The legacy single checkpoint is stored only in quarantine and never joins the usable
        // set, so it cannot be selected automatically.
        _quarantinedLegacyCollaborationCheckpoints[board] = CloneCheckpointDocument(document.CollaborationCheckpoint);
        // TryLoad is called here only to get a validation message, and its loaded value is
        // discarded.
        CollaborationClientCheckpoint.TryLoad(document.CollaborationCheckpoint, out _, out var singularError);
        _collaborationCheckpointWarnings[board] = string.IsNullOrWhiteSpace(singularError)
            ? "A singular collaboration checkpoint is quarantined and will not be used automatically."
            : singularError;
    }

    private void ClearCollaborationCheckpoint(BoardViewModel board)
    {
        _collaborationCheckpoints.Remove(board);
        _quarantinedLegacyCollaborationCheckpoints.Remove(board);
        _collaborationCheckpointWarnings.Remove(board);
    }

    /// <summary>
    /// Chooses the most recently updated checkpoint whose board id and authorization scope match,
    /// and whose role matches too when expectedRole is non-null; all comparisons are ordinal. A
    /// match on the invitation returns as is. When origin migration is allowed, a copy carrying the
    /// invitation's normalized endpoint is returned instead. A board with no checkpoints fails with
    /// its stored warning or a default message.
    /// </summary>
    private bool TryGetCompatibleCollaborationCheckpoint(
        BoardTabViewModel tab,
        InRef.Collaboration.Infrastructure.CollaborationInviteLink invitation,
        InRef.Collaboration.Infrastructure.CollaborationAuthorizationIdentity identity,
        string? expectedRole,
        bool allowOwnedHostOriginMigration,
        out CollaborationClientCheckpointState? checkpoint,
        out string error)
    {
        checkpoint = null;
        error = string.Empty;
        if (!_collaborationCheckpoints.TryGetValue(tab.Board, out var checkpoints))
            return FailWithCheckpointWarning(tab.Board, out error);
        var exact = checkpoints.Values.Where(value =>
                string.Equals(value.BoardId, invitation.BoardId, StringComparison.Ordinal)
                && string.Equals(value.AuthorizationScopeId, identity.ScopeId, StringComparison.Ordinal)
                && (expectedRole is null || string.Equals(value.MemberRole, expectedRole, StringComparison.Ordinal)))
            .OrderByDescending(value => value.UpdatedUtc)
            .FirstOrDefault();
        if (exact is null)
        {
            error = "The saved collaboration baseline belongs to another identity, role, or board.";
            return false;
        }
        if (exact.Matches(invitation)) { checkpoint = exact; return true; }
        if (allowOwnedHostOriginMigration)
        {
            // The with expression yields a copy, so the stored checkpoint keeps its old origin;
            // persisting the new one takes a separate UpdateCollaborationCheckpoint call.
            checkpoint = exact with
            {
                HostedOrigin = CollaborationClientCheckpoint.NormalizeHostedOrigin(invitation.Endpoint)
            };
            return true;
        }
        error = "The saved collaboration baseline belongs to a different server origin.";
        return false;
    }

    private void UpdateCollaborationCheckpoint(
        BoardTabViewModel tab,
        CollaborationClientCheckpointState checkpoint)
    {
        // Creates the board's ordinal-keyed map on first use, then inserts or replaces by
        // persistence key.
        if (!_collaborationCheckpoints.TryGetValue(tab.Board, out var checkpoints))
            _collaborationCheckpoints[tab.Board] = checkpoints = new(StringComparer.Ordinal);
        checkpoints[checkpoint.PersistenceKey] = checkpoint;
        // A fresh checkpoint supersedes any restore warning. Marking the board dirty and
        // scheduling autosave gets it saved again with the new checkpoint.
        _collaborationCheckpointWarnings.Remove(tab.Board);
        tab.Board.IsDirty = true;
        ScheduleAutosave(tab.Board);
    }

    /// <summary>
    /// Always returns false. It prefers the warning recorded during restore, and TryGetValue's null
    /// on a miss falls through to the default message.
    /// </summary>
    private bool FailWithCheckpointWarning(BoardViewModel board, out string error)
    {
        _collaborationCheckpointWarnings.TryGetValue(board, out error);
        if (string.IsNullOrWhiteSpace(error))
            error = "This board has no verified collaboration baseline for the current identity and role.";
        return false;
    }

    /// <summary>
    /// Deep copy in which each entity's State JsonElement is cloned so it outlives its source
    /// document, and null Entities becomes an empty list.
    /// </summary>
    private static InRef.Models.BoardDocument.CollaborationCheckpointDto CloneCheckpointDocument(
        InRef.Models.BoardDocument.CollaborationCheckpointDto value)
    {
        return new InRef.Models.BoardDocument.CollaborationCheckpointDto
        {
            FormatVersion = value.FormatVersion,
            HostedOrigin = value.HostedOrigin,
            BoardId = value.BoardId,
            AuthorizationScopeId = value.AuthorizationScopeId,
            MemberRole = value.MemberRole,
            LastAppliedRevision = value.LastAppliedRevision,
            SnapshotHash = value.SnapshotHash,
            UpdatedUtc = value.UpdatedUtc,
            Entities = (value.Entities ?? []).Select(entity => new InRef.Models.BoardDocument.CollaborationEntityCheckpointDto
            {
                EntityKind = entity.EntityKind,
                EntityId = entity.EntityId,
                Version = entity.Version,
                IsDeleted = entity.IsDeleted,
                State = entity.State.Clone()
            }).ToList()
        };
    }

    /// <summary>
    /// Raised with empty arguments when OpenCollaborationCommand runs; this class does not open the
    /// dialog itself.
    /// </summary>
    public event EventHandler? CollaborationDialogRequested;

    /// <summary>
    /// Created on first access and cached in its backing field.
    /// </summary>
    public RelayCommand OpenCollaborationCommand => _openCollaborationCommand ??= new(() => CollaborationDialogRequested?.Invoke(this, EventArgs.Empty));
    /// <summary>
    /// Starts hosting without awaiting it, since the returned task is discarded. The command can
    /// run only while CanStartCollaboration is true.
    /// </summary>
    public RelayCommand HostCollaborationCommand => _hostCollaborationCommand ??=
        new(
            () => _ = HostActiveBoardCollaborationAsync(),
            () => CanStartCollaboration);
}
