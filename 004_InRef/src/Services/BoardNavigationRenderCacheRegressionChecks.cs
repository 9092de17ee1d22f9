/*
 * Runs a set of rendering-cache checks against a BoardCanvas bound to a fresh MainViewModel, and
 * throws InvalidOperationException at the first failed expectation. Run lays out a 640x480 canvas
 * and then calls each Verify method in order. They share that canvas and view model and reach its
 * private members by reflection through the Call and Field helpers. Most checks render a
 * DrawingVisual into a RenderTargetBitmap and compare the raw Pbgra32 bytes of a cached path with
 * those of a direct path. Private build counters then show whether a retained drawing was reused
 * or rebuilt. Each check that changes shared canvas or view-model state restores it in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using InRef.Controls;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Services;

internal static class BoardNavigationRenderCacheRegressionChecks {
    /// <summary>
    /// Instance plus non-public flags, used by every reflective lookup below so that private canvas
    /// members can be found by name.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    internal static void Run() {
        // The using declaration disposes the view model when Run returns, which is after the
        // finally block below has detached it from the canvas.
        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        var canvas = new BoardCanvas { ViewModel = vm, Width = 640, Height = 480 };
        // Measure and Arrange give the canvas a real 640x480 layout before any check asks it for
        // visible bounds or scale.
        canvas.Measure(new Size(640, 480));
        canvas.Arrange(new Rect(0, 0, 640, 480));
        try {
            VerifyAuthoredContent(canvas);
            VerifyTitleRetention(canvas);
            VerifyImageBodyRetention(canvas, vm);
            VerifySelectionBracketRetention();
            VerifySceneCoverageAndPrimeSlices(canvas, vm);
        } finally {
            // Stops any pan prime build or timer that a failed check may have left running, then
            // unbinds the view model so the canvas holds no reference to it.
            Call(canvas, "CancelPendingPanRenderCachePrime");
            canvas.ViewModel = null;
        }
    }

    /// <summary>
    /// For the Text, Note, Shape and FlowBox kinds, checks three things. Selection and camera
    /// changes must leave the retained authored drawing untouched. A content edit must rebuild it
    /// exactly once. A later redraw must reuse the edited build.
    /// </summary>
    private static void VerifyAuthoredContent(BoardCanvas canvas) {
        var bounds = new Rect(30, 40, 180, 110);
        // Reads the canvas's private authored-content build counter; the checks compare it before
        // and after each step.
        int Builds() => (int)Field(canvas, "_authoredContentBuildCount");
        foreach (var kind in new[] {
            ImageItemViewModel.BoardObjectKind.Text,
            ImageItemViewModel.BoardObjectKind.Note,
            ImageItemViewModel.BoardObjectKind.Shape,
            ImageItemViewModel.BoardObjectKind.FlowBox
        }) {
            var item = Item(kind, 30, 40);
            // Draws the item's world-space content with no camera transform pushed. Pixels may
            // therefore differ only when content changes. Require fails if
            // TryDrawRetainedAuthoredContent returns false for the kind.
            byte[] Draw() {
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen()) {
                    Require((bool)Call(canvas, "TryDrawRetainedAuthoredContent", context, item, bounds), "Authored type was not admitted.");
                }
                var bitmap = new RenderTargetBitmap(256, 192, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                // 256x192 pixels at 4 bytes each is 196,608 bytes, read with a stride of 1,024
                // bytes per row. The bounds end at (210,150), so they fit inside the bitmap.
                var pixels = new byte[256 * 192 * 4];
                bitmap.CopyPixels(pixels, 256 * 4, 0);
                return pixels;
            }
            // The label text is set on both TextContent and Name, so every kind starts with the
            // same visible label.
            item.TextContent = "First label"; item.Name = "First label"; item.TextColorArgb = 0xFF112233u;
            var first = Draw();
            int builds = Builds();
            item.IsSelected = true;
            Call(canvas, "SetWorldToScreen", new Matrix(1.25, 0, 0, 1.25, 90, 80));
            // A selection flag and a new 1.25 zoom with a (90,80) offset count only as navigation.
            // The bytes must match the first draw and the build counter must not move.
            Require(first.AsSpan().SequenceEqual(Draw()) && Builds() == builds, $"{kind} rebuilt or changed its world content during camera-only navigation.");
            // Notes are edited through Name and all other kinds through TextContent, so each kind
            // has its displayed label changed.
            if (kind == ImageItemViewModel.BoardObjectKind.Note) item.Name = "Changed label"; else item.TextContent = "Changed label";
            var changed = Draw();
            // Exactly one rebuild is expected, and the pixels must differ from the first draw to
            // show the new label was used.
            Require(Builds() == builds + 1 && !first.AsSpan().SequenceEqual(changed), $"{kind} retained stale text after editing.");
            Draw();
            Require(Builds() == builds + 1, $"{kind} did not retain the edited layout.");
        }
    }

    /// <summary>
    /// Requests title text for 5,000 image items with identical arguments, then checks two things:
    /// the first item's cached title object survives that pass, and a rename yields a new object.
    /// </summary>
    private static void VerifyTitleRetention(BoardCanvas canvas) {
        var items = new System.Collections.Generic.List<ImageItemViewModel>();
        object? first = null;
        for (int i = 0; i < 5000; i++) {
            var item = Item(ImageItemViewModel.BoardObjectKind.Image, i, 0);
            items.Add(item);
            var retained = Call(canvas, "GetMediaTitleText", item, "Authored title", 12.0, 180.0, 24.0, Brushes.White, null, 1.0);
            // Only the result for items[0] is kept, for later comparison.
            first ??= retained;
        }
        var warm = Call(canvas, "GetMediaTitleText", items[0], "Authored title", 12.0, 180.0, 24.0, Brushes.White, null, 1.0);
        // Both operands are typed object, so == compares references here. The warm lookup must
        // return the very same instance, not just an equal layout.
        Require(first == warm, "A dense title traversal flushed a previously warm item layout.");
        var edited = Call(canvas, "GetMediaTitleText", items[0], "Renamed title", 12.0, 180.0, 24.0, Brushes.White, null, 1.0);
        Require(!ReferenceEquals(warm, edited), "Renaming an image retained stale title text.");
        // Keeps every item reachable until this point, so the first entry cannot be lost only
        // because its items became unreachable during the loop.
        GC.KeepAlive(items);
    }

    private static void VerifyImageBodyRetention(BoardCanvas canvas, MainViewModel vm) {
        // Builds a frozen opaque 128x80 Bgra32 bitmap. Blue ramps 0 to 127 across each row (pixel
        // % 128 is the column), green is fixed at 120, and red comes from the argument. Bitmaps
        // with different red values therefore render differently.
        BitmapSource Bitmap(byte red) {
            var data = new byte[128 * 80 * 4];
            for (int pixel = 0; pixel < 128 * 80; pixel++) {
                data[pixel * 4] = (byte)(pixel % 128);
                data[pixel * 4 + 1] = 120;
                data[pixel * 4 + 2] = red;
                data[pixel * 4 + 3] = 255;
            }
            var bitmap = BitmapSource.Create(128, 80, 96, 96, PixelFormats.Bgra32, null, data, 128 * 4);
            bitmap.Freeze();
            return bitmap;
        }
        // A unique temp path identifies the item and its cache key. Nothing is written to it; the
        // preview bitmap comes from the cache seeded below.
        var path = Path.Combine(Path.GetTempPath(), "InRef-cache-" + Guid.NewGuid().ToString("N") + ".png");
        var item = new ImageItemViewModel(path, default, 128, 80) { X = 40, Y = 60, Name = "Retained image", ImageTitleVisible = true };
        var key = new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Preview, path, 128, 0, 0);
        // Seeds the streamer cache with a red-180 preview under the item's key before the item
        // joins the board.
        vm.Streamer.Cache.Add(key, Bitmap(180));
        vm.Board.Add(item, markDirty: false, autoAssignName: true);
        // The two view-model display settings are saved here and restored in the finally block.
        bool rounded = vm.ImageRoundedCorners, frames = vm.ImageFramesEnabled;
        const BindingFlags imageDrawingField = BindingFlags.Instance | BindingFlags.NonPublic;
        var previousCache = typeof(BoardCanvas).GetField("_imageItemDrawingCache", imageDrawingField)!.GetValue(canvas);
        // A cache limited to 2 entries and 1,000,000 bytes replaces the canvas's own cache.
        // Eviction can then be forced with only a few items, and the original is put back
        // afterwards.
        var cache = new ImageItemDrawingCache(maximumEntries: 2, maximumBytes: 1_000_000);
        typeof(BoardCanvas).GetField("_imageItemDrawingCache", imageDrawingField)!.SetValue(canvas, cache);
        var children = new Dictionary<Guid, List<ImageItemViewModel>>();
        var bounds = new Dictionary<Guid, Rect>();
        var view = new ViewportState(new Rect(0, 0, 640, 480), 1);
        int Builds() => (int)Field(canvas, "_imageItemDrawingBuildCount");
        // Draws the item either through DrawItem, which may use the retained drawing, or through
        // DrawItemCore. The view scale is pushed so both paths render at screen size into 320x240.
        byte[] Draw(bool exact) {
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen()) {
                context.PushTransform(new ScaleTransform(view.WorldToScreenScale, view.WorldToScreenScale));
                Call(canvas, exact ? "DrawItemCore" : "DrawItem", context, vm, item, view, children, bounds);
                context.Pop();
            }
            var bitmap = new RenderTargetBitmap(320, 240, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var pixels = new byte[320 * 240 * 4];
            bitmap.CopyPixels(pixels, 320 * 4, 0);
            return pixels;
        }
        // Fails when cached and direct rendering of the same state differ by any byte.
        void Exact(string scenario) {
            Require(Draw(false).AsSpan().SequenceEqual(Draw(true)), "Cached image differs from exact rendering: " + scenario);
        }
        try {
            vm.ImageRoundedCorners = false;
            Call(canvas, "SetWorldToScreen", Matrix.Identity);
            Exact("initial body");
            int builds = Builds();
            vm.Board.ReplaceSelectionWithSingleItem(item);
            Exact("selection overlay");
            Require(Builds() == builds, "Selection discarded the retained image body.");
            // The viewport moves to (20,20) at 0.88 scale, and the matching camera matrix is set.
            // Both are camera-only, so the body must not be rebuilt.
            view = new ViewportState(new Rect(20, 20, 640, 480), 0.88);
            Call(canvas, "SetWorldToScreen", new Matrix(0.88, 0, 0, 0.88, 0, 0));
            Exact("camera zoom and newly visible edge");
            Require(Builds() == builds, "Camera movement rebuilt an unchanged image body.");
            // Publishing a red-40 bitmap under the same key must count as new content and trigger
            // exactly one rebuild.
            vm.Streamer.Cache.Add(key, Bitmap(40));
            Exact("newly published bitmap");
            Require(Builds() == builds + 1, "A newly available image bitmap did not replace its retained drawing.");
            var warmBytes = Draw(false);
            // The entry, context and drawing just built for the real item are reused below as
            // sample data for direct Store calls.
            var oldEntry = cache.GetOrCreate(item);
            var oldContext = oldEntry.Context;
            var oldDrawing = oldEntry.Drawing!;
            // Verify least-recently-used eviction and byte budgeting directly.
            var items = Enumerable.Range(0, 2).Select(_ => Item(ImageItemViewModel.BoardObjectKind.Image, 0, 0)).ToArray();
            // With a 2-entry limit: oldEntry is already held, and storing bitmapEntry fills the
            // cache. TryGet on oldEntry must hit, and the check expects it to become the more
            // recent one. Storing otherEntry then has to evict bitmapEntry.
            var bitmapEntry = cache.GetOrCreate(items[0]);
            var otherEntry = cache.GetOrCreate(items[1]);
            var context = oldContext with { Bitmap = Bitmap(90) };
            cache.Store(bitmapEntry, context, oldDrawing);
            Require(cache.TryGet(oldEntry, oldContext, out _), "A warm image unexpectedly missed before eviction.");
            context = oldContext with { Bitmap = Bitmap(110) };
            cache.Store(otherEntry, context, oldDrawing);
            // Eviction must clear both the drawing and the context's bitmap reference, so the
            // entry pins no bitmap.
            Require(bitmapEntry.Drawing is null && bitmapEntry.Context.Bitmap is null && oldEntry.Drawing is not null,
                "Image retention did not evict the least recently used drawing and bitmap reference.");
            context = oldContext with { Bitmap = Bitmap(130) };
            // Storing bitmapEntry again now makes oldEntry the least recently used, so it is
            // evicted while the count stays at 2.
            cache.Store(bitmapEntry, context, oldDrawing);
            Require(oldEntry.Drawing is null && oldEntry.Context.Bitmap is null && cache.RetainedEntries == 2,
                "Evicting a visible image retained its drawing or bitmap outside the entry limit.");
            // The real item's entry was evicted, so this draw must rebuild it (the second extra
            // build) and still produce the same bytes as before eviction.
            Require(Draw(false).AsSpan().SequenceEqual(warmBytes) && Builds() == builds + 2,
                "Returning to an evicted image failed to rebuild its exact visible pixels.");
            Exact("rebuilt after drawing eviction");
            // Fits up to 10 entries but only 90,000 bytes. Storing a second entry with the same
            // context must evict the first to stay within the byte budget.
            var byteBudgetCache = new ImageItemDrawingCache(maximumEntries: 10, maximumBytes: 90_000);
            var byteEntries = Enumerable.Range(0, 2).Select(index => byteBudgetCache.GetOrCreate(items[index])).ToArray();
            byteBudgetCache.Store(byteEntries[0], oldContext, oldDrawing);
            byteBudgetCache.Store(byteEntries[1], oldContext, oldDrawing);
            Require(byteBudgetCache.RetainedBytes <= 90_000 && byteBudgetCache.RetainedEntries == 1 &&
                    byteEntries[0].Context.Bitmap is null && byteEntries[0].Drawing is null && byteEntries[1].Drawing is not null,
                "Image drawing retention exceeded its bitmap byte budget.");
            // A 10,000-byte budget smaller than one entry: the store must keep nothing at all
            // rather than hold one oversized image.
            var singleOversizedCache = new ImageItemDrawingCache(maximumEntries: 2048, maximumBytes: 10_000);
            var oversizedEntry = singleOversizedCache.GetOrCreate(item);
            singleOversizedCache.Store(oversizedEntry, oldContext, oldDrawing);
            Require(singleOversizedCache.RetainedBytes == 0 && singleOversizedCache.RetainedEntries == 0 &&
                    oversizedEntry.Context.Bitmap is null && oversizedEntry.Drawing is null,
                "An individually oversized image remained pinned by the drawing cache.");
            GC.KeepAlive(items);
            // From here each state change is checked only for cached-versus-direct equality:
            // frame, opacity, rotation, flip, crop, rounding, panning and title visibility.
            item.ImageFrameArgb = 0xFF22AABBu; item.ImageFrameThicknessPx = 5; item.Opacity = 0.65; item.Rotation = 17; item.FlipHorizontal = true;
            vm.ImageFramesEnabled = true;
            Exact("rotated, reflected, translucent card with title and custom frame");
            item.SetCropNormalized(0.1, 0.05, 0.75, 0.85);
            Exact("cropped image");
            vm.ImageRoundedCorners = true;
            Exact("rounded idle body");
            // Setting the private _panning flag makes both paths draw under the canvas's
            // navigation-time rounding behaviour.
            typeof(BoardCanvas).GetField("_panning", Private)!.SetValue(canvas, true);
            Exact("navigation rounding policy");
            item.ImageTitleVisible = false;
            Exact("hidden title");
            vm.Board.ClearSelection();
            Exact("cleared selection");
        } finally {
            // Restores panning, the display settings and the original drawing cache, and removes
            // the test item, so later checks see the board as before.
            typeof(BoardCanvas).GetField("_panning", Private)!.SetValue(canvas, false);
            vm.ImageRoundedCorners = rounded; vm.ImageFramesEnabled = frames;
            typeof(BoardCanvas).GetField("_imageItemDrawingCache", imageDrawingField)!.SetValue(canvas, previousCache);
            vm.Board.Remove(item, markDirty: false);
        }
    }
    /// <summary>
    /// Checks, for four scales and both solid and dashed pens, that SelectionBracketDrawingCache
    /// draws rotated translucent corner brackets with the same pixels as direct line drawing. It
    /// also checks that moving a bracket of the same size reuses its geometry.
    /// </summary>
    private static void VerifySelectionBracketRetention() {
        var cache = new SelectionBracketDrawingCache();
        foreach (double scale in new[] { 0.02, 0.88, 1, 2 }) {
            foreach (bool dashed in new[] { false, true }) {
                // Pen width and rectangle are divided by scale, so after the pushed scale
                // transform every case is 1.5 pixels thick at (30.25,40.5) and 80x50 on screen.
                var pen = new Pen(new SolidColorBrush(Color.FromArgb(180, 50, 170, 255)), 1.5 / scale);
                if (dashed) {
                    pen.DashStyle = DashStyles.Dash;
                }
                pen.Freeze();
                var rectangle = new Rect(30.25 / scale, 40.5 / scale, 80 / scale, 50 / scale);
                byte[] Bytes(bool cached) {
                    var visual = new DrawingVisual();
                    using (var context = visual.RenderOpen()) {
                        context.PushTransform(new ScaleTransform(scale, scale));
                        context.PushTransform(new RotateTransform(17, rectangle.X + rectangle.Width / 2, rectangle.Y + rectangle.Height / 2));
                        if (cached) {
                            cache.Draw(context, rectangle, pen, scale);
                        } else {
                            const double length = 12;
                            // Corner arms are 12 screen pixels unless 45% of the shorter side is
                            // smaller. At scale 1 that is min(12, 22.5) = 12; at scale 0.02 it is
                            // min(600, 1125) = 600 world units, still 12 on screen.
                            var cornerLength = Math.Min(length / scale, Math.Min(rectangle.Width, rectangle.Height) * .45);
                            // The margin moves each corner outward by one screen pixel. dx and dy
                            // point each pair of arms back along the rectangle's edges.
                            double penMargin = 1 / scale;
                            foreach (var (x, y, dx, dy) in new[] {
                                (rectangle.Left - penMargin, rectangle.Top - penMargin, 1, 1), (rectangle.Right + penMargin, rectangle.Top - penMargin, -1, 1),
                                (rectangle.Left - penMargin, rectangle.Bottom + penMargin, 1, -1), (rectangle.Right + penMargin, rectangle.Bottom + penMargin, -1, -1) }) {
                                var corner = new Point(x, y);
                                context.DrawLine(pen, corner, new Point(corner.X + dx * cornerLength, corner.Y));
                                context.DrawLine(pen, corner, new Point(corner.X, corner.Y + dy * cornerLength));
                            }
                        }
                        context.Pop(); context.Pop();
                    }
                    var image = new RenderTargetBitmap(192, 160, 96, 96, PixelFormats.Pbgra32);
                    image.Render(visual);
                    var pixels = new byte[192 * 160 * 4];
                    image.CopyPixels(pixels, 192 * 4, 0);
                    return pixels;
                }
                Require(Bytes(true).AsSpan().SequenceEqual(Bytes(false)),
                    "Shared selection brackets changed rotated/dashed/alpha pixels.");
                var retainedBuilds = cache.BuildCount;
                // Moves the rectangle by (22.25,14.5) screen pixels without resizing it. The
                // pixels must still match the direct path, and BuildCount must not rise.
                rectangle.Offset(22.25 / scale, 14.5 / scale);
                Require(Bytes(true).AsSpan().SequenceEqual(Bytes(false)) && cache.BuildCount == retainedBuilds,
                    "Moving equal-size brackets rebuilt their geometry or changed visible pixels.");
            }
        }
    }
    /// <summary>
    /// Adds 96 shapes in a 12-column grid 20 units apart; index 95 sits at (220,140). The check
    /// then tests whole-scene query reuse and the sliced, cancellable priming of the pan render
    /// cache.
    /// </summary>
    private static void VerifySceneCoverageAndPrimeSlices(BoardCanvas canvas, MainViewModel vm) {
        var items = Enumerable.Range(0, 96).Select(index => Item(ImageItemViewModel.BoardObjectKind.Shape, (index % 12) * 20, (index / 12) * 20)).ToList();
        foreach (var item in items) vm.Board.Add(item, false, true);
        try {
            Call(canvas, "SetWorldToScreen", Matrix.Identity);
            var largeBounds = new Rect(-200, -200, 1000, 1000);
            // Bounds from -200 to 800 cover every item. The query must return the canvas's
            // canonical _sceneAllItems list itself, holding all 96 items.
            var query = (IReadOnlyList<ImageItemViewModel>)Call(canvas, "QuerySceneItems", vm.Board, largeBounds, true)!;
            Require(ReferenceEquals(query, Field(canvas, "_sceneAllItems")) && query.Count == items.Count,
                    "Covered overview did not reuse canonical scene order.");
            // At x = 5000 the item lies beyond the 800 right edge. The query must recompute
            // coverage and leave it out rather than reuse the whole-scene list.
            items[0].X = 5000;
            Require(!((IReadOnlyList<ImageItemViewModel>)Call(canvas, "QuerySceneItems", vm.Board, largeBounds, true)!).Contains(items[0]),
                    "Expanding board geometry left a false whole-board coverage hit.");
            items[0].X = 0;
            var view = new ViewportState(canvas.GetVisibleWorldRect(), canvas.WorldScaleForTools);
            Call(canvas, "ClearPanRenderCache");
            Call(canvas, "BeginPanRenderCachePrime", vm, view);
            var build = Field(canvas, "_panCacheBuild")!;
            // One advance must stop after a batch of 1 to 32 items. It reports incomplete, and its
            // NextItem counter shows how far it got.
            bool complete = (bool)Call(canvas, "AdvancePanRenderCacheBuild", build)!;
            int consumed = (int)build.GetType().GetField("NextItem")!.GetValue(build)!;
            Require(!complete && consumed > 0 && consumed <= 32, "A prime slice consumed an entire dense scene instead of yielding after its bounded item batch.");
            Require(Field(canvas, "_panRenderDrawing") is null, "An incomplete prime scene became visible.");
            // Marking content dirty while a build is pending must make the next continue call drop
            // the build without publishing anything.
            Call(canvas, "MarkPanRenderContentDirty");
            Call(canvas, "ContinuePanRenderCacheBuild");
            Require(Field(canvas, "_panCacheBuild") is null && Field(canvas, "_panRenderDrawing") is null, "An obsolete prime scene survived a content revision.");
            Call(canvas, "BeginPanRenderCachePrime", vm, view);
            Call(canvas, "MarkPanRenderContentDirty");
            // A new request after a dirty mark must discard the old build and arm the prime timer
            // to start again.
            Call(canvas, "RequestPanRenderCachePrime", vm);
            Require(Field(canvas, "_panCacheBuild") is null && ((DispatcherTimer)Field(canvas, "_panRenderPrimeTimer")!).IsEnabled,
                "A replacement quiet request retained an obsolete build or lost its restart timer.");
            Call(canvas, "CancelPendingPanRenderCachePrime");
            Call(canvas, "BeginPanRenderCachePrime", vm, view);
            // Each continue call advances one slice. The 100-call cap ends the loop even if the
            // build never finishes; Require then reports the failure.
            int safety = 0;
            while (Field(canvas, "_panCacheBuild") is not null && safety++ < 100) Call(canvas, "ContinuePanRenderCacheBuild");
            Require(Field(canvas, "_panCacheBuild") is null && Field(canvas, "_panRenderDrawing") is not null, "A completed idle scene was not published.");
            // The published scene must be reusable for the same viewport it was primed for.
            Require((bool)Call(canvas, "CanReusePanRenderCache", vm, view, true)!, "The published idle scene lost its exact viewport coverage.");
        } finally {
            Call(canvas, "CancelPendingPanRenderCachePrime"); Call(canvas, "ClearPanRenderCache");
            foreach (var item in items) vm.Board.Remove(item, false);
        }
    }

    /// <summary>
    /// Creates a 180x110 item with an empty path at the given position and kind.
    /// </summary>
    private static ImageItemViewModel Item(ImageItemViewModel.BoardObjectKind kind, double x, double y) => new("", default, 180, 110) { Kind = kind, X = x, Y = y };
    private static object? Call(BoardCanvas canvas, string name, params object?[]? args)
        => typeof(BoardCanvas).GetMethod(name, Private)!.Invoke(canvas, args);
    private static object? Field(BoardCanvas canvas, string name) => typeof(BoardCanvas).GetField(name, Private)!.GetValue(canvas);
    /// <summary>
    /// Every failed check ends here, throwing with the message that describes the broken
    /// expectation.
    /// </summary>
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
}
