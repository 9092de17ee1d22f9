/*
 * Manages the raster brush settings and turns finished Brush strokes into image items on a board.
 * Brush tip dynamics live in a runtime state looked up for this view model; each setter rebuilds
 * that immutable record and raises notifications, and RememberRasterBrushSettings saves changes
 * after a 600 ms debounce. A stroke bitmap is published either at once through AddBoardBrushBitmap
 * or through a queue: QueueBoardBrushBitmap reserves a z-order and captures the selection
 * revision, StartBoardBrushStage writes the PNG on an STA worker, and
 * DrainCompletedBoardBrushCommits publishes finished stages from the head of the queue on the UI
 * dispatcher. FlushPendingBoardBrushCommits and DisposePendingBoardBrushCommits block until
 * staging ends and then drain everything they can.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using Services = InRef.Services;

#nullable enable

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The getter reads the runtime dynamics record. The setter rebuilds that record with only this
    /// flag changed and then raises notifications for every brush tip property.
    /// </summary>
    public bool RasterBrushFollowStroke
    {
        get => Dynamics.FollowStroke;
        set => ChangeBrushDynamics(followStroke: value);
    }

    public bool RasterBrushPressureSize
    {
        get => Dynamics.PressureSize;
        set => ChangeBrushDynamics(pressureSize: value);
    }

    public bool RasterBrushPressureOpacity
    {
        get => Dynamics.PressureOpacity;
        set => ChangeBrushDynamics(pressureOpacity: value);
    }

    /// <summary>
    /// Each read goes through RasterBrushTipRuntimeState.For(this), so the dynamics are held in
    /// that state object and not in a field of this class.
    /// </summary>
    private RasterBrushDynamics Dynamics => RasterBrushTipRuntimeState.For(this).Dynamics;

    /// <summary>
    /// A null argument keeps the current value, so callers pass only the setting that changed. For
    /// example, ChangeBrushDynamics(pressureSize: true) copies scatter, both jitters, follow-stroke
    /// and pressure-opacity from the current record. The last constructor argument is always 1
    /// here.
    /// </summary>
    private void ChangeBrushDynamics(
        double? scatter = null,
        double? angleJitter = null,
        double? sizeJitter = null,
        bool? followStroke = null,
        bool? pressureSize = null,
        bool? pressureOpacity = null)
    {
        var current = Dynamics;
        var runtime = RasterBrushTipRuntimeState.For(this);
        runtime.Dynamics = new RasterBrushDynamics(
            scatter ?? current.Scatter,
            angleJitter ?? current.AngleJitterDegrees,
            sizeJitter ?? current.SizeJitter,
            followStroke ?? current.FollowStroke,
            pressureSize ?? current.PressureSize,
            pressureOpacity ?? current.PressureOpacity,
            1);
        BrushDynamicsChanged();
    }

    /// <summary>
    /// Calls OnRasterBrushSettingChanged once, then raises all eight tip properties no matter which
    /// one changed. Spacing and angle are included even though ChangeBrushDynamics never takes
    /// them.
    /// </summary>
    private void BrushDynamicsChanged()
    {
        OnRasterBrushSettingChanged();
        Raise(nameof(RasterBrushSpacing));
        Raise(nameof(RasterBrushAngle));
        Raise(nameof(RasterBrushScatter));
        Raise(nameof(RasterBrushAngleJitter));
        Raise(nameof(RasterBrushSizeJitter));
        Raise(nameof(RasterBrushFollowStroke));
        Raise(nameof(RasterBrushPressureSize));
        Raise(nameof(RasterBrushPressureOpacity));
    }

    /// <summary>
    /// Starts from the authored preset if there is one, otherwise from a blank preset named "Custom
    /// brush". The current property values are then applied over it, so the result always reflects
    /// the live settings.
    /// </summary>
    internal Models.AssetLibrary.LocalAssetBrushPreset CurrentRasterBrushPreset()
    {
        var authored = _authoredRasterBrushPreset ?? new Models.AssetLibrary.LocalAssetBrushPreset
        {
            Name = "Custom brush",
        };
        return Services.AssetLibrary.LocalAssetBrushSettings.Apply(authored, CaptureRasterBrushSettings());
    }

    /// <summary>
    /// Snapshot of every brush property. It is used both for remembering the settings per key and
    /// for building the current preset.
    /// </summary>
    private BrushSettingsPreferences CaptureRasterBrushSettings()
    {
        return new BrushSettingsPreferences
        {
            ColorArgb = RasterBrushColorArgb,
            WidthPx = RasterBrushSizePx,
            Opacity = RasterBrushOpacity,
            Hardness = RasterBrushHardness,
            Flow = RasterBrushFlow,
            Smoothing = RasterBrushSmoothing,
            Spacing = RasterBrushSpacing,
            AngleDegrees = RasterBrushAngle,
            Scatter = RasterBrushScatter,
            AngleJitterDegrees = RasterBrushAngleJitter,
            SizeJitter = RasterBrushSizeJitter,
            FollowStroke = RasterBrushFollowStroke,
            PressureSize = RasterBrushPressureSize,
            PressureOpacity = RasterBrushPressureOpacity,
        };
    }

    /// <summary>
    /// Without a settings key nothing is remembered and no save is scheduled. Otherwise the
    /// snapshot is stored at once and the disk write is debounced.
    /// </summary>
    private void RememberRasterBrushSettings()
    {
        if (string.IsNullOrEmpty(_rasterBrushSettingsKey)) return;
        Services.AssetLibrary.LocalAssetBrushSettings.Remember(
            _rasterBrushSettingsKey,
            CaptureRasterBrushSettings());
        if (_brushSettingsSaveTimer is null)
        {
            // Created on first use and reused afterwards. Background priority lets the save run
            // after pending input and rendering work.
            _brushSettingsSaveTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(600),
            };
            _brushSettingsSaveTimer.Tick += (_, _) =>
            {
                // The timer stops before persisting, so each burst of changes leads to one save
                // and the timer does not repeat.
                _brushSettingsSaveTimer.Stop();
                PersistRasterBrushPreferences();
            };
        }
        // Stop followed by Start restarts the interval. Changes at 0 ms and at 400 ms therefore
        // produce a single save at about 1000 ms.
        _brushSettingsSaveTimer.Stop();
        _brushSettingsSaveTimer.Start();
    }

    /// <summary>
    /// Restores the authored preset. It does nothing when no preset was loaded or while a raster
    /// stroke is being drawn.
    /// </summary>
    public void ResetRasterBrushSettings()
    {
        var preset = _authoredRasterBrushPreset;
        if (preset is null || IsRasterStrokeInProgress)
            return;
        var store = UserPreferencesService.Current;
        // Drops the remembered entry for this brush key from the preferences store before the
        // preset values are reapplied.
        store.BrushSettings?.Remove(_rasterBrushSettingsKey!);
        // The flag stays set while the properties are assigned. The finally block always clears
        // it, even if a setter throws.
        _isApplyingRasterBrushPreset = true;
        try
        {
            var dynamics = RasterBrushTipRuntimeState.For(this);
            dynamics.Apply(preset);
            // Forces full alpha and keeps only the RGB bits of the preset colour; for example,
            // 0x80FF0000 becomes 0xFFFF0000.
            RasterBrushColorArgb = 0xFF000000 | (preset.ColorArgb & 0xFFFFFF);
            RasterBrushSizePx = preset.WidthPx;
            RasterBrushOpacity = preset.Opacity;
            RasterBrushHardness = preset.Hardness;
            RasterBrushFlow = preset.Flow;
            RasterBrushSmoothing = preset.Smoothing;
            BrushDynamicsChanged();
        }
        finally
        {
            _isApplyingRasterBrushPreset = false;
        }
        // Saves at once instead of waiting for the debounce timer.
        PersistRasterBrushPreferences();
    }

    /// <summary>
    /// NaN and infinities map to the minimum; finite values are clamped. For example,
    /// ClampBrush(NaN, 1, 100) is 1 and ClampBrush(250, 1, 100) is 100. Math.Clamp throws when
    /// minimum is greater than maximum.
    /// </summary>
    private static double ClampBrush(double value, double minimum, double maximum)
    {
        if (!double.IsFinite(value)) return minimum;
        return Math.Clamp(value, minimum, maximum);
    }

    private string GetImportsDir() => _sessionImports.GetOrCreateRoot();

    /// <summary>
    /// Adds the candidate's full path only when the session imports folder owns it. Null sets,
    /// blank strings and package media references are skipped.
    /// </summary>
    private void CollectSessionImportPath(ISet<string> paths, string? candidate)
    {
        if (paths is null || string.IsNullOrWhiteSpace(candidate))
            return;
        // Package-media URIs are cache-backed references, not files owned by
        // this session. Keeping them out prevents scene persistence from
        // mutating the package-media cache lifecycle.
        if (Services.Package.InRefPackageMediaSource.IsPackageMediaSource(candidate))
            return;

        // Path.GetFullPath can throw on malformed paths. Those candidates are left out of the set
        // and are not treated as an error.
        try
        {
            var fullPath = Path.GetFullPath(candidate);
            if (_sessionImports.OwnsPath(fullPath))
                paths.Add(fullPath);
        }
        catch
        {
            // Invalid historic item paths remain scene data.
        }
    }

    /// <summary>
    /// Replaces each character that the platform rejects in file names with an underscore, so "a/b"
    /// becomes "a_b".
    /// </summary>
    private static string MakeSafeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');

        return name;
    }

    /// <summary>
    /// Adds a leading dot to the extension if it lacks one, so "png" becomes ".png". It then tries
    /// base.png, base_1.png and so on up to base_9999.png, and falls back to a GUID suffix once all
    /// of those exist.
    /// </summary>
    private static string UniquePath(string dir, string baseName, string ext)
    {
        baseName = MakeSafeFileName(baseName);
        ext = ext.StartsWith('.') ? ext : "." + ext;

        for (int i = 0; i < 10_000; i++)
        {
            var suffix = i == 0 ? "" : $"_{i}";
            var p = Path.Combine(dir, baseName + suffix + ext);

            if (!File.Exists(p))
                return p;
        }

        // fallback unique
        return Path.Combine(dir, baseName + "_" + Guid.NewGuid().ToString("N") + ext);
    }

    /// <summary>
    /// Saves into the session imports folder under the base name plus a yyyyMMdd_HHmmss UTC stamp,
    /// or under ClipboardImage plus the stamp when no name is given. A failed write deletes the
    /// partial file and rethrows.
    /// </summary>
    private string SaveBitmapToPng(BitmapSource bmp, string? baseName = null)
    {
        var dir = GetImportsDir();

        var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");

        var fileBase =
            string.IsNullOrWhiteSpace(baseName)
                ? $"ClipboardImage_{stamp}"
                : $"{baseName.Trim()}_{stamp}";

        var path = UniquePath(dir, fileBase, ".png");

        try
        {
            // FileMode.Create overwrites an existing file. FileShare.Read lets other readers open
            // the file while it is being written.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);

            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            enc.Save(fs);

            return path;
        }
        catch
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // ignore
            }

            throw;
        }
    }

    /// <summary>
    /// Returns null, hidden behind null!, when the board refuses a new item. If AddImage throws
    /// after the PNG was saved, the file is removed before the exception is rethrown.
    /// </summary>
    public ImageItemViewModel AddBitmapAsImage(BitmapSource bmp, Point dropWorld, string? baseName = null)
    {
        if (!EnsureCanCreateBoardItems(1, "add an image"))
            return null!;

        var path = SaveBitmapToPng(bmp, baseName);

        try
        {
            return AddImage(path, dropWorld, baseName);
        }
        catch
        {
            // The file is deleted only when no item on any tab refers to the path, compared
            // case-insensitively.
            if (!BoardTabs.Any(tab => tab.Board.Items.Any(item =>
                    string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))))
            {
                _sessionImports.TryDeleteOwnedFile(path);
            }

            throw;
        }
    }

    /// <summary>
    /// Adds a Photoshop document as an image: its flattened composite goes on the board as a PNG,
    /// and the decoded layers stay on the item as its raster document, whose source path keeps the
    /// original for packing. Null when the document could not be decoded or the add was cancelled.
    /// </summary>
    private async Task<ImageItemViewModel?> AddPhotoshopImageAsync(string path, Point dropWorld, CancellationToken cancellationToken)
    {
        // Decodes first. Cancellation returns null without a message; any other failure sets the
        // status text, logs a warning and returns null.
        RasterDocumentViewModel document;
        try
        {
            document = await PhotoshopDocumentDecoder.DecodeAsync(path, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            StatusText = $"Could not open {Path.GetFileName(path)}: {ex.Message}";
            AppLog.Warn("AddPhotoshopImage", "Could not decode the Photoshop document " + path + ".", ex);
            return null;
        }

        // The composite is saved under the document's file name without its extension. The decoded
        // layers are attached only when an item was actually created, since AddBitmapAsImage can
        // return null.
        var item = AddBitmapAsImage(document.CompositeBitmap, dropWorld, Path.GetFileNameWithoutExtension(path));
        if (item is not null)
            item.RasterDocument = document;
        return item;
    }

    /// <summary>
    /// Synchronous path that publishes on the calling thread to the active tab. It takes a fresh
    /// z-order and performs no selection-revision check. Empty bounds or a density that is not
    /// finite or not positive give null.
    /// </summary>
    internal ImageItemViewModel AddBoardBrushBitmap(
        BitmapSource bitmap,
        Rect worldBounds,
        double density)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        if (worldBounds.IsEmpty || !double.IsFinite(density) || density <= 0)
            return null!;
        if (!EnsureCanCreateBoardItems(1, "add a Brush stroke"))
            return null!;

        var path = SaveBitmapToPng(bitmap, "Brush Stroke");
        try
        {
            return PublishBoardBrushBitmap(
                ActiveBoardTab!,
                Board,
                path,
                FileStamp.FromPath(path),
                bitmap.PixelWidth,
                bitmap.PixelHeight,
                worldBounds,
                density,
                out _);
        }
        catch
        {
            // On a publish failure the saved PNG is removed unless some tab's board already refers
            // to it.
            if (!BoardTabs.Any(tab => tab.Board.Items.Any(item =>
                    string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))))
            {
                _sessionImports.TryDeleteOwnedFile(path);
            }
            throw;
        }
    }

    /// <summary>
    /// Asynchronous path. The board's limit is checked against the pending commits for this board
    /// plus the new one; with 3 pending it asks for room for 4.
    /// </summary>
    internal bool QueueBoardBrushBitmap(BitmapSource bitmap, Rect worldBounds, double density)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        if (worldBounds.IsEmpty || !double.IsFinite(density) || density <= 0)
            return false;

        var targetTab = ActiveBoardTab!;
        var targetBoard = targetTab.Board;
        var prospectivePendingCount = PendingBoardBrushCommitCount(targetBoard) + 1;
        if (!EnsureCanCreateBoardItems(prospectivePendingCount, "add a Brush stroke"))
            return false;

        // Staging reads the bitmap on another thread, so it must be frozen. A bitmap that cannot
        // be frozen makes the call throw.
        if (!bitmap.IsFrozen && bitmap.CanFreeze)
            bitmap.Freeze();
        if (!bitmap.IsFrozen)
            throw new InvalidOperationException("A Brush commit bitmap must be frozen before background staging.");

        // The sequence orders the commits. The z-order is reserved now so the stroke keeps its
        // place in gesture order when published later. The selection revision is captured for
        // AddAndSelect to compare against at publication.
        var pending = new PendingBoardBrushCommit
        {
            Sequence = Interlocked.Increment(ref _nextBoardBrushCommitSequence),
            TargetTab = targetTab,
            TargetBoard = targetBoard,
            Bitmap = bitmap,
            WorldBounds = worldBounds,
            Density = density,
            ReservedZ = targetBoard.ReserveNextZ(),
            SelectionRevision = targetBoard.SelectionRevision,
        };
        _pendingBoardBrushCommits.Add(pending);
        StartBoardBrushStage(pending);
        // Redraws the canvas so the queued bitmap shows before it is published.
        BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// A restart first deletes any file from an earlier successful stage, disposes the old token
    /// and clears the last failure. The worker captures the new token through a local, so a later
    /// restart cannot swap the token that this run checks.
    /// </summary>
    private void StartBoardBrushStage(PendingBoardBrushCommit pending)
    {
        if (pending.StageTask?.Status == TaskStatus.RanToCompletion)
            TryDeleteBoardBrushStage(pending.StageTask.Result.Path);
        try { pending.Cancellation.Dispose(); } catch { }
        pending.Cancellation = new CancellationTokenSource();
        pending.StageFailure = null;
        var cancellation = pending.Cancellation;
        pending.StageTask = Services.WicDecode.RunStaWorkAsync(
            () => StageBoardBrushPng(pending.Bitmap, cancellation.Token),
            CancellationToken.None);
        // Runs synchronously on whatever thread completes the stage and posts a drain to the UI
        // dispatcher. Failures to post, such as during shutdown, are swallowed.
        pending.StageTask.ContinueWith(_ =>
        {
            try
            {
                _uiDispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(DrainCompletedBoardBrushCommits));
            }
            catch
            {
                // Shutdown or dispatcher restart.
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Counts the commits aimed at this exact board instance that have not been cancelled.
    /// </summary>
    internal int PendingBoardBrushCommitCount(BoardViewModel board)
    {
        return _pendingBoardBrushCommits.Count(pending =>
            ReferenceEquals(pending.TargetBoard, board) &&
            !pending.Cancellation.IsCancellationRequested);
    }

    /// <summary>
    /// Returns queued, uncancelled bitmaps for the board with their world bounds in sequence order,
    /// so the canvas can draw strokes that are not yet published.
    /// </summary>
    internal IReadOnlyList<(BitmapSource Bitmap, Rect Bounds)> GetPendingBoardBrushVisuals(BoardViewModel board)
    {
        if (_pendingBoardBrushCommits.Count == 0)
            return Array.Empty<(BitmapSource, Rect)>();

        return _pendingBoardBrushCommits
            .Where(pending => ReferenceEquals(pending.TargetBoard, board) &&
                              !pending.Cancellation.IsCancellationRequested)
            .OrderBy(pending => pending.Sequence)
            .Select(pending => (pending.Bitmap, pending.WorldBounds))
            .ToArray();
    }

    /// <summary>
    /// Cancels the newest uncancelled commit for the board. The drain that follows removes it only
    /// when it has reached the head of the queue with a finished stage; otherwise it waits there,
    /// hidden from the pending visuals and counts.
    /// </summary>
    internal bool CancelLatestPendingBoardBrushCommit(BoardViewModel board)
    {
        var pending = _pendingBoardBrushCommits.LastOrDefault(candidate =>
            ReferenceEquals(candidate.TargetBoard, board) &&
            !candidate.Cancellation.IsCancellationRequested);
        if (pending is null)
            return false;

        pending.Cancellation.Cancel();
        DrainCompletedBoardBrushCommits();
        BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Posts the drain to the dispatcher instead of running it inline, so each published result
    /// gets its own UI callback.
    /// </summary>
    internal void ResumePendingBoardBrushCommits()
    {
        if (_pendingBoardBrushCommits.Count == 0)
            return;

        _uiDispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Action(DrainCompletedBoardBrushCommits));
    }

    /// <summary>
    /// Blocks the calling thread. Only commits up to the highest sequence present now are awaited,
    /// so strokes queued during the flush do not extend it. Returns true when none of those remain.
    /// </summary>
    internal bool FlushPendingBoardBrushCommits(BoardViewModel board)
    {
        var pendingForBoard = _pendingBoardBrushCommits
            .Where(pending => ReferenceEquals(pending.TargetBoard, board))
            .ToArray();
        if (pendingForBoard.Length == 0)
            return true;
        // Commits that were never started, or whose stage faulted or was cancelled, are restarted
        // before waiting.
        var lastSequence = pendingForBoard.Max(pending => pending.Sequence);

        // Restarts items that have not started staging or whose staging did not complete.
        foreach (var pending in _pendingBoardBrushCommits
                     .Where(pending => ReferenceEquals(pending.TargetBoard, board) &&
                                       pending.Sequence <= lastSequence &&
                                       (pending.StageTask is null ||
                                        (pending.StageTask.IsCompleted &&
                                         pending.StageTask.Status != TaskStatus.RanToCompletion)) &&
                                       !pending.Cancellation.IsCancellationRequested)
                     .ToArray())
        {
            StartBoardBrushStage(pending);
        }
        var tasks = _pendingBoardBrushCommits
            .Where(pending => ReferenceEquals(pending.TargetBoard, board) &&
                              pending.Sequence <= lastSequence &&
                              !pending.Cancellation.IsCancellationRequested &&
                              pending.StageTask is not null)
            .Select(pending => pending.StageTask!)
            .ToArray();
        foreach (var task in tasks)
        {
            // Exceptions are swallowed here; the drain below records any failure on the commit.
            try { task.GetAwaiter().GetResult(); }
            catch { }
        }
        // The drain can still stop early at an unfinished head, during a raster stroke on the
        // current board, or on a publish failure. In that case this method returns false.
        DrainCompletedBoardBrushCommits(drainAll: true);
        return !_pendingBoardBrushCommits.Any(pending =>
            ReferenceEquals(pending.TargetBoard, board) &&
            pending.Sequence <= lastSequence);
    }

    /// <summary>
    /// Encodes to a .tmp file created with CreateNew and then moves it to the .png name. The final
    /// name therefore appears only after a full encode and a flush to disk. The GUID in the name
    /// replaces any existence check.
    /// </summary>
    private BoardBrushStagedFile StageBoardBrushPng(BitmapSource bitmap, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var directory = GetImportsDir();
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        var uniqueName = $"Brush Stroke_{stamp}_{Guid.NewGuid():N}";
        var destination = Path.Combine(directory, uniqueName + ".png");
        var temporary = destination + ".tmp";

        try
        {
            using (var stream = new FileStream(
                       temporary,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.Read,
                       bufferSize: 1 << 16,
                       FileOptions.SequentialScan))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // Staging thread only; no WPF UI objects may retain this stream.
                encoder.Save(stream);
                stream.Flush(flushToDisk: true);
            }

            // A cancellation that arrives during the encode is caught here before the move, and
            // the catch deletes the temporary file.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, destination);
            return new BoardBrushStagedFile(destination, FileStamp.FromPath(destination));
        }
        catch
        {
            TryDeleteBoardBrushStage(temporary);
            TryDeleteBoardBrushStage(destination);
            throw;
        }
    }

    private void DrainCompletedBoardBrushCommits()
    {
        DrainCompletedBoardBrushCommits(drainAll: false);
    }

    /// <summary>
    /// Works strictly from the head of the queue. An earlier stage that is still running holds back
    /// later ones that have finished, which keeps publication in gesture order. The head also waits
    /// while a raster stroke is in progress on the board it targets, unless it was cancelled.
    /// </summary>
    private void DrainCompletedBoardBrushCommits(bool drainAll)
    {
        while (_pendingBoardBrushCommits.Count > 0)
        {
            var pending = _pendingBoardBrushCommits[0];
            var task = pending.StageTask;
            if (task is null || !task.IsCompleted)
                break;
            if (!pending.Cancellation.IsCancellationRequested &&
                ReferenceEquals(pending.TargetBoard, Board) &&
                IsRasterStrokeInProgress)
            {
                break;
            }

            if (task.Status == TaskStatus.RanToCompletion)
            {
                var staged = task.Result;
                // The tab must still be open and must still hold the same board instance.
                // Otherwise the staged file is deleted and the commit is dropped.
                if (pending.Cancellation.IsCancellationRequested ||
                    !BoardTabs.Contains(pending.TargetTab) ||
                    !ReferenceEquals(pending.TargetTab.Board, pending.TargetBoard))
                {
                    // Exact-tab identity guard: never recreate a closed/replaced tab.
                    TryDeleteBoardBrushStage(staged.Path);
                    _pendingBoardBrushCommits.RemoveAt(0);
                    pending.Cancellation.Dispose();
                }
                else
                {
                    try
                    {
                        // Commit the move gesture before publication. The
                        // stroke's selection revision protects against history
                        // changes made while staging completed, and its
                        // pre-reserved z-order keeps the result in gesture order.
                        CommitBoardGestureHistory(pending.TargetBoard);
                        // Compares the selection revision before and after publishing. Later
                        // commits for the same board that captured the old value are moved to the
                        // new one, so the selection change from this stroke does not look like an
                        // intervening change to them.
                        var selectionRevisionBeforePublication = pending.TargetBoard.SelectionRevision;
                        PublishBoardBrushBitmap(
                            pending.TargetTab,
                            pending.TargetBoard,
                            staged.Path,
                            staged.Stamp,
                            pending.Bitmap.PixelWidth,
                            pending.Bitmap.PixelHeight,
                            pending.WorldBounds,
                            pending.Density,
                            out _,
                            pending.ReservedZ,
                            pending.SelectionRevision);
                        var selectionRevisionAfterPublication = pending.TargetBoard.SelectionRevision;
                        foreach (var later in _pendingBoardBrushCommits
                                     .Skip(1)
                                     .Where(candidate =>
                                         ReferenceEquals(candidate.TargetBoard, pending.TargetBoard) &&
                                         candidate.SelectionRevision == selectionRevisionBeforePublication))
                        {
                            later.SelectionRevision = selectionRevisionAfterPublication;
                        }
                        // For a board that is not the current one, history capture and autosave
                        // are scheduled explicitly here.
                        if (!ReferenceEquals(pending.TargetBoard, Board))
                        {
                            ScheduleHistoryCapture(pending.TargetBoard);
                            ScheduleAutosave(pending.TargetBoard);
                        }
                        _pendingBoardBrushCommits.RemoveAt(0);
                        pending.Cancellation.Dispose();

                        if (!drainAll)
                        {
                            // Publish one result per UI callback.
                            ResumePendingBoardBrushCommits();
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The commit stays at the head with its failure recorded, and the loop
                        // stops, so every later commit waits behind it. The status text is shown
                        // only for the current board.
                        pending.StageFailure = ex;
                        AppLog.Error("BoardBrush",
                            "Could not publish a staged Brush stroke.",
                            ex);
                        if (ReferenceEquals(pending.TargetBoard, Board))
                        {
                            StatusText = $"Could not add the Brush stroke: {ex.Message}. Save or close will retry.";
                        }
                        break;
                    }
                }
            }
            else if (pending.Cancellation.IsCancellationRequested)
            {
                _pendingBoardBrushCommits.RemoveAt(0);
                pending.Cancellation.Dispose();
            }
            else
            {
                // A staging failure keeps the commit at the head. FlushPendingBoardBrushCommits
                // restarts it because its task completed without success. Without a stored
                // exception, a generic IOException is recorded.
                var exception = task.Exception?.GetBaseException()
                    ?? new IOException("The Brush staging task did not complete successfully.");
                pending.StageFailure = exception;
                AppLog.Error("BoardBrush",
                    "Could not stage a Brush stroke in the background.",
                    exception);
                if (!ReferenceEquals(pending.TargetBoard, Board))
                    break;
                StatusText = $"Could not add the Brush stroke: {exception.Message}. Save or close will retry.";
                break;
            }
        }
        // Always redraws, because the set of pending visuals may have changed.
        BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Scale is the inverse of density, so a density of 2 gives a scale of 0.5. The image is marked
    /// huge when its longer side exceeds the board's threshold; for example, 5000×300 is marked
    /// when the threshold is 4096.
    /// </summary>
    private ImageItemViewModel PublishBoardBrushBitmap(
        BoardTabViewModel targetTab,
        BoardViewModel targetBoard,
        string path,
        FileStamp stamp,
        int pixelWidth,
        int pixelHeight,
        Rect worldBounds,
        double density,
        out bool selected,
        int? reservedZ = null,
        int? expectedSelectionRevision = null)
    {
        using var publishScope = ColdStrokeTiming.Measure("Brush.Publish");

        ImageItemViewModel item;
        using (ColdStrokeTiming.Measure("Brush.Publish.ItemConstructor"))
        {
            // Uses the reserved z-order when given, otherwise takes the board's next one.
            item = new ImageItemViewModel(
                path,
                stamp,
                pixelWidth,
                pixelHeight,
                Math.Max(pixelWidth, pixelHeight) > targetBoard.Settings.HugeImageThreshold,
                false,
                false,
                null!)
            {
                Name = "Brush Stroke",
                X = worldBounds.X,
                Y = worldBounds.Y,
                Z = reservedZ ?? targetBoard.NextZ(),
                Scale = 1.0 / density,
                Rotation = 0,
                ImageTitleVisible = false,
                ImageFrameArgb = 0,
            };
        }

        using (ColdStrokeTiming.Measure("Brush.Publish.AddAndSelect"))
        {
            // The out flag reports whether AddAndSelect selected the new item. The expected
            // revision is passed through only from the queued path.
            selected = targetBoard.AddAndSelect(
                item,
                expectedSelectionRevision: expectedSelectionRevision);
        }

        try
        {
            // If the watcher cannot be registered, the failure is only logged and the item stays
            // on the board.
            using (ColdStrokeTiming.Measure("Brush.Publish.WatcherTrack"))
            {
                _watcher.Track(path);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("BoardBrush", "The staged Brush file watcher could not be registered.", ex);
        }

        // Details and status are updated only when the new item was selected and its tab is
        // active. Failures in PreferSelectionDetails are swallowed.
        if (selected && ReferenceEquals(targetTab, ActiveBoardTab))
        {
            using (ColdStrokeTiming.Measure("Brush.Publish.DetailsAndStatus"))
            {
                try { PreferSelectionDetails(); } catch { }
                StatusText = "Brush stroke added to the board.";
            }
        }

        return item;
    }

    /// <summary>
    /// Cancels every commit before waiting on any of them, so running stages can stop at their next
    /// check rather than finish encoding. The final drain then deletes finished staged files and
    /// removes the commits from the queue.
    /// </summary>
    private void DisposePendingBoardBrushCommits()
    {
        var pending = _pendingBoardBrushCommits.ToArray();
        foreach (var item in pending)
        {
            try { item.Cancellation.Cancel(); } catch { }
        }

        foreach (var item in pending)
        {
            try { item.StageTask?.GetAwaiter().GetResult(); }
            catch { }
        }

        DrainCompletedBoardBrushCommits(drainAll: true);
    }

    /// <summary>
    /// Only files the session imports folder owns are deleted, and any error is ignored.
    /// </summary>
    private void TryDeleteBoardBrushStage(string path)
    {
        try { _sessionImports.TryDeleteOwnedFile(path); }
        catch { }
    }

    private static bool LooksLikeUrl(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();

        return s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeImageUrl(string? s)
    {
        if (!LooksLikeUrl(s)) return false;
        s = s!.Trim();

        return s.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
               || s.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
               || s.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
               || s.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)
               || s.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
               || s.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lower-cases the extension, so ".PNG" is accepted. A null path becomes an empty string and
    /// gives false. This list also contains TIFF, TGA and Photoshop types that LooksLikeImageUrl
    /// does not accept.
    /// </summary>
    internal static bool IsSupportedImagePath(string path)
    {
        var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".gif" or ".bmp"
            or ".tif" or ".tiff" or ".tga" or ".targa"
            or ".psd" or ".psb";
    }

    /// <summary>
    /// Case-insensitive check for the two Photoshop extensions that AddPhotoshopImageAsync decodes.
    /// </summary>
    private static bool IsPhotoshopDocumentPath(string? path)
    {
        var ext = Path.GetExtension(path ?? string.Empty);
        return ext.Equals(".psd", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".psb", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsSupportedVideoPath(string path)
        => Services.VideoUrlParser.IsSupportedDirectVideoPath(path);

}
