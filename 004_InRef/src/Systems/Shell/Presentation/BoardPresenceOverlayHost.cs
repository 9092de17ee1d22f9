/*
 * Draws remote participants' pointers, and the board's own local tool cursor overlay, on a layer
 * above a BoardCanvas that takes no input. The Session and BoardCanvas properties are wired to
 * events only while the element is loaded, and every event ends in RequestPresenceInvalidate. That
 * method moves work to the UI thread and skips redraws when neither this pass nor the previous one
 * had anything to show. UpdateCursorMotion keeps one RemotePresenceMotion per fresh, visible
 * pointer; while any of them is moving, a CompositionTarget.Rendering handler redraws every frame,
 * and a half-second timer re-checks freshness while pointers are visible. OnRender samples the
 * motion, projects it to screen space, drops points that are far off-screen, and draws a masked
 * icon plus a cached name label.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.Controls;
using InRef.UI;
using InRef.ViewModels;
using Point = System.Windows.Point;

namespace InRef.Systems.Shell.Presentation;

/// <summary>
/// Draws collaboration cursors for participants that are viewing the same board. The pointer has no
/// persistent graphics, never consumes input, and stops automatically after it becomes stale.
/// </summary>
public sealed class BoardPresenceOverlayHost : FrameworkElement
{
    /// <summary>
    /// Background-priority timer whose ticks re-run motion and invalidation, so a pointer that
    /// passes MaximumPointerAge without new presence events stops being drawn.
    /// </summary>
    private readonly DispatcherTimer _stalePointerTimer;
    /// <summary>
    /// The session and canvas whose events are currently subscribed. They can differ from Session
    /// and BoardCanvas while unloaded, because the change callbacks only rehook when loaded;
    /// OnLoaded reconciles from these fields.
    /// </summary>
    private BoardCollaborationViewModel? _hookedSession;
    private BoardCanvas? _hookedBoardCanvas;
    /// <summary>
    /// Pointers whose last update is older than this are skipped both when drawing and when
    /// tracking motion.
    /// </summary>
    private static readonly TimeSpan MaximumPointerAge = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Static and shared by every overlay, with one entry per distinct ARGB value that is never
    /// removed, so each participant colour builds its two frozen brushes once.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, PresenceVisualStyle> VisualStyles = new();
    private static readonly ImageSource CursorIcon = UI.Icons.ToolSelect;
    /// <summary>
    /// Opacity mask made from the cursor icon; any brush filled through it takes the icon's shape.
    /// </summary>
    private static readonly ImageBrush CursorMask = CreateCursorMask();
    private static readonly SolidColorBrush CursorShadowBrush = CreateFrozenBrush(0xA0000000);
    private static readonly SolidColorBrush CursorOutlineBrush = CreateFrozenBrush(0xEFFFFFFF);
    private static readonly Pen LabelBorderPen = CreateFrozenPen(0x78000000, 1.0);
    private static readonly Typeface LabelTypeface = new(new FontFamily("Segoe UI"),
        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>
    /// AffectsRender triggers a redraw when the value changes; OnSessionChanged moves the event
    /// subscriptions.
    /// </summary>
    public static readonly DependencyProperty SessionProperty = DependencyProperty.Register(
        nameof(Session), typeof(BoardCollaborationViewModel),
        typeof(BoardPresenceOverlayHost), new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.AffectsRender, OnSessionChanged));

    public static readonly DependencyProperty BoardCanvasProperty = DependencyProperty.Register(
        nameof(BoardCanvas), typeof(BoardCanvas),
        typeof(BoardPresenceOverlayHost), new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.AffectsRender, OnBoardCanvasChanged));

    public BoardPresenceOverlayHost()
    {
        // Input falls through to the board underneath, and the overlay never takes focus.
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        _stalePointerTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _stalePointerTimer.Tick += OnStalePointerTimerTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Hiding the overlay drops all motion state and the per-frame subscription; showing it
        // again rebuilds motion from the current participants.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) ResetCursorMotion();
            else UpdateCursorMotion();
        };
    }

    public BoardCollaborationViewModel? Session
    {
        get => (BoardCollaborationViewModel?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    public BoardCanvas? BoardCanvas
    {
        get => (BoardCanvas?)GetValue(BoardCanvasProperty);
        set => SetValue(BoardCanvasProperty, value);
    }

    /// <summary>
    /// The local tool cursor is drawn whenever a board exists, even with no session, and remote
    /// cursors are painted over it. Nothing is drawn while either size is zero.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        RecordDiagnosticRender();
        var session = Session;
        var board = BoardCanvas;
        if (board is null || ActualWidth <= 0 || ActualHeight <= 0) return;
        board.RenderLocalToolCursorOverlay(drawingContext);
        if (session is null) return;
        var now = DateTime.UtcNow;
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var participant in session.Participants)
        {
            // Same filter as UpdateCursorMotion. A pointer with no motion entry yet is drawn at
            // its raw world position.
            if (!participant.IsPointerVisible || participant.PointerWorld is not { } pointer
                || !pointer.IsFinite || !participant.IsPointerFresh(MaximumPointerAge, now))
                continue;
            // Motion is sampled on the monotonic Stopwatch clock, while freshness uses UTC wall
            // time.
            var animatedPointer = _cursorMotion.TryGetValue(participant.ParticipantId, out var motion)
                ? motion.Sample(MotionNow).Center
                : new Point(pointer.X, pointer.Y);
            var screen = board.ProjectCollaborationPoint(
                new CollaborationPoint(animatedPointer.X, animatedPointer.Y));
            // A 32 DIP margin lets cursors partly past an edge still draw. For example, at width
            // 800 a cursor at X 820 is drawn, but one at X 840 is skipped.
            if (!double.IsFinite(screen.X) || !double.IsFinite(screen.Y)
                || screen.X < -32 || screen.Y < -32
                || screen.X > ActualWidth + 32 || screen.Y > ActualHeight + 32)
                continue;
            RecordDiagnosticCursorDraw(participant.ParticipantId, screen);
            DrawParticipantCursor(drawingContext, participant, screen, pixelsPerDip);
        }
    }

    /// <summary>
    /// The same mask is filled three times in order: an offset dark shadow, a white outline
    /// enlarged by 2 DIP on each side, then the participant colour on top.
    /// </summary>
    private void DrawParticipantCursor(DrawingContext drawingContext,
        ParticipantPresenceViewModel participant, Point screen, double pixelsPerDip)
    {
        var style = VisualStyles.GetOrAdd(participant.ColorArgb,
            color => CreateVisualStyle(color));
        const double size = 32;
        // The 32×32 box is shifted so the projected point sits 11 DIP from its left edge and 5 DIP
        // from its top.
        var cursorBounds = new Rect(screen.X - 11, screen.Y - 5, size, size);

        var shadowBounds = cursorBounds;
        shadowBounds.Offset(1.25, 1.5);
        DrawCursorMask(drawingContext, shadowBounds, CursorShadowBrush);
        var outlineBounds = cursorBounds;
        outlineBounds.Inflate(2, 2);
        DrawCursorMask(drawingContext, outlineBounds, CursorOutlineBrush);
        DrawCursorMask(drawingContext, cursorBounds, style.ColorBrush);

        var label = GetLabelLayout(participant, style, pixelsPerDip);
        var labelText = label.Text;
        var labelWidth = label.Width;
        var labelHeight = label.Height;
        var labelX = screen.X + 15;
        // The label normally starts 15 DIP to the right and flips to the left side if it would
        // pass the right edge minus 4. For example, at width 800 with screen.X 700 and a 120-wide
        // label, 835 > 796, so labelX becomes 572.
        if (labelX + labelWidth > ActualWidth - 4) labelX = screen.X - labelWidth - 8;
        // Math.Max keeps the upper bound at least 4 even when the label is wider than the overlay,
        // because Math.Clamp throws when min exceeds max.
        labelX = Math.Clamp(labelX, 4, Math.Max(4, ActualWidth - labelWidth - 4));
        var labelY = Math.Clamp(screen.Y + 15, 4, Math.Max(4, ActualHeight - labelHeight - 4));
        var labelBounds = new Rect(labelX, labelY, labelWidth, labelHeight);
        drawingContext.DrawRoundedRectangle(style.ColorBrush, LabelBorderPen, labelBounds, 5, 5);
        drawingContext.DrawText(labelText, new Point(labelBounds.X + 6, labelBounds.Y + 3));
    }

    /// <summary>
    /// Splits packed ARGB with alpha in the top byte. The brush is frozen so the static, shared
    /// instances are read-only.
    /// </summary>
    internal static SolidColorBrush CreateFrozenBrush(uint argb)
    {
        var brush = new SolidColorBrush(Color.FromArgb(
            (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Shares the style cache with the drawing code, so the same colour always yields the same
    /// brush instance.
    /// </summary>
    internal static Brush GetPresenceColorBrush(uint argb)
        => VisualStyles.GetOrAdd(argb,
            color => CreateVisualStyle(color)).ColorBrush;

    internal static Brush GetPresenceContrastBrush(uint argb)
        => VisualStyles.GetOrAdd(argb,
            color => CreateVisualStyle(color)).ContrastBrush;

    internal static ImageSource GetCursorIconForDiagnostics() => CursorIcon;

    /// <summary>
    /// A cached layout is reused only if the name, colour, UI culture and DPI (within 0.001) all
    /// match; otherwise it is rebuilt and overwritten.
    /// </summary>
    private PresenceLabelLayout GetLabelLayout(
        ParticipantPresenceViewModel participant, PresenceVisualStyle style, double pixelsPerDip)
    {
        var culture = CultureInfo.CurrentUICulture;
        if (_labelLayouts.TryGetValue(participant.ParticipantId, out var cached)
            && cached.DisplayName == participant.DisplayName
            && cached.ColorArgb == participant.ColorArgb
            && cached.CultureName == culture.Name
            && Math.Abs(cached.PixelsPerDip - pixelsPerDip) <= 0.001)
            return cached;

        // Names wider than 170 DIP are cut with an ellipsis; the text uses the contrast brush so
        // it stays readable on the fill colour.
        var text = new FormattedText(participant.DisplayName, culture, FlowDirection.LeftToRight,
            LabelTypeface, 11.5, style.ContrastBrush, pixelsPerDip)
        {
            MaxTextWidth = 170,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        // Width is the ceiling of the text width plus 12 (6 per side, matching the draw offset of
        // 6), with a minimum of 24; height is the ceiling plus 6, with a minimum of 20. A text
        // width of 50.3 gives 63.
        var layout = new PresenceLabelLayout(participant.DisplayName, participant.ColorArgb,
            culture.Name, pixelsPerDip, text,
            Math.Max(24, Math.Ceiling(text.WidthIncludingTrailingWhitespace) + 12),
            Math.Max(20, Math.Ceiling(text.Height) + 6));
        _labelLayouts[participant.ParticipantId] = layout;
        return layout;
    }

    /// <summary>
    /// The mask stretches uniformly into whatever bounds are filled, so enlarging the bounds grows
    /// the icon shape, which is how the outline pass works.
    /// </summary>
    private static void DrawCursorMask(
        DrawingContext drawingContext, Rect bounds, Brush brush)
    {
        drawingContext.PushOpacityMask(CursorMask);
        drawingContext.DrawRectangle(brush, null, bounds);
        drawingContext.Pop();
    }

    /// <summary>
    /// Freezing is attempted only when allowed, because the icon source may not be freezable.
    /// </summary>
    private static ImageBrush CreateCursorMask()
    {
        var brush = new ImageBrush(CursorIcon)
        {
            Stretch = Stretch.Uniform,
            AlignmentX = AlignmentX.Center,
            AlignmentY = AlignmentY.Center
        };
        if (brush.CanFreeze) brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Per-instance state keyed by participant id with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, PresenceLabelLayout> _labelLayouts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RemotePresenceMotion> _cursorMotion = new(StringComparer.Ordinal);
    /// <summary>
    /// Reused scratch sets avoid allocating on each update. Removals are gathered first because the
    /// dictionary cannot change while its keys are enumerated.
    /// </summary>
    private readonly HashSet<string> _activeCursorIds = new(StringComparer.Ordinal);
    private readonly List<string> _removedCursorIds = [];
    /// <summary>
    /// Seconds from the high-resolution monotonic counter.
    /// </summary>
    private static double MotionNow => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    /// <summary>
    /// Only rehooks while loaded; before that, OnLoaded picks up the current value.
    /// </summary>
    private static void OnSessionChanged(DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        var host = (BoardPresenceOverlayHost)dependencyObject;
        if (host.IsLoaded) host.HookSession(e.OldValue as BoardCollaborationViewModel,
            e.NewValue as BoardCollaborationViewModel);
    }

    private static void OnBoardCanvasChanged(DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        var host = (BoardPresenceOverlayHost)dependencyObject;
        if (host.IsLoaded) host.HookBoardCanvas(e.OldValue as BoardCanvas,
            e.NewValue as BoardCanvas);
    }

    /// <summary>
    /// When the recorded and current values are the same object, the unsubscribe-then-subscribe in
    /// the hook methods leaves exactly one subscription.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        HookSession(_hookedSession, Session);
        HookBoardCanvas(_hookedBoardCanvas, BoardCanvas);
        UpdateStalePointerTimer();
        RequestPresenceInvalidate();
    }

    /// <summary>
    /// Detaches everything so the session and canvas stop calling into an unloaded element.
    /// Clearing the content flag means the next load does not redraw until there is something to
    /// show.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _stalePointerTimer.Stop();
        HookSession(_hookedSession, null);
        HookBoardCanvas(_hookedBoardCanvas, null);
        _labelLayouts.Clear();
        ResetCursorMotion();
        _presenceVisualMayContainContent = false;
    }

    /// <summary>
    /// Any session change throws away the label cache and motion state, then rebuilds motion from
    /// the new session's participants.
    /// </summary>
    private void HookSession(BoardCollaborationViewModel? oldSession,
        BoardCollaborationViewModel? newSession)
    {
        if (oldSession is not null)
        {
            oldSession.PropertyChanged -= OnSessionPropertyChanged;
            oldSession.PresenceChanged -= OnPresenceChanged;
        }
        _hookedSession = newSession;
        if (newSession is not null)
        {
            newSession.PropertyChanged += OnSessionPropertyChanged;
            newSession.PresenceChanged += OnPresenceChanged;
        }
        _labelLayouts.Clear();
        ResetCursorMotion();
        UpdateCursorMotion();
        UpdateStalePointerTimer();
        RequestPresenceInvalidate();
    }

    private void HookBoardCanvas(BoardCanvas? oldBoardCanvas, BoardCanvas? newBoardCanvas)
    {
        if (oldBoardCanvas is not null)
        {
            oldBoardCanvas.ViewportTransformChanged -= OnBoardViewportChanged;
            oldBoardCanvas.SizeChanged -= OnBoardSizeChanged;
            oldBoardCanvas.LocalToolCursorOverlayInvalidated -=
                OnLocalToolCursorOverlayInvalidated;
        }
        _hookedBoardCanvas = newBoardCanvas;
        if (newBoardCanvas is not null)
        {
            newBoardCanvas.ViewportTransformChanged += OnBoardViewportChanged;
            newBoardCanvas.SizeChanged += OnBoardSizeChanged;
            newBoardCanvas.LocalToolCursorOverlayInvalidated +=
                OnLocalToolCursorOverlayInvalidated;
        }
        RequestPresenceInvalidate();
    }

    /// <summary>
    /// Property changes can change pointer visibility, so the timer is re-evaluated; motion targets
    /// are not updated here.
    /// </summary>
    private void OnSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        UpdateStalePointerTimer();
        RequestPresenceInvalidate();
    }

    /// <summary>
    /// Presence updates give moving pointers new motion targets before redrawing.
    /// </summary>
    private void OnPresenceChanged(object? sender, EventArgs e)
    {
        UpdateCursorMotion();
        UpdateStalePointerTimer();
        RequestPresenceInvalidate();
    }

    private void OnBoardViewportChanged(object? sender, EventArgs e)
    {
        RequestPresenceInvalidate();
    }

    private void OnBoardSizeChanged(object sender, SizeChangedEventArgs e)
    {
        RequestPresenceInvalidate();
    }

    private void OnLocalToolCursorOverlayInvalidated(object? sender, EventArgs e)
        => RequestPresenceInvalidate();

    /// <summary>
    /// Motion runs first so expired pointers are dropped, then the redraw, then the timer stops
    /// itself once no pointer is visible.
    /// </summary>
    private void OnStalePointerTimerTick(object? sender, EventArgs e)
    {
        UpdateCursorMotion();
        RequestPresenceInvalidate();
        UpdateStalePointerTimer();
    }

    /// <summary>
    /// Redraws every frame and unsubscribes as soon as no motion is still moving.
    /// </summary>
    private void OnMotionRendering(object? sender, EventArgs e)
    {
        RequestPresenceInvalidate();
        if (!HasMovingCursor(MotionNow)) SetMotionSubscription(false);
    }

    /// <summary>
    /// Checks only IsPointerVisible, not freshness, so the timer keeps ticking while visible but
    /// stale pointers remain.
    /// </summary>
    private void UpdateStalePointerTimer()
    {
        var hasPresence = IsLoaded && _hookedSession is { } session
            && session.Participants.Any(participant => participant.IsPointerVisible);
        if (hasPresence)
        {
            if (!_stalePointerTimer.IsEnabled) _stalePointerTimer.Start();
        }
        else _stalePointerTimer.Stop();
    }

    /// <summary>
    /// A 0/1 flag that merges off-thread requests into a single queued dispatcher call.
    /// </summary>
    private int _invalidatePending;
    /// <summary>
    /// Records whether the last invalidation had content, allowing one more redraw to erase old
    /// cursors after content disappears.
    /// </summary>
    private bool _presenceVisualMayContainContent;
    private bool _motionSubscribed;
    /// <summary>
    /// An int rather than a bool so it can be used with Volatile and Interlocked; non-zero means
    /// diagnostics are recording.
    /// </summary>
    private int _diagnosticsEnabled;
    private int _diagnosticInvalidationRequests;
    private int _diagnosticVisualInvalidations;
    private int _diagnosticRenderPasses;
    private int _diagnosticCursorDraws;
    private string? _diagnosticLastParticipantId;
    private Point? _diagnosticLastCursorScreen;

    internal bool IsMotionAnimating => _motionSubscribed;

    /// <summary>
    /// Off-thread calls queue at most one Background call. The flag is cleared before that call
    /// re-enters, so a request arriving meanwhile queues another.
    /// </summary>
    private void RequestPresenceInvalidate()
    {
        RecordDiagnosticInvalidationRequest();
        if (!IsLoaded) return;
        if (!Dispatcher.CheckAccess())
        {
            if (Interlocked.Exchange(ref _invalidatePending, 1) == 1) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                Interlocked.Exchange(ref _invalidatePending, 0);
                RequestPresenceInvalidate();
            });
            return;
        }

        var now = DateTime.UtcNow;
        var hasVisiblePresence = _hookedSession?.Participants.Any(participant =>
            participant.IsPointerVisible && participant.IsPointerFresh(MaximumPointerAge, now))
                ?? false;
        var localOverlay = _hookedBoardCanvas?.HasLocalToolCursorOverlayContent ?? false;
        var hasForegroundContent = hasVisiblePresence || localOverlay;
        // For example, when the last cursor goes stale, the content check is false but the flag is
        // still true, so one invalidation clears the drawing and sets the flag false; later calls
        // return here early.
        if (!hasForegroundContent && !_presenceVisualMayContainContent) return;
        _presenceVisualMayContainContent = hasForegroundContent;
        RecordDiagnosticVisualInvalidation();
        InvalidateVisual();
    }

    /// <summary>
    /// Recording is switched off while the counters are zeroed, so counts from before and after the
    /// reset do not mix.
    /// </summary>
    internal void ResetDiagnostics()
    {
        Dispatcher.VerifyAccess();
        Volatile.Write(ref _diagnosticsEnabled, 0);
        Interlocked.Exchange(ref _diagnosticInvalidationRequests, 0);
        Interlocked.Exchange(ref _diagnosticVisualInvalidations, 0);
        Interlocked.Exchange(ref _diagnosticRenderPasses, 0);
        Interlocked.Exchange(ref _diagnosticCursorDraws, 0);
        _diagnosticLastParticipantId = null;
        _diagnosticLastCursorScreen = null;
        Volatile.Write(ref _diagnosticsEnabled, 1);
    }

    /// <summary>
    /// UI-thread only; the last-participant fields are not accessed atomically.
    /// </summary>
    internal BoardPresenceOverlayDiagnostics CaptureDiagnostics()
    {
        Dispatcher.VerifyAccess();
        return new BoardPresenceOverlayDiagnostics(
            InvalidationRequests: Volatile.Read(ref _diagnosticInvalidationRequests),
            VisualInvalidations: Volatile.Read(ref _diagnosticVisualInvalidations),
            RenderPasses: Volatile.Read(ref _diagnosticRenderPasses),
            CursorDraws: Volatile.Read(ref _diagnosticCursorDraws),
            VisualMayContainContent: _presenceVisualMayContainContent,
            LastParticipantId: _diagnosticLastParticipantId,
            LastCursorScreen: _diagnosticLastCursorScreen);
    }

    internal void StopDiagnostics()
    {
        Volatile.Write(ref _diagnosticsEnabled, 0);
    }

    private void RecordDiagnosticInvalidationRequest()
    {
        if (Volatile.Read(ref _diagnosticsEnabled) != 0)
            Interlocked.Increment(ref _diagnosticInvalidationRequests);
    }

    private void RecordDiagnosticVisualInvalidation()
    {
        if (Volatile.Read(ref _diagnosticsEnabled) != 0)
            Interlocked.Increment(ref _diagnosticVisualInvalidations);
    }

    /// <summary>
    /// Each render pass clears the last-drawn fields, so they describe only the latest pass.
    /// </summary>
    private void RecordDiagnosticRender()
    {
        if (Volatile.Read(ref _diagnosticsEnabled) == 0) return;
        Interlocked.Increment(ref _diagnosticRenderPasses);
        _diagnosticLastParticipantId = null;
        _diagnosticLastCursorScreen = null;
    }

    private void RecordDiagnosticCursorDraw(string participantId, Point screen)
    {
        if (Volatile.Read(ref _diagnosticsEnabled) == 0) return;
        Interlocked.Increment(ref _diagnosticCursorDraws);
        _diagnosticLastParticipantId = participantId;
        _diagnosticLastCursorScreen = screen;
    }

    /// <summary>
    /// Rebuilds the active id set, creates motion for newly seen pointers, retargets all of them,
    /// removes entries that are no longer active, and then subscribes to per-frame rendering only
    /// if something is moving.
    /// </summary>
    private void UpdateCursorMotion()
    {
        if (!IsLoaded || !IsVisible)
        {
            ResetCursorMotion();
            return;
        }

        var now = MotionNow;
        var activeIds = _activeCursorIds;
        activeIds.Clear();
        var freshAt = DateTime.UtcNow;
        if (_hookedSession is not null)
        {
            foreach (var participant in _hookedSession.Participants)
            {
                if (!participant.IsPointerVisible || participant.PointerWorld is not { } pointer
                    || !pointer.IsFinite || !participant.IsPointerFresh(MaximumPointerAge, freshAt))
                    continue;
                activeIds.Add(participant.ParticipantId);
                if (!_cursorMotion.TryGetValue(participant.ParticipantId, out var motion))
                    _cursorMotion.Add(participant.ParticipantId, motion = new RemotePresenceMotion());
                var target = new Point(pointer.X, pointer.Y);
                var current = motion.Sample(now).Center;
                var board = _hookedBoardCanvas;
                // Snaps instead of animating when the on-screen distance from the current animated
                // position to the target is more than twice the larger overlay dimension. At
                // 800×600 that threshold is 1600 DIP. This only applies once the motion already
                // has a value.
                var jump = motion.HasValue && board is not null
                    && (board.ProjectCollaborationPoint(pointer)
                        - board.ProjectCollaborationPoint(
                            new CollaborationPoint(current.X, current.Y))).Length
                    > Math.Max(ActualWidth, ActualHeight) * 2;
                motion.SetTarget(target, 1, now, snap: jump);
            }
        }

        _removedCursorIds.Clear();
        foreach (var id in _cursorMotion.Keys)
            if (!activeIds.Contains(id)) _removedCursorIds.Add(id);
        foreach (var id in _removedCursorIds) _cursorMotion.Remove(id);
        SetMotionSubscription(HasMovingCursor(now));
    }

    private bool HasMovingCursor(double now)
    {
        foreach (var motion in _cursorMotion.Values)
            if (motion.IsMoving(now)) return true;
        return false;
    }

    /// <summary>
    /// The guard prevents double subscription to the static Rendering event. An unmatched
    /// subscription there would keep this element referenced.
    /// </summary>
    private void SetMotionSubscription(bool enabled)
    {
        if (_motionSubscribed == enabled) return;
        _motionSubscribed = enabled;
        if (enabled) CompositionTarget.Rendering += OnMotionRendering;
        else CompositionTarget.Rendering -= OnMotionRendering;
    }

    private void ResetCursorMotion()
    {
        SetMotionSubscription(false);
        _cursorMotion.Clear();
    }

    /// <summary>
    /// Alpha is forced to opaque. Rec. 709 luminance on 0–255 channels picks dark text when the
    /// result is 150 or more: pure yellow gives about 236.6 and gets dark text, while pure blue
    /// gives about 18.4 and gets white text.
    /// </summary>
    private static PresenceVisualStyle CreateVisualStyle(uint argb)
    {
        var color = argb | 0xFF000000U;
        var red = (byte)(color >> 16);
        var green = (byte)(color >> 8);
        var blue = (byte)color;
        var luminance = 0.2126 * red + 0.7152 * green + 0.0722 * blue;
        return new PresenceVisualStyle(
            CreateFrozenBrush(color),
            CreateFrozenBrush(luminance >= 150 ? 0xFF11151BU : 0xFFFFFFFFU));
    }

    /// <summary>
    /// Round joins soften the label border's corners.
    /// </summary>
    private static Pen CreateFrozenPen(uint argb, double thickness)
    {
        var pen = new Pen(CreateFrozenBrush(argb), thickness)
        {
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Fill brush plus the text brush chosen for contrast against it.
    /// </summary>
    private sealed record PresenceVisualStyle(
        SolidColorBrush ColorBrush, SolidColorBrush ContrastBrush);

    /// <summary>
    /// The values a cached label was built from, checked on reuse, plus its measured size.
    /// </summary>
    private sealed record PresenceLabelLayout(
        string DisplayName, uint ColorArgb, string CultureName, double PixelsPerDip,
        FormattedText Text, double Width, double Height);
}
