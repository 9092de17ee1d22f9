/*
 * Runs a headless visual smoke check when its command-line switch is present, after first giving
 * ToolSwitchPerformanceSmokeHarness the chance to handle the arguments. Run builds a real
 * MainViewModel and walks Specs in order. For each tool it activates the tool, checks which
 * Details context took ownership, validates the descriptor data, then lays out, checks and renders
 * a ToolDetailsView to a PNG frame. After all frames it checks they are pairwise distinct,
 * exercises the Details header commands on the context left by the last spec, and composes a
 * three-column matrix sheet. Any failed check throws through Require; TryRunFromArgs turns that
 * into a failure JSON report and exit code 1.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Controls;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Activates every selectable tool, checks its Details context (sections,
/// entries and AutomationId contracts) and renders each panel to PNG frames
/// plus one matrix sheet.
/// </summary>
public static class ToolDetailsVisualSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively anywhere in args. An argument right after it that does not start
    /// with "--" is taken as the output directory.
    /// </summary>
    public const string CommandLineSwitch = "--tool-details-visual-smoke";

    /// <summary>
    /// Frames are rendered at 96 DPI, so these layout units are also the PNG pixel size. The same
    /// values size the matrix cells and appear in the JSON report as SlotWidth and SlotHeight.
    /// </summary>
    private const int FrameWidth = 280;
    private const int FrameHeight = 500;
    /// <summary>
    /// Seven frames in three columns give three rows: a sheet 3*280+2*6 = 852 wide and 3*500+2*6 =
    /// 1512 high.
    /// </summary>
    private const int MatrixGap = 6;

    /// <summary>
    /// Describes one expected tool state. Activate puts the view model into that state.
    /// ExpectedEntryIds is compared in order against the entries of every section, flattened.
    /// </summary>
    private sealed record ToolSpec(
        string Slug,
        ToolDetailsId ToolId,
        string Title,
        string AutomationId,
        IReadOnlyList<string> ExpectedEntryIds,
        Action<MainViewModel> Activate);

    /// <summary>
    /// Shared by the pen and marker specs, which resolve to the same ToolDetailsId with the same
    /// field list. Their differences in visibility and enabled state are checked separately in
    /// ValidateContext.
    /// </summary>
    private static readonly string[] PenEntryIds =
    [
        "pen.mode", "pen.colour", "pen.smart-colour", "pen.size", "pen.smart-size", "pen.opacity", "pen.smoothing",
        "pen.join-radius", "pen.auto-join", "pen.keep-originals",
        "pen.snap", "pen.snap-spacing", "pen.mode-help", "pen.draw",
        "pen.straight", "pen.size-down", "pen.size-up", "pen.no-join", "pen.cancel",
    ];

    /// <summary>
    /// Order matters: frames and matrix cells follow it, and the last spec must leave its context
    /// owning DetailsContext for the header-command checks in Run. Pen and marker share ToolId and
    /// AutomationId, so only rendered differences such as the title keep their frame hashes
    /// distinct.
    /// </summary>
    private static readonly ToolSpec[] Specs =
    [
        new(
            Slug: "pen",
            ToolId: ToolDetailsId.Pen,
            Title: "Pen Tool",
            AutomationId: "Details.Pen",
            ExpectedEntryIds: PenEntryIds,
            Activate: static vm => vm.IsPenFreehandSubToolActive = true),
        new(
            Slug: "marker",
            ToolId: ToolDetailsId.Pen,
            Title: "Highlighter Tool",
            AutomationId: "Details.Pen",
            ExpectedEntryIds: PenEntryIds,
            Activate: static vm => vm.IsPenHighlighterSubToolActive = true),
        new(
            Slug: "brush",
            ToolId: ToolDetailsId.Brush,
            Title: "Brush Tool",
            AutomationId: "Details.Brush",
            ExpectedEntryIds:
            [
                "brush.brush-library", "brush.colour", "brush.size", "brush.opacity",
                "brush.hardness", "brush.flow", "brush.smoothing", "brush.persistence",
                "brush.paint", "brush.size-shortcut", "brush.undo", "brush.done",
            ],
            Activate: static vm => vm.BoardBrushToolEnabled = true),
        new(
            Slug: "eraser",
            ToolId: ToolDetailsId.Eraser,
            Title: "Eraser Tool",
            AutomationId: "Details.Eraser",
            ExpectedEntryIds: ["eraser.size", "eraser.targets", "eraser.result", "eraser.warning", "eraser.erase", "eraser.cancel"],
            Activate: static vm => vm.EraserToolEnabled = true),
        new(
            Slug: "snip",
            ToolId: ToolDetailsId.Snip,
            Title: "Snip Tool",
            AutomationId: "Details.Snip",
            ExpectedEntryIds: ["snip.output", "snip.scope", "snip.excludes", "snip.minimum", "snip.one-shot", "snip.capture", "snip.pan", "snip.cancel"],
            Activate: static vm => vm.SnipToolEnabled = true),
        new(
            Slug: "text",
            ToolId: ToolDetailsId.Text,
            Title: "Text Tool",
            AutomationId: "Details.Text",
            ExpectedEntryIds: ["text.blank", "text.existing", "text.bounds", "text.size", "text.box", "text.follow-up", "text.place", "text.commit", "text.cancel"],
            Activate: static vm => vm.TextToolEnabled = true),
        new(
            Slug: "arrow",
            ToolId: ToolDetailsId.Arrow,
            Title: "Arrow Tool",
            AutomationId: "Details.Arrow",
            ExpectedEntryIds: ["arrow.start", "arrow.target", "arrow.routing", "arrow.duplicates", "arrow.colour", "arrow.compatibility", "arrow.draw", "arrow.temporary", "arrow.cancel", "arrow.toggle"],
            Activate: static vm => vm.ArrowToolEnabled = true),
    ];

    /// <summary>
    /// Returns true when either harness handled the arguments and the caller should exit with
    /// exitCode. Returns false, with exitCode 0, when neither switch is present.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        // When the performance harness handles the arguments, its exit code is returned unchanged
        // and this harness does not run.
        if (ToolSwitchPerformanceSmokeHarness.TryRunFromArgs(args, out exitCode))
            return true;

        // Resets the out value written by the performance harness call before this harness
        // decides.
        exitCode = 0;
        // Null args are searched as an empty array, giving index -1 and a false return.
        var index = Array.FindIndex(
            args ?? [],
            arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return false;

        // The null-forgiving operator holds here because a non-negative index can only come from a
        // non-null array.
        var outDir = ResolveOutputDirectory(args!, index);
        try
        {
            // The directory must exist before Run, because RenderFrame writes each PNG into it as
            // it goes.
            Directory.CreateDirectory(outDir);
            var result = Run(outDir);
            // Written only after Run returns, so Passed = true means every Require passed. Frames
            // appear in Specs order.
            WriteJson(Path.Combine(outDir, "tool-details-visual-smoke-report.json"), new
            {
                Passed = true,
                SlotWidth = FrameWidth,
                SlotHeight = FrameHeight,
                Frames = result.Frames.Select(frame => frame.Report).ToArray(),
                Matrix = result.MatrixReport,
            });
            Console.WriteLine("TOOL DETAILS VISUAL SMOKE PASSED: " + outDir);
        }
        catch (Exception ex)
        {
            // The failure path still returns true, because the switch was handled; only exitCode
            // differs.
            TryWriteFailureReport(outDir, ex);
            Console.Error.WriteLine($"TOOL DETAILS VISUAL SMOKE FAILED: {ex}");
            exitCode = 1;
        }
        return true;
    }

    private static RunResult Run(string outputDirectory)
    {
        // The smoke drives the real selection lifecycle on the production
        // MainViewModel, so we must roll back the app-wide persisted tool
        // preferences this run toggles — otherwise it silently re-arms each
        // tool for the editor's next run.
        using var preferenceGuard = UserPreferencesService.PreserveCurrentForDiagnostics();
        // Production view model uses the app's real WebView2 host, but headless
        // diagnostics must never spawn that native browser subprocess.
        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        // Captured so the finally block can restore it whichever sub-tool the specs switch to.
        // That finally runs before vm and then preferenceGuard are disposed, in reverse order of
        // declaration.
        var originalPenHighlighter = vm.PenHighlighter;
        try
        {
            // Starts the tool activations from an empty, updated selection.
            vm.Board.ClearSelection();
            vm.Board.UpdateSelection();

            var frames = new List<RenderedFrame>(Specs.Length);
            foreach (var spec in Specs)
            {
                // The context is refreshed after activation so ValidateContext and RenderFrame
                // read the new tool's descriptors. It is taken from vm.ToolDetails even for tools
                // that do not own DetailsContext.
                spec.Activate(vm);
                var context = vm.ToolDetails;
                context.Refresh();

                // Two ownership rules apply. Pen, Eraser, Text and Brush must show through the
                // bottom tool-options bar, and DetailsContext must not be a tool context for that
                // same tool. Every other tool, here Snip and Arrow, must itself own
                // DetailsContext.
                if (spec.ToolId is ToolDetailsId.Pen or ToolDetailsId.Eraser or ToolDetailsId.Text or ToolDetailsId.Brush)
                {
                    Require(
                        vm.ToolOptionsBar.IsVisible && vm.ToolOptionsBar.ToolId == spec.ToolId,
                        spec.Title + " did not resolve through the bottom tool-options system.");
                    Require(
                        vm.DetailsContext is not ToolDetailsContext preempted || preempted.ToolId != spec.ToolId,
                        spec.Title + " still replaced the board/selection Details context.");
                }
                else
                {
                    Require(
                        vm.DetailsContext is ToolDetailsContext ownsDetails && ownsDetails.ToolId == spec.ToolId,
                        spec.Title + " did not own the descriptor-driven tool context after activation.");
                }

                // Data checks run before rendering, so a descriptor fault is reported without
                // producing a frame for that tool.
                ValidateContext(spec, context);
                frames.Add(RenderFrame(outputDirectory, spec, context));
            }

            // Compares SHA-256 hashes of the written PNG bytes. Seven specs need seven distinct
            // hashes, so any two tool states that render byte-identical frames fail.
            Require(
                frames.Select(frame => frame.Report.Sha256).Distinct(StringComparer.Ordinal).Count() == Specs.Length,
                "Two tool states produced identical visual frames; the matrix is not discriminating every context.");

            // The last activated tool (Arrow) still owns Details; drive the
            // header commands through that retained context.
            var retained = vm.DetailsContext as ToolDetailsContext
                ?? throw new InvalidOperationException("Arrow did not retain Details ownership for command checks.");
            // These commands act on the retained context's sections, so a section that ignores
            // Collapse All or Expand All is caught here.
            vm.CollapseInspectorSectionsCommand.Execute(null);
            Require(retained.Sections.All(static section => !section.IsExpanded), "Collapse All did not collapse descriptor-driven tool sections.");
            vm.ExpandInspectorSectionsCommand.Execute(null);
            Require(retained.Sections.All(static section => section.IsExpanded), "Expand All did not expand descriptor-driven tool sections.");
            // CanExecute is checked first, so a disabled command is reported as unavailable
            // instead of Execute passing silently.
            Require(vm.ShowBoardInspectorCommand.CanExecute(null), "Board inspector navigation was unavailable from an active tool context.");
            vm.ShowBoardInspectorCommand.Execute(null);
            Require(!vm.HasActiveToolDetails && vm.IsInspectorShowingBoardContext,
                "Board inspector navigation did not disarm the active tool and restore board Details.");
            Require(vm.DetailsContext is not ToolDetailsContext, "Disarming the final persistent tool did not return Details ownership to board or selection context.");

            // The matrix reuses the frozen bitmaps captured earlier, so the collapse, expand and
            // navigation steps above do not change it.
            var matrix = RenderMatrix(outputDirectory, frames);
            return new RunResult(frames, matrix);
        }
        finally
        {
            vm.PenHighlighter = originalPenHighlighter;
        }
    }

    /// <summary>
    /// Checks run in order and the first failure throws, so the message names only the first broken
    /// rule for a tool.
    /// </summary>
    private static void ValidateContext(ToolSpec spec, ToolDetailsContext context)
    {
        Require(context.ToolId == spec.ToolId, $"{spec.Title} resolved {context.ToolId} instead of {spec.ToolId}.");
        Require(string.Equals(context.Title, spec.Title, StringComparison.Ordinal),
            $"{spec.Slug} title was '{context.Title}' instead of '{spec.Title}'.");
        Require(string.Equals(context.AutomationId, spec.AutomationId, StringComparison.Ordinal),
            $"{spec.Title} root AutomationId was '{context.AutomationId}'.");
        Require(!string.IsNullOrWhiteSpace(context.Description), $"{spec.Title} has no description.");
        Require(string.Equals(context.Badge, "ACTIVE", StringComparison.Ordinal), $"{spec.Title} has no active-state badge.");
        Require(context.IconData is BitmapSource { PixelWidth: > 0, PixelHeight: > 0 }, $"{spec.Title} has no renderable generated raster icon.");
        // Each tool needs at least two sections, each with at least one entry, and section IDs
        // unique by ordinal comparison.
        Require(context.Sections.Count >= 2, $"{spec.Title} exposed {context.Sections.Count} sections; expected at least two.");
        Require(context.Sections.All(static section => section.Entries.Count > 0), spec.Title + " contains an empty section.");
        Require(context.Sections.Select(section => section.Id).Distinct(StringComparer.Ordinal).Count() == context.Sections.Count,
            spec.Title + " contains duplicate section IDs.");

        // Entries are flattened in section order. The sequence check catches any rename,
        // insertion, removal or reordering. Moving an entry across a section boundary passes if
        // the overall order is unchanged.
        var entries = context.Sections.SelectMany(static section => section.Entries).ToArray();
        var actualEntryIds = entries.Select(static entry => entry.Id).ToArray();
        Require(
            actualEntryIds.SequenceEqual(spec.ExpectedEntryIds, StringComparer.Ordinal),
            $"{spec.Title} field contract changed. Expected [{string.Join(", ", spec.ExpectedEntryIds)}], got [{string.Join(", ", actualEntryIds)}].");

        // A choice entry contributes its own AutomationId followed by one per option. All of these
        // must be non-blank and unique within the tool.
        var automationIds = entries.SelectMany(static entry => entry is ToolDetailsChoiceEntryViewModel choice
            ? choice.Options.Select(option => option.AutomationId).Prepend(entry.AutomationId)
            : [entry.AutomationId]).ToArray();
        Require(automationIds.All(static id => !string.IsNullOrWhiteSpace(id)), spec.Title + " contains an entry without an AutomationId.");
        Require(automationIds.Distinct(StringComparer.Ordinal).Count() == automationIds.Length,
            spec.Title + " contains duplicate AutomationIds.");

        if (spec.ToolId == ToolDetailsId.Pen)
        {
            // Safe to index by ID here because the sequence check above has already pinned the IDs
            // to the expected list.
            var fields = entries.ToDictionary(static entry => entry.Id, StringComparer.Ordinal);
            // The marker slug is the only spec that stands for the highlighter.
            var isHighlighter = string.Equals(spec.Slug, "marker", StringComparison.Ordinal);
            // Smart colour/size are clearly visible only for the matching ink;
            // Pen and Highlighter both retain their manual controls so an
            // authored marker size or colour cannot disappear on mode change.
            Require(fields["pen.smart-colour"].IsVisible != isHighlighter, spec.Title + " Smart colour visibility did not match the active sub-tool.");
            Require(fields["pen.smart-size"].IsVisible == isHighlighter, spec.Title + " Smart size visibility did not match the active sub-tool.");
            Require(fields["pen.colour"].IsEnabled, spec.Title + " colour field was not enabled for its active ink mode.");
            // Opacity and smoothing must be enabled for the pen and disabled for the highlighter.
            foreach (var dormantField in new[] { "pen.opacity", "pen.smoothing" })
            {
                Require(fields[dormantField].IsEnabled != isHighlighter,
                    spec.Title + " field '" + dormantField + "' enabled state was incorrect.");
            }

            // These resolver checks are pure calls, independent of the view model, and run only
            // for the pen spec. Each call passes an authored colour, a board colour and a
            // replacement. The first two cases expect the replacement back, with a contrast ratio
            // of at least 3.0 against the board. The third expects the authored colour back
            // unchanged.
            if (!isHighlighter)
            {
                const uint SelectedBoardWhite = 0xFFF3F4F6;
                const uint SelectedBoardBlack = 0xFF0E1116;
                var lightContrast = PenColorContrastResolver.ResolveReadableColorArgb(0xFFF2F2F2, SelectedBoardWhite, 0xFF111318);
                var darkContrast = PenColorContrastResolver.ResolveReadableColorArgb(0xFF111318, SelectedBoardBlack, 0xFFF1F3F7);
                Require(
                    lightContrast == 0xFF111318
                    && PenColorContrastResolver.ContrastRatio(lightContrast, SelectedBoardWhite) >= 3.0,
                    "Smart colour did not replace the legacy near-white Pen colour on the light board.");
                Require(
                    darkContrast == 0xFFF1F3F7
                    && PenColorContrastResolver.ContrastRatio(darkContrast, SelectedBoardBlack) >= 3.0,
                    "Smart colour did not replace the near-black Pen colour on the dark board.");
                Require(
                    PenColorContrastResolver.ResolveReadableColorArgb(0xFFE15A5A, SelectedBoardWhite, 0xFF111318) == 0xFFE15A5A,
                    "Smart colour replaced an already readable authored Pen colour.");
            }
        }
    }

    private static RenderedFrame RenderFrame(
        string outputDirectory,
        ToolSpec spec,
        ToolDetailsContext context)
    {
        // The view is wrapped in a ScrollViewer inside a fixed-size Border, then laid out and
        // rendered off-screen without a window.
        var control = new ToolDetailsView
        {
            DataContext = context,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Disabling horizontal scrolling constrains the content to the available width. Vertical
        // scrolling stays automatic, which can take space for a scrollbar.
        var scroll = new ScrollViewer
        {
            Content = control,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // A padding of 10 on each side leaves 260 units for the scroll viewer, above the 240
        // minimum width checked below.
        var host = new Border
        {
            Width = FrameWidth,
            Height = FrameHeight,
            Padding = new Thickness(10),
            SnapsToDevicePixels = true,
            Child = scroll,
        };
        // The background is looked up by resource key rather than set to a fixed brush.
        host.SetResourceReference(Border.BackgroundProperty, "Brush.PanelBg");
        TextOptions.SetTextFormattingMode(host, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(host, TextRenderingMode.ClearType);

        // Measure and Arrange are called explicitly because the host never joins a window's
        // layout.
        host.Measure(new Size(FrameWidth, FrameHeight));
        host.Arrange(new Rect(0, 0, FrameWidth, FrameHeight));
        host.UpdateLayout();

        // An offline layout pass never raises Loaded, so raise it on each
        // scrub box before checking their rendered values.
        foreach (var scrub in Descendants<EditorScrubBox>(control))
            scrub.RaiseEvent(new RoutedEventArgs(System.Windows.FrameworkElement.LoadedEvent, scrub));
        // A second layout pass picks up any changes the Loaded handlers made before the scrub
        // boxes are inspected.
        host.UpdateLayout();

        // 280 - 40 = 240 units is the narrowest accepted control width.
        Require(control.ActualWidth >= FrameWidth - 40,
            $"{spec.Title} rendered only {control.ActualWidth:0.#} px wide inside the 280 px sidebar specimen, including its scrollbar allowance.");
        Require(AutomationProperties.GetAutomationId(control) == spec.AutomationId,
            $"{spec.Title} did not bind its root AutomationId into the visual tree.");

        // Expects one rendered InspectorSection per descriptor section, each wider than 200 and
        // taller than 20.
        var sections = Descendants<InspectorSection>(control).ToArray();
        Require(sections.Length == context.Sections.Count,
            $"{spec.Title} rendered {sections.Length} section controls for {context.Sections.Count} descriptors.");
        Require(sections.All(static section => section.ActualWidth > 200 && section.ActualHeight > 20),
            spec.Title + " contains a collapsed-width or zero-height section surface.");

        // The control is prepended because Descendants never yields its root. Blank IDs are
        // dropped before the set is built.
        var renderedAutomationIds = Descendants<DependencyObject>(control)
            .Prepend(control)
            .Select(AutomationProperties.GetAutomationId)
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        // Only visible entries in expanded sections are expected to have realized templates.
        var visibleEntries = context.Sections
            .Where(static section => section.IsExpanded)
            .SelectMany(static section => section.Entries)
            .Where(static entry => entry.IsVisible)
            .ToArray();
        foreach (var entry in visibleEntries)
        {
            Require(renderedAutomationIds.Contains(entry.AutomationId),
                spec.Title + " did not realize the typed template for visible field '" + entry.Id + "'.");
        }

        foreach (var number in visibleEntries.OfType<ToolDetailsNumberEntryViewModel>())
        {
            // SingleOrDefault throws if two scrub boxes share an AutomationId. That exception also
            // propagates as a failed run.
            var scrub = Descendants<EditorScrubBox>(control)
                .SingleOrDefault(control => string.Equals(
                    AutomationProperties.GetAutomationId(control),
                    number.AutomationId,
                    StringComparison.Ordinal));
            Require(scrub is not null && !string.IsNullOrWhiteSpace(scrub.Text),
                spec.Title + " numeric field '" + number.Id + "' rendered without a value.");
        }

        // Pbgra32 at 96 DPI gives exactly 280x500 pixels. Freezing lets RenderMatrix draw the same
        // bitmap later.
        var bitmap = new RenderTargetBitmap(FrameWidth, FrameHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(host);
        bitmap.Freeze();

        var path = Path.Combine(outputDirectory, $"tool-details-{spec.Slug}.png");
        SavePng(bitmap, path);
        // The file is read back so the size floor and hash describe the bytes actually written. A
        // render under 7500 bytes fails.
        var bytes = File.ReadAllBytes(path);
        Require(bytes.Length >= 7500, $"{spec.Title} PNG was unexpectedly small ({bytes.Length:N0} bytes).");

        var report = new FrameReport(
            Slug: spec.Slug,
            Title: context.Title,
            ToolId: context.ToolId.ToString(),
            SectionCount: context.Sections.Count,
            EntryCount: context.Sections.Sum(static section => section.Entries.Count),
            ByteLength: bytes.Length,
            Sha256: Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            Path: path);
        return new RenderedFrame(bitmap, report);
    }

    /// <summary>
    /// Frames fill the sheet row by row. Index 6, for example, lands at x = 0 and y = 2*506 = 1012.
    /// The black background shows through the gaps and the two empty cells of the last row.
    /// </summary>
    private static MatrixReport RenderMatrix(string outputDirectory, IReadOnlyList<RenderedFrame> frames)
    {
        const int columns = 3;
        var rows = (int)Math.Ceiling(frames.Count / (double)columns);
        var width = columns * FrameWidth + (columns - 1) * MatrixGap;
        var height = rows * FrameHeight + (rows - 1) * MatrixGap;
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
            for (var index = 0; index < frames.Count; index++)
            {
                var x = index % columns * (FrameWidth + MatrixGap);
                var y = index / columns * (FrameHeight + MatrixGap);
                drawing.DrawImage(frames[index].Bitmap, new Rect(x, y, FrameWidth, FrameHeight));
            }
        }

        var sheet = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        sheet.Render(visual);
        sheet.Freeze();
        var path = Path.Combine(outputDirectory, "tool-details-matrix.png");
        SavePng(sheet, path);
        var bytes = File.ReadAllBytes(path);
        // Same read-back approach as the frames, with a 40,000-byte floor for the whole sheet.
        Require(bytes.Length >= 40_000, $"The tool Details matrix PNG was unexpectedly small ({bytes.Length:N0} bytes).");
        return new MatrixReport(
            width,
            height,
            bytes.Length,
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            path);
    }

    /// <summary>
    /// Yields a lazy, depth-first, pre-order walk of the visual tree that excludes root itself.
    /// Elements of every type are still traversed, so matches nested under non-matching parents are
    /// found.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root)
        where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
                yield return typed;
            foreach (var descendant in Descendants<T>(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// For example, ["--tool-details-visual-smoke", "out"] gives the full path of "out" relative to
    /// the current directory. A missing next argument or another switch falls back to the generated
    /// diagnostics path.
    /// </summary>
    private static string ResolveOutputDirectory(string[] args, int switchIndex)
    {
        if (switchIndex + 1 >= args.Length || args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal))
            return GeneratedArtifactPaths.Diagnostics("tool-details-visual-smoke");
        return Path.GetFullPath(args[switchIndex + 1]);
    }

    private static void SavePng(BitmapSource bitmap, string path)
    {
        // File.Create truncates an existing file, so each run overwrites earlier frames of the
        // same name.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Serializes with indentation, keeping the anonymous objects' property names as written.
    /// </summary>
    private static void WriteJson(string path, object value) =>
        File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Uses the same report filename as a pass, so a failure replaces any earlier success report in
    /// that directory.
    /// </summary>
    private static void TryWriteFailureReport(string outputDirectory, Exception exception)
    {
        try
        {
            Directory.CreateDirectory(outputDirectory);
            WriteJson(Path.Combine(outputDirectory, "tool-details-visual-smoke-report.json"), new
            {
                Passed = false,
                Failure = exception.ToString(),
            });
        }
        catch
        {
            // The primary failure must remain stderr-visible without masking its cause.
        }
    }

    /// <summary>
    /// Every check in the harness goes through here, and TryRunFromArgs catches the resulting
    /// InvalidOperationException.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Keeps the frozen bitmap for the matrix alongside the report data that is serialized to JSON.
    /// </summary>
    private sealed record RenderedFrame(RenderTargetBitmap Bitmap, FrameReport Report);

    private sealed record RunResult(IReadOnlyList<RenderedFrame> Frames, MatrixReport MatrixReport);

    /// <summary>
    /// Sha256 is lowercase hex of the PNG bytes, and Path is where that file was written.
    /// </summary>
    private sealed record FrameReport(
        string Slug,
        string Title,
        string ToolId,
        int SectionCount,
        int EntryCount,
        int ByteLength,
        string Sha256,
        string Path);

    private sealed record MatrixReport(int Width, int Height, int ByteLength, string Sha256, string Path);
}
