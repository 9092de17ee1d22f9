using InRef.Models;
using InRef.ViewModels;
using InRef.Services;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using System;

namespace InRef.Controls
{
    /// <summary>Pen stroke commit, joining with existing strokes, smoothing and stroke hit-testing.</summary>
    public sealed partial class BoardCanvas
    {
        private void CommitPenStroke(MainViewModel vm, Point endWorld)
        {
            using var commitTiming = ColdStrokeTiming.Measure("Pen.Commit");
            if (!IsPenDrawing) return;
            // This is read before the state changes, because ResetPenStrokeState runs later and
            // the polyline decision depends on it.
            var continueAfterCommit = IsPenPolylineActive;
            // The state is marked Committing before the snap and preview updates run.
            _penState = PenInteractionState.Committing;
            endWorld = ResolvePenPreviewSnap(vm, endWorld);
            UpdatePenPreviewPoint(endWorld);

            var straight = IsPenStraightGesture();
            var pts = BuildPenPreviewPoints(vm, endWorld, applyPreviewSmoothing: false);
            // A straight gesture whose two points coincide would make a zero-length line. Moving
            // the end by one screen pixel in world units keeps it visible. At scale 2 the nudge is
            // 0.5 world units.
            if (straight && pts.Count >= 2 && DistanceSquared(pts[0], pts[1]) < 1e-10)
            {
                var nudge = 1 / Math.Max(SmoothZoomSnapLogScale, WorldScale);
                pts[1] = new Point(pts[1].X + nudge, pts[1].Y);
            }
            else if (!straight)
                pts = SimplifyAndSmoothStroke(pts, vm.ActivePenSmoothing);
            if (pts.Count < 2)
            {
                CancelPenStroke();
                return;
            }

            var startJoin = IsCurrentPenJoinCandidate(vm, _penStartJoinCandidate) ? _penStartJoinCandidate : null;
            var endJoin = IsCurrentPenJoinCandidate(vm, _penEndJoinCandidate) ? _penEndJoinCandidate : null;
            var ownStart = _penCloseToOwnStart;
            var joinTol = GetPenJoinToleranceWorld(vm);
            // If both ends resolved to the same endpoint of the same path, the end join is dropped
            // so that path is not merged in twice.
            if (SamePenJoinCandidate(startJoin, endJoin))
                endJoin = null;
            var shouldJoin = startJoin.HasValue || endJoin.HasValue || ownStart;
            var joinedPts = shouldJoin
                ? BuildJoinedStrokePoints(pts, startJoin, endJoin, ownStart, joinTol)
                : pts;
            if (joinedPts.Count < 2)
            {
                CancelPenStroke();
                return;
            }

            int? preferredZ = null;
            if (shouldJoin)
            {
                // The merged stroke takes the highest Z of the items it replaces. int.MinValue
                // marks that no join item supplied a Z, and in that case the board's next Z is
                // used.
                var joinedZ = int.MinValue;
                if (startJoin.HasValue)
                    joinedZ = Math.Max(joinedZ, startJoin.Value.Item.Z);
                if (endJoin.HasValue)
                    joinedZ = Math.Max(joinedZ, endJoin.Value.Item.Z);
                if (joinedZ != int.MinValue)
                    preferredZ = joinedZ;
            }

            ImageItemViewModel item;
            using (var createTiming = ColdStrokeTiming.Measure("Pen.Commit.CreateItem"))
            {
                // The joined path is always first. The other paths of the merged items are kept as
                // separate paths in the new item. The straight-line flag is set only for an
                // unjoined straight stroke of at most two points.
                item = CreatePenStrokeItemFromWorldPaths(vm, PreserveUnjoinedPenPaths(joinedPts, startJoin, endJoin), startJoin?.Item ?? endJoin?.Item,
                    !shouldJoin && straight && joinedPts.Count <= 2, _penStrokeWidthWorld, preferredZ);
            }

            var joinedItems = new[] { startJoin?.Item, endJoin?.Item }
                .OfType<ImageItemViewModel>()
                .Distinct()
                .ToArray();
            if (joinedItems.Length == 0)
            {
                using (ColdStrokeTiming.Measure("Pen.Commit.AddAndSelect"))
                    vm.Board.AddAndSelect(item);
            }
            else
            {
                var sourceIds = joinedItems.Select(item => item.Id).ToHashSet();
                // The new item inherits ParentId from the style source. If that parent is one of
                // the items being removed, the link is cleared.
                if (item.ParentId.HasValue && sourceIds.Contains(item.ParentId.Value))
                    item.ParentId = null;
                // Children, feedback notes and attached links are moved to the new item before the
                // source items are removed, all within one bulk load.
                using (vm.Board.BeginBulkLoad(selectLast: false, fromUserEdit: true))
                {
                    vm.Board.Add(item, selectAdded: false);
                    // The sources themselves are excluded, since one joined item may be the child
                    // of the other.
                    foreach (var child in vm.Board.Items.Where(item => !sourceIds.Contains(item.Id) && item.ParentId.HasValue && sourceIds.Contains(item.ParentId!.Value)).ToArray())
                        child.ParentId = item.Id;
                    foreach (var note in vm.Board.FeedbackNotes.Where(note => note.ParentItemId.HasValue && sourceIds.Contains(note.ParentItemId!.Value)))
                        note.ParentItemId = item.Id;
                    foreach (var link in vm.Board.Links)
                    {
                        if (link.FromIsAttached && sourceIds.Contains(link.FromId))
                            link.FromId = item.Id;
                        if (link.ToIsAttached && sourceIds.Contains(link.ToId))
                            link.ToId = item.Id;
                    }
                    foreach (var old in joinedItems)
                        vm.Board.Remove(old, selectParent: false);
                    vm.Board.ClearSelection();
                    item.IsSelected = true;
                }
            }

            using (ColdStrokeTiming.Measure("Pen.Commit.Presentation"))
            {
                vm.Board.SetPrimarySelection(item);
                vm.Board.MarkDirtyAndEdited();
                vm.PreferSelectionDetails();
            }

            // The end point is captured before the stroke state is reset. PathIndex 0 matches
            // because the joined path is always the item's first path.
            var committedEnd = joinedPts[^1];
            var candidate = new PenStrokeJoinCandidate(item, false, committedEnd, 0);
            using (ColdStrokeTiming.Measure("Pen.Commit.CursorAndCapture"))
            {
                ResetPenStrokeState(releaseCapture: true, clearCursor: true);
                // The pen returns to Ready only if the tool is still available. Otherwise it
                // returns to Idle.
                _penState = IsPenToolAvailable ? PenInteractionState.Ready : PenInteractionState.Idle;
                Mouse.OverrideCursor = null;
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
                if (continueAfterCommit && IsPenToolAvailable)
                {
                    StartPenPolyline(committedEnd, candidate);
                }
                else
                {
                    CancelPenPolyline();
                }
                RefreshPenCursorVisual(vm);
            }
            using (ColdStrokeTiming.Measure("Pen.Commit.Status"))
                RefreshBoardInteractionStatus();
            using (ColdStrokeTiming.Measure("Pen.Commit.History"))
                vm.CommitCompletedPenStrokeHistory();
            RequestInvalidate();
        }

        /// <summary>
        /// The stroke's local points are scaled and offset from X/Y into content space, then mapped
        /// to world space. Scale is floored at 0.0001 so points never collapse to the origin.
        /// </summary>
        private static Point GetPenStrokeWorldPoint(ImageItemViewModel stroke, Point local)
        {
            double a = Math.Max(0.0001, stroke.Scale);
            var content = new Point(stroke.X + local.X * a, stroke.Y + local.Y * a);
            return stroke.ContentToWorldPoint(content);
        }

        private static bool IsCurrentPenJoinCandidate(MainViewModel vm, PenStrokeJoinCandidate? candidate)
        {
            if (candidate is not { } c)
                return false;
            if (!vm.Board.Items.Contains(c.Item)
                || vm.Board.IsOutlinerEffectivelyLocked(c.Item)
                || vm.Board.IsCanvasHierarchyEffectivelyLocked(c.Item)
                || c.PathIndex < 0
                || c.PathIndex >= c.Item.StrokeLocalPaths.Count)
            {
                return false;
            }
            var path = c.Item.StrokeLocalPaths[c.PathIndex];
            if (path.Count < 2)
                return false;
            var endpoint = c.AtStart ? path[0] : path[^1];
            // The candidate is stale if the item's endpoint has moved since it was found. Only
            // near-exact matches, within 1e-10 squared, still count.
            return DistanceSquared(c.WorldPoint, GetPenStrokeWorldPoint(c.Item, endpoint)) <= 1e-10;
        }

        /// <summary>
        /// When PathIndex is past the path list, this falls back to StrokeLocalPoints.
        /// </summary>
        private static IReadOnlyList<Point> GetPenJoinLocalPath(PenStrokeJoinCandidate candidate)
            => candidate.Item.StrokeLocalPaths.Count > candidate.PathIndex
                ? candidate.Item.StrokeLocalPaths[candidate.PathIndex]
                : candidate.Item.StrokeLocalPoints;

        private PenStrokeJoinCandidate? FindPenJoinCandidate(Point world, PenStrokeJoinCandidate? ignoreCandidate = null)
        {
            var vm = ViewModel;
            if (vm == null || !IsPenAutoJoinEnabled())
                return null;
            var tolWorld = GetPenJoinToleranceWorld(vm);
            PenStrokeJoinCandidate? best = null;
            // Starting from the squared tolerance means only endpoints within tolerance qualify.
            // The `<=` comparison lets a later visit win a tie.
            double bestDist2 = tolWorld * tolWorld;
            var nearby = QuerySceneItemsNearPoint(vm.Board, world, tolWorld * Math.Max(SmoothZoomSnapLogScale, WorldScale));
            for (var i = nearby.Count - 1; i >= 0; i--)
            {
                var item = nearby[i];
                if (item.Kind != ImageItemViewModel.BoardObjectKind.Stroke
                    || vm.Board.IsOutlinerEffectivelyLocked(item)
                    || vm.Board.IsCanvasHierarchyEffectivelyLocked(item))
                    continue;
                var pathIndex = 0;
                foreach (var path in item.EnumerateStrokeLocalPaths())
                {
                    var currentPathIndex = pathIndex++;
                    void TryEndpoint(bool atStart, Point endpointWorld)
                    {
                        var candidate = new PenStrokeJoinCandidate(item, atStart, endpointWorld, currentPathIndex);
                        if (SamePenJoinCandidate(candidate, ignoreCandidate))
                            return;
                        var d2 = DistanceSquared(world, endpointWorld);
                        if (d2 <= bestDist2)
                        {
                            bestDist2 = d2;
                            best = candidate;
                        }
                    }
                    // Single-point paths and closed paths, whose start equals their end, have no
                    // free end to join.
                    if (path.Count < 2 || DistanceSquared(path[0], path[^1]) <= 1e-12)
                        continue;
                    TryEndpoint(true, GetPenStrokeWorldPoint(item, path[0]));
                    TryEndpoint(false, GetPenStrokeWorldPoint(item, path[^1]));
                }
            }
            return best;
        }

        private static List<Point> GetOrientedStrokeWorldPoints(PenStrokeJoinCandidate candidate, bool candidateShouldBeLast)
        {
            var pts = GetPenJoinLocalPath(candidate).Select(point => GetPenStrokeWorldPoint(candidate.Item, point)).ToList();
            // With candidateShouldBeLast the candidate's endpoint ends the list, so the new stroke
            // carries on from it. Otherwise the list starts at that endpoint. The list is reversed
            // when the stored path order disagrees.
            var shouldStartAtCandidate = candidate.AtStart != candidateShouldBeLast;
            if (!shouldStartAtCandidate)
                pts.Reverse();
            return pts;
        }

        private static void AppendPenPointDistinct(List<Point> destination, Point point, double tolWorld)
        {
            // Points within 1e-6 world units of the previous point, 1e-12 squared, are treated as
            // duplicates. tolWorld is not used here.
            if (destination.Count == 0 || DistanceSquared(destination[^1], point) > 1e-12)
                destination.Add(point);
        }

        private static void AppendPenPolylineDistinct(List<Point> destination, IReadOnlyList<Point> source, double tolWorld)
        {
            foreach (var p in source)
                AppendPenPointDistinct(destination, p, tolWorld);
        }

        private static List<Point> BuildJoinedStrokePoints(
            IReadOnlyList<Point> authoredPoints,
            PenStrokeJoinCandidate? startJoin,
            PenStrokeJoinCandidate? endJoin,
            bool closeOwnStart,
            double tolWorld)
        {
            var joined = new List<Point>(authoredPoints.Count + 8);
            // Both ends of the new stroke touch opposite ends of one path, so the result is a
            // closed loop. The existing path runs from a's endpoint to b's endpoint. The drawn
            // points are then reversed to lead from b back to a, and Skip(1) drops the first of
            // them, the one at b.
            if (startJoin is { } a && endJoin is { } b
                && a.Item.Id == b.Item.Id
                && a.PathIndex == b.PathIndex
                && a.AtStart != b.AtStart)
            {
                AppendPenPolylineDistinct(joined, GetOrientedStrokeWorldPoints(a, candidateShouldBeLast: false), tolWorld);
                AppendPenPolylineDistinct(joined, authoredPoints.Reverse().Skip(1).ToList(), tolWorld);
                return joined;
            }
            if (startJoin is { } startCandidate)
            {
                var startPts = GetOrientedStrokeWorldPoints(startCandidate, candidateShouldBeLast: true);
                AppendPenPolylineDistinct(joined, startPts, tolWorld);
            }

            AppendPenPolylineDistinct(joined, authoredPoints, tolWorld);

            // Closing onto the stroke's own start takes precedence over an end join, and the two
            // are never applied together.
            if (closeOwnStart && joined.Count > 1 && authoredPoints.Count > 0)
                AppendPenPointDistinct(joined, authoredPoints[0], tolWorld);
            else if (endJoin is { } endCandidate)
            {
                var endPts = GetOrientedStrokeWorldPoints(endCandidate, candidateShouldBeLast: false);
                AppendPenPolylineDistinct(joined, endPts, tolWorld);
            }
            return joined;
        }

        private static IReadOnlyList<IReadOnlyList<Point>> PreserveUnjoinedPenPaths(
            IReadOnlyList<Point> joined,
            PenStrokeJoinCandidate? startJoin,
            PenStrokeJoinCandidate? endJoin)
        {
            var paths = new List<IReadOnlyList<Point>> { joined };
            var seen = new HashSet<Guid>();
            foreach (var join in new[] { startJoin, endJoin })
            {
                if (join is not { } item || !seen.Add(item.Item.Id))
                    continue;
                var index = 0;
                foreach (var path in item.Item.EnumerateStrokeLocalPaths())
                {
                    var i = index++;
                    // The path that was joined is skipped, because its points are already in the
                    // joined list.
                    if (startJoin is { Item: { Id: var id }, PathIndex: var ji } && id == item.Item.Id && ji == i ||
                        endJoin is { Item: { Id: var id2 }, PathIndex: var ji2 } && id2 == item.Item.Id && ji2 == i)
                    {
                        continue;
                    }
                    paths.Add(path.Select(point => GetPenStrokeWorldPoint(item.Item, point)).ToList());
                }
            }
            return paths;
        }

        private ImageItemViewModel CreatePenStrokeItemFromWorldPaths(
            MainViewModel vm,
            IReadOnlyList<IReadOnlyList<Point>> pathsWorld,
            ImageItemViewModel? styleSource,
            bool straight,
            double authoredWidthWorld,
            int? preferredZ = null)
        {
            // The union of all paths' bounds becomes the item origin, and each pixel size is at
            // least 1.
            var (minX, minY, maxX, maxY) = BoundsOfPoints(pathsWorld.SelectMany(path => path).ToList());
            var item = new ImageItemViewModel(
                "",
                new FileStamp(0, 0),
                pixelWidth: (int)Math.Max(1, Math.Ceiling(maxX - minX)),
                pixelHeight: (int)Math.Max(1, Math.Ceiling(maxY - minY)),
                onlyShowToActor: false,
                hasAlpha: false,
                rotate90: false,
                cachePath: null)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Stroke,
                Name = "Stroke",
                X = minX,
                Y = minY,
                Z = preferredZ ?? vm.Board.NextZ(),
                Scale = 1,
                Rotation = 0,
                Opacity = styleSource?.Opacity ?? 1,
                ParentId = styleSource?.ParentId,
                FolderId = styleSource?.FolderId,
                Locked = false,
            };
            // Paths are stored relative to the origin, which fits Scale 1 and Rotation 0.
            item.SetStrokeLocalPaths(pathsWorld.Select(path => path.Select(point => new Point(point.X - minX, point.Y - minY))));
            item.StrokeColorArgb = styleSource?.StrokeColorArgb ?? GetPenGestureColor(vm);
            item.SetStrokeGradient(styleSource != null ? styleSource.StrokeGradientArgb : GetPenGestureGradient(vm));
            // The new item has Scale 1, so an inherited width is multiplied by the source's scale.
            // Width 4 at scale 0.5 becomes 2.
            item.StrokeWidthPx = styleSource == null ? authoredWidthWorld : styleSource.StrokeWidthPx * Math.Max(0.0001, styleSource.Scale);
            item.StrokeSmoothing = styleSource?.StrokeSmoothing ?? vm.ActivePenSmoothing;
            item.StrokeInkKind = styleSource?.StrokeInkKind ?? (vm.PenHighlighter ? ImageItemViewModel.PenStrokeInkKind.Highlighter : ImageItemViewModel.PenStrokeInkKind.Pen);
            item.StrokeStraightLine = straight;
            return item;
        }

        /// <summary>
        /// 原始点过近时丢掉以减少噪点；再用强度较低的 EMA 前后两遍平滑（保留起终点），避免手抖与锯齿。
        /// </summary>
        private List<Point> SimplifyAndSmoothStroke(List<Point> pts, double smoothing)
        {
            if (pts.Count <= 2)
                return pts;

            // Points closer than 0.75 screen pixels to the last kept point are dropped. The first
            // and last points are always kept.
            var minSpacing = 0.75 / Math.Max(SmoothZoomSnapLogScale, WorldScale);
            var minSpacingSq = minSpacing * minSpacing;
            var filtered = new List<Point>(pts.Count);
            filtered.Add(pts[0]);
            var last = pts[0];
            for (int i = 1; i < pts.Count - 1; i++)
            {
                var p = pts[i];
                if (DistanceSquared(p, last) >= minSpacingSq)
                {
                    filtered.Add(p);
                    last = p;
                }
            }
            filtered.Add(pts[pts.Count - 1]);

            smoothing = Math.Clamp(smoothing, 0, 1);
            if (smoothing <= 1e-4 || filtered.Count <= 2)
                return filtered;

            // Higher smoothing gives a lower alpha and heavier averaging. Smoothing 0 gives alpha
            // 1, 0.5 gives 0.575, and 1 gives 0.15.
            var alpha = Math.Clamp(1.0 - smoothing * 0.85, 0.08, 1.0);
            var forward = new Point[filtered.Count];
            forward[0] = filtered[0];
            for (int i = 1; i < filtered.Count; i++)
            {
                var p = filtered[i];
                var prev = forward[i - 1];
                forward[i] = new Point(alpha * p.X + (1 - alpha) * prev.X, alpha * p.Y + (1 - alpha) * prev.Y);
            }

            // A backward pass over the forward result offsets the lag that the one-way average
            // adds.
            var back = new Point[filtered.Count];
            back[^1] = forward[^1];
            for (int i = filtered.Count - 2; i >= 0; i--)
            {
                var p = forward[i];
                var next = back[i + 1];
                back[i] = new Point(alpha * p.X + (1 - alpha) * next.X, alpha * p.Y + (1 - alpha) * next.Y);
            }

            // The endpoints are pinned to the raw ends so joins and snapping still meet exactly.
            back[0] = filtered[0];
            back[^1] = filtered[^1];
            return back.ToList();
        }

        private static (double MinX, double MinY, double MaxX, double MaxY) BoundsOfPoints(IReadOnlyList<Point> pts)
        {
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (var p in pts)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            // With no points the bounds stay infinite, so a 1×1 box at the origin is returned
            // instead.
            if (!double.IsFinite(minX))
                return (0, 0, 1, 1);
            return (minX, minY, maxX, maxY);
        }

        private static double DistanceSquared(Point a, Point b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        private static Point RotateAround(Point p, Point c, double degrees)
        {
            var t = degrees * Math.PI / 180.0;
            var sin = Math.Sin(t);
            var cos = Math.Cos(t);
            var tx = p.X - c.X;
            var ty = p.Y - c.Y;
            return new Point(c.X + tx * cos - ty * sin, c.Y + tx * sin + ty * cos);
        }

        private static double DistancePointToSegmentSquared(Point p, Point a, Point b)
        {
            var vx = b.X - a.X;
            var vy = b.Y - a.Y;
            var wx = p.X - a.X;
            var wy = p.Y - a.Y;
            var c1 = vx * wx + vy * wy;
            // When the projection falls before a, a is the nearest point. When c1 >= c2 it lies
            // past b. A segment of near-zero length is treated as point a.
            if (c1 <= 0)
                return DistanceSquared(p, a);
            var c2 = vx * vx + vy * vy;
            if (c2 <= 1e-12)
                return DistanceSquared(p, a);
            if (c1 >= c2)
                return DistanceSquared(p, b);
            var t = c1 / c2;
            var proj = new Point(a.X + t * vx, a.Y + t * vy);
            return DistanceSquared(p, proj);
        }
        /// <summary>
        /// Hit-test a stroke item: the pointer hits when it lies within half the stroke width plus a screen-space margin of any segment.
        /// A padded <c>RotatedWorldAabb</c> rejects far points before any segment geometry is evaluated.
        /// </summary>
        internal bool HitTestStroke(ImageItemViewModel stroke, Point world, double worldToScreenScale)
        {
            var paths = stroke.EnumerateStrokeLocalPaths().ToList();
            if (paths.Count == 0)
                return false;
            var local = world;
            var sc = Math.Max(0.0001, stroke.Scale);
            var lx0 = stroke.X;
            var ly0 = stroke.Y;

            // The tolerance is at least 7 screen pixels, or half the width plus 4.5 pixels if that
            // is larger. At screen scale 2 with width 10 and scale 1, this gives max(3.5, 5 +
            // 2.25) = 7.25 world units.
            var wSc = Math.Max(SmoothZoomSnapLogScale, worldToScreenScale);
            var halfStroke = Math.Max(0.05, stroke.StrokeWidthPx * sc * 0.5);
            var tolWorld = Math.Max(7.0 / wSc, halfStroke + 4.5 / wSc);
            var tol2 = tolWorld * tolWorld;
            // 轴对齐的画板空间 AABB（按容差外扩），先排除远处的点。
            var preRotationBounds = stroke.RotatedWorldAabb;
            preRotationBounds.Inflate(tolWorld, tolWorld);
            if (!preRotationBounds.Contains(local))
                return false;

            // The pointer is rotated back around the world bounds centre and then reflected. This
            // puts it in the unrotated frame, where X/Y + local × scale gives point positions.
            if (Math.Abs(stroke.Rotation) > 1e-4)
            {
                var wbMid = stroke.WorldBounds;
                var mid = new Point(wbMid.X + wbMid.Width * 0.5, wbMid.Y + wbMid.Height * 0.5);
                local = RotateAround(local, mid, -stroke.Rotation);
            }

            local = stroke.ReflectContentPoint(local);

            foreach (var path in paths)
            {
                // A single-point path has no segment, so it is tested as a dot.
                if (path.Count == 1)
                {
                    var p0 = new Point(lx0 + path[0].X * sc, ly0 + path[0].Y * sc);
                    if (DistanceSquared(local, p0) <= tol2)
                        return true;
                    continue;
                }
                var prevPath = new Point(lx0 + path[0].X * sc, ly0 + path[0].Y * sc);
                for (int i = 1; i < path.Count; i++)
                {
                    var curP = new Point(lx0 + path[i].X * sc, ly0 + path[i].Y * sc);
                    if (DistancePointToSegmentSquared(local, prevPath, curP) <= tol2)
                        return true;
                    prevPath = curP;
                }
            }
            return false;
        }
    }
}
