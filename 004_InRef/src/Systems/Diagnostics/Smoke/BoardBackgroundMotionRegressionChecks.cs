using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Controls;
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

internal static class BoardBackgroundMotionRegressionChecks
{
    public static void Run()
    {
        var paper = new BoardBackgroundMotionProfile(PanFactor: 0.12, ZoomExponent: 0.14, MinimumScale: 0.82, MaximumScale: 1.22);
        var space = new BoardBackgroundMotionProfile(PanFactor: 0.08, ZoomExponent: 0.09, MinimumScale: 0.86, MaximumScale: 1.16);
        var viewport = new Size(1400, 800);
        var paperTile = new Rect(0, 0, 640, 640);

        var identity = BoardBackgroundPresenter.CalculateTransform(Matrix.Identity, viewport, paperTile, paper);
        Require(identity.Equals(Matrix.Identity), "An identity camera did not preserve the tiled background at 1:1.");
        var panned = new Matrix(1, 0, 0, 1, 100, 50);
        var paperPan = BoardBackgroundPresenter.CalculateTransform(panned, viewport, paperTile, paper);
        var spacePan = BoardBackgroundPresenter.CalculateTransform(panned, viewport, paperTile, space);
        // A (100, 50) pan yields (12, 6) for paper and (8, 4) for space: the profiles' 12% and 8%
        // PanFactor.
        Require(Near(paperPan.OffsetX, 12) && Near(paperPan.OffsetY, 6), "Paper parallax did not retain its 12% pan response.");
        Require(Near(spacePan.OffsetX, 8) && Near(spacePan.OffsetY, 4), "Space parallax did not retain its 8% pan response.");

        // The world-screen matrix pivots on the viewport centre; this
        // board is zoomed by two around that centre.
        var zoomed = new Matrix(2, 0, 0, 2, -viewport.Width * 0.5, -viewport.Height * 0.5);
        var paperZoom = BoardBackgroundPresenter.CalculateTransform(zoomed, viewport, paperTile, paper);
        var spaceZoom = BoardBackgroundPresenter.CalculateTransform(zoomed, viewport, paperTile, space);
        // Zoom response must be damped: above 1, below the content zoom of 2, and stronger for
        // paper than for space.
        Require(paperZoom.M11 > spaceZoom.M11 && spaceZoom.M11 > 1,
            "Paper and space backgrounds no longer have ordered, damped zoom responses.");
        Require(paperZoom.M11 < 2 && spaceZoom.M11 < 2,
            "A background followed the content zoom at full strength.");

        // Combining zoom with pan must not discard or amplify the authored
        // pan signal. A content anchor displaced by (20, 10) world units should
        // generate the paper pan response scaled by its pan factor.
        var composite = new Matrix(2, 0, 0, 2,
            viewport.Width * 0.5 + 2 * (20 - viewport.Width * 0.5),
            viewport.Height * 0.5 + 2 * (10 - viewport.Height * 0.5));
        var compositeTransform = BoardBackgroundPresenter.CalculateTransform(composite, viewport, paperTile, paper);
        // The two cameras share the same zoom about the viewport centre and differ only by the
        // anchor's (20, 10) world displacement, so the offset difference must equal 20 × 0.12 =
        // 2.4 and 10 × 0.12 = 1.2.
        Require(Near(compositeTransform.OffsetX - paperZoom.OffsetX, 20 * paper.PanFactor)
            && Near(compositeTransform.OffsetY - paperZoom.OffsetY, 10 * paper.PanFactor),
            "A centre-pivoted zoom amplified or discarded the existing background parallax signal.");

        // A camera scale of 0.005 and one of 32 both lie outside the profile's range, so the
        // resulting scales must land exactly on MinimumScale (0.82) and MaximumScale (1.22).
        var minimum = BoardBackgroundPresenter.CalculateTransform(new Matrix(0.005, 0, 0, 0.005, 0, 0), viewport, paperTile, paper);
        var maximum = BoardBackgroundPresenter.CalculateTransform(new Matrix(32, 0, 0, 32, 0, 0), viewport, paperTile, paper);
        Require(Near(minimum.M11, paper.MinimumScale) && Near(maximum.M11, paper.MaximumScale),
            "Extreme board zoom no longer clamps the background presentation safely.");
        Require(AllFinite(minimum) && AllFinite(maximum), "A supported camera scale produced a non-finite background transform.");
        ValidatePresenterIsolation(paper, viewport, paperTile);
    }

    private static void ValidatePresenterIsolation(BoardBackgroundMotionProfile paper, Size viewport, Rect tile)
    {
        // A single opaque Bgra32 pixel is enough to build a tile source; its colour plays no part
        // in any check.
        var pixel = new byte[] { 128, 144, 160, 255 };
        var sourceBitmap = BitmapSource.Create(
            pixelWidth: 1,
            pixelHeight: 1,
            dpiX: 96,
            dpiY: 96,
            pixelFormat: PixelFormats.Bgra32,
            palette: null,
            pixels: pixel,
            stride: 4);
        sourceBitmap.Freeze();
        var tiledImage = new ImageBrush(sourceBitmap)
        {
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = tile,
            TileMode = TileMode.Tile,
            Stretch = Stretch.None
        };
        tiledImage.Freeze();
        var presentation = new BoardBackgroundPresentation(tiledImage, paper);
        var presenter = new BoardBackgroundPresenter();
        var peer = new BoardBackgroundPresenter();

        // The two cameras differ by a 200-unit horizontal pan, so their transforms must differ
        // when each presenter has its own brush.
        var first = presenter.ResolveBrush(presentation, Matrix.Identity, viewport);
        var second = peer.ResolveBrush(presentation, new Matrix(1, 0, 0, 1, 200, 0), viewport);
        // Each presenter must hand out its own brush, distinct from the other camera's and from
        // the frozen source brush, since a frozen brush cannot take a per-camera transform.
        Require(!ReferenceEquals(first, second) && !ReferenceEquals(first, tiledImage),
            "Two board cameras shared one mutable background presentation brush.");
        Require(first is ImageBrush { Transform: MatrixTransform firstTransform }
            && second is ImageBrush { Transform: MatrixTransform secondTransform }
            && !firstTransform.Matrix.Equals(secondTransform.Matrix),
            "Independent board cameras did not retain independent background transforms.");

        // Exercise the retained backdrop contract: record a DrawingGroup
        // while camera matrix A is current, update an already-retained
        // board camera, then inspect the same recording.
        var backdrop = new DrawingGroup();
        using (var recording = backdrop.Open())
            recording.DrawRectangle(first, null, new Rect(0, 0, 640, 480));

        // The recording is expected to hold exactly one GeometryDrawing; anything else leaves
        // recordedBrush null, and the reference check below then fails.
        var recordedBrush = backdrop.Children.Count == 1 && backdrop.Children[0] is GeometryDrawing drawing
            ? drawing.Brush : null;
        var recordedBefore = (recordedBrush as ImageBrush)?.Transform.Value ?? Matrix.Identity;
        // Updating only this presenter's camera must change the transform on the brush that was
        // already recorded into the backdrop, so a retained drawing follows camera moves without
        // being re-recorded.
        presenter.UpdateCamera(new Matrix(1, 0, 0, 1, 80, 40), viewport);
        var recordedAfter = (recordedBrush as ImageBrush)?.Transform.Value ?? Matrix.Identity;
        Require(ReferenceEquals(recordedBrush, first) && !recordedBefore.Equals(recordedAfter),
            "An already-recorded retained backdrop did not observe the camera transform update.");

        // Resolving the same presentation again after a camera change must
        // reuse the existing per-camera brush instead of allocating a
        // replacement.
        var retainedBrush = presenter.ResolveBrush(presentation,
            new Matrix(1, 0, 0, 1, 80, 40), viewport);
        Require(ReferenceEquals(first, retainedBrush), "A camera update allocated a replacement background brush.");

        // A frozen solid fill must come back as the same instance, showing it never gets a motion
        // transform.
        var solid = new SolidColorBrush(System.Windows.Media.Colors.Black);
        solid.Freeze();
        Require(ReferenceEquals(solid, presenter.ResolveBrush(new BoardBackgroundPresentation(solid, paper), Matrix.Identity, viewport)),
            "A solid theme background incorrectly entered the parallax path.");

        // A non-tiled UniformToFill image covers the viewport exactly, so it must be returned
        // unchanged instead of being moved.
        var explicitlyCoveredCustomImage = new ImageBrush(sourceBitmap)
        {
            TileMode = TileMode.None,
            Stretch = Stretch.UniformToFill
        };
        explicitlyCoveredCustomImage.Freeze();
        Require(ReferenceEquals(explicitlyCoveredCustomImage, presenter.ResolveBrush(
                new BoardBackgroundPresentation(explicitlyCoveredCustomImage, paper), Matrix.Identity, viewport)),
            "A non-tiled custom cover image entered the motion path without safe overscan.");
    }

    private static bool AllFinite(Matrix matrix)
        => double.IsFinite(matrix.M11) && double.IsFinite(matrix.M12)
            && double.IsFinite(matrix.M21) && double.IsFinite(matrix.M22)
            && double.IsFinite(matrix.OffsetX) && double.IsFinite(matrix.OffsetY);

    /// <summary>
    /// The tolerance is absolute, which suits the small offsets and scales compared here.
    /// </summary>
    private static bool Near(double left, double right) => Math.Abs(left - right) <= 0.000000001;

    /// <summary>
    /// Any failed check throws, so the whole run stops at the first failing expectation.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
