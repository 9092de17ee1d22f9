/*
 * Draws feedback-note markers into a drawing context that already carries the world-to-screen
 * transform, so positions and radii are in world units while every stroke width is divided by the
 * screen scale to keep a fixed pixel width. Each note is culled, shaped by CreateMarker,
 * optionally rotated about its centre, then stroked and decorated on its own. Pens shared by all
 * notes are built and frozen once per call.
 */
using System;
using System.Windows;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Draws the board's feedback-note markers in world space. A marker is 10 world units in radius
/// times the note's MarkerScale (the radius the canvas hit-tests), centred on the note, turned by
/// its MarkerRotationDegrees and filled with its colour; resolved notes are drawn muted and the
/// selected note gets a selection ring. Notes outside the visible world rect are skipped.
/// </summary>
internal static class BoardFeedbackNoteRenderer
{
    private const double MarkerRadiusWorld = 10.0;

    internal static void Draw(
        DrawingContext dc,
        BoardViewModel board,
        ViewportState view,
        Brush labelBackground,
        Brush accent,
        Brush mutedText,
        Brush outline,
        Brush softBorder,
        Brush selectionBorder)
    {
        // With no notes, no pens are created and nothing is drawn.
        if (board.FeedbackNotes.Count == 0)
            return;

        // The floor keeps the pen divisions finite when the scale is zero. At scale 2, the outline
        // pen is 0.75 world units wide, which is 1.5 pixels on screen.
        double screenScale = Math.Max(0.0001, view.WorldToScreenScale);
        var outlinePen = new Pen(outline, 1.5 / screenScale);
        outlinePen.Freeze();
        var selectionPen = new Pen(selectionBorder, 2.0 / screenScale);
        selectionPen.Freeze();
        var resolvedPen = new Pen(softBorder, 1.0 / screenScale);
        resolvedPen.Freeze();

        foreach (var note in board.FeedbackNotes)
        {
            // Scales at or below 0.01, including zero and negative ones, give a radius of 0.1
            // world units, so the marker never collapses or inverts.
            double radius = MarkerRadiusWorld * Math.Max(0.01, note.MarkerScale);
            var center = new Point(note.X, note.Y);
            // The culling box spans one radius either side, two radii above and one below the
            // note. For a note at (100, 100) with radius 10, it covers x 90..110 and y 80..110.
            var markerBounds = new Rect(center.X - radius, center.Y - radius * 2, radius * 2, radius * 3);
            if (!markerBounds.IntersectsWith(view.VisibleWorldRect))
                continue;

            // Resolved notes ignore their colour. Open notes fall back to the accent brush when
            // they have no colour preview brush.
            Brush fill = note.IsResolved ? labelBackground : note.ColorPreviewBrush ?? accent;
            Geometry marker = CreateMarker(note.MarkerStyle, center, radius);
            // Tiny angles skip the transform push entirely; the matching Pop is guarded by the
            // same flag.
            bool rotated = Math.Abs(note.MarkerRotationDegrees) > 0.001;
            if (rotated)
                dc.PushTransform(new RotateTransform(note.MarkerRotationDegrees, center.X, center.Y));

            dc.DrawGeometry(fill, note.IsResolved ? resolvedPen : outlinePen, marker);
            // A resolved note shows a tick; an open note a small dot.
            if (note.IsResolved)
            {
                // The tick is at least 1.2 screen pixels wide, or 16% of the radius, whichever is
                // larger. At radius 10 and scale 1 that gives max(1.2, 1.6) = 1.6.
                var tickPen = new Pen(mutedText, Math.Max(1.2 / screenScale, radius * 0.16));
                tickPen.Freeze();
                dc.DrawLine(tickPen, new Point(center.X - radius * 0.4, center.Y), new Point(center.X - radius * 0.1, center.Y + radius * 0.3));
                dc.DrawLine(tickPen, new Point(center.X - radius * 0.1, center.Y + radius * 0.3), new Point(center.X + radius * 0.45, center.Y - radius * 0.35));
            }
            else
            {
                dc.DrawEllipse(outline, null, center, radius * 0.28, radius * 0.28);
            }

            if (note.IsSelected)
            {
                // The ring sits 4 screen pixels outside the marker's radius at any zoom.
                double ring = radius + 4.0 / screenScale;
                dc.DrawEllipse(null, selectionPen, center, ring, ring);
            }

            if (rotated)
                dc.Pop();
        }
    }

    /// <summary>
    /// Diamond and Pin have their own shapes; any other style falls back to a circle. The geometry
    /// is frozen before it is returned.
    /// </summary>
    private static Geometry CreateMarker(FeedbackNoteMarkerStyle style, Point center, double radius)
    {
        Geometry geometry;
        switch (style)
        {
            case FeedbackNoteMarkerStyle.Diamond:
                geometry = new PathGeometry([new PathFigure(
                    new Point(center.X, center.Y - radius),
                    [
                        new LineSegment(new Point(center.X + radius, center.Y), true),
                        new LineSegment(new Point(center.X, center.Y + radius), true),
                        new LineSegment(new Point(center.X - radius, center.Y), true)
                    ],
                    true)]);
                break;
            // The triangle runs from 0.8 radius below the centre to a tip 1.8 radius below it,
            // unioned with the head circle.
            case FeedbackNoteMarkerStyle.Pin:
                // A round head whose point sits under the note position's circle.
                geometry = new CombinedGeometry(
                    GeometryCombineMode.Union,
                    new EllipseGeometry(center, radius, radius),
                    new PathGeometry([new PathFigure(
                        new Point(center.X - radius * 0.55, center.Y + radius * 0.8),
                        [
                            new LineSegment(new Point(center.X, center.Y + radius * 1.8), true),
                            new LineSegment(new Point(center.X + radius * 0.55, center.Y + radius * 0.8), true)
                        ],
                        true)]));
                break;
            default:
                geometry = new EllipseGeometry(center, radius, radius);
                break;
        }

        geometry.Freeze();
        return geometry;
    }
}
