using System;
using System.Windows;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Geom;

/// <summary>
/// Builds boundary geometry for a Kind == Group board object
/// based on its GroupShape (Square / Circle / Polygon). Non-group objects return null
/// so callers can fall back to rectangle semantics.
///
/// Shapes are produced either in normalized unit space (0..1, Y down like WPF) or
/// mapped onto the group's world bounds.
/// </summary>
public static class GroupBoundaryGeometry
{
    /// <summary>
    /// Selects whether shapes come out in the 0..1 unit square or in the given world bounds.
    /// </summary>
    public enum GeometrySpace : byte
    {
        Normalized,
        World
    }

    public static Geometry? Build(ImageItemViewModel group, Rect bounds, GeometrySpace space = GeometrySpace.World, bool freeze = true)
    {
        return space == GeometrySpace.Normalized
            ? BuildNormalized(group, freeze)
            : BuildWorld(group, bounds, freeze);
    }

    /// <summary>
    /// Square and any unlisted shape fall back to the full unit rectangle.
    /// </summary>
    public static Geometry? BuildNormalized(ImageItemViewModel group, bool freeze = true)
    {
        if (group.Kind != ImageItemViewModel.BoardObjectKind.Group) return null;

        Geometry? g = group.GroupShape switch
        {
            ImageItemViewModel.GroupShapeKind.Circle =>
                new EllipseGeometry(new Rect(0, 0, 1, 1)),

            ImageItemViewModel.GroupShapeKind.Polygon =>
                BuildPolygonNormalized(group),

            _ => new RectangleGeometry(new Rect(0, 0, 1, 1))   // Square and any other shape => full rect
        };

        // Only polygons can yield null here, when they have fewer than 3 points.
        if (g is null) return null;
        if (freeze && g.CanFreeze) g.Freeze();
        return g;
    }

    /// <summary>
    /// Returns null for non-group objects so callers can use plain rectangle handling instead.
    /// </summary>
    public static Geometry? BuildWorld(ImageItemViewModel group, Rect bounds, bool freeze = true)
    {
        if (group.Kind != ImageItemViewModel.BoardObjectKind.Group) return null;

        // Width and height are made positive and at least 1e-4, so a zero or negative size still
        // gives a valid shape; the X and Y origin are kept as given.
        double w = Math.Max(1e-4, Math.Abs(bounds.Width));
        double h = Math.Max(1e-4, Math.Abs(bounds.Height));
        var world = new Rect(bounds.X, bounds.Y, w, h);

        Geometry? g = group.GroupShape switch
        {
            ImageItemViewModel.GroupShapeKind.Circle => new EllipseGeometry(world),

            ImageItemViewModel.GroupShapeKind.Polygon => BuildPolygonWorld(group, world),

            _ => new RectangleGeometry(world)
        };

        // With freeze false the returned shape stays mutable, except polygons, which are already
        // frozen.
        if (g is null) return null;
        if (freeze && g.CanFreeze) g.Freeze();
        return g;
    }

    /// <summary>
    /// Build geometry in normalized space and then apply a scale+translate that
    /// maps it onto the given world bounds.
    /// </summary>
    public static Geometry? BuildWorldFromNormalized(ImageItemViewModel group, Rect bounds, bool freeze = true)
    {
        // Built (or copied) unfrozen because a Transform cannot be set on a frozen geometry.
        Geometry? normalized = BuildNormalized(group, freeze: false);
        if (normalized is null) return null;
        if (normalized.IsFrozen) normalized = normalized.Clone();

        double w = Math.Max(1e-4, Math.Abs(bounds.Width));
        double h = Math.Max(1e-4, Math.Abs(bounds.Height));

        // Scale is applied before translate, so a unit point (1,1) maps to (X+w, Y+h).
        var m = Matrix.Identity;
        m.Scale(w, h);
        m.Translate(bounds.X, bounds.Y);
        normalized.Transform = new MatrixTransform(m);

        if (freeze && normalized.CanFreeze)
            normalized.Freeze();

        return normalized;
    }

    // ---------------------------------------------------------------------
    // Polygon helpers
    // ---------------------------------------------------------------------

    private static StreamGeometry? BuildPolygonNormalized(ImageItemViewModel group)
    {
        // Points are treated as normalized 0..1 coordinates; closing back to the first point is
        // implicit.
        var pts = group.GroupPolygonPoints;
        if (pts is null || pts.Count < 3) return null;

        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            ctx.BeginFigure(pts[0], isFilled: true, isClosed: true);
            for (int i = 1; i < pts.Count; i++)
                ctx.LineTo(pts[i], isStroked: true, isSmoothJoin: true);
        }
        // Always frozen, whatever the caller's freeze argument says.
        sg.Freeze();
        return sg;
    }

    private static StreamGeometry? BuildPolygonWorld(ImageItemViewModel group, Rect bounds)
    {
        var pts = group.GroupPolygonPoints;
        if (pts is null || pts.Count < 3) return null;

        // Map normalized => world
        Point N2W(Rect b, Point n) => new(b.X + n.X * b.Width, b.Y + n.Y * b.Height);

        // Uses the already clamped bounds, so a zero-size box cannot collapse the polygon to a
        // point.
        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            ctx.BeginFigure(N2W(bounds, pts[0]), isFilled: true, isClosed: true);
            for (int i = 1; i < pts.Count; i++)
                ctx.LineTo(N2W(bounds, pts[i]), isStroked: true, isSmoothJoin: true);
        }
        sg.Freeze();
        return sg;
    }
}
