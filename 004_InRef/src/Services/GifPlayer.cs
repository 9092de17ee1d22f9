using System;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace InRef.Services;

/// <summary>Owns the UI timer and off-thread animated-frame decode for one session image.</summary>
internal sealed class GifPlayer : IDisposable
{
    /// <summary>Result of the off-thread animation/still decode step.</summary>
    internal enum DecodeOutcome
    {
        /// <summary>Animation/still decode threw.</summary>
        Failed,
        /// <summary>Single-frame; the published still stays as the face.</summary>
        Still,
        /// <summary>A multi-frame animation is now driving the timer.</summary>
        Animated,
        /// <summary>Animation decode exceeded its budget; the still frame stays.</summary>
        StaticOnly,
        /// <summary>Owner canceled or publication was refused.</summary>
        Cancelled
    }

    private readonly ImageStreamingManager _streamer;
    private readonly UnifiedBitmapCache.Key _key;
    private readonly string _path;
    private readonly long _sourceEpoch;
    private readonly int _decodeWidth;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// _started, _disposed and _resumePending are 0/1 flags that are changed only through
    /// Interlocked so callers on different threads agree on them.
    /// </summary>
    private int _started;
    private int _disposed;
    private int _resumePending;
    private CancellationTokenSource? _decodeCts;
    private WicDecode.GifAnimation? _anim;
    private int _idx;
    private long _lastTouchTicks;

    public GifPlayer(
        ImageStreamingManager streamer,
        UnifiedBitmapCache.Key key,
        string path,
        long sourceEpoch,
        int decodeWidth,
        Dispatcher dispatcher)
    {
        _streamer = streamer;
        _key = key;
        _path = path;
        _sourceEpoch = sourceEpoch;
        _decodeWidth = Math.Max(1, decodeWidth);
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        // Ticks run on the owning dispatcher, so frame publishing and the index advance happen on
        // the UI thread.
        _timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher);
        _timer.Tick += OnTick;
        Touch();
    }

    internal bool IsDisposed => Volatile.Read(ref _disposed) == 1;

    /// <summary>
    /// Resumes animation after the downsample tier regains focus. Every dispatcher hop re-checks
    /// <see cref="_disposed"/>; disposal clears the resume latch so a queued resume is a no-op.
    /// </summary>
    public void Touch()
    {
        _lastTouchTicks = Environment.TickCount64;
        // The latch lets at most one resume be queued at a time, however often Touch is called.
        if (_anim != null && !_timer.IsEnabled && Volatile.Read(ref _disposed) == 0 &&
            Interlocked.Exchange(ref _resumePending, 1) == 0)
        {
            try
            {
                _ = _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    // The latch is cleared before the checks, so a later Touch can queue a new
                    // resume even if this one exits early.
                    Interlocked.Exchange(ref _resumePending, 0);
                    if (_anim == null || Volatile.Read(ref _disposed) == 1 || _timer.IsEnabled)
                    {
                        return;
                    }
                    var idx = _idx;
                    // The index may be outside the animation when a resume arrives, so it is reset
                    // to the first frame's delay.
                    if (idx < 0 || idx >= _anim.DelaysMs.Length)
                    {
                        idx = 0;
                    }
                    var delay = _anim.DelaysMs[idx];
                    // Delays under 20 ms, including 0, are played at 100 ms so GIFs with no real
                    // timing don't spin the timer.
                    if (delay < 20)
                    {
                        delay = 100;
                    }
                    _timer.Interval = TimeSpan.FromMilliseconds(delay);
                    _timer.Start();
                });
            }
            catch
            {
                // If queuing fails, the latch is released so a later Touch can try again.
                Interlocked.Exchange(ref _resumePending, 0);
            }
        }
    }

    /// <summary>Starts the animated-decode task once; disposal observes the task outcome.</summary>
    public void StartIfNeeded(CancellationToken token, Action<DecodeOutcome>? decodeCompleted = null)
    {
        Touch();
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }
        var decodeCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Any earlier source that is swapped out is disposed so only one linked source is ever
        // tracked.
        Interlocked.Exchange(ref _decodeCts, decodeCts)?.Dispose();
        // Dispose may have run before the source was stored and so could not cancel it; cancelling
        // here stops that decode.
        if (Volatile.Read(ref _disposed) == 1)
        {
            decodeCts.Cancel();
        }
        _ = Task.Run(async () =>
        {
            var outcome = DecodeOutcome.Failed;
            var decodeToken = decodeCts.Token;
            try
            {
                // Publish a still-sized bitmap before the animation decode. Animated GIFs replace
                // the same key with their first frame; otherwise this still remains the fallback.
                try
                {
                    var stillSample = await WicDecode.DecodeToWidthAsync(_path, _decodeWidth, decodeToken)
                        .ConfigureAwait(false);
                    if (!WicDecode.IsFailurePlaceholder(stillSample))
                    {
                        // If this publish is refused, the animation decode is skipped because its
                        // frames would be refused as well.
                        if (_streamer.TryPublishGifBitmap(
                                _key, _path, _sourceEpoch, this, stillSample, announceSource: true))
                        {
                            outcome = DecodeOutcome.Still;
                        }
                        else
                        {
                            outcome = DecodeOutcome.Cancelled;
                            return;
                        }
                    }
                }
                catch
                {
                    // Animated decode below is canonical.
                }

                var decodeResult = await WicDecode.DecodeAnimatedGifToWidthAsync(
                        _path,
                        _decodeWidth,
                        decodeToken)
                    .ConfigureAwait(false);
                // Owner disposal cancels this token; the Task.Run body also observes disposal after
                // the slow decode so a racing dispose still drops the result cleanly.
                if (Volatile.Read(ref _disposed) == 1)
                {
                    outcome = DecodeOutcome.Cancelled;
                    return;
                }
                if (decodeResult.Status == WicDecode.GifAnimationDecodeStatus.Still)
                {
                    outcome = DecodeOutcome.Still;
                    return;
                }
                if (decodeResult.Status == WicDecode.GifAnimationDecodeStatus.BudgetExceeded)
                {
                    outcome = DecodeOutcome.StaticOnly;
                    return;
                }
                if (decodeResult.Status == WicDecode.GifAnimationDecodeStatus.Failed)
                {
                    outcome = DecodeOutcome.Failed;
                    return;
                }
                var animation = decodeResult.Animation;
                if (decodeResult.Status != WicDecode.GifAnimationDecodeStatus.Animated ||
                    animation == null || animation.Frames.Count <= 1 ||
                    animation.DelaysMs.Length != animation.Frames.Count)
                {
                    // An inconsistent animated result leaves the outcome as it was, which is Still
                    // when the still was published and Failed otherwise.
                    return;
                }
                if (Volatile.Read(ref _disposed) == 1)
                {
                    outcome = DecodeOutcome.Cancelled;
                    return;
                }
                // The animation is stored before the dispatcher hop so that Touch and OnTick can
                // see it.
                _anim = animation;
                _idx = 0;
                outcome = DecodeOutcome.Animated;
                _ = _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (Volatile.Read(ref _disposed) == 1)
                    {
                        return;
                    }
                    if (_anim == null)
                    {
                        return;
                    }
                    if (!_streamer.TryPublishGifBitmap(
                            _key, _path, _sourceEpoch, this, _anim.Frames[0], announceSource: true))
                    {
                        return;
                    }
                    var delay = _anim.DelaysMs[0];
                    if (delay < 20)
                    {
                        delay = 100;
                    }
                    _timer.Interval = TimeSpan.FromMilliseconds(delay);
                    _timer.Start();
                }));
            }
            catch (OperationCanceledException)
            {
                outcome = DecodeOutcome.Cancelled;
            }
            catch
            {
                // Bad GIF: leave the first still-image thumbnail in place.
            }
            finally
            {
                // The field is cleared only if it still points at this source, so a newer one is
                // never removed by mistake.
                Interlocked.CompareExchange(ref _decodeCts, null, decodeCts);
                decodeCts.Dispose();
                // Exceptions from the callback are swallowed so they cannot fault the background
                // task.
                try { decodeCompleted?.Invoke(outcome); } catch { }
            }
        });
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (Volatile.Read(ref _disposed) == 1)
        {
            _timer.Stop();
            return;
        }
        var animation = _anim;
        if (animation == null || animation.Frames.Count <= 1)
        {
            _timer.Stop();
            return;
        }
        // Advance to the next frame, wrapping to the first.
        _idx++;
        if (_idx >= animation.Frames.Count)
        {
            _idx = 0;
        }
        // A refused publish stops the timer, which ends playback once the player no longer owns
        // the key.
        if (!_streamer.TryPublishGifBitmap(_key, _path, _sourceEpoch, this, animation.Frames[_idx], announceSource: false))
        {
            _timer.Stop();
            return;
        }
        var delay = animation.DelaysMs[_idx];
        if (delay < 20)
        {
            delay = 100;
        }
        _timer.Interval = TimeSpan.FromMilliseconds(delay);
    }

    /// <summary>
    /// Cancels decode and dispatches authoritative UI-timer teardown. A non-dispatcher caller only
    /// queues the cleanup; the dispatcher callback is the sole owner of stopping the timer.
    /// </summary>
    public void Dispose()
    {
        // Only the first Dispose call does the teardown; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }
        try
        {
            Volatile.Read(ref _decodeCts)?.Cancel();
        }
        catch
        {
        }
        try
        {
            // Timer work is queued to the dispatcher because DispatcherTimer must be touched on
            // its own thread.
            _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Clear a queued Touch-resume latch so a post-disposal dispatcher callback is inert.
                Interlocked.Exchange(ref _resumePending, 0);
                try
                {
                    _timer.Stop();
                }
                catch
                {
                }
                try
                {
                    _timer.Tick -= OnTick;
                }
                catch
                {
                }
            }));
        }
        catch
        {
        }
    }
}
