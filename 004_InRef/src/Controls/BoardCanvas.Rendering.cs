/*
 * Draws icon, text, empty-placeholder and frame-group board items, produces cached selection
 * outlines for model previews, and builds a time-sliced retained drawing used while panning.
 * Outline requests are cached per frozen preview bitmap, keyed by clamped radius and colour,
 * generated on the thread pool behind a shared worker gate, and announced back on the canvas
 * dispatcher only if the item is still selected and on the board. The pan cache runs prime
 * request, then idle timer tick, then prepare, then Background-priority slices, then publish. Each
 * slice rechecks the view model, board, viewport and a content epoch, and any mismatch abandons
 * the build. MarkPanRenderContentDirty bumps that epoch, so older builds and published snapshots
 * stop being reusable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas
{
    /// <summary>
    /// Centres a square glyph in the bounds, sized as the smaller of the bounds' short side and
    /// 1.18 times the scaled text size. For example, TextSize 20 at scale 1 gives 23.6, so in a
    /// 100x50 box the square is 23.6 wide and offset by 38.2 and 13.2.
    /// </summary>
    private void DrawIconItem(DrawingContext dc, ImageItemViewModel item, Rect bounds)
    {
        // Scale the vector glyph within the object bounds without raster
        // resampling.
        var localScale = System.Math.Max(MinimumImageItemScale, item.Scale);
        var content = item.TextContent ?? string.Empty;
        var empty = string.IsNullOrWhiteSpace(content);
        // The floor of 1 keeps the icon square at least one unit wide when the text size is zero
        // or tiny.
        var postRadius = System.Math.Max(1d, item.TextSize * localScale * 1.18);
        var iconSize = System.Math.Min(System.Math.Min(bounds.Width, bounds.Height), postRadius);
        var iconBounds = new Rect(
            bounds.X + (bounds.Width - iconSize) * .5,
            bounds.Y + (bounds.Height - iconSize) * .5,
            iconSize,
            iconSize);

        // Keep the glyph within the item bounds.
        var clip = new RectangleGeometry(bounds);
        clip.Freeze();
        dc.PushClip(clip);
        // Whitespace-only content is still drawn, but with 0.55 instead of 1 as the last argument,
        // so an empty icon renders differently from a filled one.
        IconVectorArtwork.Draw(dc, content, item.IconCatalogId, iconBounds, item.IconTintPalette, empty ? 0.55 : 1);
        // This Pop balances the PushClip above; without it every later drawing on this context
        // would stay clipped to this item.
        dc.Pop();
    }

    /// <summary>
    /// Code blocks hand all drawing to CodeBlockRenderer. Other text items draw an optional frame,
    /// then skip the body while edited in place, then lay out formatted text inside the inset
    /// content rect. Decorations and hyperlink ranges are applied, and the text is drawn through
    /// TextEffectRenderer under a clip.
    /// </summary>
    private void DrawTextItem(DrawingContext dc, ImageItemViewModel item, Rect bounds)
    {
        if (item.IsCodeBlock)
        {
            CodeBlockRenderer.Draw(
                dc,
                item,
                bounds,
                WorldScale,
                VisualTreeHelper.GetDpi(this).PixelsPerDip,
                IsEditingTextInPlace(item),
                GetThemeBrush);
            return;
        }

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var localScale = System.Math.Max(MinimumImageItemScale, item.Scale);
        // Inset, corner radius and border thickness are stored in unscaled item pixels and are
        // multiplied by the item scale here. Negative settings are clamped to zero.
        var inset = TextBoxLayoutPolicy.GetContentInsetPx(item) * localScale;
        var cornerRadius = System.Math.Max(0, item.TextBoxCornerRadiusPx) * localScale;
        var boxThickness = System.Math.Max(0, item.TextBoxThicknessPx) * localScale;
        if (item.TextBoxEnabled)
        {
            // A null pen means no border is stroked; a pen is only built for a positive thickness.
            Pen? boxPen = null;
            if (boxThickness > 0)
            {
                boxPen = new Pen(item.TextBoxBorderBrush, boxThickness);
                boxPen.Freeze();
            }

            // The brush scale is floored at SmoothZoomSnapLogScale, so a very small world scale
            // cannot feed a near-zero value into fill creation.
            var boxFill = BoardTableRenderer.CreateCellFillBrush(
                new TableCellFillStyle(item.TextBoxFillKind, item.TextBoxFillArgb, item.TextBoxFillSecondaryArgb),
                System.Math.Max(SmoothZoomSnapLogScale, WorldScale),
                ArgbBrushResolver);
            BoardShapeRenderer.DrawTextFrame(
                dc,
                bounds,
                boxFill,
                boxPen,
                item.TextBoxShape,
                cornerRadius);
        }

        // Width and height are clamped at zero because a WPF Rect throws on negative sizes. That
        // would happen whenever the inset exceeds half the box, e.g. inset 30 on a 50-wide box.
        var contentRect = new Rect(
            bounds.X + inset,
            bounds.Y + inset,
            System.Math.Max(0, bounds.Width - inset * 2),
            System.Math.Max(0, bounds.Height - inset * 2));

        // Explicit in-place editing uses the identical geometry and raster text
        // path as committed rendering. Its WPF text surface is overlaid at the
        // same board scale once an actual edit begins, so the selection frame plus
        // this body together behave as one continuous note before and during entry.
        if (IsEditingTextInPlace(item))
        {
            // The frame was already drawn above, so an item being edited keeps its box while the
            // editing surface supplies the text.
            return;
        }

        var fontSize = System.Math.Max(1d, item.TextSize * localScale);
        var isEmpty = string.IsNullOrWhiteSpace(item.TextContent);
        // Whitespace-only content shows a "Text" placeholder. Hyperlink styling is skipped in that
        // case because its ranges refer to the real text, not the placeholder.
        var displayText = isEmpty ? "Text" : item.TextContent ?? "";
        var typeface = new Typeface(
            FontFamilyCatalog.Resolve(item.TextFontFamilyName, item.TextFontSourcePath, item.TextFontAssetId),
            item.TextItalic ? FontStyles.Italic : FontStyles.Normal,
            item.TextBold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);

        // The maximum width and height wrap the text inside the content rect; text that still
        // overflows is cut with a character ellipsis.
        var formatted = new FormattedText(
            displayText,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            item.TextColorBrush,
            dpi)
        {
            MaxTextWidth = contentRect.Width,
            MaxTextHeight = contentRect.Height,
            TextAlignment = item.TextAlignment,
            Trimming = TextTrimming.CharacterEllipsis
        };

        if (item.TextUnderline || item.TextStrikethrough)
        {
            var decorations = new TextDecorationCollection();
            if (item.TextUnderline)
            {
                // Underline and Strikethrough are collections; taking element 0 lets both
                // decorations be merged into one collection.
                decorations.Add(TextDecorations.Underline[0]);
            }

            if (item.TextStrikethrough)
            {
                decorations.Add(TextDecorations.Strikethrough[0]);
            }

            formatted.SetTextDecorations(decorations);
        }

        if (!isEmpty && item.TextHyperlinks.Count > 0)
        {
            // The accent theme brush is used for links, falling back to a fixed blue when the
            // theme does not define it.
            var linkBrush = GetThemeBrush("Brush.Accent", new SolidColorBrush(Color.FromRgb(0x57, 0x9B, 0xFF)));
            foreach (var hyperlink in item.TextHyperlinks)
            {
                // Setting decorations on a range replaces the whole-text decorations there, so a
                // link range shows only the underline.
                formatted.SetForegroundBrush(linkBrush, hyperlink.Start, hyperlink.Length);
                formatted.SetTextDecorations(TextDecorations.Underline, hyperlink.Start, hyperlink.Length);
            }
        }

        // The clip comes from the layout policy rather than the raw bounds, and is popped after
        // the text effects are drawn.
        dc.PushClip(TextBoxLayoutPolicy.CreateEffectPaintClip(item, bounds, localScale));
        // The top of the text is placed from the note's vertical alignment using the measured
        // formatted height, so short text can sit centred or at the bottom of the content rect.
        var verticalOrigin = NoteTextLayout.ResolveVerticalOrigin(
            item.NoteVerticalAlignment,
            contentRect.Top,
            contentRect.Height,
            formatted.Height);
        TextEffectRenderer.Draw(dc, formatted, new Point(contentRect.Left, verticalOrigin), item.TextEffects, localScale);
        dc.Pop();
    }

    /// <summary>
    /// Draws a diagonal cross and a name label whose pen width, font size and offsets are all
    /// divided by the world scale, so they keep a constant on-screen size. At WorldScale 2 the pen
    /// is 0.5 world units, one screen unit, and the label sits 4 by 3 world units in. The divisor
    /// is floored at SmoothZoomSnapLogScale to avoid dividing by zero.
    /// </summary>
    private void DrawEmptyItem(DrawingContext dc, ImageItemViewModel item, Rect bounds)
    {
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)), 1.0 / System.Math.Max(SmoothZoomSnapLogScale, WorldScale));
        pen.Freeze();
        dc.DrawLine(pen, new Point(bounds.Left, bounds.Top), new Point(bounds.Right, bounds.Bottom));
        dc.DrawLine(pen, new Point(bounds.Left, bounds.Bottom), new Point(bounds.Right, bounds.Top));

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // An unnamed item is labelled "Empty".
        var labelText = string.IsNullOrWhiteSpace(item.Name) ? "Empty" : item.Name;
        var label = new FormattedText(
            labelText,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            ImageTitleFontSizeWorld / System.Math.Max(SmoothZoomSnapLogScale, WorldScale),
            new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
            dpi);
        dc.DrawText(label, new Point(bounds.X + 8 / System.Math.Max(SmoothZoomSnapLogScale, WorldScale), bounds.Y + 6 / System.Math.Max(SmoothZoomSnapLogScale, WorldScale)));
    }

    /// <summary>
    /// Unlike the empty-item placeholder, sizes here are fixed world values and scale with zoom.
    /// The tab is the label width plus 16 wide and the label height plus 9.6 tall, with the text
    /// drawn 8 in and 1.6 down.
    /// </summary>
    private void DrawFrameGroupItem(DrawingContext dc, ImageItemViewModel item, Rect bounds)
    {
        // Transparent frame fill that still hit-tests; thin dashed outline.
        var fill = new SolidColorBrush(Color.FromArgb(14, 255, 255, 255));
        fill.Freeze();
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)),
            1.0);
        // WPF dash lengths are multiples of the pen thickness; at thickness 1 this gives 4 units
        // on and 3 off.
        pen.DashStyle = new DashStyle(new System.Collections.Generic.List<double> { 4.0, 3.0 }, 0d);
        pen.Freeze();
        dc.DrawRectangle(fill, pen, bounds);

        // Title tag at top-left.
        var labelText = string.IsNullOrWhiteSpace(item.Name) ? "Frame" : item.Name;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var fontSize = 13.0;
        var labelBrush = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255));
        labelBrush.Freeze();
        var label = new FormattedText(
            labelText,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"),
            fontSize,
            labelBrush,
            dpi);
        var pad = 8.0;
        var tabRect = new Rect(
            bounds.X + pad,
            bounds.Y + pad,
            label.WidthIncludingTrailingWhitespace + pad * 2,
            label.Height + pad * 1.2);
        var tabBg = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0));
        tabBg.Freeze();
        // The label tab is drawn before the text so the dark background sits behind it.
        dc.DrawRoundedRectangle(tabBg, null, tabRect, 4, 4);
        dc.DrawText(label, new Point(tabRect.X + pad, tabRect.Y + pad * 0.2));
    }

    /// <summary>
    /// Returns a task for an outline bitmap, or null. An unfrozen preview yields null at once,
    /// since only a frozen bitmap may be read from the thread-pool worker. The radius is clamped to
    /// 1 to 12, so 0 and 1 share a key, and so do 20 and 12.
    /// </summary>
    internal static Task<BitmapSource?> RequestModelSilhouetteOutline(BitmapSource preview, int radius, Color color)
    {
        if (!preview.IsFrozen)
        {
            return Task.FromResult<BitmapSource?>(null);
        }

        var key = new ModelOutlineCacheKey(Math.Clamp(radius, 1, 12), color);
        // One cache entry exists per preview bitmap; locking that entry serialises its Outlines
        // dictionary and RequestSequence counter.
        var entry = ModelOutlineCache.GetValue(preview, static _ => new ModelOutlineCacheEntry());
        lock (entry)
        {
            if (entry.Outlines.TryGetValue(key, out var cachedOutline))
            {
                // A hit returns the same task, even if it is still running, and stamps it with a
                // fresh sequence number so trimming treats it as most recently used.
                entry.Outlines[key] = cachedOutline with { LastRequested = ++entry.RequestSequence };
                TrimCompletedModelOutlines(entry);
                return cachedOutline.Work;
            }

            TrimCompletedModelOutlines(entry);
            var work = Task.Run(async () =>
            {
                // Waiting on the shared worker gate limits how many outlines are generated at
                // once. The finally block releases the slot even when generation throws.
                await ModelOutlineWorkers.WaitAsync().ConfigureAwait(false);
                try
                {
                    return CreateModelSilhouetteOutline(preview, key.Radius, key.Color);
                }
                catch (Exception exception)
                {
                    // An outline is a selection aid, not a precondition for text,
                    // grouping or model persistence. A malformed user file must not
                    // terminate the application from a fire-and-forget task.
                    AppLog.Warn("ModelSelection", "The model selection silhouette could not be prepared.", exception);
                    return null;
                }
                finally
                {
                    ModelOutlineWorkers.Release();
                }
            });
            // The entry is added while the lock is held, so a concurrent request for the same key
            // finds this task instead of starting a second one.
            entry.Outlines.Add(key, new CachedModelOutline(work, ++entry.RequestSequence));
            // Trimming must run again after completion because only completed outlines are counted
            // or evicted. The continuation takes the lock because it runs on the completing worker
            // thread.
            _ = work.ContinueWith(
                _ =>
                {
                    // This continuation only reclaims memory after completion; it
                    // must not surface or rethrow a preparation failure itself.
                    lock (entry)
                    {
                        TrimCompletedModelOutlines(entry);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return work;
        }
    }

    /// <summary>
    /// Keeps at most two completed outlines per preview, evicting the least recently requested
    /// completed one on each pass; running tasks are never counted or removed. For example, four
    /// completed outlines stamped 3, 5, 7 and 9 lose 3 and then 5. Callers must hold the entry's
    /// lock.
    /// </summary>
    private static void TrimCompletedModelOutlines(ModelOutlineCacheEntry entry)
    {
        while (true)
        {
            var completedCount = 0;
            ModelOutlineCacheKey? oldestCompletedKey = null;
            var oldestRequested = long.MaxValue;
            foreach (var (key, outline) in entry.Outlines)
            {
                if (!outline.Work.IsCompleted)
                {
                    continue;
                }
                completedCount++;
                if (outline.LastRequested < oldestRequested)
                {
                    oldestRequested = outline.LastRequested;
                    oldestCompletedKey = key;
                }
            }
            // With nothing completed, the nullable key stays null and the pattern match ends the
            // loop.
            if (completedCount <= 2 || oldestCompletedKey is not { } evictedKey)
            {
                return;
            }
            // The removal happens after enumeration ends, so the dictionary is never changed
            // mid-loop; the next pass rescans.
            entry.Outlines.Remove(evictedKey);
        }
    }

    /// <summary>
    /// Records the latest outline request per item id. An identical preview and task pair is
    /// ignored, so repeated renders do not start duplicate observers. Weak references keep a
    /// pending observation from holding the canvas or item alive.
    /// </summary>
    private void ObserveModelOutline(ImageItemViewModel item, BitmapSource preview, Task<BitmapSource?> work)
    {
        if (_pendingModelOutlines.TryGetValue(item.Id, out var existing)
            && ReferenceEquals(existing.Preview, preview)
            && ReferenceEquals(existing.Work, work))
        {
            return;
        }
        var request = new ModelOutlineRequest(preview, work);
        _pendingModelOutlines[item.Id] = request;
        _ = ObserveModelOutlineCompletion(new WeakReference<BoardCanvas>(this), new WeakReference<ImageItemViewModel>(item), item.Id, request);
    }

    /// <summary>
    /// After the outline task finishes, posts Background work to the owning canvas. That work drops
    /// the pending entry only if it still holds this exact request, so a superseded request's
    /// completion is ignored. It then repaints only when the canvas is loaded and the item is
    /// alive, selected and in this canvas's scene and board. The item's preview override must also
    /// be unset or still this preview.
    /// </summary>
    private static async Task ObserveModelOutlineCompletion(
        WeakReference<BoardCanvas> owner,
        WeakReference<ImageItemViewModel> target,
        Guid itemId,
        ModelOutlineRequest request)
    {
        // ConfigureAwait(false) lets an already-faulted generation task run this
        // continuation inline; keep that ownership callback away from user code.
        await request.Work.ConfigureAwait(false);
        // A collected canvas or a shutting-down dispatcher means nothing remains to repaint.
        if (!owner.TryGetTarget(out var canvas) || canvas.Dispatcher.HasShutdownStarted)
        {
            return;
        }
        try
        {
            // Route ownership through the canvas that registered this request; a
            // process static would let one model preview's completion consume a
            // different canvas's state after an item move between scene canvases.
            canvas.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (!owner.TryGetTarget(out var canvas)
                    || !canvas._pendingModelOutlines.TryGetValue(itemId, out var current)
                    || !ReferenceEquals(current, request))
                {
                    return;
                }
                canvas._pendingModelOutlines.Remove(itemId);
                if (canvas.IsLoaded
                    && target.TryGetTarget(out var item)
                    && item.IsSelected
                    && canvas._sceneMembership.ContainsKey(item)
                    && canvas.ViewModel?.Board.Items.Contains(item) == true
                    && (item.ModelPreviewBitmapOverride is null
                        || ReferenceEquals(item.ModelPreviewBitmapOverride, request.Preview)))
                {
                    canvas.RequestInvalidate();
                }
            });
        }
        catch (InvalidOperationException) when (canvas.Dispatcher.HasShutdownStarted)
        {
            // Shutdown can complete while this continuation is resuming. It is
            // only an optional selection-cache notification; never enqueue or
            // execute user code into a stopping Dispatcher.
        }
    }

    /// <summary>
    /// Converts screen-pixel overscan constants into world units by dividing by the screen scale;
    /// at scale 2 each constant covers half as many world units. When the last pan direction is
    /// non-negligible, the sides it points to, left for X ≥ 0 and top for Y ≥ 0, get the advance
    /// overscan and the opposite sides the trailing overscan. A near-zero direction uses the
    /// initial overscan on all four sides.
    /// </summary>
    private PanCacheBuild PreparePanRenderCacheBuild(MainViewModel vm, ViewportState liveView)
    {
        // Perform the complete spatial candidate and status work before any
        // drawing is appended.
        _panPerformanceCacheBuildCount++;
        // The 0.0001 floor prevents division by zero for a degenerate scale.
        var screenScale = System.Math.Max(0.0001, liveView.WorldToScreenScale);
        var advanceOverscan = PanRenderCacheOverscanScreenPixels / screenScale;
        var trailingOverscan = PanRenderCacheTrailingScreenPixels / screenScale;
        var initialOverscan = PanRenderCacheInitialScreenPixels / screenScale;
        var hasDirection = _panRenderCacheDirectionScreen.LengthSquared > MinimumImageItemScale;
        var overscanLeft = hasDirection
            ? (_panRenderCacheDirectionScreen.X >= 0 ? advanceOverscan : trailingOverscan) : initialOverscan;
        var overscanRight = hasDirection
            ? (_panRenderCacheDirectionScreen.X < 0 ? advanceOverscan : trailingOverscan) : initialOverscan;
        var overscanTop = hasDirection
            ? (_panRenderCacheDirectionScreen.Y >= 0 ? advanceOverscan : trailingOverscan) : initialOverscan;
        var overscanBottom = hasDirection
            ? (_panRenderCacheDirectionScreen.Y < 0 ? advanceOverscan : trailingOverscan) : initialOverscan;
        var cacheWorld = new Rect(
            liveView.VisibleWorldRect.Left - overscanLeft,
            liveView.VisibleWorldRect.Top - overscanTop,
            liveView.VisibleWorldRect.Width + overscanLeft + overscanRight,
            liveView.VisibleWorldRect.Height + overscanTop + overscanBottom);
        var sceneCandidates = QuerySceneItems(vm.Board, cacheWorld, true);
        // The overview choice depends on how many candidates the overscanned rect holds, and that
        // choice is also passed to the view model's viewport update.
        var useOverview = ShouldUseCellOverview(vm, liveView, sceneCandidates.Count);
        vm.UpdateViewport(liveView, sceneCandidates, true, useOverview, IsNavigationInteractionActive(), useOverview ? HasCompleteCellOverviewCoverage : null);
        // ToList gives the build its own list, which slices index by NextItem.
        var items = sceneCandidates.ToList();
        EnsureFrameResources();
        return new PanCacheBuild
        {
            ViewModel = vm,
            Board = vm.Board,
            LiveView = liveView,
            CacheView = new ViewportState(cacheWorld, liveView.WorldToScreenScale),
            Items = items,
            ChildrenByParent = GetSceneChildrenByParent(vm.Board),
            PrefetchCandidates = sceneCandidates.Count,
            VisibleMediaItems = useOverview
                ? CountOverviewMediaItems(items)
                : items.Count(item => !item.IsMissing
                    && item.Kind is ImageItemViewModel.BoardObjectKind.Image or ImageItemViewModel.BoardObjectKind.Video or ImageItemViewModel.BoardObjectKind.Model
                    && item.RotatedWorldAabb.IntersectsWith(liveView.VisibleWorldRect)),
            UseOverview = useOverview,
            ContentEpoch = Interlocked.Read(ref _panRenderContentEpoch)
        };
    }

    /// <summary>
    /// Runs every slice in one call, then re-reads the epoch so the published snapshot carries the
    /// epoch current at publish time.
    /// </summary>
    private void BuildPanRenderCache(MainViewModel vm, ViewportState liveView)
    {
        // A synchronous fallback must still publish one complete immutable
        // spatial snapshot; it may not leave a half-populated pan cache behind.
        var build = PreparePanRenderCacheBuild(vm, liveView);
        while (!AdvancePanRenderCacheBuild(build))
        {
        }

        build.ContentEpoch = Interlocked.Read(ref _panRenderContentEpoch);
        PublishPanRenderCache(build);
    }

    /// <summary>
    /// Cancels any in-flight build and prepares a new one. It records the prime target, sets the
    /// pending flag and queues the first slice. The pending flag stays set until
    /// CancelPendingPanRenderCachePrime, which RequestPanRenderCachePrime relies on to ignore
    /// duplicate requests.
    /// </summary>
    private void BeginPanRenderCachePrime(MainViewModel vm, ViewportState liveView)
    {
        CancelPanRenderCacheBuild();
        _panCacheBuild = PreparePanRenderCacheBuild(vm, liveView);
        _panRenderPrimeViewModel = vm;
        _panRenderPrimeView = liveView;
        _panRenderPrimeContentEpoch = _panCacheBuild.ContentEpoch;
        Interlocked.Exchange(ref _panRenderPrimePending, 1);
        QueuePanRenderCacheBuildSlice();
    }

    private void QueuePanRenderCacheBuildSlice()
    {
        // Background priority deliberately permits the user's mouse and
        // keyboard messages to run between cache slices.
        _panCacheBuildOperation = Dispatcher.BeginInvoke(DispatcherPriority.Background, ContinuePanRenderCacheBuild);
    }

    private void ContinuePanRenderCacheBuild()
    {
        // This operation is now running, so its handle is cleared; aborting it later would have no
        // effect.
        _panCacheBuildOperation = null;
        var build = _panCacheBuild;
        if (build == null)
        {
            return;
        }

        // Cheap revalidation on every slice protects all mutation paths. A move,
        // delete, property edit, background generation, or any pan navigation
        // abandons the immutable snapshot rather than publishing stale pixels.
        if (IsPanRenderCachePrimeSuppressed()
            || !ReferenceEquals(ViewModel, build.ViewModel)
            || !ReferenceEquals(build.ViewModel.Board, build.Board)
            || !build.LiveView.Equals(new ViewportState(GetVisibleWorldRect(), WorldScale))
            || build.ContentEpoch != Interlocked.Read(ref _panRenderContentEpoch))
        {
            CancelPendingPanRenderCachePrime();
            return;
        }

        try
        {
            // An unfinished build re-queues itself, one Background dispatcher operation per slice.
            if (!AdvancePanRenderCacheBuild(build))
            {
                QueuePanRenderCacheBuildSlice();
                return;
            }

            // Atomically replace one complete snapshot; live rendering never
            // combines fields from an old and a new cache during this handoff.
            if (build.ContentEpoch == Interlocked.Read(ref _panRenderContentEpoch))
            {
                PublishPanRenderCache(build);
            }

            // Whether the snapshot was published or the epoch moved on, the build and pending
            // prime are cleared so a new request can start.
            CancelPendingPanRenderCachePrime();
        }
        catch (Exception exception)
        {
            // Failures are recorded and logged rather than rethrown, leaving the previously
            // published cache in place.
            _panPerformanceLastError = exception.ToString();
            CancelPendingPanRenderCachePrime();
            AppLog.Error("Render", "Could not complete the retained pan scene.", exception);
        }
    }

    /// <summary>
    /// Each call appends one new DrawingGroup to the build's drawing, so slices accumulate in
    /// order. The grid, skipped in reference overlay mode, and links are drawn only on the first
    /// slice. Overview mode finishes in one slice. Otherwise it draws up to
    /// PanCacheMaximumItemsPerSlice items, checking the time budget after each item, so every slice
    /// makes progress. Feedback notes go in the final slice so they stay on top. Returns true when
    /// complete.
    /// </summary>
    private bool AdvancePanRenderCacheBuild(PanCacheBuild build)
    {
        var stopwatch = Stopwatch.GetTimestamp();

        // Grid and links are emitted once at the front of the retained drawing,
        // while feedback notes are appended last so they remain topmost.
        var group = new DrawingGroup();
        using (var gc = group.Open())
        {
            if (!build.BackgroundDrawn)
            {
                if (!IsReferenceOverlayMode)
                {
                    DrawGrid(gc, build.ViewModel, build.CacheView);
                }

                DrawLinks(gc, build.ViewModel, null, build.CacheView.VisibleWorldRect);
                build.BackgroundDrawn = true;
            }

            if (build.UseOverview)
            {
                DrawCellOverviews(gc, build.ViewModel, build.CacheView);
                DrawPreciseOverviewSelection(gc, build.ViewModel, build.CacheView, build.ChildrenByParent, build.FrameBounds);
                // Setting NextItem to the item count marks all items as done, because the cell
                // overview already represents them.
                build.NextItem = build.Items.Count;
            }
            else
            {
                // The overview statistics are zeroed since this snapshot is drawn item by item.
                _lastCellOverviewVisibleCellCount = 0;
                _lastCellOverviewBuildCount = 0;
                var end = System.Math.Min(build.Items.Count, build.NextItem + PanCacheMaximumItemsPerSlice);
                while (build.NextItem < end)
                {
                    DrawItem(gc, build.ViewModel, build.Items[build.NextItem++], build.CacheView, build.ChildrenByParent, build.FrameBounds);
                    if (Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds >= PanCacheSliceBudgetMilliseconds)
                    {
                        break;
                    }
                }
            }

            // An empty item list satisfies this on the first slice, so feedback notes are still
            // drawn and the build completes at once.
            if (build.NextItem == build.Items.Count)
            {
                DrawFeedbackNotes(gc, build.Board, build.CacheView);
            }
        }

        build.Drawing.Children.Add(group);
        return build.NextItem == build.Items.Count;
    }

    /// <summary>
    /// Copies every build field into the live cache fields in one dispatcher-thread call, so
    /// readers never mix an old and new snapshot. If a pan is in progress, the retained visual is
    /// shown immediately.
    /// </summary>
    private void PublishPanRenderCache(PanCacheBuild build)
    {
        _panRenderCachePrefetchCandidates = build.PrefetchCandidates;
        _panRenderCacheVisibleCandidates = build.Items.Count;
        _panRenderCacheVisibleMediaItems = build.VisibleMediaItems;
        build.ViewModel.ReportRenderedVisibleMediaCount(build.VisibleMediaItems);
        _panRenderCacheItems = build.Items;
        _panRenderCacheView = build.CacheView;
        _panRenderCacheChildrenByParent = build.ChildrenByParent;
        _panRenderCacheViewModel = build.ViewModel;
        _panRenderCacheBoard = build.Board;
        _panRenderCacheWorldRect = build.CacheView.VisibleWorldRect;
        _panRenderCacheScale = build.CacheView.WorldToScreenScale;
        _panRenderDrawing = build.Drawing;
        _panRenderCacheContentEpoch = build.ContentEpoch;
        if (_panning)
        {
            ShowRetainedNavigationVisual();
        }
    }

    private void CancelPanRenderCacheBuild()
    {
        // Aborting removes a still-queued slice; dropping the build also makes any later
        // ContinuePanRenderCacheBuild return early.
        _panCacheBuildOperation?.Abort();
        _panCacheBuildOperation = null;
        _panCacheBuild = null;
    }

    /// <summary>
    /// A cache is reusable only for the same view model and board and an unchanged epoch, a scale
    /// within 1e-9, and, when coverage is required, a cache rect containing the visible rect. The
    /// epoch check is waived while a pan gesture holds a retained snapshot.
    /// </summary>
    private bool CanReusePanRenderCache(MainViewModel vm, ViewportState view, bool requireCoverage = true)
    {
        return _panRenderCacheItems != null
               && _panRenderDrawing != null
               && ReferenceEquals(_panRenderCacheViewModel, vm)
               && ReferenceEquals(_panRenderCacheBoard, vm.Board)
               && ((_panning && _panGestureHasRetainedSnapshot) || _panRenderCacheContentEpoch == Interlocked.Read(ref _panRenderContentEpoch))
               && Math.Abs(_panRenderCacheScale - view.WorldToScreenScale) <= 1e-9
               && (!requireCoverage || _panRenderCacheWorldRect.Contains(view.VisibleWorldRect));
    }

    private void MarkPanRenderContentDirty()
    {
        // Any build or snapshot stamped with an older epoch now fails its next revalidation or
        // reuse check.
        Interlocked.Increment(ref _panRenderContentEpoch);
    }

    private void CapturePanRenderSnapshot(MainViewModel vm)
    {
        // The flag is cleared first so the reuse check below applies the real epoch test rather
        // than the panning waiver, which could still be active from an earlier gesture.
        _panGestureHasRetainedSnapshot = false;
        _panGestureHasRetainedSnapshot = CanReusePanRenderCache(vm, new ViewportState(GetVisibleWorldRect(), WorldScale));
        _panGestureNeedsRenderCache = !_panGestureHasRetainedSnapshot;
    }

    private void CompletePanRenderSnapshot()
    {
        // Both flags are cleared before the reuse test so the epoch waiver no longer applies; a
        // snapshot made stale during the pan is then discarded.
        _panGestureHasRetainedSnapshot = false;
        _panGestureNeedsRenderCache = false;
        HideRetainedNavigationVisual();
        if (ViewModel is not { } vm || !CanReusePanRenderCache(vm, new ViewportState(GetVisibleWorldRect(), WorldScale)))
        {
            ClearPanRenderCache();
        }
    }

    /// <summary>
    /// Debounces priming behind an idle timer, created lazily. A suppressed state or an already
    /// reusable cache cancels any pending prime. A request matching the pending view model, epoch
    /// and view returns without restarting the timer, so repeated identical calls do not postpone
    /// the prime. Any other request cancels the build and restarts the timer.
    /// </summary>
    private void RequestPanRenderCachePrime(MainViewModel vm)
    {
        if (IsPanRenderCachePrimeSuppressed())
        {
            CancelPendingPanRenderCachePrime();
            return;
        }

        var currentView = new ViewportState(GetVisibleWorldRect(), WorldScale);
        if (CanReusePanRenderCache(vm, currentView))
        {
            CancelPendingPanRenderCachePrime();
            return;
        }

        var timer = _panRenderPrimeTimer;
        if (timer is null)
        {
            timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(PanRenderCachePrimeIdleDelayMilliseconds)
            };
            timer.Tick += OnPanRenderCachePrimeTick;
            _panRenderPrimeTimer = timer;
        }

        var contentEpoch = Interlocked.Read(ref _panRenderContentEpoch);
        if (Interlocked.CompareExchange(ref _panRenderPrimePending, 0, 0) != 0
            && ReferenceEquals(_panRenderPrimeViewModel, vm)
            && _panRenderPrimeContentEpoch == contentEpoch
            && _panRenderPrimeView.Equals(currentView))
        {
            return;
        }

        CancelPanRenderCacheBuild();
        _panRenderPrimeViewModel = vm;
        _panRenderPrimeView = currentView;
        _panRenderPrimeContentEpoch = contentEpoch;
        Interlocked.Exchange(ref _panRenderPrimePending, 1);

        // Stop then Start resets the interval, so the prime fires only after the view has been
        // idle for the full delay.
        timer.Stop();
        timer.Start();
    }

    /// <summary>
    /// The timer is one-shot: it is stopped and dropped, and a later request creates a new one. The
    /// target is revalidated against suppression, the current view model and cache reuse before a
    /// build begins. Failures clear the cache and are logged.
    /// </summary>
    private void OnPanRenderCachePrimeTick(object? sender, EventArgs e)
    {
        _panRenderPrimeTimer?.Stop();
        _panRenderPrimeTimer = null;
        var target = _panRenderPrimeViewModel;
        _panRenderPrimeViewModel = null;
        Interlocked.Exchange(ref _panRenderPrimePending, 0);
        if (target is null || IsPanRenderCachePrimeSuppressed() || ViewModel is null || !ReferenceEquals(ViewModel, target))
        {
            return;
        }

        var current = new ViewportState(GetVisibleWorldRect(), WorldScale);
        if (CanReusePanRenderCache(target, current))
        {
            return;
        }

        try
        {
            BeginPanRenderCachePrime(target, current);
        }
        catch (Exception exception)
        {
            _panPerformanceLastError = exception.ToString();
            ClearPanRenderCache();
            AppLog.Error("Render", "Could not prime the retained pan scene.", exception);
        }
    }

    /// <summary>
    /// Priming is suppressed while panning, during any navigation, drag, selection, transform,
    /// eraser or pen interaction, and in raster edit, brush, arrow or pending-placement modes.
    /// </summary>
    private bool IsPanRenderCachePrimeSuppressed()
    {
        return _panning
               || ViewModel?.IsRasterImageEditMode == true
               || ViewModel?.BoardBrushToolEnabled == true
               || ViewModel?.ArrowToolEnabled == true
               || ViewModel?.HasPendingBoardItemPlacement == true
               || ViewModel?.IsRasterStrokeInProgress == true
               || IsNavigationInteractionActive()
               || _pendingItemDrag
               || _draggingItem
               || _boxSelectionArmed
               || _boxSelecting
               || _draggingGroupPolyPoint
               || _draggingLink
               || _transformDragging
               || _eraserDragging
               || IsPenDrawing;
    }

    /// <summary>
    /// Clears the build, the idle timer, the target and the pending flag together, so
    /// RequestPanRenderCachePrime's duplicate check cannot match a cancelled prime.
    /// </summary>
    private void CancelPendingPanRenderCachePrime()
    {
        CancelPanRenderCacheBuild();
        var timer = _panRenderPrimeTimer;
        _panRenderPrimeTimer = null;
        _panRenderPrimeViewModel = null;
        timer?.Stop();
        Interlocked.Exchange(ref _panRenderPrimePending, 0);
    }
}
