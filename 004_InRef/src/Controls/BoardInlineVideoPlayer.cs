/*
 * Overlays a board item's video on a Canvas as a MediaElement inside a black, clipped, transformed
 * Border, and reports events to callbacks by item Id. Open sets the source and starts playback.
 * When MediaOpened fires, the player restarts at zero, marks itself and the item as playing, shows
 * the frame at the item's opacity and invokes the opened callback. Update must be called to place
 * and size the frame, reapply clip, reflection, z-order and mute state. Snip holds pause and
 * resume playback, and visual freezing hides the frame without pausing it. Dispose detaches
 * handlers and releases the source.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.ViewModels;

namespace InRef.Controls;

internal sealed class BoardInlineVideoPlayer : IDisposable
{
    /// <summary>
    /// Shared with Frame.RenderTransform, so Update only swaps its Matrix and the frame follows
    /// without reassigning the transform.
    /// </summary>
    private readonly MatrixTransform _contentTransform = new();
    private readonly Action<Guid> _opened;
    private readonly Action<Guid> _looped;
    private readonly Action<Guid, string> _failed;
    /// <summary>
    /// Reused as Frame.Clip; Update resizes it to the frame and sets its corner radii.
    /// </summary>
    private readonly RectangleGeometry _clip = new();
    private ImageItemViewModel _item;
    private bool _disposed;
    /// <summary>
    /// True while a snip hold is active; EndSnipHold is a no-op otherwise.
    /// </summary>
    private bool _snipHeld;
    /// <summary>
    /// Records whether EndSnipHold should call Play again.
    /// </summary>
    private bool _resumeAfterSnip;
    /// <summary>
    /// Hides the frame through ApplyVisualOpacity while playback continues.
    /// </summary>
    private bool _visualFrozen;

    public BoardInlineVideoPlayer(
        ImageItemViewModel item,
        Action<Guid> opened,
        Action<Guid> looped,
        Action<Guid, string> failed)
    {
        _item = item;
        _opened = opened;
        _looped = looped;
        _failed = failed;
        // Manual loaded and unloaded behavior means playback only changes on explicit Play, Pause
        // and Stop calls; hit testing is off so input reaches the board underneath.
        Media = new MediaElement
        {
            LoadedBehavior = System.Windows.Controls.MediaState.Manual,
            UnloadedBehavior = System.Windows.Controls.MediaState.Manual,
            Stretch = Stretch.Uniform,
            ScrubbingEnabled = true,
            IsHitTestVisible = false
        };
        Media.MediaOpened += OnMediaOpened;
        Media.MediaEnded += OnMediaEnded;
        Media.MediaFailed += OnMediaFailed;

        // Starts at opacity 0 so nothing shows before MediaOpened; the centered origin makes the
        // reflection and rotation matrix pivot around the frame's middle.
        Frame = new Border
        {
            Background = System.Windows.Media.Brushes.Black,
            Child = Media,
            IsHitTestVisible = false,
            Opacity = 0,
            RenderTransform = _contentTransform,
            RenderTransformOrigin = new Point(0.5, 0.5),
            UseLayoutRounding = false,
            SnapsToDevicePixels = false,
            Clip = _clip
        };
    }

    public Border Frame { get; }
    public MediaElement Media { get; }
    public ImageItemViewModel Item => _item;
    public bool IsOpened { get; private set; }
    public bool IsAttachedTo(ImageItemViewModel item) => ReferenceEquals(_item, item);
    /// <summary>
    /// Position can throw while the element is torn down, so 0 is returned instead.
    /// </summary>
    public double PositionSeconds { get { try { return Media.Position.TotalSeconds; } catch { return 0; } } }

    public void Open(Uri source)
    {
        Media.Source = source;
        Media.Play();
    }

    /// <summary>
    /// Unknown durations or ones of 350 ms or less return false; a 2 s clip seeks to 1.82 s and
    /// plays. Any exception also yields false.
    /// </summary>
    public bool TrySeekNearEnd()
    {
        try
        {
            if (!Media.NaturalDuration.HasTimeSpan || Media.NaturalDuration.TimeSpan <= TimeSpan.FromMilliseconds(350))
                return false;
            Media.Position = Media.NaturalDuration.TimeSpan - TimeSpan.FromMilliseconds(180);
            Media.Play();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Update(ImageItemViewModel item, Rect bounds, double rotation, bool roundedCorners)
    {
        _item = item;
        // Frame is inset 1 unit per side: bounds (10, 20, 100×50) give a frame at (11, 21) sized
        // 98×48; Max keeps sizes at least 1 for tiny bounds.
        var width = Math.Max(1, bounds.Width - 2);
        var height = Math.Max(1, bounds.Height - 2);
        Canvas.SetLeft(Frame, bounds.X + 1);
        Canvas.SetTop(Frame, bounds.Y + 1);
        Frame.Width = width;
        Frame.Height = height;
        ApplyVisualOpacity();
        Frame.CornerRadius = roundedCorners ? new CornerRadius(8) : new CornerRadius(0);
        _clip.Rect = new Rect(0, 0, width, height);
        // The radius is capped at half the side, so a 10-wide frame gets radius 5 and no larger.
        _clip.RadiusX = roundedCorners ? Math.Min(8, width * 0.5) : 0;
        _clip.RadiusY = roundedCorners ? Math.Min(8, height * 0.5) : 0;
        _contentTransform.Matrix = BoardMediaReflection.CreateMatrix(item, rotation);
        Panel.SetZIndex(Frame, item.Z);
        ApplyPlaybackSettings();
    }

    /// <summary>
    /// A repeated call while opened forces a resume, even if the first call came before the media
    /// opened.
    /// </summary>
    public void BeginSnipHold()
    {
        if (!_snipHeld)
        {
            _snipHeld = true;
            _resumeAfterSnip = IsOpened;
        }
        else if (IsOpened)
        {
            _resumeAfterSnip = true;
        }

        if (IsOpened)
        {
            try { Media.Pause(); }
            catch { /* disposal/media teardown still owns cleanup */ }
        }
        ApplyVisualOpacity();
    }

    public void EndSnipHold()
    {
        if (!_snipHeld) return;
        _snipHeld = false;
        // Playback resumes only if it was opened when held and is still opened now; the flag is
        // cleared either way.
        if (_resumeAfterSnip && IsOpened)
        {
            try { Media.Play(); }
            catch { /* disposal/media teardown still owns cleanup */ }
        }
        _resumeAfterSnip = false;
        ApplyVisualOpacity();
    }

    public void SetVisualFrozen(bool frozen)
    {
        _visualFrozen = frozen;
        ApplyVisualOpacity();
    }

    public bool TryCaptureFrame(out BitmapSource frame)
    {
        frame = null;
        // Fails when not opened or when the element is 1 unit or smaller.
        if (!IsOpened || Media.ActualWidth <= 1 || Media.ActualHeight <= 1) return false;
        try
        {
            var dpi = VisualTreeHelper.GetDpi(Media);
            // Device pixels are units times DPI scale rounded up, e.g. 200.4 × 1.5 = 300.6 → 301.
            var pixelWidth = Math.Max(1, (int)Math.Ceiling(Media.ActualWidth * dpi.DpiScaleX));
            var pixelHeight = Math.Max(1, (int)Math.Ceiling(Media.ActualHeight * dpi.DpiScaleY));
            var raw = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
            raw.Render(Media);
            // Re-draws the raw render over black so transparent areas become opaque black; the
            // result is frozen before being returned.
            var isolated = new DrawingVisual();
            using (var context = isolated.RenderOpen())
            {
                var rect = new Rect(0, 0, Media.ActualWidth, Media.ActualHeight);
                context.DrawRectangle(System.Windows.Media.Brushes.Black, null, rect);
                context.DrawImage(raw, rect);
            }
            var target = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
            target.Render(isolated);
            target.Freeze();
            frame = target;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void ApplyVisualOpacity()
    {
        // Visible only when opened and not frozen; the item's current opacity is used.
        Frame.Opacity = IsOpened && !_visualFrozen ? _item.Opacity : 0;
    }

    private void ApplyPlaybackSettings()
    {
        Media.IsMuted = _item.VideoMuted;
        // Volume is zeroed as well as IsMuted set.
        Media.Volume = _item.VideoMuted ? 0 : 1;
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        // Events arriving after Dispose are ignored; any failure while starting is routed to the
        // failed callback.
        if (_disposed) return;
        try
        {
            IsOpened = true;
            ApplyPlaybackSettings();
            Media.Position = TimeSpan.Zero;
            Media.Play();
            _item.IsInlineVideoPlaying = true;
            ApplyVisualOpacity();
            _opened(_item.Id);
        }
        catch (Exception ex)
        {
            _failed(_item.Id, ex.Message);
        }
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        // Restarts only when both autoplay and loop are set; otherwise playback stays at its end.
        if (_disposed || !_item.VideoAllowAutoplay || !_item.VideoLoop) return;
        try
        {
            Media.Position = TimeSpan.Zero;
            Media.Play();
            _looped(_item.Id);
        }
        catch (Exception ex)
        {
            _failed(_item.Id, ex.Message);
        }
    }

    private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // A fixed message stands in when the pipeline supplies no exception.
        _failed(_item.Id, e.ErrorException?.Message ?? "The Windows media pipeline rejected this video.");
    }

    public void Dispose()
    {
        // Repeat calls do nothing; handlers are removed first so no callback runs after disposal.
        if (_disposed) return;
        _disposed = true;
        Media.MediaOpened -= OnMediaOpened;
        Media.MediaEnded -= OnMediaEnded;
        Media.MediaFailed -= OnMediaFailed;
        try { Media.Stop(); }
        catch { /* disposal is best-effort for an already closed media element */ }
        try { Media.Source = null; }
        catch { /* disposal is best-effort for an already closed media element */ }
        _item.IsInlineVideoPlaying = false;
        // Detaches the MediaElement from the Border.
        Frame.Child = null;
    }
}
