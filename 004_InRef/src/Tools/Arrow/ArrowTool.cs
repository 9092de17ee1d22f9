/*
 * Computes how arrows attach to rectangles, builds their straight, elbow or curved paths,
 * hit-tests them and draws filled arrowheads, dividing on-screen sizes by the world scale so those
 * sizes stay fixed on screen. ArrowTool passes activation and mouse down, move, up and key-down
 * events to the canvas, which runs the drag. ArrowTransformInteraction records a link's
 * attachments and points on Begin and opens a board position batch. It then moves, scales or
 * rotates the whole arrow, or rebinds one endpoint. Finish keeps the edits, while Cancel can
 * restore the recorded state and the board's clean flag; both dispose the batch.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Tools.Arrow
{
    internal static class ArrowGeometry
    {
        /// <summary>
        /// Unit vector pointing out of the rectangle at a port; WPF's Y axis grows downward, so Top
        /// is (0,-1), and unknown values fall back to Right.
        /// </summary>
        public static Vector PortDirection(BoardLinkViewModel.Port port)
        {
            return port switch
            {
                BoardLinkViewModel.Port.Left => new Vector(-1, 0),
                BoardLinkViewModel.Port.Right => new Vector(1, 0),
                BoardLinkViewModel.Port.Top => new Vector(0, -1),
                BoardLinkViewModel.Port.Bottom => new Vector(0, 1),
                _ => new Vector(1, 0)
            };
        }

        /// <summary>
        /// Midpoint of the matching edge; e.g. bounds (0,0,100,40) with Right gives (100,20), and
        /// unknown ports use the Right midpoint like PortDirection.
        /// </summary>
        public static Point PortPoint(Rect bounds, BoardLinkViewModel.Port port)
        {
            return port switch
            {
                BoardLinkViewModel.Port.Left => new Point(bounds.Left, bounds.Top + bounds.Height * 0.5),
                BoardLinkViewModel.Port.Right => new Point(bounds.Right, bounds.Top + bounds.Height * 0.5),
                BoardLinkViewModel.Port.Top => new Point(bounds.Left + bounds.Width * 0.5, bounds.Top),
                BoardLinkViewModel.Port.Bottom => new Point(bounds.Left + bounds.Width * 0.5, bounds.Bottom),
                _ => new Point(bounds.Right, bounds.Top + bounds.Height * 0.5)
            };
        }

        /// <summary>
        /// Snaps the direction toward the dominant axis, with ties going horizontal; e.g. from
        /// (0,0) toward (-5,3), |dx| 5 &gt;= 3 gives (-1,0), and coincident points within 1e-6 give
        /// (1,0).
        /// </summary>
        public static Vector CardinalDirection(Point from, Point toward)
        {
            double dx = toward.X - from.X;
            double dy = toward.Y - from.Y;
            if (Math.Abs(dx) < 1e-6 && Math.Abs(dy) < 1e-6) return new Vector(1, 0);
            return Math.Abs(dx) >= Math.Abs(dy)
                ? new Vector(dx >= 0 ? 1 : -1, 0)
                : new Vector(0, dy >= 0 ? 1 : -1);
        }

        /// <summary>
        /// Standard 2D rotation about the pivot; with Y pointing down, positive radians turn
        /// clockwise on screen.
        /// </summary>
        public static Point RotatePoint(Point point, Point pivot, double radians)
        {
            var v = point - pivot;
            double c = Math.Cos(radians), s = Math.Sin(radians);
            return pivot + new Vector(v.X * c - v.Y * s, v.X * s + v.Y * c);
        }

        /// <summary>
        /// A cubic Bezier stays inside the convex hull of its control points, so adding c1 and c2
        /// covers the curve, perhaps loosely; elbow bends lie between start and end, so the plain
        /// rectangle already covers them.
        /// </summary>
        internal static Rect GetConservativePathBounds(
            BoardLinkViewModel.ArrowStyle style,
            Point start, Vector fromDirection, Point end, Vector toDirection,
            double worldScale)
        {
            var bounds = new Rect(start, end);
            if (style is not (BoardLinkViewModel.ArrowStyle.Straight or BoardLinkViewModel.ArrowStyle.Elbow))
            {
                CurveControls(start, fromDirection, end, toDirection, worldScale, out var c1, out var c2);
                bounds.Union(c1);
                bounds.Union(c2);
            }
            return bounds;
        }

        /// <summary>
        /// Builds an open, unfilled path and returns the direction of its final run so DrawHead can
        /// align the head with it; the geometry is frozen before return.
        /// </summary>
        public static PathGeometry CreatePath(
            BoardLinkViewModel.ArrowStyle style,
            Point start, Vector fromDirection, Point end, Vector toDirection,
            double worldScale, out Vector arrowDirection)
        {
            var figure = new PathFigure { StartPoint = start, IsClosed = false, IsFilled = false };
            switch (style)
            {
                case BoardLinkViewModel.ArrowStyle.Straight:
                    figure.Segments.Add(new LineSegment(end, true));
                    arrowDirection = end - start;
                    break;
                case BoardLinkViewModel.ArrowStyle.Elbow:
                    ElbowPoints(start, end, out var b1, out var b2);
                    figure.Segments.Add(new PolyLineSegment(new[] { b1, b2, end }, true));
                    arrowDirection = end - b2;
                    // When start and end share an X, the second bend sits on the end point, so the
                    // direction falls back to the vertical run from the first bend.
                    if (arrowDirection.LengthSquared < 1e-9) arrowDirection = end - b1;
                    break;
                default:
                    CurveControls(start, fromDirection, end, toDirection, worldScale, out var c1, out var c2);
                    figure.Segments.Add(new BezierSegment(c1, c2, end, true));
                    // The tangent at the end of a cubic Bezier points from the second control
                    // point to the end.
                    arrowDirection = end - c2;
                    break;
            }
            // Fallback for zero-length runs; if start equals end this is still zero, and DrawHead
            // then substitutes (1,0).
            if (arrowDirection.LengthSquared < 1e-9) arrowDirection = end - start;
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// The threshold is compared with distances in world units; curves are approximated by 18
        /// straight chords instead of an exact curve distance.
        /// </summary>
        public static bool IsPointNearPath(
            BoardLinkViewModel.ArrowStyle style,
            Point point, Point start, Vector fromDirection,
            Point end, Vector toDirection,
            double threshold, double worldScale)
        {
            if (style == BoardLinkViewModel.ArrowStyle.Straight)
                return DistanceToSegment(point, start, end) <= threshold;
            if (style == BoardLinkViewModel.ArrowStyle.Elbow)
            {
                ElbowPoints(start, end, out var b1, out var b2);
                return DistanceToSegment(point, start, b1) <= threshold
                    || DistanceToSegment(point, b1, b2) <= threshold
                    || DistanceToSegment(point, b2, end) <= threshold;
            }
            // Uses the same control points as CreatePath, so the hit area follows the drawn curve.
            CurveControls(start, fromDirection, end, toDirection, worldScale, out var p1, out var p2);
            var previous = start;
            const int steps = 18;
            for (int i = 1; i <= steps; i++)
            {
                double t = i / (double)steps;
                // Cubic Bezier at t: (1-t)^3 P0 + 3(1-t)^2 t P1 + 3(1-t) t^2 P2 + t^3 P3, with P0
                // start and P3 end.
                var next = new Point(
                    Math.Pow(1 - t, 3) * start.X + 3 * Math.Pow(1 - t, 2) * t * p1.X + 3 * (1 - t) * t * t * p2.X + t * t * t * end.X,
                    Math.Pow(1 - t, 3) * start.Y + 3 * Math.Pow(1 - t, 2) * t * p1.Y + 3 * (1 - t) * t * t * p2.Y + t * t * t * end.Y);
                if (DistanceToSegment(point, previous, next) <= threshold) return true;
                previous = next;
            }
            return false;
        }

        /// <summary>
        /// The triangle tip sits on the path end, with corners 10 units back and 6 units to each
        /// side in screen terms; e.g. at worldScale 2 it is 5 by 3 world units, which still renders
        /// as 10 by 6.
        /// </summary>
        public static void DrawHead(DrawingContext drawingContext, Point tip, Vector direction, Brush brush, double worldScale)
        {
            // The clamp keeps the divisions below finite for zero or negative scales.
            double scale = Math.Max(0.001, worldScale);
            if (direction.Length < 1e-6) direction = new Vector(1, 0);
            direction.Normalize();
            var normal = new Vector(-direction.Y, direction.X);
            double length = 10.0 / scale;
            double width = 6.0 / scale;
            var left = tip - direction * length + normal * width;
            var right = tip - direction * length - normal * width;
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(tip, true, true);
                ctx.LineTo(left, true, true);
                ctx.LineTo(right, true, true);
            }
            geometry.Freeze();
            drawingContext.DrawGeometry(brush, null, geometry);
        }

        /// <summary>
        /// Pushes each control point out along its port direction by 30% of the on-screen length,
        /// clamped to 60..220 screen units and converted back to world units; e.g. 1000 world units
        /// at scale 1 gives 300, clamped to 220, while 400 at scale 0.5 gives 200 screen, 60, so
        /// 120 world.
        /// </summary>
        private static void CurveControls(Point start, Vector from, Point end, Vector to, double scale, out Point c1, out Point c2)
        {
            scale = Math.Max(0.001, scale);
            double distance = (end - start).Length * scale;
            double tension = Math.Clamp(distance * 0.3, 60, 220) / scale;
            c1 = start + from * tension;
            c2 = end + to * tension;
        }

        /// <summary>
        /// Route runs horizontally from start, vertically at the halfway X, then horizontally into
        /// end; e.g. (0,0) to (100,50) bends at (50,0) and (50,50).
        /// </summary>
        private static void ElbowPoints(Point start, Point end, out Point bend1, out Point bend2)
        {
            double midX = start.X + (end.X - start.X) * 0.5;
            bend1 = new Point(midX, start.Y);
            bend2 = new Point(midX, end.Y);
        }

        /// <summary>
        /// Projects the point onto the segment and clamps the parameter to 0..1 so the nearest
        /// point stays between a and b; a zero-length segment measures to a.
        /// </summary>
        private static double DistanceToSegment(Point point, Point a, Point b)
        {
            var ab = b - a;
            double lengthSq = ab.X * ab.X + ab.Y * ab.Y;
            if (lengthSq < 1e-9) return (point - a).Length;
            var ap = point - a;
            double t = Math.Clamp((ap.X * ab.X + ap.Y * ab.Y) / lengthSq, 0.0, 1.0);
            return (point - new Point(a.X + ab.X * t, a.Y + ab.Y * t)).Length;
        }
    }

    /// <summary>
    /// Holds no drag state of its own; each input handler returns whatever the canvas returns for
    /// that event.
    /// </summary>
    public sealed class ArrowTool : BoardToolBase
    {
        internal static bool ShouldShowConnectionPinsForState(
            bool arrowToolEnabled,
            bool draggingLink,
            bool arrowDragModifierActive)
        {
            // True when any of the three flags is set; the non-short-circuit | gives the same
            // result as || for plain bools.
            return arrowToolEnabled | draggingLink | arrowDragModifierActive;
        }

        public ArrowTool() : base(BoardToolId.Arrow, "Arrow") { }

        public override void Activate(BoardToolContext context)
        {
            base.Activate(context);
            // Base activation runs first; Deactivate mirrors this by tearing down the canvas side
            // before the base.
            context.Canvas.ActivateArrowToolFromManager(context);
        }

        public override void Deactivate(BoardToolContext context)
        {
            context.Canvas.DeactivateArrowToolFromManager(context);
            base.Deactivate(context);
        }

        public override bool OnMouseDown(BoardToolContext context, MouseButtonEventArgs e)
        {
            return context.Canvas.TryBeginArrowToolDrag(context, e);
        }

        public override bool OnMouseMove(BoardToolContext context, MouseEventArgs e)
        {
            return context.Canvas.TryUpdateArrowToolDrag(context, e);
        }

        public override bool OnMouseUp(BoardToolContext context, MouseButtonEventArgs e)
        {
            return context.Canvas.TryCommitArrowToolDrag(context, e);
        }

        public override bool OnKeyDown(BoardToolContext context, KeyEventArgs e)
        {
            return context.Canvas.TryHandleArrowToolKeyDown(context, e);
        }

        public override void OnRender(BoardToolContext context, DrawingContext drawingContext)
        {
        }
    }

    /// <summary>
    /// Describes where an endpoint attaches: its kind, target id, port and world point, copied
    /// field for field onto the link by ApplyEndpoint.
    /// </summary>
    internal readonly record struct ArrowEndpointTarget(
        BoardLinkViewModel.EndpointKind Kind,
        Guid Id,
        BoardLinkViewModel.Port Port,
        Point Point);

    /// <summary>
    /// Single-use-at-a-time session: Begin snapshots the link, UpdateWhole or ApplyEndpoint edit
    /// it, and Finish or Cancel end the session.
    /// </summary>
    internal sealed class ArrowTransformInteraction
    {
        /// <summary>
        /// Position batch held from Begin until Finish or Cancel disposes it.
        /// </summary>
        private IDisposable? _batch;
        /// <summary>
        /// Board dirtiness before Begin, so a reverting Cancel can mark an untouched board clean
        /// again.
        /// </summary>
        private bool _boardWasDirty;

        /// <summary>
        /// Snapshot of the link's attachments and points, written back by Cancel when reverting.
        /// </summary>
        private BoardLinkViewModel.EndpointKind _fromKind;
        private BoardLinkViewModel.EndpointKind _toKind;
        private Guid _fromId;
        private Guid _toId;
        private BoardLinkViewModel.Port _fromPort;
        private BoardLinkViewModel.Port _toPort;
        private Point _storedFrom;
        private Point _storedTo;
        /// <summary>
        /// Pointer position, arrow midpoint, pointer distance and pointer angle from Begin; Move,
        /// Scale and Rotate are computed relative to these.
        /// </summary>
        private Point _pointerStart;
        private Point _center;
        private double _distance;
        private double _angle;
        /// <summary>
        /// Set after the first applied edit; it stops Detach from running twice and removes the
        /// Move drag threshold.
        /// </summary>
        private bool _changed;

        public ArrowTransformMode Mode { get; private set; }
        public ArrowTransformMode ArmedMode { get; set; }
        public BoardLinkViewModel? Link { get; private set; }
        public Point Start { get; private set; }
        public Point End { get; private set; }

        public bool IsActive => Mode != ArrowTransformMode.None;
        public bool IsEndpointActive => Mode is ArrowTransformMode.FromEndpoint or ArrowTransformMode.ToEndpoint;

        public void Begin(
            BoardViewModel board,
            BoardLinkViewModel link,
            ArrowTransformMode mode,
            Point pointer,
            Point start,
            Point end)
        {
            // Starting again while engaged cancels with revert first, so the previous link is
            // restored and its batch closed.
            if (IsActive || Link != null || _batch != null) Cancel(board, true);

            Link = link;
            Mode = mode;
            Start = start;
            End = end;
            _pointerStart = pointer;
            _center = new Point((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5);
            // The 1e-3 floor keeps Scale's division finite when the press lands exactly on the
            // midpoint.
            _distance = Math.Max(1e-3, (pointer - _center).Length);
            _angle = Math.Atan2(pointer.Y - _center.Y, pointer.X - _center.X);
            _changed = false;

            _fromKind = link.FromEndpointKind;
            _toKind = link.ToEndpointKind;
            _fromId = link.FromId;
            _toId = link.ToId;
            _fromPort = link.FromPort;
            _toPort = link.ToPort;
            _storedFrom = link.FromWorldPoint;
            _storedTo = link.ToWorldPoint;
            // Recorded before the batch opens, since later edits can dirty the board.
            _boardWasDirty = board.IsDirty;
            _batch = board.BeginInteractivePositionBatch();
        }

        public bool UpdateWhole(Point pointer, double worldScale, bool snapRotation)
        {
            // Only whole-arrow modes are handled here; endpoint modes go through ApplyEndpoint.
            if (Link == null || Mode is not (ArrowTransformMode.Move or ArrowTransformMode.Scale or ArrowTransformMode.Rotate)) return false;
            if (Mode == ArrowTransformMode.Move)
            {
                var delta = pointer - _pointerStart;
                // Drag threshold of 3 screen units; e.g. at scale 2 a world move of 1.2 is 2.4 on
                // screen and is ignored until the pointer goes further.
                if (!_changed && delta.Length * Math.Max(1e-3, worldScale) < 3.0) return false;
                // Detaching before the first move frees both ends, so the arrow no longer follows
                // the items it was bound to.
                Detach();
                Link.FromWorldPoint = Start + delta;
                Link.ToWorldPoint = End + delta;
            }
            else if (Mode == ArrowTransformMode.Scale)
            {
                // Ratio of the pointer's current to initial distance from the midpoint, clamped to
                // 0.05..100; e.g. going from 50 to 100 away doubles the arrow about its midpoint.
                double scale = Math.Clamp((pointer - _center).Length / _distance, 0.05, 100.0);
                Detach();
                Link.FromWorldPoint = _center + (Start - _center) * scale;
                Link.ToWorldPoint = _center + (End - _center) * scale;
            }
            else
            {
                // Rotation is relative to the pointer angle at Begin; snapping rounds to multiples
                // of pi/12, which is 15 degrees.
                double angle = Math.Atan2(pointer.Y - _center.Y, pointer.X - _center.X) - _angle;
                if (snapRotation) angle = Math.Round(angle / (Math.PI / 12.0)) * (Math.PI / 12.0);
                Detach();
                Link.FromWorldPoint = _center + Rotate(Start - _center, angle);
                Link.ToWorldPoint = _center + Rotate(End - _center, angle);
            }
            _changed = true;
            return true;
        }

        /// <summary>
        /// Runs once, on the first edit, and clears both ends' attachments and ids before pinning
        /// them at the positions from Begin.
        /// </summary>
        private void Detach()
        {
            if (_changed || Link == null) return;
            Link.FromEndpointKind = BoardLinkViewModel.EndpointKind.Free;
            Link.ToEndpointKind = BoardLinkViewModel.EndpointKind.Free;
            Link.FromId = Guid.Empty;
            Link.ToId = Guid.Empty;
            Link.FromWorldPoint = Start;
            Link.ToWorldPoint = End;
        }

        /// <summary>
        /// Replaces one side's attachment without calling Detach, so the other end keeps its
        /// binding.
        /// </summary>
        public void ApplyEndpoint(bool fromEndpoint, ArrowEndpointTarget target)
        {
            if (Link == null) return;
            if (fromEndpoint)
            {
                Link.FromEndpointKind = target.Kind;
                Link.FromId = target.Id;
                Link.FromPort = target.Port;
                Link.FromWorldPoint = target.Point;
            }
            else
            {
                Link.ToEndpointKind = target.Kind;
                Link.ToId = target.Id;
                Link.ToPort = target.Port;
                Link.ToWorldPoint = target.Point;
            }
            _changed = true;
        }

        /// <summary>
        /// Keeps the edits and only ends the session; the snapshot fields are left as they are
        /// until the next Begin overwrites them.
        /// </summary>
        public void Finish()
        {
            Mode = ArrowTransformMode.None;
            Link = null;
            _batch?.Dispose();
            _batch = null;
        }

        /// <summary>
        /// With revert, every snapshotted field goes back on the link; without it, edits stay and
        /// only the session is closed.
        /// </summary>
        public void Cancel(BoardViewModel? board, bool revert)
        {
            bool wasEngaged = IsActive || Link != null || _batch != null;
            if (Link != null && revert)
            {
                Link.FromEndpointKind = _fromKind;
                Link.ToEndpointKind = _toKind;
                Link.FromId = _fromId;
                Link.ToId = _toId;
                Link.FromPort = _fromPort;
                Link.ToPort = _toPort;
                Link.FromWorldPoint = _storedFrom;
                Link.ToWorldPoint = _storedTo;
            }
            Mode = ArrowTransformMode.None;
            Link = null;
            _batch?.Dispose();
            _batch = null;
            // Only marks the board clean when it was clean at Begin; it never marks a board dirty.
            if (wasEngaged && revert && board != null && !_boardWasDirty)
                board.IsDirty = false;
        }

        /// <summary>
        /// Same rotation as ArrowGeometry.RotatePoint with the pivot at the origin.
        /// </summary>
        private static Vector Rotate(Vector value, double radians)
        {
            double c = Math.Cos(radians), s = Math.Sin(radians);
            return new Vector(value.X * c - value.Y * s, value.X * s + value.Y * c);
        }
    }
}
