/*
 * Regression check for the board's hover tooltip. It hosts a BoardCanvas in a borderless
 * off-screen window and drives the canvas's private tooltip, hover timer and pending-item field
 * through reflection. Closing must disarm the delayed hover and keep the content until the native
 * popup detaches, and a stale Closed event after a quick reopen must not erase the new content.
 * Layout and automation peers must stay undisturbed through the close. Afterwards every content
 * element and its view model is tracked by weak reference and must be collectable. Every failure
 * surfaces as an InvalidOperationException from Require.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.Controls;
using InRef.ViewModels;

namespace InRef.Services;

internal static class BoardHoverTooltipRegressionChecks
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);

    internal static void Run()
    {
        var canvas = new BoardCanvas { Width = 320, Height = 240 };
        var application = Application.Current;
        var originalMainWindow = application?.MainWindow;
        // With OnExplicitShutdown, closing the temporary window cannot end the application.
        // MainWindow is saved too, because WPF may assign a newly created window to it when it is
        // null.
        var originalShutdown = application?.ShutdownMode;
        if (application is not null)
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The far negative position and ShowActivated = false give the window a real HWND without
        // showing it on screen or taking focus.
        var window = new Window
        {
            Content = canvas,
            Width = 320,
            Height = 240,
            Left = -16000,
            Top = -16000,
            ShowActivated = false,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Title = "InRef hover tooltip regression",
        };
        try
        {
            window.Show();
            window.UpdateLayout();
            // ExerciseTooltipLifetime is not inlined, so its locals holding the content are gone
            // before the collections below run.
            var retained = ExerciseTooltipLifetime(canvas, window);
            // Queued dispatcher callbacks can still reference old content, so they are drained
            // first. Collecting, then finalizing, then collecting again also reclaims objects
            // freed by finalizers.
            DrainDispatcher();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            var retainedTargets = retained
                .Where(static entry => entry.Target.IsAlive)
                .Select(DescribeRetainedTarget)
                .ToArray();
            Require(retainedTargets.Length == 0,
                "Closing the hover popup retained old content or its board item: " +
                string.Join("; ", retainedTargets));
            // Keeps the canvas reachable through the collections, so anything the canvas still
            // holds shows up as a survivor.
            GC.KeepAlive(canvas);
        }
        finally
        {
            Close(canvas);
            window.Close();
            if (application is not null)
            {
                application.MainWindow = originalMainWindow;
                // originalShutdown was read from the same non-null application, so it has a value
                // here.
                application.ShutdownMode = originalShutdown!.Value;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (string Name, WeakReference Target)[] ExerciseTooltipLifetime(
        BoardCanvas canvas, Window window)
    {
        // These fields are read by their private names. If a name is missing, the null-forgiving
        // access makes the lookup throw.
        var tooltip = (ToolTip)Field(canvas, "_hoverToolTip");
        var timer = (DispatcherTimer)Field(canvas, "_hoverTimer");
        var pending = typeof(BoardCanvas).GetField("_pendingHoverItem", Private)!;
        var contentWatcher = DependencyPropertyDescriptor.FromProperty(
            ContentControl.ContentProperty, tooltip.GetType())!;
        // Set if content ever becomes null while the tooltip still has a presentation source. It
        // is checked only after the final close.
        bool clearedWhileAttached = false;
        EventHandler observeContent = (_, _) =>
        {
            if (tooltip.Content is null && PresentationSource.FromVisual(tooltip) is not null)
                clearedWhileAttached = true;
        };
        contentWatcher.AddValueChanged(tooltip, observeContent);
        try
        {
            var first = Content("First hover");
            var replaced = Content("Replaced hover");
            var current = Content("Current hover");

            // Reproduces a real pending hover: content shown, a delayed candidate stored, and the
            // hover timer running.
            tooltip.Content = first;
            pending.SetValue(canvas, first.DataContext);
            timer.Start();
            tooltip.IsOpen = true;
            PumpUntil(() => PresentationSource.FromVisual(tooltip) is not null,
                "The hover tooltip did not attach to a native popup.");
            // The close sequence runs inside the automation probe, so the probe can capture peer
            // and layout state at the moment Closed fires.
            VerifyAutomationAtClose(canvas, window, tooltip, () =>
            {
                Close(canvas);
                Require(!timer.IsEnabled && pending.GetValue(canvas) is null,
                    "Closing a hover tooltip left its delayed candidate armed.");
                // WPF's native popup may still be animating closed; releasing
                // content is deferred until the popup is safely detached.
                if (PresentationSource.FromVisual(tooltip) is not null)
                {
                    Require(ReferenceEquals(tooltip.Content, first),
                        "Hover content was cleared before its native popup detached.");
                }
                PumpUntil(() => tooltip.Content is null &&
                               PresentationSource.FromVisual(tooltip) is null,
                    "The closed hover popup did not detach and release its content.");
            });
            // Reopens with new content only after the first popup has fully detached and released
            // its content.
            tooltip.Content = replaced;
            tooltip.IsOpen = true;
            PumpUntil(() => PresentationSource.FromVisual(tooltip) is not null,
                "The hover tooltip did not reopen.");

            // Closing and then immediately reopening gives the popup no chance to detach in
            // between, which models a rapid hover change.
            Close(canvas);
            tooltip.Content = current;
            tooltip.IsOpen = true;
            PumpUntil(() => PresentationSource.FromVisual(tooltip) is not null,
                "Rapid hover reopen lost the native popup.");

            // Simulates the late Closed event from the previous close. The tooltip is open again,
            // so cleanup must ignore it.
            tooltip.RaiseEvent(new RoutedEventArgs(ToolTip.ClosedEvent, tooltip));
            DrainDispatcher();
            Require(tooltip.IsOpen && ReferenceEquals(tooltip.Content, current),
                "A delayed Closed event erased the content of a reopened hover tooltip.");

            Close(canvas);
            PumpUntil(() => tooltip.Content is null &&
                           PresentationSource.FromVisual(tooltip) is null,
                "The reopened hover popup retained its content after its final close.");
            Require(!clearedWhileAttached,
                "Tooltip cleanup resized a still-connected native popup.");
            // Only weak references leave this frame, so the caller's collection decides whether
            // the canvas or popup still roots any of these objects.
            return
            [
                ("first content", new WeakReference(first)),
                ("first item", new WeakReference(first.DataContext)),
                ("replaced content", new WeakReference(replaced)),
                ("replaced item", new WeakReference(replaced.DataContext)),
                ("final content", new WeakReference(current)),
                ("final item", new WeakReference(current.DataContext)),
            ];
        }
        finally
        {
            // Unhooking stops the property descriptor from keeping the tooltip and this closure
            // alive past the test.
            contentWatcher.RemoveValueChanged(tooltip, observeContent);
            Close(canvas);
        }
    }

    private static void VerifyAutomationAtClose(
        BoardCanvas canvas, Window window, ToolTip tooltip, Action closeAndWait)
    {
        // The probe needs the popup's HwndSource. If the tooltip is hosted any other way, the
        // probe throws instead of silently testing nothing.
        var popup = PresentationSource.FromVisual(tooltip) as System.Windows.Interop.HwndSource ??
            throw new InvalidOperationException("The tooltip automation probe requires its real popup HWND.");
        tooltip.UpdateLayout();
        AutomationPeer? windowPeer = UIElementAutomationPeer.CreatePeerForElement(window);
        AutomationPeer? boardPeer = UIElementAutomationPeer.CreatePeerForElement(canvas);
        AutomationPeer? tooltipPeer = UIElementAutomationPeer.CreatePeerForElement(tooltip);
        Require(windowPeer is WindowAutomationPeer && boardPeer is not null &&
                tooltipPeer is ToolTipAutomationPeer,
            "The tooltip fixture lost its normal window, board, or tooltip automation peer " +
            $"(window={windowPeer?.GetType().Name ?? "none"}, board={boardPeer?.GetType().Name ?? "none"}, " +
            $"tooltip={tooltipPeer?.GetType().Name ?? "none"}).");
        // Ask the window and the popup for their automation roots the way a
        // UIAutomation client does, so the real provider bridge is connected.
        SendMessage(new System.Windows.Interop.WindowInteropHelper(window).Handle, 0x003D,
            nint.Zero, new nint(-25));
        // Sends the same message and arguments as the preceding call, this time to the popup's own
        // HWND.
        SendMessage(popup.Handle, 0x003D, nint.Zero, new nint(-25));
        // GetChildren fills the peers' child caches. The tooltip must report at least one child,
        // derived from its current content.
        windowPeer!.GetChildren();
        var children = tooltipPeer!.GetChildren();
        Require(children is { Count: > 0 },
            "The tooltip fixture did not populate its existing content's automation child cache.");
        // Forcing a fresh arrange and layout pass gives a settled baseline, so the check inside
        // the Closed handler reflects only what the close changed.
        canvas.InvalidateArrange();
        window.UpdateLayout();
        Require(CleanBoardPresentation(canvas, window, windowPeer, boardPeer),
            "WPF did not settle the tooltip fixture's layout and automation before close.");

        bool observedClose = false;
        bool keptBoardPresentation = false;
        bool keptTooltipPeer = false;
        // Closed events raised while the tooltip is open again are ignored. Only a real close
        // records whether layout and the tooltip peer survived.
        RoutedEventHandler observe = (_, _) =>
        {
            if (tooltip.IsOpen) return;
            observedClose = true;
            keptBoardPresentation = CleanBoardPresentation(canvas, window, windowPeer, boardPeer);
            keptTooltipPeer = ReferenceEquals(
                UIElementAutomationPeer.FromElement(tooltip), tooltipPeer);
        };
        tooltip.Closed += observe;
        try
        {
            closeAndWait();
            Require(observedClose && keptBoardPresentation && keptTooltipPeer,
                $"Closed tooltip cleanup changed the connected board/window presentation or tooltip peer " +
                $"(closed={observedClose}, presentationClean={keptBoardPresentation}, sameTooltipPeer={keptTooltipPeer}).");
        }
        finally
        {
            tooltip.Closed -= observe;
        }
    }

    /// <summary>
    /// True only when the window and canvas both have valid measure and arrange, and neither peer
    /// has its private _ancestorsInvalid flag set.
    /// </summary>
    private static bool CleanBoardPresentation(
        BoardCanvas canvas, Window window, AutomationPeer? windowPeer,
        AutomationPeer? boardPeer) =>
        window.IsMeasureValid && window.IsArrangeValid && canvas.IsMeasureValid &&
        canvas.IsArrangeValid &&
        !AncestorsInvalid(windowPeer) && !AncestorsInvalid(boardPeer);

    /// <summary>
    /// Reads the private field by name. A null peer cannot supply an instance field, so this is
    /// only meaningful after the peers are confirmed non-null.
    /// </summary>
    private static bool AncestorsInvalid(AutomationPeer? peer) =>
        (bool)typeof(AutomationPeer).GetField("_ancestorsInvalid", Private)!.GetValue(peer)!;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static FrameworkElement Content(string title) => new Border
    {
        DataContext = new ImageItemViewModel("", default, 80, 50, false, false, false, null)
        {
            Name = title,
            Kind = ImageItemViewModel.BoardObjectKind.Shape,
        },
        Child = new TextBlock { Text = title },
    };

    /// <summary>
    /// Runs a nested dispatcher frame while a Background timer re-tests the condition every 10 ms,
    /// giving up after 2 seconds. For example, a condition that turns true after about 30 ms ends
    /// the frame within roughly three ticks. After a timeout, the final Require throws the message.
    /// </summary>
    private static void PumpUntil(Func<bool> condition, string message)
    {
        if (condition()) return;
        var frame = new DispatcherFrame();
        // A stopwatch measures the elapsed wait directly.  DateTimeOffset.UtcNow
        // is a mutable wall-clock source and can make a startup diagnostic stop early.
        long started = Stopwatch.GetTimestamp();
        // Background priority yields to the deferred layout and render work
        // the condition is waiting for.
        var poller = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(10),
        };
        poller.Tick += (_, _) =>
        {
            if (condition() || Stopwatch.GetElapsedTime(started).TotalSeconds >= 2)
                frame.Continue = false;
        };
        poller.Start();
        // PushFrame returns once a tick clears Continue. The finally stops the poller even if the
        // condition throws.
        try { Dispatcher.PushFrame(frame); }
        finally { poller.Stop(); }
        Require(condition(), message);
    }

    /// <summary>
    /// Invoke at ContextIdle returns only after queued work of higher priority, including layout
    /// and render, has run.
    /// </summary>
    private static void DrainDispatcher() =>
        Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.ContextIdle, new Action(() => { }));

    /// <summary>
    /// Visuals also report their visual parent, logical parent and attachment, which helps show
    /// what keeps them alive. The target may die between the IsAlive check and this read, which
    /// yields "name=" with no type.
    /// </summary>
    private static string DescribeRetainedTarget((string Name, WeakReference Target) entry)
    {
        var target = entry.Target.Target;
        if (target is not Visual visual)
            return entry.Name + "=" + target?.GetType().Name;
        return $"{entry.Name}={target.GetType().Name}, " +
               $"visualParent={VisualTreeHelper.GetParent(visual)?.GetType().Name ?? "none"}, " +
               $"logicalParent={LogicalTreeHelper.GetParent(visual)?.GetType().Name ?? "none"}, " +
               $"attached={PresentationSource.FromVisual(visual) is not null}";
    }

    private static object Field(BoardCanvas canvas, string name) =>
        typeof(BoardCanvas).GetField(name, Private)!.GetValue(canvas)!;

    /// <summary>
    /// Invokes the canvas's private close routine by name, the same path the canvas uses for a
    /// normal close.
    /// </summary>
    private static void Close(BoardCanvas canvas) =>
        typeof(BoardCanvas).GetMethod("CloseHoverTooltip", Private)!.Invoke(canvas, null);

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
