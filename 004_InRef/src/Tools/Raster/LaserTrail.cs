/*
 * Draws a fading laser-pointer trail on a board canvas. Left-button drags record world-space
 * segments, stamped with stopwatch seconds, in a fixed ring buffer. A 16 ms render-priority timer
 * drops segments older than the lifetime and requests redraws while any remain. The timer clears
 * everything once the board, canvas or laser mode changes. Render maps each segment's age to one
 * of 16 cached pens whose opacity falls with age.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.ViewModels;

namespace InRef.Tools.Raster;

internal sealed class LaserTrail
{
    internal const int Capacity = 512;
    internal const double LifetimeSeconds = .9;
    private readonly Segment[] _segments = new Segment[Capacity];
    private readonly Pen[] _pens = new Pen[16];
    private int _head, _count;
    private bool _drawing;
    private Point _last;
    private DispatcherTimer? _timer;
    private BoardToolContext? _context;
    private BoardViewModel? _board;
    private double _width;
    private uint _color;
    internal int Count => _count;
    private static double Now => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;
    /// <summary>
    /// When full, the oldest segment at _head is dropped before appending, so the newest 512
    /// survive; the slot wraps, e.g. head 510 with count 5 writes index 3.
    /// </summary>
    internal void Add(Point from, Point to, double time)
    {
        if (_count == Capacity)
        {
            _head = (_head + 1) % Capacity;
            _count--;
        }
        _segments[(_head + _count++) % Capacity] = new(from, to, time);
    }
    internal void Expire(double time)
    {
        // Segments are appended in time order, so expiry can stop at the first one still young.
        while (_count > 0 && time - _segments[_head].Time >= LifetimeSeconds)
        {
            _head = (_head + 1) % Capacity;
            _count--;
        }
    }
    internal bool MouseDown(BoardToolContext context, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return false;
        _context = context;
        _board = context.Board;
        _drawing = true;
        _last = context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas));
        UpdatePens(context);
        // A zero-length segment makes a plain click show as a dot.
        Add(_last, _last, Now);
        // The timer is created once and restarted for later gestures.
        _timer ??= new(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, OnTick, context.Canvas.Dispatcher);
        _timer.Start();
        context.Canvas.CaptureMouse();
        context.Canvas.RequestGestureCompletionInvalidate();
        e.Handled = true;
        return true;
    }
    internal bool MouseMove(BoardToolContext context, MouseEventArgs e)
    {
        if (_drawing && e.LeftButton == MouseButtonState.Pressed)
        {
            var p = context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas));
            // Moves under one screen pixel are skipped without updating _last, so small steps add
            // up until they cross the threshold.
            if ((p - _last).Length * context.Canvas.RasterToolWorldToScreenScale >= 1)
            {
                Add(_last, p, Now);
                _last = p;
                context.Canvas.RequestGestureCompletionInvalidate();
                _timer?.Start();
            }
        }
        else if (_drawing) End(context);
        e.Handled = true;
        return true;
    }
    internal bool MouseUp(BoardToolContext context, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return false;
        if (_drawing)
        {
            var p = context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas));
            // Adds a last segment reaching the release point.
            Add(_last, p, Now);
            _timer?.Start();
        }
        End(context);
        e.Handled = true;
        return true;
    }
    private void End(BoardToolContext context)
    {
        _drawing = false;
        if (context.Canvas.IsMouseCaptured) context.Canvas.ReleaseMouseCapture();
        context.Canvas.RequestGestureCompletionInvalidate();
    }
    internal void Clear()
    {
        if (_context is { } c) End(c);
        _timer?.Stop();
        // Resets the buffer by zeroing its indices; old entries are simply overwritten later.
        _context = null; _board = null; _drawing = false; _head = _count = 0;
    }
    private void OnTick(object? sender, EventArgs e)
    {
        Expire(Now);
        // Clears the trail if the tool was detached, the board was swapped, the canvas unloaded or
        // laser mode turned off.
        if (_context is not { } c || _board != c.Board || !c.Canvas.IsLoaded || !c.ViewModel.IsLaserMode) { Clear(); return; }
        c.Canvas.RequestGestureCompletionInvalidate();
        c.Canvas.NotifyVideoForegroundInvalidated();
        // Stops ticking once every segment has expired; the next gesture restarts the timer.
        if (_count == 0) _timer?.Stop();
    }
    internal void Render(BoardToolContext context, DrawingContext drawing)
    {
        UpdatePens(context);
        double t = Now;
        Expire(t);
        for (int i = 0; i < _count; i++)
        {
            var s = _segments[(_head + i) % Capacity];
            // Age 0 gives bucket 15, age 0.45 s gives 7, and age 0.9 s or more gives 0.
            int bucket = Math.Clamp((int)((1 - (t - s.Time) / LifetimeSeconds) * 15), 0, 15);
            var pen = _pens[bucket];
            // Click dots become filled circles whose diameter is the pen width.
            if (s.From == s.To) drawing.DrawEllipse(pen.Brush, null, s.To, _width / 2, _width / 2);
            else drawing.DrawLine(pen, s.From, s.To);
        }
    }
    private void UpdatePens(BoardToolContext context)
    {
        // The width is kept in world units so the on-screen size stays fixed: 8 px at scale 2
        // gives 4. The scale is floored at .005.
        double width = Math.Clamp(context.ViewModel.RasterBrushSizePx, 1, 24) / Math.Max(.005, context.Canvas.RasterToolWorldToScreenScale);
        uint color = context.ViewModel.RasterBrushColorArgb;
        if (_pens[0] is not null && width == _width && color == _color) return;
        _width = width; _color = color;
        for (int i = 0; i < _pens.Length; i++)
        {
            // Alpha runs from 15 for bucket 0 up to 255 for bucket 15, replacing the alpha in the
            // colour value; only the RGB bits are kept.
            var brush = new SolidColorBrush(Color.FromArgb((byte)((i + 1) * 255 / 16), (byte)(color >> 16), (byte)(color >> 8), (byte)color));
            brush.Freeze();
            var pen = new Pen(brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            pen.Freeze();
            _pens[i] = pen;
        }
    }
    private readonly record struct Segment(Point From, Point To, double Time);
}
