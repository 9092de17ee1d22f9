/*
 * Converts bound ARGB numbers into presence brushes for bindings, declares a snapshot of
 * cursor-overlay counters, and implements a debug overlay that reports compositor frame rate and
 * frame interval. The overlay is switched by SetActive or the "fps" console command, and its
 * visibility is recomputed from that flag plus two security properties whenever any of them
 * changes. The CompositionTarget.Rendering subscription follows visibility and load state, and
 * each tick feeds RecordFrame. RecordFrame keeps a rolling two-second queue of intervals and
 * rewrites the readout at most every half second. Subscribing and unsubscribing both clear
 * samples, so intervals from separate sessions never mix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using InRef.Services;

namespace InRef.Systems.Shell.Presentation
{
    /// <summary>
    /// Hands the ARGB value to BoardPresenceOverlayHost for the fill brush; ConvertBack returns
    /// Binding.DoNothing, so a two-way binding never writes back to its source.
    /// </summary>
    public sealed class PresenceColorBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => BoardPresenceOverlayHost.GetPresenceColorBrush(ToArgb(value));

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;

        /// <summary>
        /// Int and long are reinterpreted bit for bit, e.g. int -1 becomes 0xFFFFFFFF and a long
        /// keeps only its low 32 bits; null or any other type falls back to one fixed colour.
        /// </summary>
        private static uint ToArgb(object value) => value switch
        {
            uint argb => argb,
            int argb => unchecked((uint)argb),
            long argb => unchecked((uint)argb),
            _ => 0xFF5EA4FF
        };
    }

    /// <summary>
    /// Same conversion as PresenceColorBrushConverter, but it asks the host for the contrast brush
    /// drawn on top of that colour.
    /// </summary>
    public sealed class PresenceContrastBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => BoardPresenceOverlayHost.GetPresenceContrastBrush(ToArgb(value));

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;

        private static uint ToArgb(object value) => value switch
        {
            uint argb => argb,
            int argb => unchecked((uint)argb),
            long argb => unchecked((uint)argb),
            _ => 0xFF5EA4FF
        };
    }

    /// <summary>
    /// Cursor overlay diagnostics counters and the last drawn participant cursor.
    /// </summary>
    internal readonly record struct BoardPresenceOverlayDiagnostics(
        int InvalidationRequests,
        int VisualInvalidations,
        int RenderPasses,
        int CursorDraws,
        bool VisualMayContainContent,
        string? LastParticipantId,
        Point? LastCursorScreen);

    public sealed class DebugPerformanceOverlay : Border
    {
        /// <summary>
        /// Both security properties share one change callback, so toggling either one re-evaluates
        /// visibility and the rendering subscription.
        /// </summary>
        public static readonly DependencyProperty IsSecurityHeadingVisibleProperty =
            DependencyProperty.Register(
                nameof(IsSecurityHeadingVisible),
                typeof(bool),
                typeof(DebugPerformanceOverlay),
                new FrameworkPropertyMetadata(
                    false,
                    OnSecurityOverlayVisibilityChanged));

        public static readonly DependencyProperty IsSecurityWatermarkVisibleProperty =
            DependencyProperty.Register(
                nameof(IsSecurityWatermarkVisible),
                typeof(bool),
                typeof(DebugPerformanceOverlay),
                new FrameworkPropertyMetadata(
                    false,
                    OnSecurityOverlayVisibilityChanged));

        /// <summary>
        /// The readout text is refreshed at most once per this much accumulated frame time.
        /// </summary>
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan SampleWindow = TimeSpan.FromSeconds(2);
        /// <summary>
        /// A longer gap between frames is treated as a break in rendering, not as a slow frame.
        /// </summary>
        private static readonly TimeSpan MaximumFrameInterval = TimeSpan.FromSeconds(1);

        private readonly TextBlock _readout;
        /// <summary>
        /// Initial capacity only; RecordFrame caps the queue at 2,048 entries.
        /// </summary>
        private readonly Queue<double> _frameIntervals = new(256);
        /// <summary>
        /// Null means the next rendering tick only sets a baseline and records no interval.
        /// </summary>
        private TimeSpan? _lastRenderingTime;
        /// <summary>
        /// Running sum of the queued intervals, kept in step by every enqueue and dequeue.
        /// </summary>
        private double _sampleMilliseconds;
        private double _millisecondsSinceUpdate;
        private bool _isSubscribed;

        internal bool IsActive { get; private set; }
        internal bool IsSampling => _isSubscribed;
        internal string ReadoutText => _readout.Text;

        /// <summary>
        /// While the security heading occupies this corner the overlay is hidden
        /// and sampling pauses, without changing the user's requested state.
        /// </summary>
        public bool IsSecurityHeadingVisible
        {
            get => (bool)GetValue(IsSecurityHeadingVisibleProperty);
            set => SetValue(IsSecurityHeadingVisibleProperty, value);
        }

        /// <summary>
        /// The security watermark shares the same corner and suppresses the meter
        /// in the same way as the heading.
        /// </summary>
        public bool IsSecurityWatermarkVisible
        {
            get => (bool)GetValue(IsSecurityWatermarkVisibleProperty);
            set => SetValue(IsSecurityWatermarkVisibleProperty, value);
        }

        private bool IsSuppressedBySecurity =>
            IsSecurityHeadingVisible || IsSecurityWatermarkVisible;

        public DebugPerformanceOverlay()
        {
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            Margin = new Thickness(80, 46, 0, 0);
            Padding = new Thickness(8, 6, 8, 6);
            BorderThickness = new Thickness(1);
            MinWidth = 82;
            Visibility = Visibility.Collapsed;
            // Never takes mouse input or keyboard focus from the content underneath.
            IsHitTestVisible = false;
            Focusable = false;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            Panel.SetZIndex(this, 33);
            // Resource references rather than fixed brushes, so a theme swap restyles the overlay
            // live.
            SetResourceReference(BackgroundProperty, "Brush.ToolTipBg");
            SetResourceReference(BorderBrushProperty, "Brush.ToolTipBorder");
            SetResourceReference(CornerRadiusProperty, "Token.CornerRadius.Control");

            _readout = new TextBlock
            {
                Text = "FPS   --.-\nMS    --.-",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                LineHeight = 15,
                TextAlignment = TextAlignment.Left
            };
            _readout.SetResourceReference(TextBlock.ForegroundProperty, "Brush.ToolTipText");
            TextOptions.SetTextFormattingMode(_readout, TextFormattingMode.Display);
            Child = _readout;
            AutomationProperties.SetAutomationId(this, "Debug.PerformanceStats");
            AutomationProperties.SetName(this, "Debug FPS and frame-time statistics");
            AutomationProperties.SetHelpText(this, "WPF compositor cadence averaged over two seconds. MS is the frame interval, not board render cost.");

            // Subscription also requires IsLoaded, so it is re-evaluated on Loaded; Unloaded drops
            // the static Rendering handler, which would otherwise keep this instance referenced.
            Loaded += (_, _) => UpdatePresentation();
            IsVisibleChanged += (_, _) => UpdateRenderingSubscription();
            Unloaded += (_, _) => UnsubscribeFromRendering();
        }

        internal ConsoleCommandDefinition CreateConsoleCommand() =>
            ConsoleCommandDefinition.OptionalSwitch(
                "fps",
                "Show or hide the FPS and frame-time overlay.",
                enabled =>
                {
                    SetActive(enabled);
                    return ConsoleCommandResult.Ok(enabled
                        ? "FPS / frame-time overlay enabled."
                        : "FPS / frame-time overlay disabled.");
                });

        internal void SetActive(bool active)
        {
            // Samples are cleared only when the flag really changes; repeating the same value
            // keeps the current average but still refreshes presentation.
            var changed = IsActive != active;
            IsActive = active;
            if (changed)
                ResetSamples();
            UpdatePresentation();
        }

        private static void OnSecurityOverlayVisibilityChanged(
            DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs _)
        {
            ((DebugPerformanceOverlay)dependencyObject).UpdatePresentation();
        }

        private void UpdatePresentation()
        {
            Visibility = IsActive && !IsSuppressedBySecurity
                ? Visibility.Visible
                : Visibility.Collapsed;
            UpdateRenderingSubscription();
        }

        private void UpdateRenderingSubscription()
        {
            // IsVisible is false while any ancestor is hidden, so a hidden window also stops
            // sampling.
            if (IsActive
                && !IsSuppressedBySecurity
                && IsLoaded
                && IsVisible)
            {
                // Guards against adding the handler twice, which would record every frame twice.
                if (_isSubscribed)
                    return;
                // Starting from empty samples makes the first tick after subscribing set only the
                // baseline.
                ResetSamples();
                CompositionTarget.Rendering += OnRendering;
                _isSubscribed = true;
                return;
            }

            UnsubscribeFromRendering();
        }

        private void UnsubscribeFromRendering()
        {
            if (!_isSubscribed)
                return;
            CompositionTarget.Rendering -= OnRendering;
            _isSubscribed = false;
            ResetSamples();
        }

        private void OnRendering(object? sender, EventArgs eventArgs)
        {
            if (eventArgs is RenderingEventArgs rendering)
                RecordFrame(rendering.RenderingTime);
        }

        internal void RecordFrame(TimeSpan renderingTime)
        {
            // RecordFrame is internal and can be called directly, so it re-checks the active and
            // suppression state itself.
            if (!IsActive || IsSuppressedBySecurity)
                return;

            if (!_lastRenderingTime.HasValue)
            {
                _lastRenderingTime = renderingTime;
                return;
            }

            var frameInterval = renderingTime - _lastRenderingTime.Value;
            // Rendering can fire more than once with the same RenderingTime; those repeats are
            // ignored and leave the baseline unchanged.
            if (frameInterval == TimeSpan.Zero)
                return;
            _lastRenderingTime = renderingTime;

            // A negative interval or a gap over one second, e.g. 5,000 ms after the window was
            // minimised, would skew the average, so samples are cleared. The baseline is then set
            // again because ResetSamples nulled it.
            if (frameInterval < TimeSpan.Zero || frameInterval > MaximumFrameInterval)
            {
                ResetSamples();
                _lastRenderingTime = renderingTime;
                return;
            }

            var intervalMilliseconds = frameInterval.TotalMilliseconds;
            _sampleMilliseconds += intervalMilliseconds;
            _millisecondsSinceUpdate += intervalMilliseconds;
            _frameIntervals.Enqueue(intervalMilliseconds);

            // Drops the oldest interval while the rest still cover the two-second window, always
            // keeping at least one entry. At 60 Hz (about 16.7 ms each) this settles near 120
            // entries.
            while (_frameIntervals.Count > 1
                   && (_sampleMilliseconds - _frameIntervals.Peek() >=
                           SampleWindow.TotalMilliseconds
                       || _frameIntervals.Count > 2_048))
            {
                _sampleMilliseconds -= _frameIntervals.Dequeue();
            }

            // Frames keep being sampled between updates; only the text refresh is throttled.
            if (_millisecondsSinceUpdate < UpdateInterval.TotalMilliseconds)
                return;

            // The queue holds at least one entry here, so this never divides by zero. For example,
            // 120 intervals summing 2,000 ms give 16.7 ms and 60.0 FPS.
            var averageMilliseconds = _sampleMilliseconds / _frameIntervals.Count;
            var framesPerSecond = 1000.0 / averageMilliseconds;
            // Invariant culture keeps '.' as the decimal separator, and the width of 5 keeps the
            // columns aligned in the monospaced font.
            var text = string.Format(
                CultureInfo.InvariantCulture,
                "FPS {0,5:0.0}\nMS  {1,5:0.0}",
                framesPerSecond,
                averageMilliseconds);
            // Assigning only on change avoids needless text layout when the rounded values repeat.
            if (_readout.Text != text)
                _readout.Text = text;
            // Resetting to zero rather than subtracting means the next refresh waits for another
            // full 500 ms of frames.
            _millisecondsSinceUpdate = 0;
        }

        /// <summary>
        /// Clears the baseline, window and throttle together, and shows the placeholder until the
        /// next refresh.
        /// </summary>
        private void ResetSamples()
        {
            _lastRenderingTime = null;
            _sampleMilliseconds = 0;
            _millisecondsSinceUpdate = 0;
            _frameIntervals.Clear();
            _readout.Text = "FPS   --.-\nMS    --.-";
        }
    }
}
