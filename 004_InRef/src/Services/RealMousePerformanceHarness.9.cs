using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Controls;
using InRef.ViewModels;

namespace InRef.Services;

public static partial class RealMousePerformanceHarness
{
    private enum RealMouseGesture
    {
        Item,
        Pan,
        PenHover,
        PenDraw,
        BoardBrushDraw,
        ImageBrushDraw,
        ArrowDraw,
        ShapeDraw,
        Zoom,
        ZoomAlternate
    }

    [StructLayout(LayoutKind.Auto)]
    private struct bat
    {
        public string[] args;
    }

    private sealed partial class bam
    {
        internal bool rsn()
        {
            return rsm.canvas.LastRenderPerformance.Sequence > initialRenderSequence;
        }

        internal bool rso()
        {
            return GetForegroundWindow() == hostHandle;
        }

        internal bool rsp()
        {
            return rsm.canvas.LastRenderPerformance.Sequence > beforeRenderSequence;
        }

        /// <summary>
        /// An empty range (first greater than last) is treated as success without sending any
        /// input.
        /// </summary>
        internal bool rsq(int firstEvent, int lastEvent, string phaseName)
        {
            if (firstEvent > lastEvent)
            {
                return true;
            }

            long initialActivityEpoch = rsm.canvas.PerformanceNavigationActivityEpoch;
            using CancellationTokenSource senderCancellation = new CancellationTokenSource();
            Task sender = RunInputSender(delegate
            {
                SendWheel(rsm.options, hostHandle, inputScreenBounds, firstEvent, lastEvent, senderCancellation.Token);
            });
            // The wheel phase passes only if the sender completes its lastEvent - firstEvent + 1
            // events and the navigation activity epoch then moves on from the value read before
            // sending.
            if (!rsm.rsf(sender, lastEvent - firstEvent + 1, phaseName, senderCancellation))
            {
                return false;
            }

            return rsm.rsg(initialActivityEpoch, rsm.canvas.PerformanceNavigationActivityEpoch, phaseName);
        }
    }

    private sealed class ban
    {
        public CancellationTokenSource senderCancellation;

        public bam rsr;

        internal void rss()
        {
            SendWheel(rsr.rsm.options, rsr.hostHandle, rsr.inputScreenBounds, 1, rsr.rsm.options.MoveCount, senderCancellation.Token);
        }

        internal void rst()
        {
            SendHover(rsr.center, rsr.senderOptions, senderCancellation.Token);
        }

        internal void rsu()
        {
            // Pan drags send flag 64 (middle-button down) and every other gesture sends flag 4
            // (left-button up), as passed to SendDrag.
            SendDrag(rsr.center, rsr.senderOptions, rsr.hostHandle, (rsr.rsm.options.Gesture == RealMouseGesture.Pan) ? ((uint)64) : ((uint)4), senderCancellation.Token);
        }
    }

    private sealed class bay
    {
        public double release;

        internal bool rti(double time)
        {
            return time <= release;
        }
    }

    private sealed class bba
    {
        public RapidStrokeSample? activeSample;

        public List<RapidStrokeSample> samples;

        public Stopwatch timer;

        public MouseButtonEventArgs? activeDownEvent;

        public MouseButtonEventArgs? activeUpEvent;

        public bool tracked;

        public bool fullUi;

        public BoardViewModel board;

        public MainViewModel vm;

        public RealMousePerformanceOptions options;

        public BoardCanvas canvas;

        public Point[] injectedStarts;

        public Point[] injectedEnds;

        public HashSet<Guid> initialIds;

        public List<double> renderingTimes;

        public int strokeCount;

        public double[] injectedDownTimes;

        public double[] injectedUpTimes;

        public int gapMs;

        public BoardCanvas.RealMousePerformanceTrace trace;

        public HashSet<Guid> initialLinks;

        public Func<ImageItemViewModel, bool> rtk;

        internal void rtl(object a, MouseButtonEventArgs e)
        {
            if (tracked && e.ChangedButton == MouseButton.Left)
            {
                activeSample = new RapidStrokeSample
                {
                    StrokeIndex = samples.Count + 1,
                    MouseDownEventMs = timer.Elapsed.TotalMilliseconds
                };
                // A new stroke clears the previous up event, so a late up from the earlier stroke
                // cannot complete this sample.
                activeDownEvent = e;
                activeUpEvent = null;
                samples.Add(activeSample);
            }
        }

        internal void rtm(object a, MouseButtonEventArgs e)
        {
            if (tracked && e.ChangedButton == MouseButton.Left && activeSample != null)
            {
                rto(activeSample);
            }
        }

        /// <summary>
        /// In full-UI mode, completion is also recorded once the routed input item for the tracked
        /// down or up event leaves the input manager. The HasValue checks make sure the first of
        /// the two paths wins.
        /// </summary>
        internal void rtn(object a, ProcessInputEventArgs e)
        {
            if (!tracked || !fullUi || activeSample == null)
            {
                return;
            }

            RapidStrokeSample sample = activeSample;
            // Reference comparison ties the staging item to the exact MouseButtonEventArgs stored
            // in the down handler.
            if (!sample.MouseDownCompletedMs.HasValue && (object)e.StagingItem.Input == activeDownEvent)
            {
                sample.CompletionObservedAfterInputRoute = true;
                rto(sample);
            }
            if (!sample.MouseUpCompletedMs.HasValue && (object)e.StagingItem.Input == activeUpEvent)
            {
                sample.MouseUpCompletionObservedAfterInputRoute = true;
                rtr(sample);
            }
        }

        internal void rto(RapidStrokeSample sample)
        {
            // The board is read again each time, because vm.Board may change while strokes are
            // being injected.
            board = vm.Board;
            sample.MouseDownCompletedMs = timer.Elapsed.TotalMilliseconds;
            sample.ReadyAfterMouseDown = ((options.Gesture == RealMouseGesture.PenDraw) ? vm.IsPenDrawingActive : vm.IsRasterStrokeInProgress);
            sample.PendingBrushCommitsAfterMouseDown = vm.PendingBoardBrushCommitCount(board);
            sample.ObservedMouseDownWorld = canvas.ScreenToWorld(activeDownEvent!.GetPosition(canvas));
            sample.WorldScaleAtMouseDown = canvas.WorldScaleForTools;
            // The tool width is in screen pixels; halving it and dividing by the world scale gives
            // the world radius. A 20 px brush at scale 2 gives 5. The 0.005 floor keeps a
            // near-zero scale from blowing the radius up.
            sample.BrushRadiusWorld = ((options.Gesture == RealMouseGesture.PenDraw) ? vm.PenWidthPx : vm.RasterBrushSizePx) / (2.0 * Math.Max(0.005, sample.WorldScaleAtMouseDown));
            int num = sample.StrokeIndex - 1;
            // More strokes can be observed than were injected, so the sample is only matched to
            // injected points when the index is in range.
            if (num < injectedStarts.Length)
            {
                sample.InjectedStartWorld = canvas.ScreenToWorld(((Visual)canvas).PointFromScreen(injectedStarts[num]));
                sample.InjectedEndWorld = canvas.ScreenToWorld(((Visual)canvas).PointFromScreen(injectedEnds[num]));
            }
        }

        internal void rtp(object a, MouseButtonEventArgs e)
        {
            if (tracked && e.ChangedButton == MouseButton.Left && activeSample != null)
            {
                activeUpEvent = e;
                activeSample.MouseUpEventMs = timer.Elapsed.TotalMilliseconds;
                activeSample.ObservedMouseUpWorld = canvas.ScreenToWorld(e.GetPosition(canvas));
                int num = activeSample.StrokeIndex - 1;
                if (num < injectedStarts.Length)
                {
                    // The injected start is mapped again at mouse-up so that any drift from pan or
                    // zoom during the stroke can be seen.
                    activeSample.InjectedStartWorldAtMouseUp = canvas.ScreenToWorld(((Visual)canvas).PointFromScreen(injectedStarts[num]));
                }
            }
        }

        internal void rtq(object a, MouseButtonEventArgs e)
        {
            if (tracked && e.ChangedButton == MouseButton.Left && activeSample != null)
            {
                rtr(activeSample);
            }
        }

        internal void rtr(RapidStrokeSample sample)
        {
            board = vm.Board;
            sample.MouseUpCompletedMs = timer.Elapsed.TotalMilliseconds;
            sample.ReadyForNextStroke = !vm.IsPenDrawingActive && !vm.IsRasterStrokeInProgress;
            // This can be negative if items that existed before the strokes were removed.
            sample.CommittedItemsAfterMouseUp = board.Items.Count - initialIds.Count;
        }

        /// <summary>
        /// Every rendering tick is logged. Each sample keeps only the first composition after its
        /// down and up completions, which gives the time until the change is visible.
        /// </summary>
        internal void rts(object a, EventArgs b)
        {
            if (!tracked)
            {
                return;
            }

            double milliseconds = timer.Elapsed.TotalMilliseconds;
            renderingTimes.Add(milliseconds);
            foreach (RapidStrokeSample sample in samples)
            {
                if (sample.MouseDownCompletedMs.HasValue && !sample.FirstCompositionAfterMouseDownMs.HasValue)
                {
                    sample.FirstCompositionAfterMouseDownMs = milliseconds;
                }
                if (sample.MouseUpCompletedMs.HasValue && !sample.FirstCompositionAfterMouseUpMs.HasValue)
                {
                    sample.FirstCompositionAfterMouseUpMs = milliseconds;
                }
            }
        }

        internal bool rtt()
        {
            return canvas.LastRenderPerformance.Sequence > 0;
        }

        internal bool rtu()
        {
            // Done only when every expected stroke has a sample and each one has completed its
            // mouse-up.
            if (samples.Count == strokeCount)
            {
                return samples.All((RapidStrokeSample sample) => sample.MouseUpCompletedMs.HasValue);
            }

            return false;
        }

        internal bool rtv()
        {
            return vm.PendingBoardBrushCommitCount(board) == 0;
        }

        internal bool rtw()
        {
            return !vm.HasPendingHistoryCaptureForDiagnostics(board);
        }

        internal bool rtx(ImageItemViewModel item)
        {
            return !initialIds.Contains(item.Id);
        }

        internal bool rty(ImageItemViewModel item)
        {
            return !initialIds.Contains(item.Id);
        }

        internal bool rtz(ImageItemViewModel item)
        {
            return !initialIds.Contains(item.Id);
        }

        internal int rua()
        {
            return board.Items.Count((ImageItemViewModel item) => !initialIds.Contains(item.Id));
        }

        /// <summary>
        /// Strokes may add items but must not remove existing ones, and the set of links must stay
        /// exactly the same.
        /// </summary>
        internal bool ruc()
        {
            if (initialIds.IsSubsetOf(board.Items.Select((ImageItemViewModel item) => item.Id).ToHashSet()))
            {
                return initialLinks.SetEquals(board.Links.Select((BoardLinkViewModel link) => link.Id));
            }

            return false;
        }
    }

    private sealed class bbb
    {
        public Size canvasSize;

        public double startXRatio;

        public double firstYRatio;

        public double ySpanRatio;

        public double distance;

        public nint handle;

        public Point[] points;

        public CancellationTokenSource cancellation;

        public Task sender;

        public double firstDownCompleted;

        public bba rud;

        internal Point rue(int index)
        {
            // Stroke start rows are spread evenly over ySpanRatio of the height; with five strokes
            // index 4 lands at firstYRatio + ySpanRatio. Math.Max stops a divide by zero when
            // there is a single stroke.
            return rud.canvas.PointToScreen(new Point(canvasSize.Width * startXRatio, canvasSize.Height * (firstYRatio + ySpanRatio * index / Math.Max(1, rud.strokeCount - 1))));
        }

        internal Point ruf(Point point)
        {
            return new Point(point.X + distance, point.Y);
        }

        internal void rug()
        {
            // Strokes are injected one after another; each waits for the previous release plus
            // gapMs, so strokeCount strokes take roughly strokeCount * (MoveCount *
            // InputIntervalMs + gapMs) milliseconds.
            for (int i = 0; i < rud.strokeCount && !cancellation.IsCancellationRequested; i++)
            {
                // The first stroke is exempt from the foreground check; from the second on, losing
                // focus throws instead of sending clicks to another window.
                if (i > 0 && GetForegroundWindow() != handle)
                {
                    throw new InvalidOperationException("The rapid-stroke host lost foreground focus; injection stopped.");
                }
                SetCursorPos((int)Math.Round(points[i].X), (int)Math.Round(points[i].Y));
                rud.injectedDownTimes[i] = rud.timer.Elapsed.TotalMilliseconds;
                // The flags 2 and 4 passed to MouseEvent here are left-button down and up, so the
                // cursor must be positioned before the down event.
                MouseEvent(2u, 0u, 0u, 0u, UIntPtr.Zero);
                double num = rud.timer.Elapsed.TotalMilliseconds;
                for (int j = 1; j <= rud.options.MoveCount && !cancellation.IsCancellationRequested; j++)
                {
                    // Each move is scheduled from the time the button went down, not from the
                    // previous move, so a slow step does not push back the later ones.
                    ruh(num + (double)j * rud.options.InputIntervalMs);
                    double num2 = (double)j / (double)rud.options.MoveCount;
                    // The cursor goes right by distance and follows one full sine period of 8
                    // pixels vertically; at num2 = 0.5 the offset is zero and at 0.25 it is +8.
                    SetCursorPos((int)Math.Round(points[i].X + distance * num2), (int)Math.Round(points[i].Y + Math.Sin(num2 * Math.PI * 2.0) * 8.0));
                }
                rud.injectedUpTimes[i] = rud.timer.Elapsed.TotalMilliseconds;
                MouseEvent(4u, 0u, 0u, 0u, UIntPtr.Zero);
                ruh(rud.injectedUpTimes[i] + (double)rud.gapMs);
            }
        }

        /// <summary>
        /// This is a busy-wait on the shared stopwatch for sub-millisecond pacing; cancelling stops
        /// both the wait and the stroke loop.
        /// </summary>
        internal void ruh(double due)
        {
            while (!cancellation.IsCancellationRequested && rud.timer.Elapsed.TotalMilliseconds < due)
            {
                Thread.SpinWait(100);
            }
        }

        internal bool rui()
        {
            return sender.IsCompleted;
        }

        internal bool ruj()
        {
            return sender.IsCompleted;
        }

        /// <summary>
        /// A render counts only if it came at or after the first completed mouse-down and took a
        /// measurable amount of time.
        /// </summary>
        internal bool ruk(double value, int index)
        {
            if (value >= firstDownCompleted)
            {
                return rud.trace.RenderDurationsMs[index] > 0.0;
            }

            return false;
        }
    }

    private sealed class bbc
    {
        public BoardViewModel board;

        public HashSet<Guid> beforeIds;

        public HashSet<Guid> beforeLinks;

        internal bool rul(ImageItemViewModel item)
        {
            return !beforeIds.Contains(item.Id);
        }

        internal bool rum(ImageItemViewModel item)
        {
            return !beforeIds.Contains(item.Id);
        }

        internal int ruo()
        {
            return board.Items.Count((ImageItemViewModel item) => !beforeIds.Contains(item.Id));
        }

        /// <summary>
        /// The same consistency rule is applied against a snapshot taken before the phase: no
        /// earlier item may go missing, and links must match exactly.
        /// </summary>
        internal bool ruq()
        {
            if (beforeIds.IsSubsetOf(board.Items.Select((ImageItemViewModel item) => item.Id).ToHashSet()))
            {
                return beforeLinks.SetEquals(board.Links.Select((BoardLinkViewModel link) => link.Id));
            }

            return false;
        }
    }
}
