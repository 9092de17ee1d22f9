/*
 * Drives a real WPF window that hosts a BoardCanvas holding one shape item. It checks that camera
 * changes update the retained scene without layout passes and without invalidating the
 * accessibility tree, and that the resulting pixels match an independent render. Run builds the
 * view model, canvas and off-screen window, primes automation, then steps in order through an
 * immediate camera redraw, the queued and coalesced redraws in VerifyQueuedSceneRedraws,
 * reference-overlay transparency, a genuine size change and an unload. Private canvas members are
 * reached by reflection through Field and Call. Pixels are compared as Pbgra32 byte arrays from
 * Capture and CaptureCore, and any failed Require throws InvalidOperationException.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace InRef.Services;

internal static class BoardScenePresentationRegressionChecks {
    /// <summary>
    /// Selects private instance members, both on BoardCanvas and for the WPF AutomationPeer field
    /// read by AncestorsInvalid.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Canvas, window and capture size are all 320 by 240, so each capture covers the whole board
    /// and every pixel buffer is 320 * 240 * 4 = 307,200 bytes.
    /// </summary>
    private const int Width = 320;
    private const int Height = 240;
    /// <summary>
    /// Win32 WM_GETOBJECT message id, sent straight to the window handle to imitate an
    /// accessibility client querying the native window.
    /// </summary>
    private const uint WmGetObject = 0x003D;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Must run on an STA thread that owns a WPF dispatcher, because it creates and shows a Window
    /// and waits on dispatcher operations. The steps share one canvas and depend on the state left
    /// by earlier steps.
    /// </summary>
    internal static void Run() {
        using var viewModel = new ViewModels.MainViewModel(true, true);
        // The shape is 80 by 50 and has a zero border width, so the captured pixels come from its
        // fill and the board alone.
        var item = new ViewModels.ImageItemViewModel(
            path: "",
            stamp: default,
            pixelW: 80,
            pixelH: 50,
            useTiles: false)
        {
            Kind = ViewModels.ImageItemViewModel.BoardObjectKind.Shape,
            Name = "Scene presentation fixture",
            X = 30,
            Y = 40,
            ShapeFillArgb = 0xFFDC3154,
            ShapeBorderWidthPx = 0
        };
        viewModel.Board.Add(item, markDirty: false, autoAssignName: true);

        var canvas = new Controls.BoardCanvas {
            ViewModel = viewModel,
            Width = Width,
            Height = Height,
            ClipToBounds = true
        };
        // WPF makes the first window created the application's main window when none is set, so
        // the prior MainWindow and ShutdownMode are saved for the finally block. Explicit shutdown
        // keeps closing this window from ending the application.
        var application = System.Windows.Application.Current;
        var priorMainWindow = application?.MainWindow;
        var priorShutdownMode = application?.ShutdownMode;
        if (application is not null) application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The far negative Left and Top place the window outside normal screen coordinates.
        // ShowActivated false keeps showing it from taking focus.
        var window = new Window {
            Content = canvas,
            Width = Width,
            Height = Height,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Left = -16000d,
            Top = -16000d,
            ShowActivated = false,
            ShowInTaskbar = false,
            Title = "InRef scene presentation regression"
        };

        try {
            // An identity camera is set before the first show, so the first layout render maps
            // world coordinates one to one onto the screen.
            Call(canvas, "SetWorldToScreen", Matrix.Identity);
            window.Show();
            window.UpdateLayout();

            // Requires that at least one layout render ran, so the later counter comparisons start
            // from a real WPF layout pass.
            Require(
                canvas.IsMeasureValid
                    && canvas.IsArrangeValid
                    && LayoutRenders(canvas) > 0,
                "The scene fixture did not render through a real WPF layout pass.");

            // Prime both retained tool trees, then verify that a camera-only
            // scene update does not force either accessibility tree to rebuild.
            var hwnd = new WindowInteropHelper(window).Handle;
            // The native query runs before the managed peers are fetched, so both the native and
            // the managed automation paths exist before the baseline.
            SendMessage(hwnd, WmGetObject, IntPtr.Zero, new IntPtr(-25));
            var windowPeer = UIElementAutomationPeer.CreatePeerForElement(window);
            var boardPeer = UIElementAutomationPeer.CreatePeerForElement(canvas);
            Require(
                windowPeer is WindowAutomationPeer && boardPeer is not null,
                "The scene fixture lost its native window or board automation peer.");
            // Building the peer children and running one more arrange lets WPF finish its pending
            // automation update. The ancestor flags must be clear here, or the later "not
            // invalidated" checks would prove nothing.
            windowPeer.GetChildren();
            canvas.InvalidateArrange();
            window.UpdateLayout();
            Require(
                !AncestorsInvalid(windowPeer) && !AncestorsInvalid(boardPeer),
                "WPF did not finish the fixture's initial automation update.");

            // Snapshots the canvas's direct visual children. The later reference comparison
            // detects both replacement and reordering, and the count is pinned at five.
            var retainedTools = Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(canvas))
                .Select(index => VisualTreeHelper.GetChild(canvas, index))
                .ToArray();
            Require(
                retainedTools.Length == 5,
                "The board's retained navigation/tool visual layers changed.");

            // The baseline at the identity camera must already match an independent recording, so
            // a later mismatch can be blamed on the camera path alone.
            var beforeCamera = Capture(canvas);
            Require(
                beforeCamera.AsSpan().SequenceEqual(CaptureCore(canvas)),
                "The presented mutable scene differs from an independent rendering of the same board.");
            var beforeLayoutRenders = LayoutRenders(canvas);

            // The camera path updates this DrawingGroup in place, so a frozen group would make
            // that impossible.
            var scene = (DrawingGroup)Field(canvas, "_boardSceneDrawing");
            Require(
                !scene.IsFrozen,
                "The presented scene cannot accept camera updates.");
            // Scales by 1.6 and then translates by (45, 20). Under this matrix the point (30, 40)
            // maps to (93, 84).
            Call(
                canvas,
                "SetWorldToScreen",
                new Matrix(1.6, 0.0, 0.0, 1.6, 45.0, 20.0));
            // Redraws only the retained scene. The checks that follow require that layout
            // validity, the layout-render counter and both automation peers stay untouched.
            Call(canvas, "RedrawBoardSceneWithoutLayout");

            Require(
                canvas.IsMeasureValid && canvas.IsArrangeValid,
                "A camera-only scene update invalidated WPF layout.");
            Require(
                LayoutRenders(canvas) == beforeLayoutRenders,
                "A camera-only scene update invoked the board's layout renderer.");
            Require(
                !AncestorsInvalid(windowPeer) && !AncestorsInvalid(boardPeer),
                "A camera-only scene update invalidated the window's accessibility tree.");

            // After the camera change the pixels must differ from the baseline and also equal an
            // independent render taken at the new matrix.
            var afterCamera = Capture(canvas);
            Require(
                !afterCamera.AsSpan().SequenceEqual(beforeCamera),
                "The camera changed but the connected scene pixels did not.");
            Require(
                afterCamera.AsSpan().SequenceEqual(CaptureCore(canvas)),
                "The camera scene differs from the independent renderer at the new viewport.");
            // The displayed scene must be the same DrawingGroup instance, and the five child
            // visuals must be the same objects in the same order.
            Require(
                ReferenceEquals(scene, Field(canvas, "_boardSceneDrawing"))
                    && retainedTools.SequenceEqual(Enumerable.Range(0, retainedTools.Length)
                        .Select(index => VisualTreeHelper.GetChild(canvas, index))),
                "A camera frame replaced the connected scene or reordered retained tool layers.");
            // A point near the corner must still hit the canvas, so its empty area stays an input
            // surface.
            Require(
                canvas.InputHitTest(new Point(2, 2)) is not null,
                "The ordinary board lost its background input surface.");
            // Keeps the Children reference so it can prove that CaptureCore records into its own
            // DrawingVisual and leaves the displayed scene and its pixels alone.
            var collection = scene.Children;
            CaptureCore(canvas);
            Require(
                ReferenceEquals(collection, scene.Children)
                    && afterCamera.AsSpan().SequenceEqual(Capture(canvas)),
                "Independent snapshot recording modified the displayed scene.");
            VerifyQueuedSceneRedraws(canvas, window, windowPeer, boardPeer);

            // In Pbgra32 the bytes of each pixel run B, G, R, A, so overlay[3] is the alpha of
            // pixel (0, 0). Zero alpha there and a null hit test mean the empty background is
            // transparent and lets input pass through.
            canvas.IsReferenceOverlayMode = true;
            window.UpdateLayout();
            var overlay = Capture(canvas);
            Require(
                overlay[3] == 0 && canvas.InputHitTest(new Point(2, 2)) is null,
                "Reference-overlay mode gained an opaque or hit-testable empty background.");
            Require(
                overlay.AsSpan().SequenceEqual(CaptureCore(canvas)),
                "Reference-overlay presentation differs from an independent transparent rendering.");

            // Shrinking the width from 320 to 296 is a real layout change, so the queued scene
            // redraw must give way to a layout render and leave no pending operation. The Wait
            // pumps the dispatcher for up to two seconds, and its result is left to the Require
            // below.
            var beforeSizeRenders = LayoutRenders(canvas);
            canvas.Width = 296.0;
            Call(canvas, "QueueBoardSceneRedraw");
            QueuedRedraw(canvas)!.Wait(TimeSpan.FromSeconds(2));
            window.UpdateLayout();
            Require(
                canvas.IsArrangeValid
                    && LayoutRenders(canvas) > beforeSizeRenders
                    && QueuedRedraw(canvas) is null,
                "A genuine size change did not fall back to WPF layout rendering.");

            // Raising Unloaded directly imitates detachment while the window stays open. The
            // queued operation must end Aborted, and the unchanged Sequence proves nothing was
            // recorded during cleanup.
            var beforeDetach = canvas.LastRenderPerformance.Sequence;
            Call(canvas, "QueueBoardSceneRedraw");
            var detached = QueuedRedraw(canvas)!;
            canvas.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent, canvas));
            Require(
                detached.Status == DispatcherOperationStatus.Aborted
                    && QueuedRedraw(canvas) is null
                    && canvas.LastRenderPerformance.Sequence == beforeDetach,
                "Unloading the board left deferred scene work queued or rendered it during cleanup.");
        } finally {
            // The pending prime is cancelled and the view model is detached before the window
            // closes, so no queued canvas work is left against the fixture.
            Call(canvas, "CancelPendingPanRenderCachePrime");
            canvas.ViewModel = null;
            window.Close();
            if (application is not null) {
                application.MainWindow = priorMainWindow;
                // priorShutdownMode was read from this same non-null application, so it has a
                // value here.
                application.ShutdownMode = priorShutdownMode!.Value;
            }
        }
    }

    /// <summary>
    /// Runs between the camera checks and the overlay checks. It tests queuing at Render priority,
    /// coalescing of repeated requests, reading the camera at run time, and cancellation by an
    /// ordinary WPF render.
    /// </summary>
    private static void VerifyQueuedSceneRedraws(
        Controls.BoardCanvas canvas,
        Window window,
        AutomationPeer windowPeer,
        AutomationPeer boardPeer) {
        // The previous load/size assertions queue their own lower-priority
        // prime. Remove it before measuring camera coalescing and latency.
        Call(canvas, "CancelPendingPanRenderCachePrime");
        var beforeCamera = Capture(canvas);
        var scene = (DrawingGroup)Field(canvas, "_boardSceneDrawing");
        var collection = scene.Children;
        var beforeLayoutRenders = LayoutRenders(canvas);
        var beforeSequence = canvas.LastRenderPerformance.Sequence;

        // Queuing must create a pending operation at Render priority instead of recording at once.
        Call(canvas, "QueueBoardSceneRedraw");
        var operation = QueuedRedraw(canvas);
        Require(
            operation is not null
                && operation.Status == DispatcherOperationStatus.Pending
                && operation.Priority == DispatcherPriority.Render,
            "The deferred camera frame was not queued at render priority.");

        // Multiple messages during a drag must retain one pending request and
        // snapshot only the camera values that existed when it finally runs.
        byte[] latestCamera = null!;
        // Eight camera changes go from scale 1.10 with x offset 20 (i = 0) to scale 1.24 with x
        // offset 41 (i = 7). Every queue call must hand back the same pending operation.
        for (int i = 0; i < 8; i++) {
            var scale = 1.1 + i * 0.02;
            Call(
                canvas,
                "SetWorldToScreen",
                new Matrix(scale, 0.0, 0.0, scale, 20.0 + i * 3.0, 20.0));
            Call(canvas, "QueueBoardSceneRedraw");
            Require(
                ReferenceEquals(operation, QueuedRedraw(canvas)),
                "Repeated camera requests queued multiple scene recordings.");
        }
        // Sequence is unchanged and Children is the same object, which shows that queuing recorded
        // nothing synchronously.
        Require(
            canvas.LastRenderPerformance.Sequence == beforeSequence
                && ReferenceEquals(collection, scene.Children),
            "Queuing a camera redraw synchronously recorded or replaced the displayed scene.");
        Require(
            canvas.IsArrangeValid
                && canvas.IsMeasureValid
                && !AncestorsInvalid(windowPeer)
                && !AncestorsInvalid(boardPeer),
            "Queuing camera-only work invalidated layout or the accessibility tree.");

        // Wait pumps the dispatcher until the single operation runs. Sequence must then be exactly
        // one higher, so eight requests produced one recording and no layout render.
        operation!.Wait(TimeSpan.FromSeconds(2));
        Require(
            operation.Status == DispatcherOperationStatus.Completed
                && QueuedRedraw(canvas) is null,
            "The coalesced camera frame did not complete or release its pending operation.");
        Require(
            canvas.LastRenderPerformance.Sequence == beforeSequence + 1
                && LayoutRenders(canvas) == beforeLayoutRenders,
            "The coalesced camera frame recorded more than once or invoked WPF layout rendering.");
        Require(
            canvas.IsArrangeValid
                && canvas.IsMeasureValid
                && !AncestorsInvalid(windowPeer)
                && !AncestorsInvalid(boardPeer),
            "Executing a queued camera frame invalidated layout or the accessibility tree.");
        // CaptureCore reads the current camera, which is the i = 7 matrix. A match therefore means
        // the queued frame took the camera when it ran, not when it was first queued.
        latestCamera = Capture(canvas);
        Require(
            !latestCamera.AsSpan().SequenceEqual(beforeCamera)
                && latestCamera.AsSpan().SequenceEqual(CaptureCore(canvas)),
            "The coalesced frame did not display the latest requested camera.");

        // A normal WPF render obtains a complete fresh scene. It therefore
        // supersedes the queued retained-scene fallback and must not request
        // or execute a duplicate board recording.
        beforeSequence = canvas.LastRenderPerformance.Sequence;
        beforeLayoutRenders = LayoutRenders(canvas);
        Call(canvas, "QueueBoardSceneRedraw");
        var supersededOperation = QueuedRedraw(canvas)!;
        // InvalidateVisual followed by UpdateLayout forces an ordinary render. That render must
        // abort the queued frame, and both counters must rise by exactly one.
        canvas.InvalidateVisual();
        window.UpdateLayout();
        Require(
            supersededOperation.Status == DispatcherOperationStatus.Aborted
                && QueuedRedraw(canvas) is null,
            "A normal WPF render did not cancel its superseded queued scene frame.");
        Require(
            LayoutRenders(canvas) == beforeLayoutRenders + 1
                && canvas.LastRenderPerformance.Sequence == beforeSequence + 1,
            "A superseded queued frame caused duplicate board rendering.");
    }

    /// <summary>
    /// Returns null when no scene redraw is pending.
    /// </summary>
    private static DispatcherOperation? QueuedRedraw(Controls.BoardCanvas canvas) =>
        Field(canvas, "_boardSceneRedrawOperation") as DispatcherOperation;

    /// <summary>
    /// Renders at 96 DPI, so one device-independent unit is one pixel. The stride is 320 * 4 =
    /// 1,280 bytes per row.
    /// </summary>
    private static byte[] Capture(Visual visual) {
        var bitmap = new RenderTargetBitmap(
            Width,
            Height,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var bytes = new byte[Width * Height * 4];
        bitmap.CopyPixels(bytes, Width * 4, 0);
        return bytes;
    }

    /// <summary>
    /// Records RenderBoardScene into a fresh DrawingVisual, apart from the displayed scene. It then
    /// fails if the canvas reported a render error, so a failed recording cannot pass as a
    /// comparison image.
    /// </summary>
    private static byte[] CaptureCore(Controls.BoardCanvas canvas) {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            Call(canvas, "RenderBoardScene", context);
        Require(
            canvas.LastRenderPerformance.RenderError is null,
            "Independent board rendering reported an error.");
        return Capture(visual);
    }

    /// <summary>
    /// Reads WPF's private flag on the peer. The checks treat true as an accessibility tree that
    /// has been marked for rebuild.
    /// </summary>
    private static bool AncestorsInvalid(AutomationPeer peer) =>
        (bool)typeof(AutomationPeer)
            .GetField("_ancestorsInvalid", Private)!
            .GetValue(peer)!;

    /// <summary>
    /// Counts layout-driven scene renders. Camera-only paths must leave this count unchanged.
    /// </summary>
    private static int LayoutRenders(Controls.BoardCanvas canvas) =>
        (int)Field(canvas, "_boardSceneLayoutRenderCount");

    /// <summary>
    /// A member that cannot be found fails through the null-forgiving operator as a
    /// NullReferenceException rather than as a Require message.
    /// </summary>
    private static object? Field(Controls.BoardCanvas canvas, string name) =>
        typeof(Controls.BoardCanvas)
            .GetField(name, Private)!
            .GetValue(canvas);

    /// <summary>
    /// Arguments are boxed into the params array. Parameterless methods are called with an empty
    /// array.
    /// </summary>
    private static object? Call(Controls.BoardCanvas canvas, string name, params object[] args) =>
        typeof(Controls.BoardCanvas)
            .GetMethod(name, Private)!
            .Invoke(canvas, args);

    private static void Require(bool condition, string message) {
        if (!condition) throw new InvalidOperationException(message);
    }
}
