/*
 * Runs a command-line smoke check of contrast-aware pen colour. TryRunFromArgs looks for its
 * switch, runs a fixed list of cases in order, and writes JSON and text reports into an output
 * directory; some cases also write PNG previews and saved board files there. Each case builds its
 * own Fixture, then drives BoardCanvas and MainViewModel through reflection on their non-public
 * members, using the same pen-down, append, commit and resolve paths that pointer input uses. A
 * case fails by throwing from Require. Cases share only the evidence dictionary and the user
 * preferences they change.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Focused smoke for contrast-aware pen ink. The fixture is deliberately
/// narrower than the application shell: it exercises the same BoardCanvas
/// pen resolver as live input, while giving each case an isolated board and
/// cold scene index.
/// </summary>
public static class SmartPenColourSmokeHarness
{
    /// <summary>
    /// The switch is matched with an ordinal, case-insensitive comparison, so any casing of it
    /// triggers the harness.
    /// </summary>
    public const string CommandLineSwitch = "--smart-pen-colour-smoke";
    /// <summary>
    /// Black and White name the two extreme inks, for file labels and for the alternating dense
    /// shapes.
    /// </summary>
    private const uint Black = 0xFF000000U;
    private const uint White = 0xFFFFFFFFU;

    /// <summary>
    /// Returns false when the switch is absent so the caller can carry on normally. Otherwise it
    /// runs every case and returns true, with exitCode 0 when all cases pass and 1 when any fail.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null argument array is treated as empty, which simply reports that the switch is
        // absent.
        var values = args ?? [];
        int index = Array.FindIndex(values,
            value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return false;
        // The argument after the switch is the output directory unless it starts with "--". For
        // example, "--smart-pen-colour-smoke out" writes to ./out made absolute, while
        // "--smart-pen-colour-smoke --other" falls back to the generated diagnostics path.
        string directory = Path.GetFullPath(index + 1 < values.Length
            && !values[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? values[index + 1]
            : GeneratedArtifactPaths.Diagnostics("smart-pen-colour-smoke"));
        Directory.CreateDirectory(directory);
        // The preferences scope lives until the method returns, covering every case, because cases
        // and Fixture write to UserPreferencesService.Current.
        using var harnessPreferences = UserPreferencesService.PreserveCurrentForDiagnostics();
        var results = new List<CaseResult>();
        var evidence = new Dictionary<string, object>();
        // Cases run in the listed order. The lambdas capture the output directory and the shared
        // evidence dictionary, which only some cases write to.
        foreach (var (name, action) in new (string Name, Action Run)[]
        {
            ("LightAndDarkBoardBackgrounds", CheckBoardBackgrounds),
            ("LightAndDarkShapes", CheckShapes),
            ("ReadableColourAndOpacity", CheckReadableColour),
            ("DisabledHighlighterAndGradient", CheckOptOutModes),
            ("RasterPixelsTransparencyAndStacking", CheckRasterPixels),
            ("RotatedAndCroppedImageCoordinates", CheckImageTransforms),
            ("GesturePreviewCommitAndHistory", () => CheckGestureAndHistory(directory, evidence)),
            ("JoinedStrokePreservesAuthoredPaint", CheckJoinedPaint),
            ("PolylineCancellationSettingsAndStaleSource", CheckPolylinePaint),
            ("NoSamplingDuringPointerMotionOrPreview", () => CheckGestureWork(evidence)),
            ("BoundedColdAndDenseBoardFallback", CheckBoundedFallback),
            ("WarmSamplingPerformance", () => CheckPerformance(evidence)),
        })
        {
            // A case passes when its action returns without throwing. Any exception records its
            // full text and the loop moves on, so one failure never stops later cases.
            try { action(); results.Add(new CaseResult(name, true, null)); }
            catch (Exception ex) { results.Add(new CaseResult(name, false, ex.ToString())); Console.Error.WriteLine($"SMART PEN COLOUR SMOKE FAILURE: {name}: {ex.Message}"); }
        }
        int failures = results.Count(result => !result.Passed);
        string summary = $"SMART PEN COLOUR SMOKE: {results.Count - failures}/{results.Count} passed, {failures} failed.";
        // The JSON report holds every case result plus whatever evidence the passing or partly run
        // cases added.
        File.WriteAllText(Path.Combine(directory, "smart-pen-colour-smoke.json"), JsonSerializer.Serialize(new { Timestamp = DateTime.UtcNow, Passed = failures == 0, Summary = summary, Cases = results, Evidence = evidence }, new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(Path.Combine(directory, "smart-pen-colour-smoke.txt"), summary + Environment.NewLine + string.Join(Environment.NewLine, results.Select(result => $"{(result.Passed ? "PASS" : "FAIL")} {result.Name}: {result.Error}")));
        Console.WriteLine(summary);
        exitCode = failures == 0 ? 0 : 1;
        return true;
    }

    /// <summary>
    /// Checks the bare board with no items. The presented background brush is forced to pure black
    /// and then pure white, and ink equal to that background must come back with the opposite
    /// lightness at an empty point.
    /// </summary>
    private static void CheckBoardBackgrounds()
    {
        using var fixture = new Fixture();
        fixture.Warm();
        foreach (uint background in new[] { 0xFF000000U, 0xFFFFFFFFU })
        {
            // Builds an opaque brush from the RGB bytes of the ARGB value and freezes it before it
            // is stored on the canvas.
            var brush = new SolidColorBrush(Color.FromArgb(255, (byte)(background >> 16), (byte)(background >> 8), (byte)background)); brush.Freeze();
            // Clearing the gradient field makes the solid brush the only presented background the
            // resolver can see.
            typeof(BoardCanvas).GetField("_smartPenPresentedBackground", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(fixture.Canvas, brush);
            typeof(BoardCanvas).GetField("_smartPenPresentedGradient", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(fixture.Canvas, null);
            // Ink the same colour as the background is the worst case, so a contrasting result is
            // required.
            fixture.Vm.PenColorArgb = background;
            Require(IsLight(fixture.Resolve(new Point(100, 100))) != IsLight(background), "The presented board background did not produce contrasting ink.");
        }
    }
    private static void CheckShapes()
    {
        // Places a black square at 0..200 and a white one at 240..440. The probes at x=100 and
        // x=340 land in the middle of each.
        using var fixture = new Fixture(); fixture.Shape(0xFF000000, new Rect(0, 0, 200, 200)); fixture.Shape(0xFFFFFFFF, new Rect(240, 0, 200, 200)); fixture.Warm();
        // Ink is replaced only where it would vanish. Black over black turns light, while black
        // over white must come back unchanged, and the same holds for white ink.
        fixture.Vm.PenColorArgb = 0xFF000000; Require(IsLight(fixture.Resolve(new Point(100, 100))), "Black ink stayed invisible on a black shape.");
        Require(fixture.Resolve(new Point(340, 100)) == 0xFF000000, "Black ink changed on a white shape.");
        fixture.Vm.PenColorArgb = 0xFFFFFFFF; Require(!IsLight(fixture.Resolve(new Point(340, 100))), "White ink stayed invisible on a white shape.");
        Require(fixture.Resolve(new Point(100, 100)) == 0xFFFFFFFF, "White ink changed on a black shape.");
    }
    private static void CheckReadableColour()
    {
        // White shape on the left, black on the right, so every probe below tests an ink that
        // already contrasts with its surface.
        using var fixture = new Fixture(); fixture.Shape(0xFFFFFFFF, new Rect(0, 0, 200, 200)); fixture.Shape(0xFF000000, new Rect(240, 0, 200, 200)); fixture.Warm();
        fixture.Vm.PenColorArgb = 0xFF153CA8; Require(fixture.Resolve(new Point(100, 100)) == 0xFF153CA8, "Readable blue ink on white was unnecessarily replaced.");
        fixture.Vm.PenColorArgb = 0xFFFFD65A; Require(fixture.Resolve(new Point(340, 100)) == 0xFFFFD65A, "Readable yellow ink on black was unnecessarily replaced.");
        // Only the alpha byte is compared: 0x70 black over the black shape may change colour, but
        // must keep alpha 0x70.
        fixture.Vm.PenColorArgb = 0x70000000; Require(fixture.Resolve(new Point(340, 100)) >> 24 == 0x70, "Smart colour changed the selected ink opacity.");
    }
    private static void CheckOptOutModes()
    {
        // A black shape covers every probe and the ink is black, so any sampling that did happen
        // would change the result.
        using var fixture = new Fixture(); fixture.Shape(0xFF000000, new Rect(0, 0, 400, 300)); fixture.Warm(); fixture.Vm.PenColorArgb = 0xFF000000;
        // The baseline count is read after smart colour is switched off. The final check then
        // covers this mode, the highlighter, the gradient and the full gesture.
        fixture.Vm.PenSmartColor = false; long samplesBefore = fixture.Canvas.SmartPenBackgroundSampleCount;
        Require(fixture.Resolve(new Point(100, 100)) == 0xFF000000, "Disabling smart colour did not retain the selected ink.");
        fixture.Vm.PenSmartColor = true; fixture.Vm.PenHighlighter = true; fixture.Vm.PenHighlighterColorArgb = 0x66FFFF00;
        // With the highlighter on, the resolver must return the active paint reported by the view
        // model rather than a contrast replacement.
        Require(fixture.Resolve(new Point(100, 100)) == fixture.Vm.ActivePenColorArgb, "Smart colour replaced the highlighter paint.");
        fixture.Vm.PenHighlighter = false;
        var gradient = new uint[] { 0xFF000000, 0xFF264FBC, 0xFFFFFFFF };
        fixture.Vm.SetPenGradient(gradient);
        // With a gradient set, the base swatch comes back unchanged even though black on black
        // would otherwise be replaced.
        Require(fixture.Resolve(new Point(100, 100)) == fixture.Vm.PenColorArgb, "Smart colour replaced the gradient's base colour.");
        // The gesture from x=50 to x=200 crosses the black shape. The committed stroke must be the
        // only stroke item and must carry the exact gradient stops.
        fixture.Begin(new Point(50, 100)); fixture.Commit(new Point(200, 100));
        Require(fixture.Vm.Board.Items.Single(item => item.IsStroke).StrokeGradientArgb.SequenceEqual(gradient), "The authored gradient did not survive the pen gesture.");
        Require(fixture.Canvas.SmartPenBackgroundSampleCount == samplesBefore, "An opted-out pen mode sampled board content.");
    }
    private static void CheckRasterPixels()
    {
        // White shape below, then an image over the same 400x300 area whose 64-pixel source is
        // black for columns under 32 and fully transparent elsewhere.
        using var fixture = new Fixture(); fixture.Shape(0xFFFFFFFF, new Rect(0, 0, 400, 300));
        fixture.Image(new Rect(0, 0, 400, 300), (x, _) => x < 32 ? 0xFF000000U : 0U); fixture.Warm(); fixture.Vm.PenColorArgb = 0xFF000000;
        // With the source stretched across 400 world units, x=100 falls in the black left half and
        // x=300 in the transparent right half, where the white shape shows through.
        Require(IsLight(fixture.Resolve(new Point(100, 150))), "Loaded black image pixels did not produce visible light ink.");
        Require(fixture.Resolve(new Point(300, 150)) == 0xFF000000, "Transparent image pixels hid the white shape underneath.");
        // The later shape gets a higher Z from NextZ, so it sits in front of the image. Warm is
        // repeated because the board changed since the last index build.
        fixture.Shape(0xFFFFFFFF, new Rect(50, 80, 100, 100)); fixture.Warm(); Require(fixture.Resolve(new Point(100, 130)) == 0xFF000000, "A frontmost white shape did not occlude a black image.");
        // A second, fully white image at 500..620 tests the opposite case with white ink.
        fixture.Image(new Rect(500, 0, 120, 120), (_, _) => 0xFFFFFFFF); fixture.Warm(); fixture.Vm.PenColorArgb = 0xFFFFFFFF;
        Require(!IsLight(fixture.Resolve(new Point(560, 60))), "Loaded white image pixels did not produce visible dark ink.");
    }
    private static void CheckImageTransforms()
    {
        // A large white shape behind everything makes any probe outside the images read as white.
        using var fixture = new Fixture(); fixture.Shape(0xFFFFFFFF, new Rect(-500, -500, 1200, 1000));
        // Both images have a black left half and a white right half of the source. One is rotated
        // 90 degrees about its bounds; the other keeps only the right half through a normalized
        // crop of x .5, width .5.
        var rotated = fixture.Image(new Rect(0, 0, 200, 100), (x, _) => x < 32 ? 0xFF000000U : 0xFFFFFFFFU); rotated.Rotation = 90;
        var cropped = fixture.Image(new Rect(300, 0, 200, 100), (x, _) => x < 32 ? 0xFF000000U : 0xFFFFFFFFU); cropped.SetCropNormalized(new Rect(.5, 0, .5, 1));
        fixture.Warm(); fixture.Vm.PenColorArgb = 0xFF000000;
        // The probes at (100,0) and (100,100) sit above and below the rotated item's centre at
        // (100,50). After rotation the upper one must read the black source half and the lower one
        // the white half.
        Require(IsLight(fixture.Resolve(new Point(100, 0))), "Rotation did not map the upper displayed half to the black source half.");
        Require(fixture.Resolve(new Point(100, 100)) == 0xFF000000, "Rotation did not map the lower displayed half to the white source half.");
        fixture.Vm.PenColorArgb = 0xFFFFFFFF;
        // The crop excludes the black half, so the cropped item's centre must read white and white
        // ink must turn dark.
        Require(!IsLight(fixture.Resolve(Center(cropped.WorldBounds))), "Normalized cropping sampled the excluded black source half.");
    }
    /// <summary>
    /// For each ink, the board is filled with the same colour. The case then checks pen-down
    /// capture, the rendered preview, commit, undo and redo, and a packed save and reload, and
    /// saves a preview PNG and an evidence entry.
    /// </summary>
    private static void CheckGestureAndHistory(string directory, Dictionary<string, object> evidence)
    {
        foreach (uint pen in new[] { 0xFF000000U, 0xFFFFFFFFU })
        {
            using var fixture = new Fixture(); fixture.Shape(pen, new Rect(0, 0, 640, 480)); fixture.Warm();
            fixture.Vm.PenColorArgb = pen; fixture.Vm.PenWidthPx = 12; fixture.Begin(new Point(80, 200));
            // The contrasting paint must already be captured by BeginPenStroke, before any
            // movement.
            uint captured = fixture.CapturedColour; Require(IsLight(captured) != IsLight(pen), "The gesture did not capture contrasting paint at pen-down.");
            fixture.Append(new Point(240, 200)); fixture.Invoke("UpdatePenPreviewPoint", new Point(400, 200));
            // Changing the swatch to magenta and turning smart colour off after pen-down checks
            // that the preview and the commit use the snapshot, not live settings.
            fixture.Vm.PenColorArgb = 0xFFFF00FF; fixture.Vm.PenSmartColor = false;
            // The overlay is rendered over a surface painted in the pen colour, which is the same
            // colour the board fill uses.
            var bitmap = fixture.RenderOverlay(pen); uint rendered = Pixel(bitmap, 240, 200);
            Require(IsLight(rendered) != IsLight(pen), "The real pen overlay did not display the captured contrasting paint.");
            // Shifts 0, 8 and 16 select the blue, green and red channels; alpha is not compared.
            foreach (int shift in new[] { 0, 8, 16 })
            {
                // The expected channel is 90% captured paint plus 10% surface. For example, white
                // paint over black gives 255*.9 = 229.5, and the rendered byte must be within 3 of
                // it.
                double expected = ((captured >> shift) & 255) * .9 + ((pen >> shift) & 255) * .1;
                Require(Math.Abs(((int)(rendered >> shift) & 255) - expected) <= 3, "The preview pixel differs from the captured paint composited over the surface.");
            }
            string label = pen == Black ? "black" : "white"; SavePng(bitmap, Path.Combine(directory, $"smart-pen-{label}-preview.png"));
            fixture.Commit(new Point(400, 200));
            // The magenta swatch set after pen-down must not reach the stored stroke.
            Require(fixture.Vm.Board.Items.Single(item => item.IsStroke).StrokeColorArgb == captured, "Committed colour differs from the preview snapshot.");
            fixture.Vm.Undo(); Require(!fixture.Vm.Board.Items.Any(item => item.IsStroke), "Undo retained the smart-colour stroke.");
            fixture.Vm.Redo(); Require(fixture.Vm.Board.Items.Single(item => item.IsStroke).StrokeColorArgb == captured, "Redo changed the stored smart-colour stroke.");
            string dropletPath = Path.Combine(directory, $"smart-pen-{label}.inref");
            // Builds the document through the private overload that takes a single string path,
            // the same one the view model uses for saving.
            var document = (BoardDocument)typeof(MainViewModel).GetMethod("BuildDocumentForPath", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null)!
                .Invoke(fixture.Vm, new object[] { dropletPath })!;
            InRefProjectFormat.Save(dropletPath, document);
            // A separate view model reloads the saved file, so the stored colour is read back from
            // disk rather than from memory. It is disposed at the end of each iteration.
            using var reopened = new MainViewModel(true, true);
            reopened.ApplyHistoryDocument(InRefProjectFormat.Load(dropletPath), dropletPath, null, false);
            Require(reopened.Board.Items.Single(item => item.IsStroke).StrokeColorArgb == captured, "Packed board save/reload changed the authored smart colour.");
            evidence[$"{label}Gesture"] = new { CapturedHex = $"{captured:X8}", RenderedHex = $"{rendered:X8}", DropletPath = dropletPath };
        }
    }

    /// <summary>
    /// A joined stroke must keep the source stroke's authored blue even over a white surface, and
    /// the join must not sample the background.
    /// </summary>
    private static void CheckJoinedPaint()
    {
        using var fixture = new Fixture(); fixture.Shape(0xFFFFFFFF, new Rect(0, 0, 500, 300));
        // A stroke item is built directly, with a single local path from (50,100) to (150,100), so
        // its endpoint at (150,100) can serve as a join target.
        var source = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 200, 120, false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Stroke, StrokeColorArgb = 0xFF1244AA, Z = fixture.Vm.Board.NextZ(), Scale = 1
        };
        source.SetStrokeLocalPaths(new[] { new[] { new Point(50, 100), new Point(150, 100) } });
        fixture.Vm.Board.Add(source, markDirty: true, autoAssignName: false);
        // The index is warmed before the join lookup. Auto-join is switched on after Fixture
        // turned it off.
        fixture.Warm(); UserPreferencesService.Current.PenAutoJoinOnEndpointRelease = true;
        // The candidate is passed back into BeginPenStroke unchanged, as an opaque object.
        object? candidate = fixture.Invoke("FindPenJoinCandidate", new Point(150, 100), null);
        Require(candidate != null, "The source stroke endpoint could not be joined.");
        long samplesBeforeGesture = fixture.Canvas.SmartPenBackgroundSampleCount;
        fixture.Begin(new Point(150, 100), candidate);
        Require(fixture.CapturedColour == source.StrokeColorArgb, "Joined preview did not retain the source stroke paint.");
        fixture.Commit(new Point(300, 130));
        Require(fixture.Vm.Board.Items.Single(item => item.IsStroke).StrokeColorArgb == source.StrokeColorArgb, "Smart colour recoloured a joined authored stroke.");
        Require(fixture.Canvas.SmartPenBackgroundSampleCount == samplesBeforeGesture, "Joining a styled source performed an unnecessary sample.");
    }
    /// <summary>
    /// Covers connected-line anchors in four steps: the anchor's captured paint must survive
    /// beginning and cancelling a segment, must follow deliberate swatch and highlighter changes,
    /// must adopt a joined source's paint, and must resample once that source is removed.
    /// </summary>
    private static void CheckPolylinePaint()
    {
        using var fixture = new Fixture();
        fixture.Shape(0xFF000000, new Rect(0, 0, 500, 300));
        fixture.Warm(); fixture.Vm.PenColorArgb = 0xFF000000;
        // Starting the polyline over the black shape with black ink should capture light anchor
        // paint.
        fixture.Invoke("StartPenPolyline", new Point(50, 100), null);
        uint anchor = fixture.CapturedColour;
        Require(IsLight(anchor), "Connected-line anchor did not capture readable paint.");
        long sampleCount = fixture.Canvas.SmartPenBackgroundSampleCount;
        fixture.Begin(new Point(50, 100));
        fixture.Invoke("CancelPenStroke");
        // Both the captured colour and the private captured flag must survive the cancel, so the
        // anchor still holds paint for its next segment.
        Require(fixture.CapturedColour == anchor
            && (bool)typeof(BoardCanvas).GetField("_penGesturePaintCaptured", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(fixture.Canvas)!,
            "Cancelling a connected segment discarded the waiting anchor's captured paint.");
        Require(fixture.Canvas.SmartPenBackgroundSampleCount == sampleCount,
            "Beginning or cancelling the anchored segment resampled its paint.");

        fixture.Vm.PenSmartColor = false;
        fixture.Vm.PenColorArgb = 0xFF4488CC;
        // With smart colour off, refreshing the waiting anchor must take the raw swatch
        // 0xFF4488CC.
        fixture.Invoke("RefreshWaitingPenGesturePaint", fixture.Vm);
        Require(fixture.CapturedColour == 0xFF4488CC,
            "A waiting anchor did not respond to a deliberate swatch change.");
        fixture.Vm.PenHighlighter = true; fixture.Vm.PenHighlighterColorArgb = 0x66FFFF00;
        fixture.Invoke("RefreshWaitingPenGesturePaint", fixture.Vm);
        Require(fixture.CapturedColour == fixture.Vm.PenHighlighterColorArgb,
            "A waiting anchor retained pen paint after changing to highlighter.");
        // The polyline is closed before the joined-source scenario so the next anchor starts
        // fresh.
        fixture.Invoke("CancelPenPolyline");

        fixture.Vm.PenHighlighter = false;
        fixture.Vm.PenSmartColor = true; fixture.Vm.PenColorArgb = 0xFF000000;
        UserPreferencesService.Current.PenAutoJoinOnEndpointRelease = true;
        var source = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 200, 120, false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Stroke,
            StrokeColorArgb = 0xFFCC2200,
            Z = fixture.Vm.Board.NextZ(),
            Scale = 1,
        };
        source.SetStrokeLocalPaths(new[] { new[] { new Point(50, 100), new Point(150, 100) } });
        fixture.Vm.Board.Add(source, markDirty: true, autoAssignName: false);
        fixture.Warm();
        object? joinCandidate = fixture.Invoke("FindPenJoinCandidate", new Point(150, 100), null);
        Require(joinCandidate != null,
            "The connected-line source fixture did not expose its endpoint.");
        fixture.Invoke("StartPenPolyline", new Point(150, 100), joinCandidate);
        Require(fixture.CapturedColour == source.StrokeColorArgb,
            "The connected-line anchor lost its joined source paint.");
        // The source is removed and the index rewarmed, but the old candidate object is still
        // passed to Begin.
        fixture.Vm.Board.Remove(source, markDirty: true);
        fixture.Warm();
        fixture.Begin(new Point(150, 100), joinCandidate);
        // Over the black shape, a fresh sample gives light ink, which also differs from the
        // removed source's red.
        Require(IsLight(fixture.CapturedColour) && fixture.CapturedColour != source.StrokeColorArgb,
            "A removed anchor source continued supplying paint instead of capturing the current surface.");
        fixture.Invoke("CancelPenStroke");
        fixture.Invoke("CancelPenPolyline");
    }

    /// <summary>
    /// Checks that sampling stays bounded. A cold index must use the surface fallback without a
    /// synchronous rebuild, and a warm but dense point query must visit no more than 512
    /// candidates.
    /// </summary>
    private static void CheckBoundedFallback()
    {
        using var fixture = new Fixture(); fixture.Vm.PenColorArgb = 0xFF000000; fixture.Shape(0xFF000000, new Rect(0, 0, 200, 200));
        // Marking the index dirty without calling Warm leaves it cold for the first resolve.
        fixture.Invoke("MarkSceneIndexDirty"); int rebuilds = fixture.Canvas.PerformanceSceneIndexFullRebuildCount;
        fixture.Resolve(new Point(100, 100));
        Require(fixture.Canvas.SmartPenBackgroundUsedFallback, "A cold smart-colour sample did not use its bounded surface fallback.");
        Require(fixture.Canvas.PerformanceSceneIndexFullRebuildCount == rebuilds, "A cold smart-colour sample rebuilt the board index synchronously.");
        // 600 shapes share the same rectangle, alternating black and white, so every one of them
        // contains the probe point.
        for (int i = 0; i < 600; i++) fixture.Shape(i % 2 == 0 ? Black : White, new Rect(0, 0, 200, 200));
        fixture.Warm(); rebuilds = fixture.Canvas.PerformanceSceneIndexFullRebuildCount; fixture.Resolve(new Point(100, 100));
        Require(fixture.Canvas.SmartPenBackgroundUsedFallback && fixture.Canvas.SmartPenBackgroundCandidateVisits <= 512, "A dense point query exceeded the bounded candidate budget.");
        Require(fixture.Canvas.PerformanceSceneIndexFullRebuildCount == rebuilds, "Sampling rebuilt an already warm scene index.");
    }
    private static void CheckGestureWork(Dictionary<string, object> evidence)
    {
        // A full-board black image with black ink means the single sample at pen-down gives a
        // non-trivial result.
        using var fixture = new Fixture(); fixture.Image(new Rect(0, 0, 640, 480), (_, _) => 0xFF000000); fixture.Warm(); fixture.Vm.PenColorArgb = 0xFF000000;
        long samplesBefore = fixture.Canvas.SmartPenBackgroundSampleCount; fixture.Begin(new Point(20, 100));
        // The sample, pixel-read and candidate counters are all taken right after pen-down, and
        // the later work is compared against them.
        long sampleCount = fixture.Canvas.SmartPenBackgroundSampleCount, reads = fixture.Canvas.SmartPenBackgroundPixelReads, candidates = fixture.Canvas.SmartPenBackgroundCandidateVisits;
        Require(sampleCount == samplesBefore + 1, "A pen gesture did not sample exactly once at pen-down.");
        // The 2000 appended points step 0.2 along x, from about 20 to 420, and wave up to 20 units
        // either side of y=100.
        for (int i = 1; i <= 2000; i++) fixture.Append(new Point(20 + i * 0.2, 100 + Math.Sin(i * .01) * 20));
        // Overlay renders must draw the captured paint without resampling.
        for (int i = 0; i < 32; i++) fixture.RenderOverlay(0xFF000000);
        Require(sampleCount == fixture.Canvas.SmartPenBackgroundSampleCount && reads == fixture.Canvas.SmartPenBackgroundPixelReads
            && candidates == fixture.Canvas.SmartPenBackgroundCandidateVisits, "Pointer motion or overlay rendering repeated background sampling work.");
        // Commit must reuse the captured colour, so the sample count must not grow.
        fixture.Commit(new Point(430, 100)); Require(sampleCount == fixture.Canvas.SmartPenBackgroundSampleCount, "Commit sampled again instead of preserving captured colour.");
        evidence["GestureWork"] = new { PointerEvents = 2000, OverlayRenders = 32, SampleCount = sampleCount - samplesBefore, PixelReads = reads };
    }
    private static void CheckPerformance(Dictionary<string, object> evidence)
    {
        // A black image under the probe, plus 2500 white shapes far away in a 50-wide grid
        // starting at (5000,5000) with 400-unit spacing; for example, i=51 lands at (5400,5400).
        using var fixture = new Fixture(); fixture.Image(new Rect(0, 0, 640, 480), (_, _) => 0xFF000000);
        for (int i = 0; i < 2500; i++) fixture.Shape(0xFFFFFFFF, new Rect(5000 + (i % 50) * 400, 5000 + (i / 50) * 400, 100, 100));
        fixture.Warm(); fixture.Vm.PenColorArgb = 0xFF000000; var point = new Point(100, 100);
        // 100 untimed resolves come before the measured loop.
        for (int i = 0; i < 100; i++) fixture.Resolve(point);
        int builds = fixture.Canvas.PerformanceSceneIndexFullRebuildCount; long bytes = GC.GetAllocatedBytesForCurrentThread(); long candidates = 0; var sw = Stopwatch.StartNew();
        // Candidate visits are read after every resolve and summed over the 10000 timed samples.
        for (int i = 0; i < 10000; i++) { fixture.Resolve(point); candidates += fixture.Canvas.SmartPenBackgroundCandidateVisits; }
        sw.Stop(); bytes = GC.GetAllocatedBytesForCurrentThread() - bytes;
        Require(fixture.Canvas.PerformanceSceneIndexFullRebuildCount == builds, "Repeated samples rebuilt the scene index.");
        // 40000 over 10000 samples is an average of at most 4 candidates, so the distant grid must
        // stay out of the local query.
        Require(candidates <= 40000, "Far-away board items leaked into the local sampling query.");
        // Average is in microseconds: milliseconds times 1000 divided by the 10000 samples.
        evidence["WarmSampling"] = new { BoardItems = fixture.Vm.Board.Items.Count, Samples = 10000, Elapsed = sw.Elapsed.TotalMilliseconds, Average = sw.Elapsed.TotalMilliseconds * 1000 / 10000, AverageBytesPerSample = bytes / 10000.0, AverageCandidates = candidates / 10000.0, Rebuilds = fixture.Canvas.PerformanceSceneIndexFullRebuildCount - builds };
    }

    private static Point Center(Rect r) => new(r.X + r.Width * .5, r.Y + r.Height * .5);
    /// <summary>
    /// Uses Rec. 709 luma weights on the RGB bytes, ignoring alpha, with a threshold of 127. For
    /// example, 0xFFFFD65A gives about 54.2 + 153.1 + 6.5 = 213.8, so it counts as light.
    /// </summary>
    private static bool IsLight(uint argb) => ((argb >> 16) & 255) * .2126 + ((argb >> 8) & 255) * .7152 + (argb & 255) * .0722 > 127;
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    private static void SavePng(BitmapSource bitmap, string path) { var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using var stream = File.Create(path); encoder.Save(stream); }
    /// <summary>
    /// Copies one 4-byte pixel stored in B, G, R, A order and repacks it as ARGB. The stride of 4
    /// covers the single-pixel row.
    /// </summary>
    private static uint Pixel(BitmapSource bitmap, int x, int y) { var pixel = new byte[4]; bitmap.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0); return ((uint)pixel[3] << 24) | ((uint)pixel[2] << 16) | ((uint)pixel[1] << 8) | pixel[0]; }
    private sealed record CaseResult(string Name, bool Passed, string? Error);

    /// <summary>
    /// Gives each case a freshly cleared board, with the view model bound to a 640x480 canvas, plus
    /// reflection helpers for the canvas's private pen paths. Dispose unbinds the canvas and
    /// disposes the view model.
    /// </summary>
    private sealed class Fixture : IDisposable
    {
        public MainViewModel Vm { get; }
        public BoardCanvas Canvas { get; }
        public Fixture()
        {
            // Preferences are reset on every construction because earlier cases leave auto-join or
            // smart colour changed.
            UserPreferencesService.Current.PenAutoJoinOnEndpointRelease = false;
            UserPreferencesService.Current.PenSmartColor = true;
            // Highlighter, gradient, smoothing and snapping are switched off so that only smart
            // colour can alter paint or points.
            Vm = new MainViewModel(true, true); Vm.Board.Clear(); Vm.PenToolEnabled = true; Vm.PenHighlighter = false; Vm.PenSmartColor = true; Vm.SetPenGradient(null); Vm.PenSmoothing = 0; Vm.SnapEnabled = false;
            Canvas = new BoardCanvas { ViewModel = Vm, Width = 640, Height = 480 }; Canvas.Measure(new Size(640, 480)); Canvas.Arrange(new Rect(0, 0, 640, 480));
            // An identity world-to-screen matrix makes board coordinates match canvas pixels, so
            // the probe points and the rendered pixels line up.
            typeof(BoardCanvas).GetField("_worldToScreen", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(Canvas, System.Windows.Media.Matrix.Identity);
        }
        public ImageItemViewModel Shape(uint fill, Rect bounds)
        {
            var item = Item(bounds); item.Kind = ImageItemViewModel.BoardObjectKind.Shape; item.ShapePreset = ImageItemViewModel.ShapePresetKind.Rectangle; item.ShapeFillArgb = fill; item.ShapeBorderWidthPx = 0; Vm.Board.Add(item, markDirty: true, autoAssignName: false); return item;
        }
        public ImageItemViewModel Image(Rect bounds, Func<int, int, uint> colour)
        {
            // A 64x64 BGRA buffer with a stride of 256, which is 64 pixels times 4 bytes.
            var pixels = new byte[64 * 64 * 4];
            // Each ARGB value from the callback is written in B, G, R, A byte order to match
            // Bgra32.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) { uint c = colour(x, y); int o = (y * 64 + x) * 4; pixels[o] = (byte)c; pixels[o + 1] = (byte)(c >> 8); pixels[o + 2] = (byte)(c >> 16); pixels[o + 3] = (byte)(c >> 24); }
            var bitmap = BitmapSource.Create(64, 64, 96, 96, PixelFormats.Bgra32, null, pixels, 256); bitmap.Freeze();
            var item = Item(bounds); item.RasterDocument = RasterDocumentViewModel.FromBitmap(bitmap, "Background", "smart-colour-fixture.png"); Vm.Board.Add(item, markDirty: true, autoAssignName: false); return item;
        }
        private ImageItemViewModel Item(Rect bounds) => new(string.Empty, new FileStamp(0, 0), (int)bounds.Width, (int)bounds.Height, false, false, false) { X = bounds.X, Y = bounds.Y, Z = Vm.Board.NextZ(), Scale = 1 };
        /// <summary>
        /// Builds the scene index for the current board. Callers rerun it after adding or removing
        /// items so that sampling sees a warm index.
        /// </summary>
        public void Warm() => Invoke("EnsureSceneIndex", new object[] { Vm.Board });
        public uint Resolve(Point point) => Canvas.ResolveSmartPenColorArgb(Vm, point);
        /// <summary>
        /// Reads the paint captured for the current or waiting gesture straight from the canvas's
        /// private field.
        /// </summary>
        public uint CapturedColour => (uint)typeof(BoardCanvas).GetField("_penGestureColorArgb", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Canvas)!;
        public void Begin(Point point, object? candidate = null) => Invoke("BeginPenStroke", Vm, point, candidate);
        public void Append(Point point) => Invoke("TryAppendPenPoint", Vm, point);
        public void Commit(Point point) => Invoke("CommitPenStroke", Vm, point);
        /// <summary>
        /// Looks up a non-public instance method by name only, and passes the arguments through as
        /// given.
        /// </summary>
        public object? Invoke(string name, params object?[] args) => typeof(BoardCanvas).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Canvas, args);
        public BitmapSource RenderOverlay(uint background)
        {
            // The surface rectangle is drawn first, then the pen overlay on top of it, with a
            // viewport that matches the full canvas at scale 1.
            var visual = new DrawingVisual(); using (var dc = visual.RenderOpen()) { dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(255, (byte)(background >> 16), (byte)(background >> 8), (byte)background)), null, new Rect(0, 0, 640, 480)); Invoke("DrawPenOverlay", dc, Vm, new ViewportState(new Rect(0, 0, 640, 480), 1)); }
            var bitmap = new RenderTargetBitmap(640, 480, 96, 96, PixelFormats.Pbgra32); bitmap.Render(visual); bitmap.Freeze(); return bitmap;
        }
        /// <summary>
        /// Clears the diagnostic polyline cursor and unbinds the view model before disposing it.
        /// </summary>
        public void Dispose() { Canvas.SetPenPolylineCursorForDiagnostics(null); Canvas.ViewModel = null; Vm.Dispose(); }
    }
}
