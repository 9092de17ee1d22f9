using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using InRef.Controls;
using InRef.ViewModels;

namespace InRef.Services;

public static partial class Model3DSmokeHarness
{
    private const int OverlayProbeWidth = 640;
    private const int OverlayProbeHeight = 480;

    /// <summary>
    /// Lays the live overlay host over a real board canvas in an off-screen window, zooms the board in
    /// and out a few notches about its centre, and checks after each step that the overlay frame sits
    /// exactly on the inspected card while the host and canvas keep their size and the inspected item.
    /// The wireframe close and reopen handoffs follow while the overlay is live; they end with the
    /// inspection closed. The window is closed before returning, so the host unhooks.
    /// </summary>
    private static ModelOverlayInteractionProbe ProbeModelOverlayInteraction(
        MainViewModel main, ImageItemViewModel item, BoardModelOverlayHost overlayHost)
    {
        var canvas = new BoardCanvas { ViewModel = main };
        var root = new Grid { Width = OverlayProbeWidth, Height = OverlayProbeHeight };
        root.Children.Add(canvas);
        root.Children.Add(overlayHost);
        overlayHost.ViewModel = main;
        overlayHost.BoardCanvas = canvas;
        var window = new Window
        {
            Width = OverlayProbeWidth,
            Height = OverlayProbeHeight,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Left = -20000,
            Top = -20000,
            Content = root
        };
        int viewportSyncs = 0;
        int sceneSizeChanges = 0;
        EventHandler onViewportChanged = (_, _) => viewportSyncs++;
        SizeChangedEventHandler onSceneSizeChanged = (_, _) => sceneSizeChanges++;
        try
        {
            window.Show();
            PumpDispatcher(5);
            Size stableScene = overlayHost.RenderSize;
            Size stableViewport = canvas.RenderSize;
            Border frame = FindVisualDescendants<Border>(overlayHost).FirstOrDefault() ??
                throw new InvalidDataException("The live 3D overlay host has no frame to place over the card.");
            canvas.ViewportTransformChanged += onViewportChanged;
            overlayHost.SizeChanged += onSceneSizeChanged;

            int samples = 0, zoomMotionSamples = 0, geometrySyncs = 0;
            double maximumError = 0;
            double previousScale = canvas.RasterToolWorldToScreenScale;
            Size? previousFrameSize = null;
            var center = new Point(OverlayProbeWidth / 2.0, OverlayProbeHeight / 2.0);
            foreach (double delta in new[] { 120.0, 120.0, 120.0, -120.0, -120.0, -120.0 })
            {
                canvas.ZoomAtScreenPoint(delta, center);
                PumpDispatcher(3);
                double scale = canvas.RasterToolWorldToScreenScale;
                if (Math.Abs(scale - previousScale) > previousScale * 1e-9) zoomMotionSamples++;
                previousScale = scale;
                if (!canvas.TryGetModelOverlayPlacement(item, out Rect placement, out _) ||
                    frame.Visibility != Visibility.Visible)
                    continue;
                samples++;
                Point origin = canvas.TranslatePoint(new Point(), overlayHost);
                maximumError = new[]
                {
                    Math.Abs(Canvas.GetLeft(frame) - (origin.X + placement.X)),
                    Math.Abs(Canvas.GetTop(frame) - (origin.Y + placement.Y)),
                    Math.Abs(frame.Width - placement.Width),
                    Math.Abs(frame.Height - placement.Height),
                    maximumError
                }.Max();
                var frameSize = new Size(frame.Width, frame.Height);
                if (previousFrameSize is { } previous && previous != frameSize) geometrySyncs++;
                previousFrameSize = frameSize;
            }

            bool movementPassed = samples > 0 && zoomMotionSamples > 0 && geometrySyncs > 0 && maximumError <= 0.5;
            bool modelStable = ReferenceEquals(main.ActiveModelItem, item) && item.IsSelected;
            if (!movementPassed || !modelStable || sceneSizeChanges != 0)
                throw new InvalidDataException(
                    $"The live 3D overlay did not follow the card while the board zoomed (samples={samples}, " +
                    $"zoomSteps={zoomMotionSamples}, resizes={geometrySyncs}, maxEdgeError={maximumError:F3}, " +
                    $"sceneSizeChanges={sceneSizeChanges}, sameModel={modelStable}).");
            // The wireframe handoffs need the live overlay, so they run in this window: live
            // Wireframe, its still published on close, and the reopen from that still, which
            // closes again.
            ValidateLiveWireframeHandoff(main, item);
            ValidateClosedModelHandoff(main, item);
            ValidateReopenedWireframeHandoff(main, item, overlayHost);
            return new ModelOverlayInteractionProbe(
                samples, viewportSyncs, maximumError, stableScene, stableViewport, sceneSizeChanges,
                zoomMotionSamples, geometrySyncs, movementPassed, modelStable);
        }
        finally
        {
            canvas.ViewportTransformChanged -= onViewportChanged;
            overlayHost.SizeChanged -= onSceneSizeChanged;
            window.Close();
            window.Content = null;
            root.Children.Clear();
            overlayHost.ViewModel = null;
            overlayHost.BoardCanvas = null;
            canvas.ViewModel = null;
        }
    }
}
