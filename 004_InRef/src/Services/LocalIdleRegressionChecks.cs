/*
 * Runs runtime regression checks on the board canvas and its video and 3D model overlay hosts,
 * reading their private timers and fields by reflection and throwing InvalidOperationException at
 * the first broken expectation. Run hosts a canvas and both overlay hosts, all sharing one view
 * model, in an unactivated window. It then checks that polling timers stay stopped while nothing
 * is active, that a discrete view change stops the model host's viewport motion timer, and that
 * starting and then stopping a video turns video polling on and back off. Run and RunPanSnapshot
 * both call VerifyPanSnapshot, which steps the canvas's pan render cache through warm, invalidate,
 * capture, render, release and repeat while counting scene builds.
 */
using InRef.Controls;
using InRef.ViewModels;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace InRef.Services;

/// <summary>
/// Low-cost lifecycle invariants for embedded live-content players. These checks assert
/// runtime state, not source strings, so refactoring internals must preserve suspension
/// rather than preserving a brittle implementation spelling.
/// </summary>
internal static class LocalIdleRegressionChecks
{
    /// <summary>
    /// Exercises the renderer path for selected objects during panning and proves that
    /// the retained scene publishes and recovers.
    /// </summary>
    internal static void RunPanSnapshot()
    {
        // The view model is disposed at the end of the method, after the finally block below has
        // already run.
        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        var canvas = new BoardCanvas { ViewModel = vm, Width = 640, Height = 480 };
        try
        {
            // Lays the canvas out at 640 by 480 without a window, so VerifyPanSnapshot reads the
            // visible world rect from an arranged control.
            canvas.Measure(new Size(640, 480));
            canvas.Arrange(new Rect(0, 0, 640, 480));
            VerifyPanSnapshot(canvas, vm);
        }
        finally
        {
            // Detaches the canvas even when a check throws, and this happens before the using
            // declaration disposes the view model.
            canvas.ViewModel = null;
        }
    }

    /// <summary>
    /// Checks that overlay hosts poll only while something is active, whether the window is shown
    /// or hidden.
    /// </summary>
    internal static void Run()
    {
        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        var canvas = new BoardCanvas { ViewModel = vm };
        var videoLayer = new BoardVideoOverlayHost { ViewModel = vm, BoardCanvas = canvas };
        var modelLayer = new BoardModelOverlayHost { ViewModel = vm, BoardCanvas = canvas };
        var grid = new System.Windows.Controls.Grid();
        grid.Children.Add(canvas);
        grid.Children.Add(videoLayer);
        grid.Children.Add(modelLayer);
        // An unactivated window kept out of the taskbar lets the check run without taking focus.
        var window = new Window
        {
            Content = grid,
            Width = 640,
            Height = 480,
            ShowActivated = false,
            ShowInTaskbar = false
        };
        try
        {
            window.Show();
            window.UpdateLayout();
            // After the first layout no video or model is active, so neither host's _syncTimer may
            // be enabled.
            AssertStopped(videoLayer, "_syncTimer");
            AssertStopped(modelLayer, "_syncTimer");

            // A discrete viewport assignment (zoom/history) must quiesce the GPU 3D
            // overlay's viewport motion timer.
            canvas.SetViewToRect(new Rect(10, 20, 200, 200), 48);
            AssertStopped(modelLayer, "_viewportMotionSettleTimer");
            VerifyPanSnapshot(canvas, vm);

            // The window is hidden first, so that activating the video is tested while the window
            // is not visible.
            window.Hide();
            var video = vm.AddVideo("https://cdn.example.test/idle-lifecycle.mp4", new Point(0, 0));
            if (!vm.RequestPlayVideo(video)) throw new InvalidOperationException("Video activation was rejected.");
            // Activation must enable video polling even though the window is hidden.
            if (!Timer(videoLayer, "_syncTimer").IsEnabled)
                throw new InvalidOperationException("Activating suspended video did not wake policy polling.");

            // Stopping without an announcement must put the video timer back
            // to sleep even while the window is hidden.
            vm.StopActiveVideoPlayback(announce: false);
            AssertStopped(videoLayer, "_syncTimer");

            // Showing the window again must not restart either timer when nothing is playing.
            window.Show();
            window.UpdateLayout();
            AssertStopped(videoLayer, "_syncTimer");
            AssertStopped(modelLayer, "_syncTimer");
        }
        finally
        {
            // Closing the window in finally keeps a failed check from leaving it open, and the
            // view model is disposed after this.
            window.Close();
        }
    }

    /// <summary>
    /// Fails if the named timer is enabled; Timer already throws if the field is missing or is not
    /// a DispatcherTimer.
    /// </summary>
    private static void AssertStopped(object host, string name)
    {
        if (Timer(host, name).IsEnabled)
            throw new InvalidOperationException($"Inactive {host.GetType().Name} is still polling ({name}).");
    }

    /// <summary>
    /// Drives the canvas's private pan cache methods directly and uses the private build counter to
    /// prove how many scenes each step built.
    /// </summary>
    private static void VerifyPanSnapshot(BoardCanvas canvas, MainViewModel vm)
    {
        var t = typeof(BoardCanvas);
        // The null-forgiving lookups mean a renamed field only fails later, as a
        // NullReferenceException at its first use.
        var panning = t.GetField("_panning", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var buildCount = t.GetField("_panPerformanceCacheBuildCount", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // The viewport is captured once, so every reusability check compares against the same view
        // and only selection and snapshot state change.
        var view = new ViewportState(canvas.GetVisibleWorldRect(), canvas.WorldScaleForTools);
        // A 120 by 80 shape at (30, 40) is added; its position and selection are checked again at
        // the end.
        var item = new ImageItemViewModel("", default, 120, 80, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Shape,
            X = 30,
            Y = 40
        };
        vm.Board.Add(item, false, true);
        try
        {
            // Warm the editor cache once from a normal static frame. The first selected-pan
            // frame must retain that exact content while showing a fresh handle snapshot.
            Call("BuildPanRenderCache", [vm, view]);
            if (!Reusable()) throw new InvalidOperationException("Fresh pan scene was not reusable.");

            // A selection change alters chrome and therefore has to invalidate the scene.
            vm.Board.ReplaceSelectionWithSingleItem(item);
            if (Reusable()) throw new InvalidOperationException("Selection did not invalidate the previous pan scene.");

            // Baseline count: capturing a snapshot while a pan is cold must not build anything, so
            // the count must stay equal to this value.
            int built = BuildCount();
            Call("CapturePanRenderSnapshot", [vm]);
            panning.SetValue(canvas, true);
            if (Reusable()) throw new InvalidOperationException("A cold selected pan admitted a stale scene.");
            if (BuildCount() != built)
                throw new InvalidOperationException("Capturing a cold pan rebuilt the scene inside the input path.");

            // The first frame must build exactly one scene, so the count becomes built + 1 and
            // stays there through the next two frames.
            RenderFrame();
            if (!Reusable() || BuildCount() != built + 1)
                throw new InvalidOperationException("The first cold selected-pan frame did not retain exactly one fresh scene.");

            RenderFrame();
            // Dirty content between frames must neither break reuse nor raise the count above
            // built + 1.
            Call("MarkPanRenderContentDirty");
            RenderFrame();
            if (!Reusable())
                throw new InvalidOperationException("A background content update broke the retained pan snapshot.");
            if (BuildCount() != built + 1)
                throw new InvalidOperationException("Selected pan rebuilt the retained scene between gesture frames.");

            // Releasing an unchanged gesture quiesces live rendering but keeps the exact
            // final cached frame alive until another snapshot or selection invalidates it.
            panning.SetValue(canvas, false);
            // Completing the first released pan leaves the cache unusable; a fresh capture, render
            // and release then has to keep it reusable.
            Call("CompletePanRenderSnapshot");
            if (Reusable()) throw new InvalidOperationException("Released pan reused stale board contents.");
            Call("CapturePanRenderSnapshot", [vm]);
            panning.SetValue(canvas, true);
            RenderFrame();
            // Builds recorded after the repeat gesture's frame; a rapid third pan must render
            // without adding to this count.
            int reusableBuilds = BuildCount();
            panning.SetValue(canvas, false);
            Call("CompletePanRenderSnapshot");
            if (!Reusable()) throw new InvalidOperationException("Releasing an unchanged pan discarded its valid scene.");
            Call("CapturePanRenderSnapshot", [vm]);
            panning.SetValue(canvas, true);
            RenderFrame();
            if (!Reusable() || BuildCount() != reusableBuilds)
                throw new InvalidOperationException("A rapid repeat pan rebuilt an unchanged retained scene.");
            // Panning must leave the single selection and the shape's (30, 40) position unchanged.
            if (!item.IsSelected || vm.Board.SelectedItems.Count != 1 || item.X != 30 || item.Y != 40)
                throw new InvalidOperationException("Retained panning changed the selection or selected object geometry.");
        }
        finally
        {
            // Resets panning, clears the cache and removes the shape even on failure, so later
            // checks in Run start from a clean board.
            panning.SetValue(canvas, false);
            Call("ClearPanRenderCache");
            vm.Board.Remove(item, false);
        }

        // Invokes a private instance method on the canvas; an exception inside it surfaces wrapped
        // in TargetInvocationException.
        object? Call(string name, params object[] args)
            => t.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(canvas, args);
        bool Reusable()
            => (bool)Call("CanReusePanRenderCache", [vm, view, true])!;
        int BuildCount()
            => (int)buildCount.GetValue(canvas)!;
        void RenderFrame()
        {
            // Renders into a throwaway DrawingVisual; a render failure is reported through
            // LastRenderPerformance rather than thrown, so it is checked explicitly.
            using var dc = new DrawingVisual().RenderOpen();
            Call("RenderBoardScene", dc);
            if (canvas.LastRenderPerformance.RenderError is { } error)
                throw new InvalidOperationException("Selected pan frame failed: " + error);
        }
    }

    /// <summary>
    /// Returns the named private DispatcherTimer, or throws if the field is absent, null or of
    /// another type.
    /// </summary>
    private static DispatcherTimer Timer(object host, string name)
        => host.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(host)
            as DispatcherTimer ?? throw new InvalidOperationException("Missing lifecycle timer " + name + ".");
}
