/*
 * Lets the user erase pen strokes on the board canvas, renders items or the whole board to
 * bitmaps, and tracks which group segment is under the pointer. The begin, update and commit
 * handlers share the _eraserDragging flag and mouse capture, and every pointer sample removes all
 * unlocked strokes within the eraser circle. Exports first work out world-space visual bounds,
 * including rotation, then replay DrawItem into a DrawingVisual and render it through
 * RenderTargetBitmap. Files are encoded by extension; WebP goes through a temporary file and falls
 * back to PNG if encoding fails. The hover code picks the deepest group that contains the point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Geom;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    private bool IsEraserToolAvailable => ViewModel?.EraserToolEnabled == true;
    /// <summary>
    /// Turns the on-screen eraser diameter into a world radius by dividing by the zoom, with the
    /// zoom floored at SmoothZoomSnapLogScale. For example, a 24 px diameter at scale 2 gives a
    /// radius of 6 world units. Passing a view uses that view's scale instead of the live
    /// WorldScale.
    /// </summary>
    private double EraserRadiusWorld(ViewportState? view = null)
    {
        double scale = Math.Max(SmoothZoomSnapLogScale, view?.WorldToScreenScale ?? WorldScale);
        double diameterPx = ViewModel?.EraserDiameterPx ?? DefaultEraserDiameterPx;
        return diameterPx * 0.5 / scale;
    }

    /// <summary>
    /// When the tool is turned off, any drag in progress is dropped and the override cursor is
    /// cleared. In both branches the cursor is refreshed at the last known mouse position, or at
    /// null if the mouse has not been seen.
    /// </summary>
    private void SyncEraserToolAvailability(MainViewModel? vm)
    {
        if (vm?.EraserToolEnabled != true)
        {
            ResetEraserState(releaseCapture: true, clearCursor: true);
            RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
            return;
        }

        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
        RefreshBoardInteractionStatus();
        RequestInvalidate();
    }

    /// <summary>
    /// Ends a drag without erasing anything more. Capture is released only when asked and only if
    /// this element holds it, so calling this twice does no harm.
    /// </summary>
    private void ResetEraserState(bool releaseCapture, bool clearCursor)
    {
        _eraserDragging = false;

        if (releaseCapture && IsMouseCaptured)
            ReleaseMouseCapture();

        if (clearCursor)
        {
            Mouse.OverrideCursor = null;
            ClearValue(CursorProperty);
        }

        RefreshBoardInteractionStatus();
        RequestInvalidate();
        NotifyLocalToolCursorOverlayInvalidated();
    }

    /// <summary>
    /// Refuses to start while another drag mode is active, so two gestures never share the mouse
    /// capture. Pending pen input is cancelled before capture, and the first erase runs at the
    /// press point so a single click erases too.
    /// </summary>
    private bool TryBeginEraserStroke(MouseButtonEventArgs e)
    {
        if (!IsEraserToolAvailable || e.ChangedButton != MouseButton.Left)
            return false;

        if (_draggingLink || _draggingItem || _boxSelecting || _draggingGroupPolyPoint || _transformDragging || _panning)
            return false;

        _transformMode = TransformMode.None;
        CancelPenPolyline();
        CancelPenStroke();

        _eraserDragging = true;
        CaptureMouse();
        Mouse.OverrideCursor = null;

        var screen = e.GetPosition(this);
        RefreshViewportCursor(screen, force: true);

        var world = ScreenToWorld(screen);
        EraseStrokesAtWorld(world);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Still handles moves while a drag is in progress even after the tool is disabled, so the
    /// gesture can finish.
    /// </summary>
    private bool TryUpdateEraserStroke(MouseEventArgs e)
    {
        if (!IsEraserToolAvailable && !_eraserDragging)
            return false;

        var screen = e.GetPosition(this);
        if (IsEraserToolAvailable)
            RefreshViewportCursor(screen, force: true);

        // When only hovering, a redraw is requested so the eraser overlay follows the pointer, and
        // false is returned so other handlers still see the move.
        if (!_eraserDragging)
        {
            RequestInvalidate();
            return false;
        }

        // The button can be released without this element getting the up event, for example when
        // capture is lost. In that case the drag ends here instead of erasing on a released
        // button.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            ResetEraserState(releaseCapture: true, clearCursor: false);
            e.Handled = true;
            return true;
        }

        var world = ScreenToWorld(screen);
        EraseStrokesAtWorld(world);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Erases once more at the release point before ending the drag, so the last stretch of motion
    /// is covered.
    /// </summary>
    private bool TryCommitEraserStroke(MouseButtonEventArgs e)
    {
        if (!_eraserDragging || e.ChangedButton != MouseButton.Left)
            return false;

        var world = ScreenToWorld(e.GetPosition(this));
        EraseStrokesAtWorld(world);
        ResetEraserState(releaseCapture: true, clearCursor: false);
        e.Handled = true;
        return true;
    }

    private void CancelEraserStroke()
    {
        if (!_eraserDragging)
            return;
        ResetEraserState(releaseCapture: true, clearCursor: false);
    }

    /// <summary>
    /// Removes every matching stroke under the eraser, not just the topmost one. Returns true only
    /// if something was removed.
    /// </summary>
    private bool EraseStrokesAtWorld(Point world)
    {
        var vm = ViewModel;
        if (vm is null)
            return false;

        double eraserRadiusWorld = EraserRadiusWorld();
        // Locked strokes are filtered out before the hit test. ToList materializes the victims
        // before any Remove, so the board collection is not changed while the query is still
        // reading it.
        var victims = vm.Board.Items
            .Where(item => item.Kind == ImageItemViewModel.BoardObjectKind.Stroke
                && !vm.Board.IsOutlinerEffectivelyLocked(item))
            .OrderByDescending(item => item.Z)
            .Where(item => HitTestStrokeForEraser(item, world, eraserRadiusWorld))
            .ToList();

        if (victims.Count == 0)
            return false;

        // Selection refresh, dirty marking and redraw run once per erase call rather than once per
        // removed stroke.
        foreach (var victim in victims)
            vm.Board.Remove(victim, false);

        vm.Board.UpdateSelection();
        vm.Board.MarkDirtyAndEdited();
        vm.PreferSelectionDetails();
        RequestInvalidate();
        return true;
    }

    /// <summary>
    /// Tests the probe point against the stroke's local polyline points, mapped into world space as
    /// origin plus local point times Scale.
    /// </summary>
    private bool HitTestStrokeForEraser(ImageItemViewModel stroke, Point hitWorld, double eraserRadiusWorld)
    {
        var localPaths = stroke.EnumerateStrokeLocalPaths().ToList();
        if (localPaths.Count == 0)
            return false;

        double scale = Math.Max(0.0001, stroke.Scale);
        // The hit distance combines the stroke's half width with most of the eraser radius, and is
        // never less than the eraser radius. Example: width 10 at scale 1 gives a stroke radius of
        // 5; with an eraser radius of 6 that is max(6, 5 + 3.9) = 8.9.
        double strokeRadius = Math.Max(0.1, stroke.StrokeWidthPx * scale * 0.5);
        double maxDistance = Math.Max(eraserRadiusWorld, strokeRadius + eraserRadiusWorld * 0.65);
        double maxDistanceSq = maxDistance * maxDistance;

        // A cheap rejection step: if the point lies outside the rotated bounding box grown by the
        // hit distance, no segment can be close enough.
        var expandedBounds = stroke.RotatedWorldAabb;
        expandedBounds.Inflate(maxDistance, maxDistance);
        if (!expandedBounds.Contains(hitWorld))
            return false;

        var probe = hitWorld;
        // Instead of rotating every path point, the probe is rotated back by the stroke's rotation
        // about its WorldBounds centre, then passed through ReflectContentPoint so it is in the
        // same frame as the unrotated path points.
        if (Math.Abs(stroke.Rotation) > 0.0001)
        {
            var bounds = stroke.WorldBounds;
            var pivot = new Point(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
            probe = RotateAround(hitWorld, pivot, -stroke.Rotation);
        }
        probe = stroke.ReflectContentPoint(probe);

        double originX = stroke.X;
        double originY = stroke.Y;

        foreach (var path in localPaths)
        {
            if (path.Count == 0)
                continue;

            // A single-point path is a dot, so it is tested by distance to that point; there is no
            // segment to measure.
            if (path.Count == 1)
            {
                var point = new Point(originX + path[0].X * scale, originY + path[0].Y * scale);
                if (DistanceSquared(probe, point) <= maxDistanceSq)
                    return true;
                continue;
            }

            var prev = new Point(originX + path[0].X * scale, originY + path[0].Y * scale);
            // Each consecutive pair of points forms a segment. The first segment within range ends
            // the search.
            for (int i = 1; i < path.Count; i++)
            {
                var next = new Point(originX + path[i].X * scale, originY + path[i].Y * scale);
                if (DistancePointToSegmentSquared(probe, prev, next) <= maxDistanceSq)
                    return true;
                prev = next;
            }
        }

        return false;
    }

    /// <summary>
    /// Draws nothing while another drag mode is active, so the circle does not hide the gesture in
    /// progress.
    /// </summary>
    private void DrawEraserOverlay(DrawingContext dc, MainViewModel vm, ViewportState view)
    {
        if (!vm.EraserToolEnabled || !_hasMousePos || _panning || _draggingItem || _boxSelecting
            || _draggingGroupPolyPoint || _draggingLink || _transformDragging)
        {
            return;
        }

        double radiusWorld = EraserRadiusWorld(view);
        var accent = GetThemeColor("Brush.Accent", Color.FromRgb(0x33, 0xAA, 0xFF));
        // The fill is a little more opaque while erasing than while hovering, so the user can see
        // the drag is active.
        var fill = CreateFrozenBrush(Color.FromArgb(_eraserDragging ? (byte)0x35 : (byte)0x22, accent.R, accent.G, accent.B));
        var outline = new Pen(
            CreateFrozenBrush(Color.FromArgb(0xCC, accent.R, accent.G, accent.B)),
            1.25 / Math.Max(0.001, view.WorldToScreenScale))
        {
            DashStyle = DashStyles.Dash,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        outline.Freeze();

        dc.DrawEllipse(fill, outline, _lastMouseWorld, radiusWorld, radiusWorld);
    }

    /// <summary>
    /// Returns the axis-aligned box around the rectangle's four corners after rotating them by
    /// angleDegrees about the pivot. A 10 by 10 square centred on the pivot and turned 45° comes
    /// out about 14.14 wide. Empty rectangles and near-zero angles are returned unchanged.
    /// </summary>
    private static Rect RotateBoundsAroundPivot(Rect rect, double angleDegrees, Point pivot)
    {
        if (rect.IsEmpty || Math.Abs(angleDegrees) <= 0.0001)
            return rect;

        double radians = angleDegrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);

        Point[] points =
        {
            new(rect.Left, rect.Top),
            new(rect.Right, rect.Top),
            new(rect.Right, rect.Bottom),
            new(rect.Left, rect.Bottom)
        };

        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;

        foreach (var p in points)
        {
            double dx = p.X - pivot.X;
            double dy = p.Y - pivot.Y;
            double rx = pivot.X + (dx * cos - dy * sin);
            double ry = pivot.Y + (dx * sin + dy * cos);
            minX = Math.Min(minX, rx);
            minY = Math.Min(minY, ry);
            maxX = Math.Max(maxX, rx);
            maxY = Math.Max(maxY, ry);
        }

        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    /// <summary>
    /// Grows the bounds outward to whole units so the bitmap never clips a partial pixel. Left 0.3
    /// and right 2.3 become 0 and 3.
    /// </summary>
    private static Rect SnapRasterBoundsToWholePixels(Rect bounds)
    {
        if (bounds.IsEmpty)
            return bounds;

        double minX = Math.Floor(bounds.Left);
        double minY = Math.Floor(bounds.Top);
        double maxX = Math.Ceiling(bounds.Right);
        double maxY = Math.Ceiling(bounds.Bottom);
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    /// <summary>
    /// Works out the area an item actually paints, including image title cards and stroke
    /// thickness, rather than only its logical bounds. Frames and groups use the bounds computed
    /// from their children, with frameBoundsCache memoizing them across calls.
    /// </summary>
    private Rect GetRasterizeVisualBounds(ImageItemViewModel item,
        Dictionary<System.Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<System.Guid, Rect> frameBoundsCache)
    {
        Rect baseBounds = item.Kind == ImageItemViewModel.BoardObjectKind.Frame || item.Kind == ImageItemViewModel.BoardObjectKind.Group
            ? GetFrameBounds(item, childrenByParent, frameBoundsCache)
            : item.WorldBounds;

        // Images include the title area only when the image is present, supported and has its
        // title shown. Videos use the card bounds only when they are playable; every other case
        // falls back to the base bounds.
        Rect result = item.Kind switch
        {
            ImageItemViewModel.BoardObjectKind.Stroke => GetStrokeVisualBounds(item),
            ImageItemViewModel.BoardObjectKind.Image
                => GetImageCardPaintBounds(
                    item,
                    !item.IsMissing && !item.IsUnsupported && item.ImageTitleVisible,
                    ViewModel?.ImageFramesEnabled ?? false),
            ImageItemViewModel.BoardObjectKind.Video when !item.IsMissing && !item.IsUnsupported
                => GetImageCardBounds(baseBounds),
            _ => baseBounds
        };

        // Frame and group bounds come from their children's bounds and are returned without
        // applying their own rotation.
        if (item.Kind == ImageItemViewModel.BoardObjectKind.Frame || item.Kind == ImageItemViewModel.BoardObjectKind.Group)
            return result;

        if (Math.Abs(item.Rotation) <= 0.0001)
            return result;

        // For the kinds that reach this point, baseBounds equals WorldBounds, so the pivot is the
        // centre of WorldBounds either way.
        Rect pivotSource = item.Kind == ImageItemViewModel.BoardObjectKind.Image
            || item.Kind == ImageItemViewModel.BoardObjectKind.Video
            || item.Kind == ImageItemViewModel.BoardObjectKind.Model
                ? baseBounds
                : item.WorldBounds;
        var pivot = new Point(pivotSource.X + pivotSource.Width * 0.5, pivotSource.Y + pivotSource.Height * 0.5);
        return RotateBoundsAroundPivot(result, item.Rotation, pivot);
    }

    /// <summary>
    /// Renders the given items to a 96 DPI bitmap at one pixel per world unit and reports the world
    /// rectangle it covers. Returns false when there is no view model, no usable items or no
    /// paintable area.
    /// </summary>
    public bool TryRasterizeItems(IReadOnlyList<ImageItemViewModel> items, out BitmapSource? bitmap, out Rect worldBounds)
    {
        bitmap = null;
        worldBounds = Rect.Empty;

        var vm = ViewModel;
        if (vm is null || items is null || items.Count == 0)
            return false;

        // Duplicate ids are collapsed to their first occurrence so no item is painted twice.
        // Sorting by Z keeps the stacking order the same as on screen.
        var orderedItems = items
            .Where(item => item != null && IsCanvasItem(item))
            .GroupBy(item => item.Id)
            .Select(group => group.First())
            .OrderBy(item => item.Z)
            .ToList();
        if (orderedItems.Count == 0)
            return false;

        var display = GetCanvasItems(vm.Board);
        var childrenByParent = BuildChildrenByParent(display);
        var frameBoundsCache = new Dictionary<System.Guid, Rect>();
        Rect? rawBounds = null;
        foreach (var item in orderedItems)
        {
            var localBounds = GetRasterizeVisualBounds(item, childrenByParent, frameBoundsCache);
            if (localBounds.IsEmpty || localBounds.Width <= 0 || localBounds.Height <= 0)
                continue;

            rawBounds = rawBounds.HasValue ? Rect.Union(rawBounds.Value, localBounds) : localBounds;
        }

        if (!rawBounds.HasValue)
            return false;

        // Adds padding so antialiased edges are not cut off. It is 8 screen pixels converted to
        // world units, but never less than 2: scale 1 gives 8, scale 8 gives 2.
        double pad = Math.Max(2, 8.0 / Math.Max(SmoothZoomSnapLogScale, WorldScale));
        var localBoundsResolved = rawBounds.Value;
        localBoundsResolved.Inflate(pad, pad);
        localBoundsResolved = SnapRasterBoundsToWholePixels(localBoundsResolved);
        if (localBoundsResolved.IsEmpty || localBoundsResolved.Width <= 0 || localBoundsResolved.Height <= 0)
            return false;

        // Scale 1 makes DrawItem choose world-sized detail rather than the live zoom level.
        var vs = new ViewportState(localBoundsResolved, 1);
        var dv = new DrawingVisual();
        bool prevSuppress = _suppressSelectionRendering;
        // Selection adornments are hidden while drawing, and the previous value is restored in
        // finally so the on-screen canvas is left as it was even if DrawItem throws.
        _suppressSelectionRendering = true;
        try
        {
            using (var dc = dv.RenderOpen())
            {
                // Shifts the world so the top-left of the bounds lands at bitmap pixel (0, 0).
                dc.PushTransform(new TranslateTransform(-localBoundsResolved.X, -localBoundsResolved.Y));
                foreach (var item in orderedItems)
                    DrawItem(dc, vm, item, vs, childrenByParent, frameBoundsCache);
                dc.Pop();
            }
        }
        finally
        {
            _suppressSelectionRendering = prevSuppress;
        }

        var rtb = new RenderTargetBitmap(
            (int)Math.Max(1, Math.Round(localBoundsResolved.Width)),
            (int)Math.Max(1, Math.Round(localBoundsResolved.Height)),
            96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);

        bitmap = rtb;
        worldBounds = localBoundsResolved;
        return true;
    }

    /// <summary>
    /// Captures exactly what the control currently shows, at its actual size, using the live
    /// world-to-screen matrix. The theme background is painted first so the result is not
    /// transparent.
    /// </summary>
    public void ExportViewportPng(string filePath)
    {
        var vm = ViewModel;
        if (vm is null) return;
        int w = (int)Math.Max(1, ActualWidth);
        int h = (int)Math.Max(1, ActualHeight);
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(GetThemeBrush("Brush.BoardBg", GetThemeBrush("Brush.WindowBg", _fallbackBoardBg)), null, new Rect(0,0,w,h));
            dc.PushTransform(new MatrixTransform(_worldToScreen));
            var view = new ViewportState(GetVisibleWorldRect(), WorldScale);
            var items = GetCanvasItems(vm.Board);
            var childrenByParent = BuildChildrenByParent(items);
            var frameBoundsCache = new Dictionary<System.Guid,Rect>();
            // Links are drawn before items, so items cover them as they do on the canvas.
            DrawLinks(dc, vm, view.WorldToScreenScale);
            foreach (var item in items.OrderBy(i => i.Z))
                DrawItem(dc, vm, item, view, childrenByParent, frameBoundsCache);
            dc.Pop();
        }
        rtb.Render(dv);
        SaveBitmapByExtension(rtb, filePath);
    }

    /// <summary>
    /// Exports the entire board, scaled down if needed so neither side exceeds maxDim pixels. A
    /// board with no items and no links writes no file.
    /// </summary>
    public void ExportBoardPng(string filePath, int maxDim = 16384)
    {
        var vm = ViewModel;
        if (vm is null) return;
        var items = GetCanvasItems(vm.Board);
        if (items.Count == 0 && vm.Board.Links.Count == 0) return;
        var childrenByParent = BuildChildrenByParent(items);
        var frameBoundsCache = new Dictionary<System.Guid,Rect>();
        Rect? raw = null;
        foreach (var item in items)
        {
            var ib = GetRasterizeVisualBounds(item, childrenByParent, frameBoundsCache);
            if (ib.IsEmpty || ib.Width <= 0 || ib.Height <= 0) continue;
            raw = raw.HasValue ? Rect.Union(raw.Value, ib) : ib;
        }

        double scale = 1;
        Rect bounds = Rect.Empty;
        // Link bounds depend on the render scale, and the scale depends on the bounds, so the two
        // are iterated up to 6 times until the scale stops changing. Example: bounds of 32768 by
        // 8000 with maxDim 16384 give scale 0.5 and a 16384 by 4000 image.
        for (int iter = 0; iter < 6; iter++)
        {
            Rect? candidate = raw;
            var linksBounds = GetBoardLinkWorldBounds(vm.Board, scale, false);
            if (linksBounds.HasValue)
                candidate = candidate.HasValue ? Rect.Union(candidate.Value, linksBounds.Value) : linksBounds.Value;

            if (!candidate.HasValue) return;
            bounds = candidate.Value;
            // The 50-unit margin is added in world units before scaling, so on scaled-down boards
            // it shrinks in pixels.
            bounds.Inflate(50, 50);
            double next = bounds.Width > maxDim || bounds.Height > maxDim
                ? Math.Min(maxDim / bounds.Width, maxDim / bounds.Height)
                : 1.0;
            if (Math.Abs(next - scale) < 1e-6) break;
            scale = next;
        }

        int pxW = (int)Math.Max(1, System.Math.Ceiling(bounds.Width * scale));
        int pxH = (int)Math.Max(1, System.Math.Ceiling(bounds.Height * scale));
        // Maps world coordinates to bitmap pixels: scale first, then translate so bounds.X and
        // bounds.Y land at zero.
        var m = new Matrix(scale, 0, 0, scale, -bounds.X * scale, -bounds.Y * scale);
        var rtb = new RenderTargetBitmap(pxW, pxH, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(GetThemeBrush("Brush.BoardBg", GetThemeBrush("Brush.WindowBg", _fallbackBoardBg)), null, new Rect(0,0,pxW,pxH));
            dc.PushTransform(new MatrixTransform(m));
            var view = new ViewportState(bounds, scale);
            DrawLinks(dc, vm, scale);
            foreach (var item in items.OrderBy(i => i.Z)) DrawItem(dc, vm, item, view, childrenByParent, frameBoundsCache);
            dc.Pop();
        }
        rtb.Render(dv);
        SaveBitmapByExtension(rtb, filePath);
    }

    /// <summary>
    /// The extension is lower-cased and treated as .png when missing. Unrecognized extensions are
    /// written as PNG data under the name as given.
    /// </summary>
    private static void SaveBitmapByExtension(BitmapSource bmp, string filePath)
    {
        string ext = Path.GetExtension(filePath);
        ext = string.IsNullOrWhiteSpace(ext) ? ".png" : ext.ToLowerInvariant();

        if (ext == ".webp")
        {
            SaveBitmapAsWebp(bmp, filePath);
            return;
        }

        BitmapEncoder encoder = ext switch
        {
            ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = 92 },
            ".bmp" => new BmpBitmapEncoder(),
            ".gif" => new GifBitmapEncoder(),
            ".tif" or ".tiff" => new TiffBitmapEncoder(),
            _ => new PngBitmapEncoder()
        };
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(filePath);
        encoder.Save(fs);
    }

    /// <summary>
    /// The WebP data goes to a temporary file in the target folder, which is then moved over the
    /// target. The target is replaced only by a finished file.
    /// </summary>
    private static void SaveBitmapAsWebp(BitmapSource bmp, string filePath)
    {
        string? temp = null;
        try
        {
            string fullPath = Path.GetFullPath(filePath);
            string folder = Path.GetDirectoryName(fullPath)
                ?? throw new IOException("The WebP export directory could not be resolved.");
            // The dot-prefixed name with a GUID, opened with CreateNew, cannot collide with or
            // overwrite an existing file.
            temp = Path.Combine(folder, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
            using (var stream = File.Open(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                BoundedNativeImageCodec.EncodeWebp(bmp, stream, 90f);
                stream.Flush(true);
            }

            // Clearing temp after the move tells the finally block that nothing is left to delete.
            File.Move(temp, fullPath, overwrite: true);
            temp = null;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Export", "WebP export failed, falling back to PNG: " + ex.Message, ex);
            string fallback = Path.ChangeExtension(filePath, ".png");
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(fallback);
            enc.Save(fs);
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(temp))
            {
                // Cleanup errors are swallowed so they do not replace the original result or
                // exception.
                try { File.Delete(temp); } catch { }
            }
        }
    }

    /// <summary>
    /// Finds the group segment under the world point and stores it in the hover fields. A repaint
    /// is triggered only when the segment becomes valid or moves to a different group or address.
    /// </summary>
    private void UpdateHoverGroupSegmentation(
        IReadOnlyList<ImageItemViewModel> items,
        Point world,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache)
    {
        ImageItemViewModel? best = null;
        int bestDepth = int.MinValue;
        int bestZ = int.MinValue;

        var groups = new Dictionary<Guid, ImageItemViewModel>();
        foreach (var item in items)
        {
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Group)
                groups[item.Id] = item;
        }

        var depths = new Dictionary<Guid, int>();
        foreach (var group in groups.Values)
        {
            var bounds = GetFrameBounds(group, childrenByParent, frameBoundsCache);
            // A point must pass both the rectangle test and the resolver's shape test to count as
            // inside a group.
            if (!bounds.Contains(world) || !GroupSegmentationResolver.ContainsPoint(group, bounds, world))
                continue;

            // Nesting depth wins over Z, so a deeper group is chosen even if it sits lower. Z only
            // breaks ties at equal depth. The depths dictionary memoizes GetGroupDepth across
            // groups.
            int depth = GetGroupDepth(group, groups, depths);
            int z = group.Z;
            if (depth > bestDepth || (depth == bestDepth && z > bestZ))
            {
                bestDepth = depth;
                bestZ = z;
                best = group;
            }
        }

        // When the chosen group has segmentation disabled, hover is cleared rather than falling
        // back to an outer group.
        if (best is null || best.GroupSegmentation is not { Enabled: true })
        {
            _hoverSegmentValid = false;
            _hoverSegmentGroup = null;
            return;
        }

        var groupBounds = GetFrameBounds(best, childrenByParent, frameBoundsCache);
        if (GroupSegmentationResolver.TryResolve(best, groupBounds, world, out var addr))
        {
            bool changed = !_hoverSegmentValid || !ReferenceEquals(_hoverSegmentGroup, best) || !addr.Equals(_hoverSegmentAddress);
            _hoverSegmentValid = true;
            _hoverSegmentGroup = best;
            _hoverSegmentAddress = addr;
            if (changed)
                InvalidateVisual();
        }
        else
        {
            _hoverSegmentValid = false;
            _hoverSegmentGroup = null;
        }
    }
}
