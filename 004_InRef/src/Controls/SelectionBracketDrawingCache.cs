using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace InRef.Controls;

/// <summary>
/// Caches the corner brackets used to highlight a selected item.
/// </summary>
/// <remarks>
/// The drawing depends only on the item's size, the pen and the scale, and is
/// positioned at the item by a translation, so moving an item retains it.
/// </remarks>
internal sealed class SelectionBracketDrawingCache
{
    private readonly record struct Key(double Width, double Height, double Scale, Pen Pen);

    // Combinations of size, pen and scale are few and recur across selections, so
    // a small cache serves most draws. Eviction is oldest first; a rebuilt drawing
    // is identical, so it never matters.
    private const int MaximumEntries = 256;

    private readonly Dictionary<Key, DrawingGroup> _drawings = [];
    private readonly Queue<Key> _insertionOrder = new();

    internal int BuildCount { get; private set; }

    internal void Draw(DrawingContext dc, Rect bounds, Pen pen, double worldScale)
    {
        // Degenerate bounds draw nothing, which also keeps Build from producing zero-length
        // brackets.
        if (Math.Min(bounds.Width, bounds.Height) <= 0.0001)
        {
            return;
        }

        // The floor keeps the 12.0 / scale and 1.0 / scale divisions in Build finite.
        double scale = Math.Max(0.001, worldScale);
        // Width and height, not position, form the key, so moving a card reuses the drawing.
        Key key = new(bounds.Width, bounds.Height, scale, pen);
        if (!_drawings.TryGetValue(key, out DrawingGroup? drawing))
        {
            drawing = Build(bounds.Width, bounds.Height, scale, pen);
            // The queue holds the same keys as the dictionary, so dequeuing removes the oldest one
            // when the cache is full.
            if (_drawings.Count == MaximumEntries)
            {
                _drawings.Remove(_insertionOrder.Dequeue());
            }

            _drawings.Add(key, drawing);
            _insertionOrder.Enqueue(key);
            BuildCount++;
        }

        dc.PushTransform(new TranslateTransform(bounds.X, bounds.Y));
        dc.DrawDrawing(drawing);
        dc.Pop();
    }

    private static DrawingGroup Build(double width, double height, double scale, Pen pen)
    {
        // Bracket arms are 12 screen units long but at most 45% of the shorter side, so opposite
        // arms never meet; at scale 2 and a 10 by 40 item the length is 4.5.
        double length = Math.Min(12.0 / scale, Math.Min(width, height) * 0.45);

        // Draw the outline slightly outside the item rectangle.
        double inset = 1.0 / scale;
        double left = -inset;
        double top = -inset;
        double right = width + inset;
        double bottom = height + inset;
        DrawingGroup drawing = new();
        using (DrawingContext dc = drawing.Open())
        {
            dc.DrawLine(pen, new Point(left, top), new Point(left + length, top));
            dc.DrawLine(pen, new Point(left, top), new Point(left, top + length));
            dc.DrawLine(pen, new Point(right, top), new Point(right - length, top));
            dc.DrawLine(pen, new Point(right, top), new Point(right, top + length));
            dc.DrawLine(pen, new Point(left, bottom), new Point(left + length, bottom));
            dc.DrawLine(pen, new Point(left, bottom), new Point(left, bottom - length));
            dc.DrawLine(pen, new Point(right, bottom), new Point(right - length, bottom));
            dc.DrawLine(pen, new Point(right, bottom), new Point(right, bottom - length));
        }

        // Freezing is only possible when the pen is frozen too; otherwise the drawing stays live
        // with the pen.
        if (pen.IsFrozen)
        {
            drawing.Freeze();
        }
        return drawing;
    }
}
