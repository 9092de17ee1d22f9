/*
 * Runs a smoke suite for the raster drawing tools when the command line carries a flag, then
 * writes JSON results, timings and PNG screenshots to a directory named after that flag.
 * TryRunFromArgs passes each check to a local Check wrapper, which records a pass or a failure and
 * rewrites progress.json after every check, so the results so far stay on disk even if a later
 * check hangs. The checks paint synthetic gradient documents from Fixture through stroke captures,
 * and Require turns a failed assertion into an exception that Check records. The last check drives
 * a real MainWindow through CheckShell, pumping the dispatcher before each screenshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Controls;
using InRef.Services;
using InRef.Services.Auth;
using InRef.Tools;
using InRef.Tools.Raster;
using InRef.ViewModels;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

public static class DrawingToolsSmokeHarness
{
    /// <summary>
    /// Returns false and leaves exitCode at 0 when the flag is absent. Otherwise it runs every
    /// check and returns true, with exitCode 1 if any check failed. The argument after the flag
    /// must be the output directory.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        int index = Array.IndexOf(args, "--drawing-tools-smoke");
        if (index < 0) return false;
        string directory = Path.GetFullPath(args[index + 1]);
        Directory.CreateDirectory(directory);
        // The using declaration keeps the returned object until the method returns, so it is
        // disposed only after the final JSON is written.
        using var preferences = UserPreferencesService.PreserveCurrentForDiagnostics();
        AuthServiceRegistry.ConfigureDevelopmentStubsForDiagnostics();
        var checks = new List<object>();
        var timings = new List<object>();
        int failures = 0;
        // Catches any exception, counts it as a failure and stores the full exception text as the
        // detail, then lets the remaining checks run.
        void Check(string name, Action action)
        {
            try { action(); checks.Add(new { name, passed = true, detail = "" }); }
            catch (Exception exception) { failures++; checks.Add(new { name, passed = false, detail = exception.ToString() }); }
            File.WriteAllText(Path.Combine(directory, "progress.json"), JsonSerializer.Serialize(new { checks, timings }));
        }

        // The second dab's source, (64,64), lies inside the area the first dab just painted. Pixel
        // (96,64) must therefore match the original (64,64) and not the freshly cloned output.
        Check("Clone overlap reads original pixels; undo and redo are exact", () =>
        {
            var document = Fixture(128);
            var layer = document.ActiveLayer;
            var original = layer.CopyPixels();
            var capture = document.BeginStrokeCapture(layer.Id);
            Require(document.TransferBrushDab(new Point(64, 64), new Point(32, 64), 24, 1, 1, true, capture), "Clone did not paint");
            Require(document.TransferBrushDab(new Point(96, 64), new Point(64, 64), 24, 1, 1, true, capture), "Overlapping clone did not paint");
            Require(Pixel(layer.Pixels, 128, 96, 64) == Pixel(original, 128, 64, 64), "Clone fed back its own output");
            var target = layer.CopyPixels();
            var patch = document.CompleteStrokeCapture(capture);
            // The bound is 128*128*4*2 = 131072 bytes, one full before copy plus one full after
            // copy of the layer.
            Require(patch.ByteCount <= 128 * 128 * 4 * 2, "Undo exceeded a full before/after layer");
            // Before must restore the pre-stroke pixels, and After must reproduce the target
            // snapshot taken before the capture was completed.
            document.ApplyStrokePatch(patch, RasterStrokePatchSide.Before, requestRender: true);
            Require(layer.Pixels.AsSpan().SequenceEqual(original), "Undo mismatch");
            document.ApplyStrokePatch(patch, RasterStrokePatchSide.After, requestRender: true);
            Require(layer.Pixels.AsSpan().SequenceEqual(target), "Redo mismatch");
        });

        Check("Smudge transfers colours and cancel restores every pixel", () =>
        {
            var document = Fixture(128);
            var layer = document.ActiveLayer;
            var original = layer.CopyPixels();
            var capture = document.BeginStrokeCapture(layer.Id);
            // Destination equals source, so a dab that does not move must report that nothing
            // changed.
            Require(!document.TransferBrushDab(new Point(50, 50), new Point(50, 50), 32, 1, 1, false, capture), "Stationary smudge changed pixels");
            Require(document.TransferBrushDab(new Point(60, 50), new Point(50, 50), 32, .5, 1, false, capture), "Smudge did not paint");
            // In the fixture the first byte of each pixel equals x, so left is 50 and right is 60,
            // and the painted byte must be 55 within 1.
            byte left = original[(50 * 128 + 50) * 4], right = original[(50 * 128 + 60) * 4];
            Require(Math.Abs(layer.Pixels[(50 * 128 + 60) * 4] - (left + right) * .5) <= 1, "Smudge colour interpolation is incorrect");
            document.CancelStrokeCapture(capture);
            Require(layer.Pixels.AsSpan().SequenceEqual(original), "Cancel mismatch");
        });

        // One capture is reused across four conditions, and each one must make the dab return
        // false.
        Check("Locked, hidden, changed-layer and closed captures reject edits", () =>
        {
            var document = Fixture(128);
            var layer = document.ActiveLayer;
            var capture = document.BeginStrokeCapture(layer.Id);

            bool paint()
            {
                return document.TransferBrushDab(new Point(60, 50), new Point(20, 50), 32, 1, 1, true, capture);
            }

            layer.IsLocked = true;
            Require(!paint(), "Locked layer changed");
            layer.IsLocked = false;
            layer.IsVisible = false;
            Require(!paint(), "Hidden layer changed");
            layer.IsVisible = true;
            document.AddLayer();
            Require(!paint(), "Another layer accepted the capture");
            // Restores the original layer as active, so the last rejection can only come from the
            // capture being closed.
            document.ActiveLayer = layer;
            document.CancelStrokeCapture(capture);
            Require(!paint(), "Closed capture painted");
        });

        Check("Source bounds and transparent alpha remain correct", () =>
        {
            var document = Fixture(128);
            var layer = document.ActiveLayer;
            // Zeroes all four bytes of pixel (20,20), making it a fully transparent pixel.
            Array.Clear(layer.Pixels, (20 * 128 + 20) * 4, 4);
            byte[] snapshot = layer.CopyPixels();
            var capture = document.BeginStrokeCapture(layer.Id);
            // A source far outside the image must paint nothing and leave every byte as it was.
            Require(!document.TransferBrushDab(new Point(60, 50), new Point(-100, -100), 16, 1, 1, true, capture), "Out-of-image source painted");
            Require(layer.Pixels.AsSpan().SequenceEqual(snapshot), "Source bounds modified pixels");
            // The 8 px dab centred on (60,50) samples (20,20), so the destination must become
            // exactly zero in all four bytes.
            document.TransferBrushDab(new Point(60, 50), new Point(20, 20), 8, 1, 1, true, capture);
            Require(Pixel(layer.Pixels, 128, 60, 50) == 0, "Clone did not copy transparent alpha");
        });

        Check("Laser memory is bounded and every mark expires", () =>
        {
            var trail = new LaserTrail();
            // Adds 100000 marks with times from 0 to 0.99999. The count must settle at 512, and
            // Expire(3) must then remove every mark.
            for (int i = 0; i < 100000; i++) trail.Add(new Point(i, 0), new Point(i, 1), i * .00001);
            Require(trail.Count == 512, "Laser exceeded its fixed capacity");
            trail.Expire(3);
            Require(trail.Count == 0, "Laser marks did not expire");
            trail.Clear();
        });

        // Runs four passes on a 4096 by 4096 layer, smudge and clone at diameters 64 and 512. The
        // small brush uses 240 dabs and the large one 24, stepped 2 px along row 1024. Clone
        // samples 256 px to the left and smudge 8 px.
        Check("4K transfer brush timing and bounded undo", () =>
        {
            var document = Fixture(4096);
            var layer = document.ActiveLayer;
            foreach (bool clone in new[] { false, true })
            foreach (int diameter in new[] { 64, 512 })
            {
                var capture = document.BeginStrokeCapture(layer.Id);
                var dabTimes = new double[diameter == 64 ? 240 : 24];
                for (int i = 0; i < dabTimes.Length; i++)
                {
                    var start = new Point(1024 + i * 2, 1024);
                    var watch = Stopwatch.StartNew();
                    document.TransferBrushDab(start, new Point(start.X - (clone ? 256 : 8), start.Y), diameter, .6, .7, clone, capture);
                    dabTimes[i] = watch.Elapsed.TotalMilliseconds;
                }
                var patch = document.CompleteStrokeCapture(capture);
                // A full 4096 by 4096 RGBA layer takes 67108864 bytes, so a patch under 16 MiB
                // shows that only the touched region was stored.
                Require(patch.ByteCount < 16 * 1024 * 1024, "Local strokes allocated a full-image undo snapshot");
                // After sorting, the median is element Length/2 and p95 is element
                // (int)(Length*.95): 228 of 240 dabs, or 22 of 24.
                Array.Sort(dabTimes);
                timings.Add(new
                {
                    tool = clone ? "Clone" : "Smudge",
                    diameter,
                    dabs = dabTimes.Length,
                    medianMs = dabTimes[dabTimes.Length / 2],
                    p95Ms = dabTimes[(int)(dabTimes.Length * .95)],
                    maximumMs = dabTimes[^1],
                    undoBytes = patch.ByteCount
                });
            }
        });

        Check("Tool selection, Stamp single placement, raster history and UI", () => CheckShell(directory));
        // passedCount is derived as the number of checks minus the number of failures.
        var result = new { passed = failures == 0, passedCount = checks.Count - failures, failed = failures, checks, timings };
        File.WriteAllText(Path.Combine(directory, "drawing-tools.json"), JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        exitCode = failures == 0 ? 0 : 1;
        Console.WriteLine($"Drawing tools: {result.passedCount} passed, {result.failed} failed");
        return true;
    }

    /// <summary>
    /// Needs a running WPF Application. OnExplicitShutdown stops the application from ending when
    /// this window closes.
    /// </summary>
    private static void CheckShell(string directory)
    {
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var window = new MainWindow(true) { Width = 1280, Height = 850, ShowInTaskbar = false };
        try
        {
            window.Show(); Pump();
            var viewModel = (MainViewModel)window.DataContext;
            viewModel.NewBoard();
            var board = (BoardCanvas)window.FindName("Board");
            var context = new BoardToolContext(board, viewModel, board.InvalidateVisual, () => { });
            viewModel.Board.Clear();
            viewModel.IsStampMode = true; viewModel.RasterBrushSizePx = 32;
            var brush = new BoardBrushTool();
            // A drag of 200 px in stamp mode must produce one object narrower than 80 px, so a
            // single dab was placed instead of a stroke.
            var placed = brush.CommitStrokeForDiagnostics(context, new[] { new Point(0, 0), new Point(200, 0) }, 1);
            Require(placed is not null && placed.WorldBounds.Width < 80, "Stamp dragged a brush stroke instead of placing a single dab");
            Require(viewModel.Board.Items.Count == 1, "Stamp did not create exactly one object");
            Pump();
            Capture(window, Path.Combine(directory, "stamp.png"));

            // The fixture is saved as a PNG so it can be added as an image, and its RasterDocument
            // is then replaced with the in-memory fixture so that the pixel comparisons use known
            // data.
            var document = Fixture(512);
            string fixture = Path.Combine(directory, "fixture.png");
            File.WriteAllBytes(fixture, document.EncodeCompositePng());
            var item = viewModel.AddImage(fixture, new Point(80, 80));
            item.RasterDocument = document;
            viewModel.EnterRasterImageEditCore(item);
            // Each sub-tool paints a 30 px stroke, then view-model undo and redo must match the
            // snapshots taken before and after painting.
            foreach (var tool in new[] { RasterPaintSubToolKind.Smudge, RasterPaintSubToolKind.Clone, RasterPaintSubToolKind.Stamp })
            {
                viewModel.SelectDrawingMode(tool); viewModel.RasterBrushSizePx = 24;
                byte[] before = document.ActiveLayer.CopyPixels();
                var paint = new RasterPaintTool();
                Require(paint.PaintModeStrokeForDiagnostics(viewModel, document, new[] { new Point(120, 120), new Point(150, 120) }, new Point(60, 60)), $"{tool} did not paint");
                byte[] after = document.ActiveLayer.CopyPixels();
                Require(viewModel.UndoRasterEdit(), $"{tool} has no raster undo");
                Require(document.ActiveLayer.Pixels.AsSpan().SequenceEqual(before), $"{tool} undo mismatch");
                Require(viewModel.RedoRasterEdit(), $"{tool} has no raster redo");
                Require(document.ActiveLayer.Pixels.AsSpan().SequenceEqual(after), $"{tool} redo mismatch");
                // The expected titles are "Image Smudge", "Image Clone" and "Image Stamp".
                Require(ToolOptionsBarCatalog.Resolve(viewModel)?.Title(viewModel) == "Image " + tool, "Wrong action bar identity");
                Pump(); Capture(window, Path.Combine(directory, tool.ToString().ToLowerInvariant() + "-image.png"));
            }
            viewModel.IsLaserMode = true;
            Require(!viewModel.IsRasterImageEditMode && viewModel.BoardBrushToolEnabled, "Laser did not leave image editing");
            // While laser mode is on, this assignment must leave the size at 24, the value set
            // inside the loop.
            viewModel.RasterBrushSizePx = 1000;
            Require(viewModel.RasterBrushSizePx == 24, "Laser size is unbounded");
            Require(ToolOptionsBarCatalog.Resolve(viewModel)?.Title(viewModel) == "Laser", "Laser action bar missing");
            Pump(); Capture(window, Path.Combine(directory, "laser.png"));
            viewModel.IsPenHighlighterSubToolActive = true;
            Require(!viewModel.IsLaserMode && !viewModel.IsStampMode, "Tool switching left modes active");
        }
        finally
        {
            // Leaves image editing and clears the dirty flag on every tab and on the current board
            // before the window is closed.
            if (window.DataContext is MainViewModel viewModel)
            {
                viewModel.ExitRasterImageEditMode();
                foreach (var tab in viewModel.BoardTabs) tab.Board.IsDirty = false;
                viewModel.Board.IsDirty = false;
            }
            window.Close();
        }
    }

    /// <summary>
    /// Builds one opaque layer named "Paint" whose pixel bytes are x, y, (x+y)/2 and 255, each
    /// truncated to a byte. For example, (60,50) gives 60, 50, 55, 255. At size 4096 the values
    /// wrap every 256 px.
    /// </summary>
    private static RasterDocumentViewModel Fixture(int size)
    {
        var pixels = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int offset = (y * size + x) * 4;
                pixels[offset] = (byte)x; pixels[offset + 1] = (byte)y; pixels[offset + 2] = (byte)((x + y) / 2); pixels[offset + 3] = 255;
            }
        return new RasterDocumentViewModel(size, size, new[] { new RasterLayerViewModel(Guid.NewGuid(), "Paint", size, size, pixels) });
    }

    private static uint Pixel(byte[] pixels, int width, int x, int y)
    {
        // Reads a pixel's four bytes as one uint, so a single comparison checks all channels and 0
        // means every byte is zero.
        return BitConverter.ToUInt32(pixels, (y * width + x) * 4);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    private static void Pump()
    {
        // Invoke blocks until the dispatcher reaches idle priority, which lets pending layout and
        // render work finish before a check or screenshot.
        Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private static void Capture(FrameworkElement element, string path)
    {
        element.UpdateLayout();
        // The bitmap's size is ActualWidth and ActualHeight truncated to whole pixels, rendered at
        // 96 DPI in premultiplied BGRA.
        var bitmap = new RenderTargetBitmap((int)element.ActualWidth, (int)element.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
