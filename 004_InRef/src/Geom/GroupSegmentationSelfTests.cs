/*
 * Runs a fixed set of geometry checks at runtime and logs each result through AppLog under the Src
 * tag, ending with pass and fail totals. Each test makes throwaway group view models with
 * NewGroup, which finds a usable constructor by reflection, then calls
 * GroupSegmentationGeometry.BuildNormalized, GroupSegmentationClipGeometry.BuildWorldClipRegion or
 * GroupBoundaryGeometry.BuildWorld and asserts with Require. A failed assertion or any other
 * exception in one test is caught by the Check wrapper, counted and logged, so the remaining tests
 * still run. RunOnce runs the suite only on its first call; Run itself can be called any number of
 * times.
 */
using System;
using System.Linq;
using System.Windows;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Geom;

/// <summary>
/// Lightweight runtime self-tests for segmentation geometry and clip behaviour.
/// </summary>
public static class GroupSegmentationSelfTests
{
    /// <summary>
    /// Source tag passed to every AppLog call, so all suite output can be picked out of the log.
    /// </summary>
    private const string Src = "SegmentationSelfTests";

    /// <summary>
    /// Static flag; it stays set for the life of the process once RunOnce has been called.
    /// </summary>
    private static bool _selfTestsRan;

    public static void RunOnce()
    {
        // Guard against repeated invocations.
        if (_selfTestsRan)
            return;

        // Set before Run starts, so a call that arrives while the suite is running also returns at
        // once.
        _selfTestsRan = true;
        Run();
    }


    public static void Run()
    {
        // Counters captured by the Check closure below and read in the final summary line.
        int pass = 0;
        int fail = 0;

        // Wraps one test: returning normally counts as a pass, and any exception, including the
        // InvalidOperationException from Require, counts as a fail and is logged with its message.
        void Check(string name, Action test)
        {
            try
            {
                test();
                pass++;
                AppLog.Info(Src, $"PASS: {name}");
            }
            catch (Exception ex)
            {
                fail++;
                AppLog.Error(Src, $"FAIL: {name} - {ex.Message}", ex);
            }
        }

        // Rectangle grid: halves only.
        Check("RectGrid_Halves_Figures", TestRectGridHalvesFigures);

        // Rectangle grid: quarters only.
        Check("RectGrid_Quarters_Figures", TestRectGridQuartersFigures);

        // Rectangle grid: halves + quarters mixed.
        Check("RectGrid_HalvesPlusQuarters_Figures", TestRectGridHalvesPlusQuartersFigures);

        // Polar: sectors + ring produce expected figure count.
        Check("Polar_SectorsAndRing_Figures", TestPolarSectorsAndRingFigures);

        // Clip excludes nested child groups from parent clip.
        Check("Clip_ExcludesNestedGroup", TestClipExcludesNestedGroup);

        // Polygon group: builds the world boundary and the clip for a triangle, then tests one
        // point inside and one outside.
        Check("Polygon_BoundaryAndClip", TestPolygonBoundaryAndClip);

        // Totals are only logged; Run returns nothing and rethrows no failure.
        AppLog.Info(Src, $"Segmentation self-tests complete: {pass} passed, {fail} failed.");
    }

    private static void TestRectGridHalvesFigures()
    {
        var group = NewGroup(ImageItemViewModel.GroupShapeKind.Square);
        // The settings object is read from the group and also passed separately to
        // BuildNormalized.
        var seg = group.GroupSegmentation;
        seg.Enabled = true;
        seg.Mode = GroupSegmentationSettings.SegmentationMode.RectGrid;

        // Halves only: X1 and Y1 checked, X2/Y2 unchecked.
        seg.RectDivX1 = true;
        seg.RectDivY1 = true;
        seg.RectDivX2 = false;
        seg.RectDivY2 = false;

        // freeze: false; the flattened path exposes one figure per divider line, so the count of
        // figures is the count of lines.
        var geom = GroupSegmentationGeometry.BuildNormalized(group, seg, freeze: false)
            ?? throw new InvalidOperationException("Expected non-null geometry");
        var flattened = geom.GetFlattenedPathGeometry();
        int figures = flattened.Figures.Count;
        Require(figures == 2, $"Expected 2 figures (1 vertical + 1 horizontal), got {figures}");
    }

    private static void TestRectGridQuartersFigures()
    {
        var group = NewGroup(ImageItemViewModel.GroupShapeKind.Square);
        var seg = group.GroupSegmentation;
        seg.Enabled = true;
        seg.Mode = GroupSegmentationSettings.SegmentationMode.RectGrid;

        // Quarters only: X2/Y2 checked, X1/Y1 unchecked.
        seg.RectDivX1 = false;
        seg.RectDivY1 = false;
        seg.RectDivX2 = true;
        seg.RectDivY2 = true;

        var geom = GroupSegmentationGeometry.BuildNormalized(group, seg, freeze: false)
            ?? throw new InvalidOperationException("Expected non-null geometry");
        var flattened = geom.GetFlattenedPathGeometry();
        int figures = flattened.Figures.Count;
        // Together with the halves test, these expected counts mean X1/Y1 add the 0.5 line and
        // X2/Y2 add the 0.25 and 0.75 lines, with no shared line.
        Require(figures == 4, $"Expected 4 figures (2 vertical + 2 horizontal), got {figures}");
    }

    private static void TestRectGridHalvesPlusQuartersFigures()
    {
        var group = NewGroup(ImageItemViewModel.GroupShapeKind.Square);
        var seg = group.GroupSegmentation;
        seg.Enabled = true;
        seg.Mode = GroupSegmentationSettings.SegmentationMode.RectGrid;

        // Both halves and quarters checked.
        seg.RectDivX1 = true;
        seg.RectDivY1 = true;
        seg.RectDivX2 = true;
        seg.RectDivY2 = true;

        var geom = GroupSegmentationGeometry.BuildNormalized(group, seg, freeze: false)
            ?? throw new InvalidOperationException("Expected non-null geometry");
        var flattened = geom.GetFlattenedPathGeometry();
        int figures = flattened.Figures.Count;
        // Halves: one Y-boundary (between rows) and one X-boundary (between columns).
        // Quarters: two Y-boundaries and two X-boundaries.
        // Expected: 3 vertical lines (x=0.25,0.5,0.75) + 3 horizontal lines (y=0.25,0.5,0.75) = 6 figures.
        Require(figures == 6, $"Expected 6 figures (3 vertical + 3 horizontal), got {figures}");
    }

    private static void TestPolarSectorsAndRingFigures()
    {
        // Polar mode is tried on a Circle group; the square tests above use RectGrid.
        var group = NewGroup(ImageItemViewModel.GroupShapeKind.Circle);
        var seg = group.GroupSegmentation;
        seg.Enabled = true;
        seg.Mode = GroupSegmentationSettings.SegmentationMode.Polar;

        // 4 radial sectors and 1 ring.
        seg.Sectors1 = 4;
        // The second sector and ring counts are zeroed so only Sectors1 and Rings1 feed the
        // expected total of 5.
        seg.Sectors2 = 0;
        seg.Rings1 = 1;
        seg.Rings2 = 0;

        var geom = GroupSegmentationGeometry.BuildNormalized(group, seg, freeze: false)
            ?? throw new InvalidOperationException("Expected non-null geometry");
        var flattened = geom.GetFlattenedPathGeometry();
        int figures = flattened.Figures.Count;
        // 4 sector figures + 1 ring figure = 5.
        Require(figures == 5, $"Expected 5 figures (4 sectors + 1 ring), got {figures}");
    }

    private static void TestClipExcludesNestedGroup()
    {
        // Parent group clip must exclude child group area when building world clip region.
        var parent = NewGroup(ImageItemViewModel.GroupShapeKind.Square);
        var child = NewGroup(ImageItemViewModel.GroupShapeKind.Square);

        // The child rectangle lies fully inside the parent: it spans 25..75 on both axes.
        var parentRect = new Rect(0, 0, 100, 100);
        var childRect = new Rect(25, 25, 50, 50);

        var childPairs = new[] { (child, childRect) };

        // useCache: false, so the test neither gets an earlier entry from nor adds one to the
        // static clip cache.
        var clip = GroupSegmentationClipGeometry.BuildWorldClipRegion(parent, parentRect, childPairs, freeze: false, useCache: false);
        if (clip == null) throw new InvalidOperationException("Expected non-null clip geometry");

        // (10,10) lies in the parent but left of and above the child's 25..75 square; (50,50) is
        // the child's centre.
        bool inParent = clip.FillContains(new Point(10, 10));   // in parent, outside child
        bool insideChild = clip.FillContains(new Point(50, 50)); // inside child

        Require(inParent, "Expected point inside outer group to be included");
        Require(!insideChild, "Expected point inside inner nested group to be excluded");
    }

    private static void TestPolygonBoundaryAndClip()
    {
        var group = NewGroup(ImageItemViewModel.GroupShapeKind.Polygon);
        // Three normalized vertices, the minimum BuildPolygonWorld accepts before returning null.
        group.SetGroupPolygonPoints(new[] { new Point(0.1, 0.1), new Point(0.9, 0.2), new Point(0.4, 0.9) });
        var bounds = new Rect(0, 0, 200, 200);
        // On 200x200 bounds the vertices map to (20,20), (180,40) and (80,180); the boundary here
        // is only checked for null.
        var boundary = GroupBoundaryGeometry.BuildWorld(group, bounds, freeze: false);
        if (boundary == null) throw new InvalidOperationException("Expected non-null polygon boundary");
        // No child list, so the clip is just the polygon boundary itself.
        var clip = GroupSegmentationClipGeometry.BuildWorldClipRegion(group, bounds, null, freeze: false, useCache: false);
        if (clip == null) throw new InvalidOperationException("Expected non-null polygon clip");
        // At y = 80 the triangle spans x from 42.5 to about 151.4, so (80,80) is inside; (10,190)
        // lies below the lowest vertex at y = 180.
        Require(clip.FillContains(new Point(80, 80)), "Expected interior point to be included");
        Require(!clip.FillContains(new Point(10, 190)), "Expected exterior point to be excluded");
    }

    private static ImageItemViewModel NewGroup(ImageItemViewModel.GroupShapeKind shape)
    {
        // Construct a plain ImageItemViewModel instance; Kind is set
        // explicitly afterwards.

        // Try the simplest constructor first: public parameterless.
        var type = typeof(ImageItemViewModel);
        // Type.EmptyTypes asks for a public parameterless constructor; null means there is none.
        var ctor = type.GetConstructor(Type.EmptyTypes);
        ImageItemViewModel? group;

        if (ctor != null)
        {
            group = (ImageItemViewModel)ctor.Invoke(null)!;
        }
        else
        {
            // Fallback: use a public instance constructor with a small set
            // of defaulted arguments so that Kind / GroupShape can be applied afterwards.
            var anyCtor = type.GetConstructors()
                .FirstOrDefault(c =>
                {
                    // Accepts the first public constructor with at least four parameters whose
                    // first is string and third and fourth are int; the second may be of any type.
                    var ps = c.GetParameters();
                    return ps.Length >= 4 &&
                           ps[0].ParameterType == typeof(string) &&
                           ps[2].ParameterType == typeof(int) &&
                           ps[3].ParameterType == typeof(int);
                });

            // With neither constructor shape present, this exception fails only the test that
            // called NewGroup.
            if (anyCtor == null)
                throw new InvalidOperationException("Cannot construct ImageItemViewModel for segmentation self-tests (no suitable constructor found).");

            var parameters = anyCtor.GetParameters();
            var args = new object?[parameters.Length];
            // Fills each parameter by type: strings "TestGroup", ints 1, bools false, FileStamp
            // its default, other reference types null, other value types a default instance.
            for (int i = 0; i < parameters.Length; i++)
            {
                var t = parameters[i].ParameterType;
                if (t == typeof(string))
                    args[i] = "TestGroup";
                else if (t == typeof(int))
                    args[i] = 1;
                else if (t == typeof(bool))
                    args[i] = false;
                else if (t.FullName == "InRef.Models.FileStamp" || t.Name == "FileStamp")
                    args[i] = default(InRef.Models.FileStamp);
                else if (!t.IsValueType)
                    args[i] = null;
                else
                    args[i] = Activator.CreateInstance(t);
            }

            group = (ImageItemViewModel)anyCtor.Invoke(args);
        }

        // Configure as a group with the requested shape.
        group.Kind = ImageItemViewModel.BoardObjectKind.Group;
        group.GroupShape = shape;
        group.Name = "TestGroup";

        return group;
    }

    /// <summary>
    /// Throws on failure instead of returning a result, so Check sees a failed assertion as an
    /// exception and logs its message.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
