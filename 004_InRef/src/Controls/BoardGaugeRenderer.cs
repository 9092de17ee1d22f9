/*
 * Draws a voting gauge for a board item and turns pointer positions into vote values. The gauge is
 * either a semicircular dial or a horizontal track, which may be drawn with step dots. Rows builds
 * the ordered voter list that both Draw and TryValue use. The shared layout helpers keep every
 * handle drawn by Draw at the same spot that TryValue hit-tests. DrawStyleGlyph draws a small icon
 * for each gauge style on a 24-unit grid.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace InRef.Controls;

internal static class BoardGaugeRenderer
{
    internal static IReadOnlyList<ViewModels.GaugeVote> Rows(ViewModels.ImageItemViewModel item, string? userId, string? name)
    {
        // Votes are sorted by ordinal user id. If the current user has no stored vote, a neutral
        // 0.5 placeholder is added for them and the list is sorted again, so their row keeps a
        // stable position. The placeholder is never written into item.GaugeVotes.
        List<ViewModels.GaugeVote> result = item.GaugeVotes.Values.OrderBy(v => v.UserId, StringComparer.Ordinal).ToList();
        if (userId is not null && !item.GaugeVotes.ContainsKey(userId))
            result.Add(new ViewModels.GaugeVote(userId, name ?? "You", .5));
        return result.OrderBy(v => v.UserId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Rows share the band from 36% to 91% of the height, and each row sits at the middle of its
    /// slot. For example, with top 0, height 180 and 2 rows, row 0 is at 89.55 and row 1 at 139.05.
    /// </summary>
    private static double RowY(Rect b, int index, int count) =>
        b.Top + b.Height * .36 + (index + .5) * .55 * b.Height / Math.Max(1, count);
    private static double StartX(Rect b) => b.Left + b.Width * .36;
    private static double EndX(Rect b) => b.Right - b.Width * .07;
    private static Point DialCenter(Rect b) => new(b.Left + b.Width * .265, b.Top + b.Height * .74);
    private static double DialRadius(Rect b) => Math.Min(b.Width * .20, b.Height * .42);
    private static Point DialPoint(Rect b, double value, double radius)
    {
        // A value of 0 maps to angle π, which is the left end of the arc. A value of 0.5 maps to
        // the top and 1 to the right. Y is subtracted because screen Y grows downward.
        double angle = Math.PI * (1 - value);
        Point c = DialCenter(b);
        return new(c.X + Math.Cos(angle) * radius, c.Y - Math.Sin(angle) * radius);
    }

    internal static Brush VoteBrush(string id)
    {
        // This is 32-bit FNV-1a over the id's characters, wrapping on overflow. The hash modulo 6
        // picks the palette colour, so a given id always gets the same colour.
        uint hash = 2166136261;
        foreach (char c in id) hash = (hash ^ c) * 16777619;
        Color[] colors = [Color.FromRgb(96, 165, 250), Color.FromRgb(251, 146, 60), Color.FromRgb(167, 139, 250),
            Color.FromRgb(52, 211, 153), Color.FromRgb(244, 114, 182), Color.FromRgb(250, 204, 21)];
        SolidColorBrush result = new(colors[hash % colors.Length]);
        result.Freeze();
        return result;
    }

    internal static bool TryValue(ViewModels.ImageItemViewModel item, Point local, string? userId,
        out double value, bool dragging = false)
    {
        // Unless dragging, a press outside the gauge's hit area returns false. A drag skips these
        // tests, so moving past the edges still yields a clamped value.
        value = .5;
        Rect b = item.WorldBounds;
        IReadOnlyList<ViewModels.GaugeVote> rows = Rows(item, userId, "You");
        // This is the caller's own row. On the linear gauge, only that row's band accepts a press.
        int row = rows.ToList().FindIndex(v => v.UserId == userId);
        if (item.GaugeStyle == ViewModels.ImageItemViewModel.GaugeStyleKind.Dial)
        {
            Point center = DialCenter(b); double radius = DialRadius(b);
            // The dial's hit box is the semicircle's bounding box with a 10-unit margin. It
            // extends only 10 units below the centre.
            if (!dragging &&
                (local.X < center.X - radius - 10 || local.X > center.X + radius + 10 ||
                 local.Y < center.Y - radius - 10 || local.Y > center.Y + 10))
                return false;
            // A press within 4.5% of the height of another voter's handle is not taken as a vote.
            // The handle radius must match the shrinking radius used in Draw.
            if (!dragging)
                for (int i = 0; i < rows.Count; i++)
                    if (rows[i].UserId != userId &&
                        (local - DialPoint(b, rows[i].Value, radius * (1 - .35 * i / Math.Max(1, rows.Count)))).Length < b.Height * .045)
                        return false;
            // Y is clamped at the centre, so points below the centre map to 0 or 1. For example, a
            // point straight above the centre gives atan2 = π/2, which is a value of 0.5.
            value = Math.Clamp(1 - Math.Atan2(Math.Max(0, center.Y - local.Y), local.X - center.X) / Math.PI, 0, 1);
        }
        else
        {
            double spacing = b.Height * .55 / Math.Max(1, rows.Count);
            if (!dragging &&
                (Math.Abs(local.Y - RowY(b, row, rows.Count)) > spacing * .45 ||
                 local.X < StartX(b) - 8 || local.X > EndX(b) + 8))
                return false;
            // For example, with width 340 and left 0, the track spans 122.4 to 316.2, so x = 219.3
            // gives 0.5.
            value = Math.Clamp((local.X - StartX(b)) / (EndX(b) - StartX(b)), 0, 1);
        }
        // The raw position is passed through the item's GaugeInputValue before it is returned.
        value = item.GaugeInputValue(value);
        return true;
    }

    internal static void Draw(DrawingContext dc, ViewModels.ImageItemViewModel item, Rect b, Brush surface, Brush border,
        Brush text, string? userId = null, string? name = null, double? preview = null)
    {
        IReadOnlyList<ViewModels.GaugeVote> rows = Rows(item, userId, name);
        // Sizes scale against a 340×180 reference layout, and text never goes below 1.
        double scale = Math.Min(b.Width / 340, b.Height / 180), font = Math.Max(1, 12 * scale);
        Pen pen = RoundedPen(border, Math.Max(.3, 1.35 * scale));
        dc.DrawRoundedRectangle(surface, pen, b, 16 * scale, 16 * scale);
        Draw(item.DisplayName, b.Left + 14 * scale, b.Top + 10 * scale, b.Width * .65);
        // The count comes from stored votes only, so the current user's placeholder is excluded.
        Draw($"{item.GaugeVotes.Count} votes", b.Right - 72 * scale, b.Top + 10 * scale, 65 * scale);
        if (rows.Count == 0) Draw("No votes yet", b.Left + 14 * scale, b.Top + b.Height * .62, b.Width * .8);

        if (item.GaugeStyle == ViewModels.ImageItemViewModel.GaugeStyleKind.Dial)
        {
            double radius = DialRadius(b); Point center = DialCenter(b);
            DrawDialArc(dc, center, radius, RoundedPen(border, 3 * scale));
            Draw("Dislike", center.X - radius - 10 * scale, center.Y + 10 * scale, radius);
            Draw("Like", center.X + radius - 20 * scale, center.Y + 10 * scale, radius);
            for (int i = 0; i < rows.Count; i++)
            {
                ViewModels.GaugeVote vote = rows[i];
                // Pending means the row is the unvoted placeholder and no preview is shown. Its
                // handle is drawn hollow and its text prompts a vote instead of a percentage.
                bool self = vote.UserId == userId, pending = !item.GaugeVotes.ContainsKey(vote.UserId) && preview is null;
                // The caller's own handle follows the preview value while one is given.
                Brush brush = VoteBrush(vote.UserId); double value = self ? preview ?? vote.Value : vote.Value;
                // Each later row is drawn on a smaller radius so that equal values do not overlap.
                // For example, with 3 rows the radii are 1, 0.883 and 0.767 times the full radius.
                Point p = DialPoint(b, value, radius * (1 - .35 * i / Math.Max(1, rows.Count)));
                dc.DrawLine(RoundedPen(brush, 1.5 * scale), center, p);
                dc.DrawEllipse(pending ? surface : brush, RoundedPen(self ? text : brush, 1.5 * scale), p, 4.5 * scale, 4.5 * scale);
                double y = RowY(b, i, rows.Count);
                dc.DrawEllipse(brush, null, new(b.Left + b.Width * .56, y + 5 * scale), 3 * scale, 3 * scale);
                Draw(vote.DisplayName + (self ? " (you)" : ""), b.Left + b.Width * .59, y - 5 * scale, b.Width * .36,
                    text, Math.Min(font, b.Height * .4 / Math.Max(1, rows.Count)));
                Draw(pending ? "Click dial to vote" : $"{value:P0}", b.Left + b.Width * .59, y + 8 * scale, b.Width * .36,
                    size: Math.Min(font * .8, b.Height * .3 / Math.Max(1, rows.Count)));
            }
            return;
        }

        Draw("Dislike", StartX(b) - 15 * scale, b.Top + b.Height * .23, b.Width * .20, size: font * .85);
        Draw("Neutral", (StartX(b) + EndX(b)) / 2 - 20 * scale, b.Top + b.Height * .23, b.Width * .20, size: font * .85);
        Draw("Like", EndX(b) - 15 * scale, b.Top + b.Height * .23, b.Width * .10, size: font * .85);
        // Row text shrinks as rows are added so that each label fits its slot.
        double rowFont = Math.Min(font, b.Height * .3 / Math.Max(1, rows.Count));
        for (int i = 0; i < rows.Count; i++)
        {
            ViewModels.GaugeVote vote = rows[i];
            bool self = vote.UserId == userId,
                pending = !item.GaugeVotes.ContainsKey(vote.UserId) && preview is null;
            Brush brush = VoteBrush(vote.UserId);
            double value = self ? preview ?? vote.Value : vote.Value, y = RowY(b, i, rows.Count);
            Draw(vote.DisplayName + (self ? " (you)" : ""), b.Left + 14 * scale, y - rowFont, b.Width * .29,
                text, rowFont);
            Draw(pending ? "Click to vote" : $"{value:P0}", b.Left + 14 * scale, y + 2 * scale, b.Width * .29,
                size: rowFont * .8);
            dc.DrawLine(RoundedPen(border, 3 * scale), new(StartX(b), y), new(EndX(b), y));
            // Five marks sit at 0%, 25%, 50%, 75% and 100% of the track. They are dots for the
            // Steps style and short ticks otherwise.
            for (int step = 0; step <= 4; step++)
            {
                double x = StartX(b) + (EndX(b) - StartX(b)) * step / 4;
                if (item.GaugeStyle == ViewModels.ImageItemViewModel.GaugeStyleKind.Steps)
                    dc.DrawEllipse(surface, pen, new(x, y), 3 * scale, 3 * scale);
                else dc.DrawLine(pen, new(x, y - 3 * scale), new(x, y + 3 * scale));
            }
            Point handle = new(StartX(b) + (EndX(b) - StartX(b)) * value, y);
            dc.DrawEllipse(pending ? surface : brush, RoundedPen(self ? text : brush, 1.5 * scale), handle, 5 * scale, 5 * scale);
        }

        // This local helper captures dc, font and text. It draws one line, trimmed with an
        // ellipsis to the given width.
        void Draw(string value, double x, double y, double width, Brush? color = null, double? size = null)
        {
            // Zero or negative widths are skipped rather than passed to MaxTextWidth.
            if (width <= 0) return;
            FormattedText formatted = new(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new("Segoe UI"),
                size ?? font, color ?? text, 1) { MaxTextWidth = width, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            dc.DrawText(formatted, new(x, y));
        }
    }

    internal static void DrawStyleGlyph(DrawingContext dc, ViewModels.ImageItemViewModel.GaugeStyleKind style,
        Rect bounds, Brush foreground, Brush surface)
    {
        double size = Math.Min(bounds.Width, bounds.Height);
        // Empty bounds give a size of negative infinity, so both checks are needed before the size
        // is used.
        if (bounds.IsEmpty || size <= 0) return;
        // The icon is drawn on a 24×24 grid, centred in the largest square that fits the bounds.
        double scale = size / 24, left = bounds.Left + (bounds.Width - size) / 2,
            top = bounds.Top + (bounds.Height - size) / 2;
        Point At(double x, double y) => new(left + x * scale, top + y * scale);
        Pen pen = RoundedPen(foreground, 1.65 * scale);
        if (style == ViewModels.ImageItemViewModel.GaugeStyleKind.Dial)
        {
            Point center = At(12, 18);
            DrawDialArc(dc, center, 8 * scale, pen);
            // The needle points up and to the right of the arc's centre.
            dc.DrawLine(pen, center, At(16.5, 11.5));
            dc.DrawEllipse(surface, pen, center, 1.65 * scale, 1.65 * scale);
            return;
        }
        dc.DrawLine(pen, At(3, 12), At(21, 12));
        if (style == ViewModels.ImageItemViewModel.GaugeStyleKind.Steps)
            for (int i = 0; i <= 4; i++)
                dc.DrawEllipse(surface, pen, At(3 + i * 4.5, 12), 1.35 * scale, 1.35 * scale);
        else { dc.DrawLine(pen, At(3, 10), At(3, 14)); dc.DrawLine(pen, At(21, 10), At(21, 14)); }
        // The knob at the centre is filled with the surface brush, so it covers the track beneath
        // it.
        dc.DrawEllipse(surface, pen, At(12, 12), 3.1 * scale, 3.1 * scale);
    }

    private static void DrawDialArc(DrawingContext dc, Point center, double radius, Pen pen)
    {
        StreamGeometry geometry = new();
        using (StreamGeometryContext g = geometry.Open())
        {
            // The arc runs clockwise from the left point to the right point, which in screen
            // coordinates passes over the top. This gives the upper semicircle.
            g.BeginFigure(new(center.X - radius, center.Y), false, false);
            g.ArcTo(new(center.X + radius, center.Y), new(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze(); dc.DrawGeometry(null, pen, geometry);
    }
    private static Pen RoundedPen(Brush brush, double thickness)
    {
        // Thickness is held to at least 0.1. Round caps and joins soften the ends of lines and
        // arcs.
        Pen result = new(brush, Math.Max(.1, thickness)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        // A frozen pen cannot be modified after this point.
        result.Freeze();
        return result;
    }
}
