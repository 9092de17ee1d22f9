/*
 * Runs pen endpoint-join geometry checks when the app is launched with a specific switch, then
 * writes JSON and text reports and sets a process exit code. TryRunFromArgs finds the switch,
 * picks an artifact folder and runs each named check in order, treating any exception as a
 * failure. Each check builds a Fixture: a MainViewModel with an emptied board and a BoardCanvas
 * that is never shown, whose private world-to-screen matrix is set to the requested zoom. The
 * checks call the canvas's private find, begin, append and commit pen methods by reflection. They
 * read the outcome back through WorldPath, which maps stroke-local points to world space. Checks
 * share the global preferences object, and each Fixture resets the join settings when it is built.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Deterministic geometry smoke for BoardCanvas endpoint joining. The assertions live entirely in world space and touch only a detached
/// view-model/canvas, driving the real pointer-commit path without opening a visible window.
/// </summary>
public static class PenJoinSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively at any position in the argument list.
    /// </summary>
    public const string CommandLineSwitch = "--pen-join-smoke";

    /// <summary>
    /// Error holds the full exception text on failure and null on a pass; both reports serialize
    /// it.
    /// </summary>
    private sealed record CaseResult(string Name, bool Passed, string? Error);

    /// <summary>True only for an explicitly requested pen-join auxiliary run; ordinary launches stay untouched.</summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        // Stays 0 when the switch is absent, so a false return never signals failure.
        exitCode = 0;
        // A null argument array is treated as empty, so the method returns false.
        var switchIndex = Array.FindIndex(args ?? [], value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0) return false;

        // The argument after the switch is the artifact folder unless it starts with "--". For
        // example, "--pen-join-smoke out" uses ./out made absolute against the current directory,
        // while "--pen-join-smoke --other" falls back to the generated diagnostics path.
        var artifactDir = Path.GetFullPath(switchIndex + 1 < args!.Length && !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[switchIndex + 1]
            : GeneratedArtifactPaths.Diagnostics("pen-join-smoke"));
        Directory.CreateDirectory(artifactDir);

        // The scope is taken before any check changes UserPreferencesService.Current and is
        // disposed only when this method returns.
        using var preferences = UserPreferencesService.PreserveCurrentForDiagnostics();
        // Each check signals failure only by throwing; the last entry runs checks defined in
        // another class.
        var checks = new List<(string Name, Action Check)>
        {
            ("ShortOpenEndpointsAcrossZoom", CheckShortEndpoints),
            ("ClosedAndNearlyClosedPaths", CheckClosedPaths),
            ("StraightSegmentEndJoin", CheckStraightEndJoin),
            ("SmoothedExtensionHistory", CheckSmoothedExtension),
            ("MultipathExtensionPreservesOtherPaths", CheckMultipathExtension),
            ("BridgeTwoPathsOfOneStroke", CheckSameItemBridge),
            ("StaleCandidateAndOwnLoopClosure", CheckStaleCandidateAndOwnLoop),
            ("ManualJoinCommandHistoryAndTransforms", PenManualJoinRegressionChecks.Run)
        };

        var results = new List<CaseResult>();
        // A failing check does not stop later ones. Standard error gets only the message, while
        // the reports keep the full exception with its stack.
        foreach (var (name, check) in checks)
        {
            try { check(); results.Add(new CaseResult(name, true, null)); }
            catch (Exception ex) { results.Add(new CaseResult(name, false, ex.ToString())); Console.Error.WriteLine("PEN JOIN SMOKE FAILURE: " + name + ": " + ex.Message); }
        }

        var failures = results.Count(result => !result.Passed);
        // With eight checks and one failure, this reads "7/8 passed, 1 failed.".
        var summary = $"PEN JOIN SMOKE: {results.Count - failures}/{results.Count} passed, {failures} failed.";
        File.WriteAllText(Path.Combine(artifactDir, "pen-join-smoke.json"),
            JsonSerializer.Serialize(new { GeneratedAt = DateTime.UtcNow, Success = failures == 0, Summary = summary, Results = results }, new JsonSerializerOptions { WriteIndented = true }));
        // Passing lines end with a colon followed by an empty error.
        File.WriteAllText(Path.Combine(artifactDir, "pen-join-smoke.txt"), summary + Environment.NewLine + string.Join(Environment.NewLine,
            results.Select(result => $"{(result.Passed ? "PASS" : "FAIL")} {result.Name}: {result.Error}")));
        Console.WriteLine(summary);
        exitCode = failures == 0 ? 0 : 1;
        return true;
    }

    /// <summary>
    /// The stroke is only 2 world units long. Under a world-to-screen scale of zoom, both ends lie
    /// within the 14 px tolerance at zooms 0.25 and 1, but are 16 px apart at zoom 8. The tail end
    /// must still be found at every zoom.
    /// </summary>
    private static void CheckShortEndpoints()
    {
        foreach (var zoom in new[] { 0.25, 1.0, 8.0 })
        {
            using var fixture = new Fixture(zoom);
            var item = fixture.Add(new[] { new Point(30, 20), new Point(32, 20) });
            RequireCandidate(fixture.Find(new Point(32, 20)), item, 0, false, $"A short open stroke could not join at zoom {zoom}.");

            // Turning auto-join off must hide the endpoint; it is turned back on before the join
            // is driven.
            InRef.Services.UserPreferencesService.Current.PenAutoJoinOnEndpointRelease = false;
            Require(fixture.Find(new Point(32, 20)) == null, "Disabled Auto join still found an endpoint.");
            InRef.Services.UserPreferencesService.Current.PenAutoJoinOnEndpointRelease = true;

            // Extending from the found tail must keep both original points in the single resulting
            // stroke.
            fixture.Begin(new Point(32, 20), fixture.Find(new Point(32, 20)));
            fixture.Commit(new Point(120, 40));
            var result = WorldPath(fixture.Vm.Board.Items.Single(), 0);
            Require(result.Contains(new Point(30, 20)) && result.Contains(new Point(32, 20)), $"Join radius removed short-stroke geometry at zoom {zoom}.");
        }
    }

    private static void CheckClosedPaths()
    {
        using var fixture = new Fixture();
        // Starts and ends on the same point, so neither end may be offered as a candidate.
        fixture.Add(new[] { new Point(0, 0), new Point(40, 30), new Point(0, 0) });
        Require(fixture.Find(new Point(0, 0)) == null, "A truly closed stroke exposed a join endpoint.");
        // The ends are only 2 units apart but not equal, so the tail (AtStart false) must still be
        // returned.
        var open = fixture.Add(new[] { new Point(100, 0), new Point(130, 30), new Point(102, 0) });
        RequireCandidate(fixture.Find(new Point(102, 0)), open, 0, false, "Nearby open ends were mistaken for a closed path.");
    }

    private static void CheckStraightEndJoin()
    {
        using var fixture = new Fixture();
        var original = fixture.Add(new[] { new Point(100, 0), new Point(150, 0) });
        // No candidate is passed to Begin; the segment starts from the polyline cursor and ends on
        // the existing stroke's start.
        fixture.Canvas.SetPenPolylineCursorForDiagnostics(new Point(0, 0));
        fixture.Begin(new Point(0, 0));
        fixture.Commit(new Point(100, 0));
        var joined = fixture.Vm.Board.Items.Single();
        Require(joined.Id != original.Id, "The straight segment failed to consume its endpoint target.");
        // The new segment is expected to be prepended, giving 0, 100, 150 along x within 1e-7.
        RequireWorldPath(joined, 0, [new Point(0, 0), new Point(100, 0), new Point(150, 0)], "The straight endpoint join changed geometry.");
    }

    private static void CheckSmoothedExtension()
    {
        using var fixture = new Fixture();
        // Set after Fixture zeroed smoothing, so only this check smooths.
        fixture.Vm.PenSmoothing = .8;
        var original = fixture.Add(new[] { new Point(0, 0), new Point(40, 0) });
        fixture.Begin(new Point(40, 0), fixture.Find(new Point(40, 0)));
        fixture.Append(new Point(70, 35));
        fixture.Append(new Point(110, 70));
        fixture.Commit(new Point(160, 80));
        var extended = fixture.Vm.Board.Items.Single();
        var result = WorldPath(extended, 0);
        // Smoothing may move interior points, but the snapped start and the committed end must
        // stay exact.
        Require(result.Contains(new Point(40, 0)) && result[^1] == new Point(160, 80), "Smoothing moved the snapped start or final endpoint.");
        // One Undo must bring back the original item, so the automatic join counts as a single
        // history step.
        fixture.Vm.Undo();
        Require(fixture.Vm.Board.Items.Count == 1 && fixture.Vm.Board.Items[0].Id == original.Id, "One Undo did not restore the original stroke after automatic joining.");
        fixture.Vm.Redo();
        Require(fixture.Vm.Board.Items.Count == 1 && fixture.Vm.Board.Items[0].Id == extended.Id, "Redo did not restore the joined stroke.");
    }

    private static void CheckMultipathExtension()
    {
        using var fixture = new Fixture();
        // Transforms are applied after Add, so the expected world paths below already include
        // scale 2 and a 90 degree rotation.
        var item = fixture.Add(new[] { new Point(0, 0), new Point(30, 0) }, new[] { new Point(100, 80), new Point(160, 80) });
        item.Scale = 2; item.Rotation = 90; item.Opacity = .45; item.StrokeWidthPx = 7;
        var unrelated = WorldPath(item, 0);
        var path = WorldPath(item, 1);
        var candidate = fixture.Find(path[^1]);
        RequireCandidate(candidate, item, 1, false, "The second path could not be extended.");
        fixture.Begin(path[^1], candidate);
        var target = path[^1] + new Vector(100, 80);
        fixture.Append(path[^1] + new Vector(50, 30));
        fixture.Commit(target);
        var result = fixture.Vm.Board.Items.Single();
        Require(result.StrokeLocalPaths.Count == 2, "Extending a joined stroke deleted an independent path.");
        // The extended path becomes index 0, so the untouched path is compared at index 1.
        RequireWorldPath(result, 1, unrelated, "An uninvolved path moved or lost points.");
        var extendedPath = WorldPath(result, 0);
        Require(extendedPath[^1] == target, "The multipath extension lost its authored endpoint.");
        // Width 14 is twice the original 7 at scale 2; opacity must be unchanged.
        Require(Math.Abs(result.StrokeWidthPx - 14) < 1e-8 && Math.Abs(result.Opacity - .45) < 1e-8, "Extending a scaled stroke changed its visible width or opacity.");
    }

    private static void CheckSameItemBridge()
    {
        using var fixture = new Fixture();
        // Three paths are created; only the third one's world path is kept for comparison.
        var unrelated = WorldPath(fixture.Add(new[] { new Point(0, 0), new Point(40, 0) }, new[] { new Point(100, 0), new Point(140, 0) }, new[] { new Point(0, 100), new Point(40, 100) }), 2);
        fixture.Begin(new Point(40, 0), fixture.Find(new Point(40, 0)));
        fixture.Append(new Point(70, -30));
        // Committing on the start of the second path joins two paths of the same item.
        fixture.Commit(new Point(100, 0));
        var result = fixture.Vm.Board.Items.Single();
        Require(result.StrokeLocalPaths.Count == 2, "Joining two paths of one object dropped or duplicated paths.");
        var bridged = WorldPath(result, 0);
        // The bridged path must run from the first path's start (0,0) to the second path's end
        // (140,0) rather than forming a loop.
        Require(bridged[0] == new Point(0, 0) && bridged[^1] == new Point(140, 0), "Two paths of the same stroke were treated as one closed loop.");
        RequireWorldPath(result, 1, unrelated, "The uninvolved third path was lost.");
    }

    private static void CheckStaleCandidateAndOwnLoop()
    {
        using (var fixture = new Fixture())
        {
            var item = fixture.Add(new[] { new Point(0, 0), new Point(40, 0) });
            // The candidate is captured before its item is removed, so it refers to a stroke no
            // longer on the board.
            var candidate = fixture.Find(new Point(40, 0));
            fixture.Vm.Board.Remove(item);
            fixture.Begin(new Point(40, 0), candidate);
            fixture.Commit(new Point(100, 20));
            var result = WorldPath(fixture.Vm.Board.Items.Single(), 0);
            // The commit must create a fresh stroke starting at the candidate point, without any
            // of the removed stroke's points.
            Require(result[0] == new Point(40, 0) && !result.Contains(new Point(0, 0)), "A stale polyline candidate resurrected removed source geometry.");
        }

        using var loopFixture = new Fixture();
        loopFixture.Add(new[] { new Point(0, 0), new Point(40, 0) });
        loopFixture.Begin(new Point(40, 0), loopFixture.Find(new Point(40, 0)));
        loopFixture.Append(new Point(70, -30));
        loopFixture.Append(new Point(70, 30));
        // The loop returns to the endpoint it started from.
        loopFixture.Commit(new Point(40, 0));
        var loop = WorldPath(loopFixture.Vm.Board.Items.Single(), 0);
        // The stroke's far end (0,0) must appear once, so no closing edge back to it is added.
        Require(loop[^1] == new Point(40, 0) && loop.Count(point => point == new Point(0, 0)) == 1, "Closing the authored loop added an edge to the original stroke's other endpoint.");
    }

    /// <summary>
    /// Scales each local point and offsets it by the item's X and Y, then rotates by Rotation
    /// degrees about the centre of WorldBounds. For example, with the centre at (0,0) and Rotation
    /// 90, the offset point (1,0) maps to (0,1).
    /// </summary>
    private static List<Point> WorldPath(ImageItemViewModel item, int index)
    {
        var center = new Point(item.WorldBounds.X + item.WorldBounds.Width / 2, item.WorldBounds.Y + item.WorldBounds.Height / 2);
        var angle = item.Rotation * Math.PI / 180;
        return item.StrokeLocalPaths[index].Select(point =>
        {
            var local = new Point(item.X + point.X * item.Scale, item.Y + point.Y * item.Scale) - center;
            return new Point(center.X + local.X * Math.Cos(angle) - local.Y * Math.Sin(angle),
                center.Y + local.X * Math.Sin(angle) + local.Y * Math.Cos(angle));
        }).ToList();
    }

    private static void RequireWorldPath(ImageItemViewModel item, int index, IReadOnlyList<Point> expected, string message)
    {
        var actual = WorldPath(item, index);
        // The point counts must match and each pair must lie within 1e-7 of each other.
        Require(actual.Count == expected.Count && actual.Zip(expected).All(pair => (pair.First - pair.Second).Length < 1e-7), message);
    }

    /// <summary>
    /// The candidate type is read through its Item, PathIndex and AtStart properties, and the item
    /// is matched by Id. A missing property throws, which also fails the check.
    /// </summary>
    private static void RequireCandidate(object? candidate, ImageItemViewModel item, int pathIndex, bool atStart, string message)
        => Require(candidate != null
            && ((ImageItemViewModel)candidate.GetType().GetProperty("Item")!.GetValue(candidate)!).Id == item.Id
            && (int)candidate.GetType().GetProperty("PathIndex")!.GetValue(candidate)! == pathIndex
            && (bool)candidate.GetType().GetProperty("AtStart")!.GetValue(candidate)! == atStart, message);

    /// <summary>
    /// The exception is caught by the runner loop and recorded as this check's failure.
    /// </summary>
    private static void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }

    private sealed class Fixture : IDisposable
    {
        public MainViewModel Vm { get; }
        public BoardCanvas Canvas { get; }

        /// <summary>
        /// Join preferences are set before the view model is built, so each fixture starts with
        /// auto-join on and a 14 px tolerance.
        /// </summary>
        public Fixture(double zoom = 1)
        {
            UserPreferencesService.Current.PenAutoJoinOnEndpointRelease = true;
            UserPreferencesService.Current.PenJoinTolerancePx = 14;
            Vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            Vm.Board.Clear();
            Vm.PenToolEnabled = true; Vm.PenSmoothing = 0; Vm.SnapEnabled = false;
            Canvas = new BoardCanvas { ViewModel = Vm, Width = 640, Height = 480 };
            // Sets a uniform scale with no translation, so world (x,y) maps to screen (x*zoom,
            // y*zoom).
            typeof(BoardCanvas).GetField("_worldToScreen", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(Canvas, new System.Windows.Media.Matrix(zoom, 0, 0, zoom, 0, 0));
        }

        public ImageItemViewModel Add(params Point[][] paths)
        {
            // Pixel width and height come from the largest X and Y over all paths, with a minimum
            // of 1; the points (30,20) and (32,20) give 32 by 20.
            var item = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), (int)Math.Max(1, paths.SelectMany(path => path).Max(p => p.X)), (int)Math.Max(1, paths.SelectMany(path => path).Max(p => p.Y)), false, false)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Stroke,
                Scale = 1,
                Z = Vm.Board.NextZ()
            };
            item.SetStrokeLocalPaths(paths);
            Vm.Board.Add(item);
            return item;
        }

        /// <summary>
        /// The second argument passed to FindPenJoinCandidate is null.
        /// </summary>
        public object? Find(Point point) => Invoke("FindPenJoinCandidate", point, null);
        public void Begin(Point point, object? candidate = null) => Invoke("BeginPenStroke", Vm, point, candidate);
        public void Append(Point point) => Invoke("TryAppendPenPoint", Vm, point);
        public void Commit(Point point) => Invoke("CommitPenStroke", Vm, point);
        /// <summary>
        /// Calls private instance methods by reflection; an exception thrown inside one arrives
        /// wrapped in TargetInvocationException and fails the check.
        /// </summary>
        private object? Invoke(string name, params object?[] args) => typeof(BoardCanvas).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(Canvas, args);
        /// <summary>
        /// Clears the polyline cursor and detaches the view model before disposing it.
        /// </summary>
        public void Dispose() { Canvas.SetPenPolylineCursorForDiagnostics(null); Canvas.ViewModel = null; Vm.Dispose(); }
    }
}
