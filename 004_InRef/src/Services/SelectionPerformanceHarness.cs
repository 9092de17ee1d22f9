/*
 * Runs a headless benchmark of marquee selection on a large generated board and writes its results
 * as JSON. TryRunFromArgs activates only when the "--selection-perf" switch is present.
 * ParseOptions turns the switches after it into clamped options, and Run builds a grid of image
 * items inside one bulk load. Run can optionally save and reload the board as an
 * external-reference or packed portable file, then drives a BoardCanvas in an off-screen window
 * through a sweeping box selection. PumpUntil keeps the dispatcher running until each frame
 * renders, and the collected timings and revision counts are checked against fixed gates to
 * produce a pass/fail report.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using InRef.Controls;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Headless release gate for selection-heavy boards. The caller chooses the source images.
/// </summary>
public static class SelectionPerformanceHarness
{
    /// <summary>
    /// The serialized result of one run; TryRunFromArgs writes it as indented JSON.
    /// UniqueSourceCount holds the number of image files found, ItemCount the number of board items
    /// built, and Passed is true only when Failures is empty.
    /// </summary>
    public sealed record SelectionPerformanceReport(
        string ReportPath, DateTime CreatedUtc, string? ImageFolder, int UniqueSourceCount,
        bool RepeatedSources, int ItemCount, int Frames, int ViewportWidth, int ViewportHeight,
        int Columns, int Rows, double FitScale, double FixtureBuildMilliseconds,
        string? SavedBoardPath, long SavedBoardBytes, double SaveMilliseconds,
        int SavedBoardReloadItemCount, bool PortableBoard,
        int EmbeddedAssetCount, long EmbeddedAssetBytes,
        double SelectionP95Ms, double SelectionMaxMs,
        double RenderP95Ms, double RenderMaxMs, double FinalizeRenderMs,
        double MinimumSelectionCoverageRatio, int RequiredSelectedItems, int MaximumSelectedItems,
        int MaximumSelectionRevisionDelta, int NoChangeSelectionRevisionDelta,
        int FinalizeSelectionRevisionDelta, long AllocatedBytes,
        int FinalStreamQueueCount, int FinalPendingBitmapCount,
        bool Passed, IReadOnlyList<string> Failures,
        IReadOnlyList<double> SelectionSamplesMs, IReadOnlyList<double> RenderSamplesMs);

    /// <summary>
    /// Parsed switches after ParseOptions has applied defaults and lower bounds; SaveBoardPath is
    /// null when no board should be written.
    /// </summary>
    private sealed record SelectionPerformanceOptions(
        string? ImageFolder, int ItemCount, int Frames, int WarmupFrames,
        int ViewportWidth, int ViewportHeight, int FrameTimeoutMs,
        double MaxSelectionP95Ms, double MaxRenderP95Ms, bool RepeatSources,
        bool ExternalReferenceBoard, string? SaveBoardPath, string ReportPath);

    /// <summary>
    /// Share of the board that the sweep must have selected at its widest point; 10,000 items gives
    /// a requirement of ceil(9,900.0) = 9,900.
    /// </summary>
    const double MinimumSelectionCoverageRatio = 0.99;
    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, so "photo.PNG" counts as a source
    /// while files without an extension never do.
    /// </summary>
    static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp", ".tif", ".tiff", ".tga", ".targa",
        };

    /// <summary>
    /// Returns false, leaving exitCode at 0, when the switch is absent so normal startup can
    /// continue. Otherwise it returns true and sets exitCode to 0 for a passing run, 2 when any
    /// gate failed and 1 when anything threw, including bad arguments, a missing folder or a failed
    /// save check.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // The switch may appear anywhere; ParseOptions reads only the arguments that follow it.
        int marker = Array.FindIndex(args, arg => string.Equals(
            arg, "--selection-perf", StringComparison.OrdinalIgnoreCase));
        if (marker < 0) return false;
        try
        {
            var report = Run(ParseOptions(args, marker));
            // GetDirectoryName returns null for a root path, so the current directory is created
            // instead in that case.
            Directory.CreateDirectory(Path.GetDirectoryName(report.ReportPath)
                                      ?? Environment.CurrentDirectory);
            File.WriteAllText(report.ReportPath, JsonSerializer.Serialize(report,
                new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"Selection performance report: {report.ReportPath}");
            // The outliner and selection query timings for a board of the same size go beside it.
            string queryReport = Path.ChangeExtension(report.ReportPath, ".queries.json");
            File.WriteAllText(queryReport, BoardSelectionQueryPerformanceProbe.Run(report.ItemCount));
            Console.WriteLine($"Selection query report: {queryReport}");
            Console.WriteLine(
                $"Items {report.ItemCount:N0} | selection p95 {report.SelectionP95Ms:0.00} ms | " +
                $"render p95 {report.RenderP95Ms:0.00} ms");
            if (!string.IsNullOrWhiteSpace(report.SavedBoardPath))
                Console.WriteLine($"Saved performance board: {report.SavedBoardPath}");
            // Any exception thrown above is caught below, so a report written before a later
            // failure still leaves exit code 1.
            exitCode = report.Passed ? 0 : 2;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            exitCode = 1;
        }
        return true;
    }

    /// <summary>
    /// Builds the fixture, optionally round-trips it through a saved file, measures the selection
    /// sweep, and turns the collected numbers into failure messages. Saving and reloading happen
    /// before any timing of selection, so file work does not count in the frame samples.
    /// </summary>
    static SelectionPerformanceReport Run(SelectionPerformanceOptions options)
    {
        using var vm = new MainViewModel(true, true);
        var board = vm.Board;
        // Sorting with the same ordinal ignore-case comparer fixes the order of files, so item N
        // maps to the same file on every run over an unchanged folder.
        var sources = string.IsNullOrWhiteSpace(options.ImageFolder)
            ? new List<string>()
            : EnumerateImages(options.ImageFolder).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
        if (options.ImageFolder != null && sources.Count == 0)
            throw new InvalidOperationException($"The performance folder contains no supported images: {options.ImageFolder}");
        if (options.ImageFolder != null && !options.RepeatSources && sources.Count < options.ItemCount)
            throw new InvalidOperationException(
                $"The performance folder contains only {sources.Count:N0} supported images; " +
                $"the strict no-repeat route requires {options.ItemCount:N0}.");
        // Without a folder, or with repetition allowed, the board always gets ItemCount items.
        // Under --no-repeat the earlier check guarantees enough files, so the minimum also
        // resolves to ItemCount.
        int uniqueSourceCount = sources.Count == 0 || options.RepeatSources
            ? options.ItemCount
            : Math.Min(options.ItemCount, sources.Count);
        // Picks a roughly 16:9 grid: for 10,000 items, sqrt(10,000 × 16 / 9) ≈ 133.3 rounds up to
        // 134 columns, and ceil(10,000 / 134) = 75 rows.
        int columns = Math.Max(1,
            (int)Math.Ceiling(Math.Sqrt(uniqueSourceCount * 16d / 9d)));
        int rows = Math.Max(1, (int)Math.Ceiling((double)uniqueSourceCount / columns));

        var fixture = Stopwatch.StartNew();
        // Every item is added inside one bulk-load scope, and disposing the scope ends it; the
        // stopwatch therefore covers item creation plus whatever the scope does when it closes.
        using (board.BeginBulkLoad())
        {
            for (int index = 0; index < uniqueSourceCount; index++)
            {
                int column = index % columns;
                int row = index / columns;
                // With repetition, files are reused in a cycle: three files and ten items map to
                // files 0, 1, 2, 0, 1, 2, 0, 1, 2, 0.
                string path = sources.Count == 0 ? string.Empty : sources[index % sources.Count];
                // Size used for placeholder items without a path; it equals the 80 × 60 cell, so
                // their scale comes out as 1.
                int pixelWidth = 80;
                int pixelHeight = 60;
                FileStamp stamp = default;
                bool known = false;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    stamp = FileStamp.FromPath(path);
                    // An unreadable size falls back to 512 × 512 so layout can continue. The item
                    // is flagged unsupported only when the decoder recognises the format as
                    // unsupported or the read failed with NotSupportedException; other read errors
                    // leave it flagged as supported.
                    if (!WicDecode.TryReadPixelSize(path, out pixelWidth, out pixelHeight, out var readError))
                    {
                        pixelWidth = pixelHeight = 512;
                        known = WicDecode.IsKnownUnsupported(path) || readError is NotSupportedException;
                    }
                }
                // Fits each image inside an 80 × 60 cell while keeping its aspect ratio: 1920 ×
                // 1080 gives min(0.0417, 0.0556) = 0.0417, drawn at 80 × 45. Math.Max guards
                // against a zero dimension.
                double scale = Math.Min(80d / Math.Max(1, pixelWidth), 60d / Math.Max(1, pixelHeight));
                // Cells sit on a 96 × 76 pitch, which leaves a 16-unit gap around each 80 × 60
                // cell. Z follows the insertion index, so later items stack above earlier ones.
                board.Add(
                    new ImageItemViewModel(path, stamp, pixelWidth, pixelHeight,
                        isUnsupported: known)
                    {
                        Kind = sources.Count == 0
                            ? ImageItemViewModel.BoardObjectKind.Empty
                            : ImageItemViewModel.BoardObjectKind.Image,
                        X = column * 96d,
                        Y = row * 76d,
                        Scale = scale,
                        Z = index,
                        Name = sources.Count == 0
                            ? $"Selection perf {index + 1}"
                            : $"Selection perf {index + 1:00000} - {Path.GetFileName(path)}",
                    });
            }
        }
        fixture.Stop();

        string? savedPath = null;
        long savedBytes = 0;
        double saveMilliseconds = 0;
        int savedReloadCount = 0;
        int embeddedAssetCount = 0;
        long embeddedAssetBytes = 0;
        // The board is saved only when a path is set, which by default requires an image folder. A
        // portable save of a folderless board throws in BuildPortableDocument, because its items
        // are placeholders rather than images.
        if (!string.IsNullOrWhiteSpace(options.SaveBoardPath))
        {
            savedPath = Path.GetFullPath(options.SaveBoardPath);
            Directory.CreateDirectory(Path.GetDirectoryName(savedPath)
                                      ?? Environment.CurrentDirectory);
            // The save timing covers building the document as well as writing it, but not the
            // reload check below.
            var save = Stopwatch.StartNew();
            var document = options.ExternalReferenceBoard
                ? BuildExternalReferenceDocument(board)
                : BuildPortableDocument(board);
            InRefProjectFormat.Save(savedPath, document);
            save.Stop();
            saveMilliseconds = save.Elapsed.TotalMilliseconds;
            savedBytes = new FileInfo(savedPath).Length;

            var loaded = InRefProjectFormat.Load(savedPath);
            savedReloadCount = loaded.Items.Count;
            // A reload that loses or gains items stops the run with an exception, which
            // TryRunFromArgs reports as exit code 1.
            if (savedReloadCount != uniqueSourceCount)
                throw new InvalidDataException(
                    $"Saved board reload contained {savedReloadCount:N0} items; expected {uniqueSourceCount:N0}.");
            if (!options.ExternalReferenceBoard)
                ValidatePortablePackage(savedPath, loaded, uniqueSourceCount,
                    out embeddedAssetCount, out embeddedAssetBytes);
        }

        // Extent of the grid in board units: 134 columns × 75 rows gives 133 × 96 + 80 = 12,848 by
        // 74 × 76 + 60 = 5,684.
        double width = (columns - 1) * 96d + 80d;
        double height = (rows - 1) * 76d + 60d;
        // Zooms so the whole grid fits the viewport with an 8% margin: for a 1600 × 900 viewport
        // this is min(0.1245, 0.1583) × 0.92 ≈ 0.1146.
        double fitScale = Math.Min(
            options.ViewportWidth / width,
            options.ViewportHeight / height) * 0.92;
        var canvas = new BoardCanvas
        {
            ViewModel = vm,
            Width = options.ViewportWidth,
            Height = options.ViewportHeight,
        };
        // A borderless, non-activated window placed far off-screen at -32000 still gets a real WPF
        // render loop for the canvas without taking focus or showing in the taskbar.
        var window = new Window
        {
            Width = options.ViewportWidth,
            Height = options.ViewportHeight,
            Content = canvas,
            ShowActivated = false,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Left = -32000,
            Top = -32000,
            Title = "InRef Selection Performance Harness",
        };
        var selectionSamples = new List<double>(options.Frames);
        var renderSamples = new List<double>(options.Frames);
        var failures = new List<string>();
        int maxDelta = 0;
        int noChangeDelta = 0;
        int finalizeDelta = 0;
        double finalizeRenderMs = 0;
        int maxSelected = 0;
        // Allocation is counted across the window's lifetime and the whole sweep, including
        // warm-up and closing the window.
        long allocationStart = GC.GetTotalAllocatedBytes(precise: true);
        try
        {
            window.Show();
            canvas.SetPerformanceTestViewport(fitScale, new Point(width * 0.5, height * 0.5),
                new Size(options.ViewportWidth, options.ViewportHeight));
            // Waits for the first completed render so the sweep starts from a laid-out, drawn
            // canvas; a timeout here adds no failure by itself.
            PumpUntil(() => canvas.LastRenderPerformance.Sequence > 0, options.FrameTimeoutMs);
            // Anchors the marquee just above and left of the first cell at (0, 0), so a drag
            // toward the far corner can enclose the whole grid.
            canvas.BeginPerformanceBoxSelection(new Point(-1, -1));
            // Warm-up iterations use negative indexes. They exercise the same path and update the
            // revision and selection maxima, but add no timing samples.
            for (int iteration = -options.WarmupFrames; iteration < options.Frames; iteration++)
            {
                // All warm-up iterations clamp to frame 0, so they repeatedly drag to the anchor
                // corner at (0, 0).
                int measured = Math.Max(0, iteration);
                double progress = options.Frames <= 1
                    ? 1
                    : measured / (double)(options.Frames - 1);
                // Sweeps out and back: with 120 frames, progress steps by 1/119, reaching about
                // 0.99 of the grid at frames 59 and 60 and returning to (0, 0) at frame 119. A
                // single frame gives progress 1, which also ends at (0, 0).
                double triangle = progress <= 0.5 ? progress * 2 : (1 - progress) * 2;
                var end = new Point(width * triangle, height * triangle);
                // The render sequence is read before applying the selection, so the wait below
                // accepts only a render that happened after this change.
                long beforeRender = canvas.LastRenderPerformance.Sequence;
                var snapshot = canvas.ApplyPerformanceBoxSelection(end);
                bool rendered = PumpUntil(
                    () => canvas.LastRenderPerformance.Sequence > beforeRender,
                    options.FrameTimeoutMs);
                maxDelta = Math.Max(maxDelta, snapshot.SelectionRevisionDelta);
                maxSelected = Math.Max(maxSelected, snapshot.SelectedItems);
                // The selection time is recorded for every measured frame, but render time only
                // when a new render arrived within the timeout; otherwise the frame is logged as a
                // failure.
                if (iteration >= 0)
                {
                    selectionSamples.Add(snapshot.SelectionMilliseconds);
                    if (rendered) renderSamples.Add(canvas.LastRenderPerformance.RenderMilliseconds);
                    else failures.Add($"Render timed out at frame {iteration}.");
                }
            }
            // The first move to the fixed 37% point changes the selection away from the sweep's
            // end. The next 20 moves to the same point are summed, so any revision published for
            // an unchanged rectangle shows up in noChangeDelta.
            var stable = new Point(width * 0.37, height * 0.37);
            canvas.ApplyPerformanceBoxSelection(stable);
            for (int i = 0; i < 20; i++)
                noChangeDelta += canvas.ApplyPerformanceBoxSelection(stable)
                    .SelectionRevisionDelta;
        }
        finally
        {
            // Runs even when the sweep throws, so the marquee is always ended and the window
            // closed. The render of the finalised selection is timed separately and checked
            // against the render limit.
            long beforeFinalizeRender = canvas.LastRenderPerformance.Sequence;
            finalizeDelta = canvas.EndPerformanceBoxSelection();
            if (PumpUntil(
                    () => canvas.LastRenderPerformance.Sequence > beforeFinalizeRender,
                    options.FrameTimeoutMs))
            {
                finalizeRenderMs = canvas.LastRenderPerformance.RenderMilliseconds;
            }
            else
            {
                failures.Add("The finalized selection did not produce a render before the timeout.");
            }
            window.Close();
        }
        long allocatedBytes = GC.GetTotalAllocatedBytes(precise: true) - allocationStart;
        // The gates expect the marquee to publish no selection revisions while dragging, none when
        // nothing changes, and exactly one on release.
        if (maxDelta != 0)
            failures.Add($"The marquee published {maxDelta} intermediate selection revisions; expected zero until mouse-up.");
        if (noChangeDelta != 0)
            failures.Add($"An unchanged marquee published {noChangeDelta} redundant selection revisions.");
        if (finalizeDelta != 1)
            failures.Add($"Finalizing the changed marquee published {finalizeDelta} selection revisions; expected exactly one.");
        int requiredSelected = (int)Math.Ceiling(
            uniqueSourceCount * MinimumSelectionCoverageRatio);
        // maxSelected is the largest count seen across warm-up and measured frames, so the gate
        // checks only that the widest drag reached 99% of the board.
        if (maxSelected < requiredSelected)
            failures.Add($"The route selected at most {maxSelected:N0} items; expected at least {requiredSelected:N0} ({MinimumSelectionCoverageRatio:P0} coverage).");
        if (selectionSamples.Count != options.Frames)
            failures.Add($"Captured {selectionSamples.Count} selection samples; expected {options.Frames}.");
        // Render percentiles use only the frames that rendered in time, so timed-out frames appear
        // in failures rather than in the p95.
        double selectionP95 = Percentile(selectionSamples, 0.95);
        double selectionMax = selectionSamples.Count == 0 ? 0 : selectionSamples.Max();
        double renderP95 = Percentile(renderSamples, 0.95);
        double renderMax = renderSamples.Count == 0 ? 0 : renderSamples.Max();
        if (selectionP95 > options.MaxSelectionP95Ms)
            failures.Add($"Selection p95 {selectionP95:0.00} ms exceeds {options.MaxSelectionP95Ms:0.00} ms.");
        if (renderP95 > options.MaxRenderP95Ms)
            failures.Add($"Render p95 {renderP95:0.00} ms exceeds {options.MaxRenderP95Ms:0.00} ms.");
        if (finalizeRenderMs > options.MaxRenderP95Ms)
            failures.Add($"Finalized selection render {finalizeRenderMs:0.00} ms exceeds {options.MaxRenderP95Ms:0.00} ms.");

        // The stream-queue and pending-bitmap counts are recorded as they are after the run but
        // are not gated. PortableBoard is true only when a board was saved in packed form.
        return new SelectionPerformanceReport(
            Path.GetFullPath(options.ReportPath), DateTime.UtcNow, options.ImageFolder,
            sources.Count,
            sources.Count > 0 && uniqueSourceCount > sources.Count, uniqueSourceCount,
            options.Frames, options.ViewportWidth, options.ViewportHeight,
            columns, rows, fitScale, fixture.Elapsed.TotalMilliseconds,
            savedPath, savedBytes, saveMilliseconds, savedReloadCount,
            PortableBoard: !options.ExternalReferenceBoard && savedPath != null,
            embeddedAssetCount, embeddedAssetBytes,
            selectionP95, selectionMax, renderP95, renderMax,
            finalizeRenderMs,
            MinimumSelectionCoverageRatio,
            requiredSelected,
            maxSelected, maxDelta, noChangeDelta, finalizeDelta,
            allocatedBytes,
            vm.JobQueueCount, vm.Streamer.PendingBitmapCount,
            failures.Count == 0, failures, selectionSamples, renderSamples);
    }

    /// <summary>
    /// The argument directly after the switch is taken as the image folder unless it starts with
    /// "--". Switches are matched case-insensitively, unrecognised tokens are skipped, and number
    /// parsing uses the invariant culture, so "16.5" always means sixteen and a half.
    /// </summary>
    static SelectionPerformanceOptions ParseOptions(string[] args, int marker)
    {
        string? imageFolder = marker + 1 < args.Length && !args[marker + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(args[marker + 1]) : null;
        int itemCount = 10000, frames = 120, warmup = 8, width = 1600, height = 900, timeout = 3000;
        double selectionLimit = 16.67;
        double renderLimit = 16.67;
        string report = GeneratedArtifactPaths.Diagnostics("selection-performance.json");
        // A board is saved by default only when an image folder was given; --save-board and
        // --no-save-board override this in whichever order they appear, and the last one wins.
        string? savedBoard = imageFolder == null
            ? null
            : GeneratedArtifactPaths.Diagnostics("selection-performance-board.inref");
        bool repeatSources = true;
        bool externalReferenceBoard = false;
        for (int index = marker + 1; index < args.Length; index++)
        {
            // Next advances the shared loop index, so a switch's value is consumed here and never
            // examined as a switch itself; a switch at the end of the list throws instead.
            string Next() => ++index < args.Length
                ? args[index]
                : throw new ArgumentException($"Missing value after {args[index - 1]}.");
            switch (args[index].ToLowerInvariant())
            {
                case "--items":
                    itemCount = int.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "--frames":
                    frames = int.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "--warmup":
                    warmup = int.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "--width":
                    width = int.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "--height":
                    height = int.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "--timeout-ms":
                    timeout = int.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "--max-selection-p95-ms":
                    selectionLimit = double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "--max-render-p95-ms":
                    renderLimit = double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "--report":
                    report = Path.GetFullPath(Next());
                    break;
                case "--save-board":
                    savedBoard = Path.GetFullPath(Next());
                    break;
                case "--no-save-board":
                    savedBoard = null;
                    break;
                case "--no-repeat":
                    repeatSources = false;
                    break;
                case "--external-board":
                    externalReferenceBoard = true;
                    break;
            }
        }
        if (imageFolder != null && !Directory.Exists(imageFolder))
            throw new DirectoryNotFoundException($"Image folder was not found: {imageFolder}");
        // Lower bounds keep a run usable: at least one item and one frame, a viewport of at least
        // 320 × 240, a 100 ms timeout and 0.1 ms limits. Negative warm-up becomes zero.
        return new SelectionPerformanceOptions(
            imageFolder, Math.Max(1, itemCount),
            Math.Max(1, frames), Math.Max(0, warmup),
            Math.Max(320, width), Math.Max(240, height), Math.Max(100, timeout),
            Math.Max(0.1, selectionLimit), Math.Max(0.1, renderLimit),
            repeatSources, externalReferenceBoard, savedBoard, report);
    }

    /// <summary>
    /// Walks every subfolder lazily and yields full paths of files whose extension is in
    /// SupportedExtensions; Run sorts them afterwards.
    /// </summary>
    static IEnumerable<string> EnumerateImages(string folder)
    {
        foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            if (SupportedExtensions.Contains(Path.GetExtension(path)))
                yield return Path.GetFullPath(path);
    }

    /// <summary>
    /// Builds a document that points at the original files by path, with their recorded write time
    /// and size, and turns off the grid and snapping.
    /// </summary>
    static BoardDocument BuildExternalReferenceDocument(BoardViewModel board)
    {
        var document = new BoardDocument
        {
            Version = 18,
            Title = $"Selection performance - {board.Items.Count:N0} images",
            GridStep = 0,
            SnapEnabled = false,
            SnapStep = 10,
        };
        foreach (var item in board.Items)
            document.Items.Add(new BoardDocument.BoardItemDto
            {
                Id = item.Id,
                Name = item.Name,
                Kind = (byte)item.Kind,
                Path = item.Path,
                LastWriteTicks = item.SourceStamp.LastWriteTicks,
                FileSize = item.SourceStamp.FileSize,
                X = item.X, Y = item.Y, Scale = item.Scale, Rotation = item.Rotation,
                Z = item.Z, Locked = item.Locked, Opacity = item.Opacity,
            });
        return document;
    }

    /// <summary>
    /// Builds a document in which every item refers to embedded media instead of a path. Each
    /// distinct source file, compared by case-insensitive full path, gets one image record with a
    /// SHA-256 content hash and, when a preview could be made, one separate preview record. Items
    /// that repeat a file share that file's records.
    /// </summary>
    static BoardDocument BuildPortableDocument(BoardViewModel board)
    {
        var document = new BoardDocument
        {
            Version = 18,
            Title = $"Portable selection performance - {board.Items.Count:N0} images",
            GridStep = 0,
            SnapEnabled = false,
            SnapStep = 10,
        };
        var packedByPath = new Dictionary<string, PackedAssetRecord>(StringComparer.OrdinalIgnoreCase);
        var previewByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var previewService = new InRefImagePreviewService();
        foreach (var item in board.Items)
        {
            // Every item must be an image whose file exists; one placeholder or missing file
            // aborts the whole portable save.
            if (item.Kind != ImageItemViewModel.BoardObjectKind.Image ||
                string.IsNullOrWhiteSpace(item.Path) || !File.Exists(item.Path))
                throw new FileNotFoundException(
                    $"A portable performance board requires every image source to exist: {item.Path}",
                    item.Path);
            string sourcePath = Path.GetFullPath(item.Path);
            if (!packedByPath.TryGetValue(sourcePath, out var packed))
            {
                packed = new PackedAssetRecord
                {
                    PackedAssetId = Guid.NewGuid().ToString("N"),
                    ContentHash = ComputeFileHash(sourcePath),
                    Kind = PackedAssetKind.Image,
                    OriginalName = Path.GetFileName(sourcePath),
                    MimeType = GuessImageMimeType(sourcePath),
                    Extension = Path.GetExtension(sourcePath),
                    Width = item.PixelWidth,
                    Height = item.PixelHeight,
                    SourcePathHint = sourcePath,
                };
                // When the preview service returns no bytes, the image record keeps no preview id
                // and items for that file get a null preview reference.
                var previewBytes = previewService.TryCreatePreviewPngBytes(
                    sourcePath, 128, out int previewWidth, out int previewHeight);
                if (previewBytes is { Length: > 0 })
                {
                    string previewId = Guid.NewGuid().ToString("N");
                    packed.PreviewAssetId = previewId;
                    previewByPath[sourcePath] = previewId;
                    // The preview record is added to the asset list before its image record, so
                    // each file contributes a preview followed by its image.
                    document.PackedAssets.Add(new PackedAssetRecord
                    {
                        PackedAssetId = previewId,
                        ContentHash = Convert.ToHexString(SHA256.HashData(previewBytes)),
                        Kind = PackedAssetKind.Preview,
                        OriginalName = Path.GetFileNameWithoutExtension(sourcePath) + ".preview.png",
                        MimeType = "image/png",
                        Extension = ".png",
                        Width = previewWidth,
                        Height = previewHeight,
                        TransientEncodedBytes = previewBytes,
                    });
                }
                packedByPath.Add(sourcePath, packed);
                document.PackedAssets.Add(packed);
            }

            document.Items.Add(new BoardDocument.BoardItemDto
            {
                Id = item.Id,
                Name = item.Name,
                Kind = (byte)item.Kind,
                Path = string.Empty,
                PackedMedia = new PackedBoardMediaRef
                {
                    PackedAssetId = packed.PackedAssetId,
                    PreviewAssetId = previewByPath.GetValueOrDefault(sourcePath),
                },
                LastWriteTicks = item.SourceStamp.LastWriteTicks,
                FileSize = item.SourceStamp.FileSize,
                X = item.X, Y = item.Y, Scale = item.Scale, Rotation = item.Rotation,
                Z = item.Z, Locked = item.Locked, Opacity = item.Opacity,
            });
        }
        return document;
    }

    /// <summary>
    /// Checks a reloaded portable board: the file must be a packed package, each item must name a
    /// packed asset and have no path, and every catalog entry must have a positive blob offset and
    /// length. Up to three blobs are then re-hashed against their recorded SHA-256 values.
    /// </summary>
    static void ValidatePortablePackage(
        string packagePath, BoardDocument document, int expectedItemCount,
        out int embeddedAssetCount, out long embeddedAssetBytes)
    {
        if (!InRefPackageReader.IsPackedPackage(packagePath))
            throw new InvalidDataException("The saved performance board is not a packed .inref package.");
        if (document.Items.Count != expectedItemCount ||
            document.Items.Any(item => item.PackedMedia == null ||
                                       string.IsNullOrWhiteSpace(item.PackedMedia.PackedAssetId) ||
                                       !string.IsNullOrWhiteSpace(item.Path)))
        {
            throw new InvalidDataException(
                "The saved board still contains external image references.");
        }

        var catalog = InRefPackageReader.ReadCatalog(packagePath);
        embeddedAssetCount = catalog.Assets.Count;
        // The byte total sums every catalog entry, so previews count alongside full images.
        embeddedAssetBytes = catalog.Assets.Sum(asset => asset.BlobLength);
        if (embeddedAssetCount == 0 ||
            catalog.Assets.Any(asset => asset.BlobOffset <= 0 || asset.BlobLength <= 0))
            throw new InvalidDataException(
                "The saved board catalog contains missing or empty embedded image blobs.");

        // Samples the first, middle and last positions; Distinct removes repeats, so one asset
        // gives {0} and four assets give {0, 2, 3}.
        var sampleIndexes = new[] { 0, embeddedAssetCount / 2, embeddedAssetCount - 1 }.Distinct();
        foreach (int index in sampleIndexes)
        {
            var expected = document.PackedAssets[index];
            byte[] observed = InRefBlobStore.ReadBlob(packagePath, expected);
            string hash = Convert.ToHexString(SHA256.HashData(observed));
            // Convert.ToHexString produces uppercase hex, and the comparison ignores case, so the
            // case of a recorded hash does not matter.
            if (!string.Equals(hash, expected.ContentHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"Embedded image verification failed for {expected.OriginalName}.");
        }
    }

    /// <summary>
    /// Streams the file through SHA-256 with a 1 MiB buffer and a sequential-scan hint. The sharing
    /// flags let other processes keep the file open for writing or deletion while it is read.
    /// </summary>
    static string ComputeFileHash(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Maps the extension case-insensitively to a MIME type; an extension not listed falls back to
    /// application/octet-stream.
    /// </summary>
    static string GuessImageMimeType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".tif" or ".tiff" => "image/tiff",
            ".webp" => "image/webp",
            ".tga" or ".targa" => "image/x-tga",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Keeps the WPF dispatcher processing work until the predicate holds or the timeout passes.
    /// Each pass pushes a nested frame that ends once a Background-priority callback runs, so
    /// queued work at higher priorities, such as layout and rendering, runs first. The timeout is
    /// checked only between passes, and the result is the predicate's final value.
    /// </summary>
    static bool PumpUntil(Func<bool> predicate, int timeoutMs)
    {
        var watch = Stopwatch.StartNew();
        while (!predicate() && watch.ElapsedMilliseconds < timeoutMs)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => frame.Continue = false));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
        return predicate();
    }

    /// <summary>
    /// Nearest-rank percentile over a sorted copy: 120 samples at 0.95 give ceil(114) − 1 = index
    /// 113, the 114th smallest value. One sample returns itself, and an empty list returns 0, so a
    /// run with no samples passes the limit checks.
    /// </summary>
    static double Percentile(IReadOnlyList<double> values, double percentile)
    {
        if (values.Count == 0) return 0;
        var ordered = values.OrderBy(value => value).ToArray();
        int index = (int)Math.Ceiling(percentile * ordered.Length) - 1;
        return ordered[Math.Clamp(index, 0, ordered.Length - 1)];
    }

}
