/*
 * Builds the stroke geometry for a group's segmentation lines. In Rect mode it draws a grid of
 * middle and quarter lines; in Polar mode it draws spokes from the centre plus concentric rings.
 * BuildNormalized draws every figure in a unit square, BuildWorldFromNormalized stretches that
 * square over the group's bounds with a scale-and-translate transform, and Build picks between the
 * two. Divider positions, ring fractions and sector angles follow the same rules and 256 caps as
 * GroupSegmentationResolver, so drawn lines and resolved segment indices agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Geom
{
    /// <summary>
    /// Čáry segmentace skupiny: Rect mřížka (dělení šířky/výšky) nebo Polar (prstence + sektory okolo středu).
    /// </summary>
    public static class GroupSegmentationGeometry
    {
        /// <summary>
        /// Normalized returns the unit-square geometry; World stretches it over the bounds passed
        /// to Build.
        /// </summary>
        public enum GeometrySpace : byte
        {
            Normalized = 0,
            World = 1
        }

        /// <summary>
        /// Limit on figures per geometry, shared by grid lines or by spokes and rings together; the
        /// 256 ring and sector caps below match the literal 256 the resolver uses.
        /// </summary>
        private const int MaxLineFigures = 512;
        private const int MaxRingLines = 256;
        private const int MaxSectorLines = 256;

        /// <summary>
        /// Returns null when the item is not a group or segmentation is missing or disabled; bounds
        /// matter only for World.
        /// </summary>
        public static Geometry? Build(
            ImageItemViewModel group,
            GroupSegmentationSettings settings,
            Rect bounds,
            GeometrySpace space = GeometrySpace.World,
            bool freeze = true)
        {
            if (group.Kind != ImageItemViewModel.BoardObjectKind.Group)
                return null;
            if (settings == null || !settings.Enabled)
                return null;

            return space == GeometrySpace.Normalized
                ? BuildNormalized(group, settings, freeze)
                : BuildWorldFromNormalized(group, settings, bounds, freeze);
        }

        /// <summary>Nezávislé na šířce/výšce bounds; do world se mapuje transformem.</summary>
        public static Geometry? BuildNormalized(ImageItemViewModel group, GroupSegmentationSettings settings, bool freeze = true)
        {
            if (group.Kind != ImageItemViewModel.BoardObjectKind.Group)
                return null;
            if (!settings.Enabled)
                return null;

            StreamGeometry sg = new() { FillRule = FillRule.EvenOdd };
            using (StreamGeometryContext ctx = sg.Open())
            {
                if (settings.Mode == GroupSegmentationSettings.SegmentationMode.Polar)
                    BuildPolar(ctx, settings);
                else
                    BuildRectGrid(ctx, settings);
            }

            if (freeze && sg.CanFreeze)
                sg.Freeze();
            return sg;
        }

        public static Geometry? BuildWorldFromNormalized(ImageItemViewModel group, GroupSegmentationSettings settings, Rect bounds, bool freeze = true)
        {
            // Built unfrozen because a frozen geometry cannot take the Transform assigned below.
            Geometry? baseGeom = BuildNormalized(group, settings, freeze: false);
            if (baseGeom == null)
                return null;

            // The 0.0001 floor keeps an empty rectangle from producing a zero scale.
            double w = Math.Max(0.0001d, Math.Abs(bounds.Width));
            double h = Math.Max(0.0001d, Math.Abs(bounds.Height));
            Matrix m = Matrix.Identity;
            // Scale then Translate maps unit point (x, y) to (X + x*w, Y + y*h), so bounds at (10,
            // 20) sized 200 by 100 put the centre (0.5, 0.5) at (110, 70). Width and height scale
            // separately, so rings become ellipses in non-square bounds.
            m.Scale(w, h);
            m.Translate(bounds.X, bounds.Y);
            baseGeom.Transform = new MatrixTransform(m);
            if (freeze && baseGeom.CanFreeze)
                baseGeom.Freeze();
            return baseGeom;
        }

        private static void BuildRectGrid(StreamGeometryContext ctx, GroupSegmentationSettings s)
        {
            List<double> xs = new(4);
            List<double> ys = new(4);
            if (s.RectDivX1)
                xs.Add(0.5d);
            if (s.RectDivX2)
            {
                xs.Add(0.25d);
                xs.Add(0.75d);
            }
            if (s.RectDivY1)
                ys.Add(0.5d);
            if (s.RectDivY2)
            {
                ys.Add(0.25d);
                ys.Add(0.75d);
            }

            // With both flags on an axis this yields 0.25, 0.5, 0.75: three lines, four cells.
            xs = xs.Where(v => v > 0.0001d && v < 0.9999d).Distinct().OrderBy(v => v).ToList();
            ys = ys.Where(v => v > 0.0001d && v < 0.9999d).Distinct().OrderBy(v => v).ToList();

            // Counter shared by both loops, so vertical and horizontal lines count against one
            // cap.
            int count = 0;
            foreach (double x in xs)
            {
                if (count++ >= MaxLineFigures)
                    break;
                ctx.BeginFigure(new Point(x, 0d), isFilled: false, isClosed: false);
                ctx.LineTo(new Point(x, 1d), isStroked: true, isSmoothJoin: true);
            }
            foreach (double y in ys)
            {
                if (count++ >= MaxLineFigures)
                    break;
                ctx.BeginFigure(new Point(0d, y), isFilled: false, isClosed: false);
                ctx.LineTo(new Point(1d, y), isStroked: true, isSmoothJoin: true);
            }
        }

        private static void BuildPolar(StreamGeometryContext ctx, GroupSegmentationSettings s)
        {
            List<double> ringsFracs = BuildRingFractions(s.Rings1, s.Rings2, MaxRingLines);
            List<double> sectorAngles = BuildSectorAngles(s.Sectors1, s.Sectors2, MaxSectorLines);

            int cap = 0;
            // Spokes run from the centre to the inscribed circle of radius 0.5. Angle 0 points
            // right, and because y grows downward, larger angles turn clockwise on screen.
            Point center = new(0.5d, 0.5d);
            foreach (double ang in sectorAngles)
            {
                if (cap++ >= MaxLineFigures)
                    break;
                double cx = Math.Cos(ang);
                double cy = Math.Sin(ang);
                Point end = new(0.5d + cx * 0.5d, 0.5d + cy * 0.5d);
                ctx.BeginFigure(center, isFilled: false, isClosed: false);
                ctx.LineTo(end, isStroked: true, isSmoothJoin: true);
            }

            foreach (double rf in ringsFracs)
            {
                if (cap++ >= MaxLineFigures)
                    break;
                // Fractions are relative to the outer radius 0.5, so fraction 0.5 draws a circle
                // of radius 0.25.
                double r = 0.5d * rf;
                if (r <= 0.0001d)
                    continue;
                AddFullCircle(ctx, center, r);
            }
        }

        /// <summary>
        /// rings1 splits the radius into rings1 + 1 equal bands, and rings2 then splits every band,
        /// including the outermost one up to 1.0, into rings2 + 1 parts. For rings1 = 1 and rings2
        /// = 1, the boundary is 0.5, then 0.25 and 0.75 are added, giving 0.25, 0.5, 0.75. Negative
        /// counts act as zero, and the result is sorted and de-duplicated.
        /// </summary>
        private static List<double> BuildRingFractions(int rings1, int rings2, int cap)
        {
            List<double> fracs = new();
            int a = Math.Max(0, rings1);
            int b = Math.Max(0, rings2);
            if (a == 0 && b == 0)
                return fracs;

            List<double> boundaries = new();
            if (a > 0)
            {
                for (int i = 1; i <= a; i++)
                {
                    double t = i / (double)(a + 1);
                    if (t > 0.0001d && t < 0.9999d)
                    {
                        boundaries.Add(t);
                        fracs.Add(t);
                        if (fracs.Count >= cap)
                            return fracs;
                    }
                }
            }

            if (b > 0)
            {
                double prev = 0d;
                // Both branches append 1.0, making the last band run to the outer edge.
                if (boundaries.Count == 0)
                    boundaries.Add(1d);
                else
                    boundaries.Add(1d);

                foreach (double boundary in boundaries)
                {
                    double seg = boundary - prev;
                    if (seg > 1e-5)
                    {
                        for (int j = 1; j <= b; j++)
                        {
                            if (fracs.Count >= cap)
                                break;
                            double t = prev + seg * (j / (double)(b + 1));
                            if (t > 0.0001d && t < 0.9999d)
                                fracs.Add(t);
                        }
                    }
                    prev = boundary;
                    if (fracs.Count >= cap)
                        break;
                }
            }

            fracs.Sort();
            return UniqueEps(fracs, 1e-6d);
        }

        /// <summary>
        /// Each of sectors1 primary sectors is split into sectors2 + 1, giving k = n * (m + 1)
        /// evenly spaced spoke angles in radians; 4 and 1 give 8 spokes at multiples of pi/4. A
        /// zero sectors1 lets sectors2 act alone.
        /// </summary>
        private static List<double> BuildSectorAngles(int sectors1, int sectors2, int cap)
        {
            int n = Math.Max(0, sectors1);
            int m = Math.Max(0, sectors2);
            if (n <= 0)
            {
                if (m <= 0)
                    return new List<double>();
                n = m;
                m = 0;
            }

            int k = n * (m + 1);
            // One sector is the whole disc, which needs no spoke.
            if (k < 2)
                return new List<double>();
            k = Math.Min(k, cap);
            List<double> ang = new(k);
            for (int i = 0; i < k; i++)
                ang.Add((Math.PI * 2.0d) * (i / (double)k));
            return ang;
        }

        /// <summary>
        /// Drawn as two half arcs, right point to left and back, because a single arc whose start
        /// and end coincide draws nothing.
        /// </summary>
        private static void AddFullCircle(StreamGeometryContext ctx, Point c, double r)
        {
            Point p0 = new Point(c.X + r, c.Y);
            Point p1 = new Point(c.X - r, c.Y);
            Size size = new Size(r, r);
            ctx.BeginFigure(p0, isFilled: false, isClosed: false);
            ctx.ArcTo(p1, size, 0d, isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(p0, size, 0d, isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
        }

        /// <summary>
        /// Expects ascending input and drops values within eps of the last kept one. Lists of zero
        /// or one element come back as the same instance.
        /// </summary>
        private static List<double> UniqueEps(List<double> sorted, double eps)
        {
            if (sorted.Count <= 1)
                return sorted;
            List<double> u = new(sorted.Count)
            {
                sorted[0]
            };
            double last = sorted[0];
            for (int i = 1; i < sorted.Count; i++)
            {
                double v = sorted[i];
                if (Math.Abs(v - last) > eps)
                {
                    u.Add(v);
                    last = v;
                }
            }
            return u;
        }
    }
}
