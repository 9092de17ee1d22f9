/*
 * Maps a world-space point to the segmentation cell it falls in, using the same divider positions,
 * ring fractions and sector counts that GroupSegmentationGeometry draws. The point is normalised
 * against the group's bounds and rejected if it lies outside the group's shape, which is an
 * inscribed ellipse, a polygon or a rectangle. It is then resolved either by counting grid
 * dividers or by measuring radius and angle from the bounds' centre. The resulting Address carries
 * zero-based indices and counts for the active mode, with the other mode's fields at index 0 of 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using InRef.ViewModels;

namespace InRef.Geom
{
    /// <summary>
    /// Rozliš segment bodu uvnitř skupiny; souřadnice normalizované v rámci hranic skupiny ([0..1]).
    /// Index řádku/sloupce: 0-based od horního levého / zleva.
    /// </summary>
    public static class GroupSegmentationResolver
    {
        /// <summary>Zda bod ve world souřadnicích leží uvnitř tvaru skupiny.</summary>
        public static bool ContainsPoint(ImageItemViewModel group, Rect groupBoundsWorld, Point worldPoint)
        {
            // Bounds thinner than 1e-4 would make the divisions below unusable, so such groups
            // contain nothing.
            if (groupBoundsWorld.Width <= 1e-4 || groupBoundsWorld.Height <= 1e-4)
                return false;

            double nx = (worldPoint.X - groupBoundsWorld.X) / groupBoundsWorld.Width;
            double ny = (worldPoint.Y - groupBoundsWorld.Y) / groupBoundsWorld.Height;
            // A 1e-3 margin lets points just outside the bounds through to the shape test, which
            // then decides on its own terms.
            if (nx < -1e-3d || nx > 1.0d + 1e-3d || ny < -1e-3d || ny > 1.0d + 1e-3d)
                return false;
            return ContainsPointNormalized(group, nx, ny);
        }

        /// <summary>
        /// Returns false when the item is not a group, segmentation is off, the bounds are
        /// degenerate or the point is outside the group's shape. Otherwise it returns true with a
        /// filled Address.
        /// </summary>
        public static bool TryResolve(
            ImageItemViewModel group,
            Rect groupBoundsWorld,
            Point worldPoint,
            out Address address)
        {
            address = default;

            if (group.Kind != ImageItemViewModel.BoardObjectKind.Group)
                return false;

            GroupSegmentationSettings settings = group.GroupSegmentation;
            if (settings == null || !settings.Enabled)
                return false;

            if (groupBoundsWorld.Width <= 1e-4 || groupBoundsWorld.Height <= 1e-4)
                return false;

            double nx = (worldPoint.X - groupBoundsWorld.X) / groupBoundsWorld.Width;
            double ny = (worldPoint.Y - groupBoundsWorld.Y) / groupBoundsWorld.Height;
            if (nx < -1e-3d || nx > 1.0d + 1e-3d || ny < -1e-3d || ny > 1.0d + 1e-3d)
                return false;

            if (!ContainsPointNormalized(group, nx, ny))
                return false;

            // Clamping after the shape test keeps margin points in the first or last grid cell;
            // the polar branch uses the unclamped world point and clamps the radius itself.
            nx = Math.Clamp(nx, 0d, 1d);
            ny = Math.Clamp(ny, 0d, 1d);

            if (settings.Mode == GroupSegmentationSettings.SegmentationMode.Polar)
            {
                ResolvePolar(settings, groupBoundsWorld, worldPoint, out address);
                return true;
            }

            ResolveRectGrid(settings, nx, ny, out address);
            return true;
        }

        private static bool ContainsPointNormalized(ImageItemViewModel group, double nx, double ny)
        {
            // Circle means the ellipse inscribed in the bounds: (1, 0.5) gives exactly 1 and is
            // inside, while the corner (1, 1) gives 2 and is outside. Polygon points are compared
            // in the same unit space, and a polygon with fewer than three points falls back to the
            // full rectangle.
            return group.GroupShape switch
            {
                ImageItemViewModel.GroupShapeKind.Circle =>
                    ((((nx - 0.5d) / 0.5d) * ((nx - 0.5d) / 0.5d)) + (((ny - 0.5d) / 0.5d) * ((ny - 0.5d) / 0.5d))) <= 1.000001d,
                ImageItemViewModel.GroupShapeKind.Polygon =>
                    group.GroupPolygonPoints == null || group.GroupPolygonPoints.Count < 3
                        ? nx >= 0d && nx <= 1d && ny >= 0d && ny <= 1d
                        : PointInPolygon(nx, ny, group.GroupPolygonPoints),
                _ => nx >= 0d && nx <= 1d && ny >= 0d && ny <= 1d
            };
        }

        private static bool PointInPolygon(double x, double y, IReadOnlyList<Point> poly)
        {
            bool inside = false;
            int count = poly.Count;
            if (count < 3)
                return false;

            // Body na hranách se počítají jako uvnitř.
            int i = 0;
            int j = count - 1;
            while (i < count)
            {
                Point p1 = poly[j];
                Point p2 = poly[i];
                if (PointOnSegment(x, y, p1, p2, 1e-6))
                    return true;
                j = i++;
            }
            // Ray casting
            {
                // Each edge whose endpoints lie on opposite sides of the horizontal line through
                // the point, and which crosses that line to the right of the point, flips inside.
                // The strict comparison on both ends counts a shared vertex once. For the unit
                // square and (0.5, 0.5), only the right edge crosses, so the point is inside.
                int idx = 0;
                int prev = count - 1;
                while (idx < count)
                {
                    double x1 = poly[idx].X;
                    double y1 = poly[idx].Y;
                    double x2 = poly[prev].X;
                    double y2 = poly[prev].Y;
                    if (((y1 > y) != (y2 > y)) && (x < (x2 - x1) * (y - y1) / ((y2 - y1) == 0 ? 1e-12 : (y2 - y1)) + x1))
                        inside = !inside;
                    prev = idx++;
                }
            }
            return inside;
        }

        /// <summary>
        /// Measures the distance to the closest point of segment ab. That point is a when the
        /// projection falls before a or the segment has zero length, b when it falls past b, and
        /// otherwise the foot of the perpendicular at t = dot / len2. Squared distances are
        /// compared with eps squared, so no square root is needed.
        /// </summary>
        private static bool PointOnSegment(double x, double y, Point a, Point b, double eps)
        {
            double vx = b.X - a.X;
            double vy = b.Y - a.Y;
            double px = x - a.X;
            double py = y - a.Y;
            double dot = vx * px + vy * py;
            if (dot <= 0)
                return (px * px) + (py * py) <= eps * eps;
            double len2 = vx * vx + vy * vy;
            if (len2 <= 1e-12)
                return (px * px) + (py * py) <= eps * eps;
            if (dot >= len2)
            {
                double ex = x - b.X;
                double ey = y - b.Y;
                return (ex * ex) + (ey * ey) <= eps * eps;
            }
            double t = dot / len2;
            double hx = a.X + t * vx;
            double hy = a.Y + t * vy;
            double ox = x - hx;
            double oy = y - hy;
            return (ox * ox) + (oy * oy) <= eps * eps;
        }

        private static void ResolveRectGrid(
            GroupSegmentationSettings s,
            double nx,
            double ny,
            out Address address)
        {
            // Rebuilds the divider list BuildRectGrid draws, so cell numbering matches the lines
            // on screen.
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
            xs = xs.Where(v => v > 0.0001d && v < 0.9999d).Distinct().OrderBy(v => v).ToList();
            ys = ys.Where(v => v > 0.0001d && v < 0.9999d).Distinct().OrderBy(v => v).ToList();

            // The index is the number of dividers at or before the point: with 0.25, 0.5, 0.75 and
            // nx = 0.6 the column is 2 of 4. A point exactly on a divider belongs to the cell
            // after it.
            int col = 0;
            foreach (double v in xs)
            {
                if (nx >= v)
                    col++;
                else
                    break;
            }
            int row = 0;
            foreach (double v in ys)
            {
                if (ny >= v)
                    row++;
                else
                    break;
            }
            int colCount = xs.Count + 1;
            int rowCount = ys.Count + 1;

            address = new Address(GroupSegmentationSettings.SegmentationMode.RectGrid, col, row, colCount, rowCount, 0, 1, 0, 1);
        }

        private static void ResolvePolar(
            GroupSegmentationSettings s,
            Rect boundsWorld,
            Point worldPoint,
            out Address address)
        {
            // Offsets are divided by the half extents, so the ellipse inscribed in the bounds has
            // radius 1 in every direction, matching the drawn rings.
            double cx = boundsWorld.X + boundsWorld.Width * 0.5d;
            double cy = boundsWorld.Y + boundsWorld.Height * 0.5d;
            double hw = Math.Max(1e-4, boundsWorld.Width * 0.5d);
            double hh = Math.Max(1e-4, boundsWorld.Height * 0.5d);
            double dx = (worldPoint.X - cx) / hw;
            double dy = (worldPoint.Y - cy) / hh;
            double normalizedRadius = Math.Sqrt(dx * dx + dy * dy);
            // Corners of a rectangular group reach radius up to sqrt(2); clamping puts them in the
            // outermost ring.
            normalizedRadius = Math.Clamp(normalizedRadius, 0d, 1d);

            // Counted like grid dividers: with fractions 0.25, 0.5, 0.75 and radius 0.6 the ring
            // is 2 of 4, ring 0 being innermost.
            List<double> ringsF = BuildRingFractions(s.Rings1, s.Rings2);
            int ringIdx = 0;
            foreach (double f in ringsF)
            {
                if (normalizedRadius >= f)
                    ringIdx++;
                else
                    break;
            }
            int ringCount = ringsF.Count + 1;

            int sectorCount = ComputeSectorCount(s.Sectors1, s.Sectors2);
            int sectorIdx = 0;
            if (sectorCount > 1)
            {
                // Atan2 gives radians between -pi and pi; adding 2 pi to negatives gives the range
                // and direction the drawn spokes use, so sector i lies between spoke i and spoke i
                // + 1. With 8 sectors, an angle of 3 pi/4 gives floor(0.375 * 8) = 3.
                double deg = Math.Atan2(dy, dx);
                if (deg < 0)
                    deg += Math.PI * 2.0d;
                sectorIdx = (int)Math.Floor((deg / (Math.PI * 2.0d)) * sectorCount);
                // Guards the boundary case where the product reaches sectorCount, wrapping it to
                // sector 0.
                if (sectorIdx >= sectorCount)
                    sectorIdx = 0;
            }

            address = new Address(GroupSegmentationSettings.SegmentationMode.Polar, 0, 0, 1, 1, ringIdx, Math.Max(1, ringCount), sectorIdx, Math.Max(1, sectorCount));
        }

        /// <summary>
        /// Gives the same k as BuildSectorAngles with the same 256 cap. It reports 1 where no
        /// spokes are drawn, so a disc without spokes is a single sector.
        /// </summary>
        private static int ComputeSectorCount(int sectors1, int sectors2)
        {
            int n = Math.Max(0, sectors1);
            int m = Math.Max(0, sectors2);
            if (n <= 0)
            {
                if (m <= 0)
                    return 1;
                n = m;
                m = 0;
            }
            int k = n * (m + 1);
            if (k < 2)
                return 1;
            return Math.Min(k, 256);
        }

        /// <summary>
        /// Same computation as GroupSegmentationGeometry.BuildRingFractions, with the cap fixed at
        /// 256 like MaxRingLines, so ring indices match the drawn circles.
        /// </summary>
        private static List<double> BuildRingFractions(int rings1, int rings2)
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
                        if (fracs.Count >= 256)
                            return fracs;
                    }
                }
            }

            if (b > 0)
            {
                double last = 0d;
                if (boundaries.Count == 0)
                    boundaries.Add(1d);
                else
                    boundaries.Add(1d);

                foreach (double boundary in boundaries)
                {
                    double segment = boundary - last;
                    if (segment > 1e-5)
                    {
                        for (int j = 1; j <= b; j++)
                        {
                            if (fracs.Count >= 256)
                                break;
                            double t = last + segment * (j / (double)(b + 1));
                            if (t > 0.0001d && t < 0.9999d)
                                fracs.Add(t);
                        }
                    }
                    last = boundary;
                    if (fracs.Count >= 256)
                        break;
                }
            }

            fracs.Sort();
            return UniqueEps(fracs, 1e-6d);
        }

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

        /// <summary>Readonly adresa segmentu (UI index 0-based + počty *Count* pro popisek).</summary>
        public readonly struct Address
        {
            public Address(
                GroupSegmentationSettings.SegmentationMode mode,
                int col,
                int row,
                int colCount,
                int rowCount,
                int ring,
                int ringCount,
                int sector,
                int sectorCount)
            {
                Mode = mode;
                Col = col;
                Row = row;
                ColCount = colCount;
                RowCount = rowCount;
                Ring = ring;
                RingCount = ringCount;
                Sector = sector;
                SectorCount = sectorCount;
            }

            /// <summary>
            /// Col and Row with their counts describe grid cells, and Ring and Sector with theirs
            /// describe polar segments; all indices are zero-based.
            /// </summary>
            public readonly GroupSegmentationSettings.SegmentationMode Mode;
            public readonly int Col;
            public readonly int Row;
            public readonly int ColCount;
            public readonly int RowCount;
            public readonly int Ring;
            public readonly int RingCount;
            public readonly int Sector;
            public readonly int SectorCount;

            /// <summary>
            /// Prints one-based indices. Ring 2 of 4 and sector 0 of 8 print as Ring 3/4, Sector
            /// 1/8, and grid cells print column first, then row.
            /// </summary>
            public override string ToString()
            {
                return Mode == GroupSegmentationSettings.SegmentationMode.Polar
                    ? $"Ring {Ring + 1}/{Math.Max(1, RingCount)}, Sector {Sector + 1}/{Math.Max(1, SectorCount)}"
                    : $"Cell {Col + 1}/{Math.Max(1, ColCount)}, {Row + 1}/{Math.Max(1, RowCount)}";
            }
        }
    }
}
