/*
 * Drives a BoardCanvas camera from remote BoardCameraPresence updates. SetTarget passes each
 * target to a RemotePresenceMotion, applies the sampled pose at once, and subscribes to
 * CompositionTarget.Rendering while motion remains; every frame applies a fresh sample and
 * unsubscribes once motion ends. Unloading or hiding the canvas resets the follower, so the next
 * target snaps. RemotePresenceMotion interpolates the center linearly and the scale in log space
 * over 50 ms.
 */
using System;
using System.Windows;
using System.Windows.Media;
using InRef.Controls;
using InRef.ViewModels;

namespace InRef.Systems.Shell.Presentation
{
    /// <summary>
    /// Eases the rendered camera toward the newest remote camera over a fixed 50 ms real-time
    /// window, starting from the currently rendered position, including targets that arrive while
    /// earlier motion is still in progress. A jump larger than twice the viewport teleports.
    /// Wall-clock timing keeps the motion independent of the display refresh rate.
    /// </summary>
    internal sealed class RemoteCameraMotion : IDisposable
    {
        private readonly BoardCanvas _canvas;
        private RemotePresenceMotion _motion = new();
        private bool _subscribed;
        /// <summary>
        /// Stopwatch ticks converted to seconds, the same unit as
        /// RemotePresenceMotion.DurationSeconds.
        /// </summary>
        private static double Now => System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;
        /// <summary>
        /// Animation is tracked purely by whether the Rendering handler is attached.
        /// </summary>
        internal bool IsAnimating => _subscribed;
        internal RemoteCameraMotion(BoardCanvas canvas)
        {
            _canvas = canvas;
            _canvas.Unloaded += OnUnloaded;
            _canvas.IsVisibleChanged += OnVisibilityChanged;
        }
        internal void SetTarget(BoardCameraPresence camera)
        {
            // Targets that are invalid, or that arrive while the canvas is unloaded or hidden, are
            // dropped, so no frame subscription starts for a canvas that cannot show it.
            if (!camera.IsValid || !_canvas.IsLoaded || !_canvas.IsVisible) return;
            double now = Now;
            Point current = new(camera.CenterX, camera.CenterY);
            (Point rendered, double scale) = _motion.Sample(now);
            // Distance in screen pixels from the rendered center. Example: rendered (0,0), target
            // (1000,0) at scale 2 gives 2000 px, which exceeds twice an 800 px viewport (1600), so
            // the camera teleports.
            bool teleport = _motion.HasValue
                && (current - rendered).Length * scale > Math.Max(_canvas.ActualWidth, _canvas.ActualHeight) * 2;
            _motion.SetTarget(current, camera.WorldToScreenScale, now, teleport);
            // Applied immediately so a snapped pose or the first step shows without waiting for a
            // frame.
            Apply(now);
            if (_motion.IsMoving(now) && !_subscribed)
            {
                CompositionTarget.Rendering += OnRendering;
                _subscribed = true;
            }
        }
        private void Apply(double now)
        {
            (Point center, double scale) = _motion.Sample(now);
            _canvas.ApplyCollaborationCamera(new BoardCameraPresence(center.X, center.Y, scale), true);
        }
        private void OnRendering(object sender, EventArgs e)
        {
            double now = Now;
            Apply(now);
            // The final Apply at t of 1 lands exactly on the target before the handler is removed.
            if (!_motion.IsMoving(now)) Stop();
        }
        private void Stop()
        {
            if (!_subscribed) return;
            CompositionTarget.Rendering -= OnRendering;
            _subscribed = false;
        }
        internal void Reset()
        {
            Stop();
            // A fresh follower has no value, so the next target snaps instead of easing from a
            // stale pose.
            _motion = new();
        }
        private void OnUnloaded(object sender, RoutedEventArgs e) => Reset();
        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!_canvas.IsVisible) Reset();
        }
        public void Dispose()
        {
            Reset();
            _canvas.Unloaded -= OnUnloaded;
            _canvas.IsVisibleChanged -= OnVisibilityChanged;
        }
    }

    /// <summary>
    /// Pure follower for externally supplied camera targets. The first target teleports; later
    /// changes animate. A long (or backward-moving) gap and an explicit snap also teleport, using
    /// the supplied monotonic timestamp, so no sender clock is required.
    /// </summary>
    internal sealed class RemotePresenceMotion
    {
        internal const double DurationSeconds = 0.05;
        /// <summary>
        /// Start and end poses of the current ease; scales are stored as natural logs.
        /// </summary>
        private Point _from;
        private Point _target;
        private double _fromLogScale;
        private double _targetLogScale;
        /// <summary>
        /// Start time of the current ease and arrival time of the last accepted target, both in the
        /// caller's clock.
        /// </summary>
        private double _started;
        private double _lastArrival;
        internal bool HasValue { get; private set; }
        internal bool IsMoving(double now)
        {
            // False before any target, after 50 ms, or when start and end poses are equal, as
            // after a snap.
            return HasValue && now < _started + DurationSeconds
                && (_from != _target || _fromLogScale != _targetLogScale);
        }
        internal void SetTarget(Point target, double scale, double now, bool snap = false)
        {
            // Non-finite values and non-positive scales are ignored, which also keeps Math.Log
            // defined.
            if (!double.IsFinite(target.X) || !double.IsFinite(target.Y) || !double.IsFinite(scale) || scale <= 0 || !double.IsFinite(now))
                return;
            double logScale = Math.Log(scale);
            // A repeated identical target is ignored and does not refresh the arrival time.
            if (HasValue && target == _target && logScale == _targetLogScale) return;
            (Point current, double currentScale) = Sample(now);
            // Snaps on the first target, on a clock that moved backward, or on a gap over 0.25 s.
            // Example: arrivals at 1.00 s and 1.30 s are 0.30 s apart and snap.
            snap |= !HasValue || now < _lastArrival || now - _lastArrival > 0.25;
            // Sample was taken before the fields change, so a non-snapped ease starts from the
            // pose currently rendered.
            _from = snap ? target : current;
            _fromLogScale = snap ? logScale : Math.Log(currentScale);
            _target = target;
            _targetLogScale = logScale;
            _started = _lastArrival = now;
            HasValue = true;
        }
        internal (Point Center, double Scale) Sample(double now)
        {
            // Without a target the result is the origin at scale 1.
            if (!HasValue) return (new Point(), 1);
            // Example: started 2.00 s, now 2.02 s gives t = 0.4; the center is 60% start plus 40%
            // target, and scale 1 to 4 gives exp(0.4 ln 4) ≈ 1.74.
            double t = Math.Clamp((now - _started) / DurationSeconds, 0, 1);
            if (t >= 1) return (_target, Math.Exp(_targetLogScale));
            return (new Point(_from.X * (1 - t) + _target.X * t, _from.Y * (1 - t) + _target.Y * t),
                    Math.Exp(_fromLogScale * (1 - t) + _targetLogScale * t));
        }
    }
}
