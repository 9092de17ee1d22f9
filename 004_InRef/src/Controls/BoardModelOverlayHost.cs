/*
 * Shows a live, interactive view of the model card that the view model names as active, laid as a
 * frame over that card's screen placement. Rehook wires the host to the view model's property and
 * inspection events and to the canvas's viewport changes. Sync follows the active item: it starts
 * an async load, then keeps the frame on the card through a 33 ms timer. RenderContent rebuilds
 * the content from the shared yaw, pitch and zoom that drags, the wheel, reset and auto-orbit all
 * change. Deselection or a close request goes through BeginClose, which commits that view back to
 * the item before the inspection is stopped.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// The live view of the board's inspected 3D model (<see cref="MainViewModel.ActiveModelItem"/>): a WPF
/// Viewport3D (lit or clay) or the preview renderer's wire drawing, laid over the model card and
/// reflected and rotated with it. Dragging turns the model, the wheel zooms; deselecting the card or a
/// close request commits the view and closes the inspection. While nothing is inspected it stays Hidden
/// and both of its timers stay stopped.
/// </summary>
public sealed class BoardModelOverlayHost : FrameworkElement
{
    /// <summary>
    /// Changing either property rewires event subscriptions through Rehook.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(MainViewModel), typeof(BoardModelOverlayHost),
            new PropertyMetadata(null, (d, _) => ((BoardModelOverlayHost)d).Rehook()));

    public static readonly DependencyProperty BoardCanvasProperty =
        DependencyProperty.Register(nameof(BoardCanvas), typeof(BoardCanvas), typeof(BoardModelOverlayHost),
            new PropertyMetadata(null, (d, _) => ((BoardModelOverlayHost)d).Rehook()));

    /// <summary>
    /// At one step per 33 ms tick this is roughly 18 degrees a second, although background priority
    /// can stretch the ticks.
    /// </summary>
    private const double AutoOrbitDegreesPerTick = 0.6;

    /// <summary>
    /// The visual tree is this canvas, then the clipping frame Border, then the content grid, whose
    /// render transform is the reflection that mirrors the model as the card is flipped.
    /// </summary>
    private readonly Canvas _surface = new();
    private readonly Border _frame = new() { Background = Brushes.Transparent, ClipToBounds = true };
    private readonly Grid _contentHost = new();
    private readonly ScaleTransform _contentReflection = new();
    /// <summary>
    /// Re-places the frame every tick so it tracks card moves the canvas does not report as
    /// viewport changes, and drives auto-orbit.
    /// </summary>
    private readonly DispatcherTimer _syncTimer;
    /// <summary>
    /// A one-shot timer that re-renders the content once the viewport has stopped changing for 120
    /// ms.
    /// </summary>
    private readonly DispatcherTimer _viewportMotionSettleTimer;
    private MainViewModel? _hookedViewModel;
    private BoardCanvas? _hookedCanvas;
    private ImageItemViewModel? _item;
    /// <summary>
    /// The loaded, normalized model. It stays null until LoadAsync finishes, and RenderContent does
    /// nothing without it.
    /// </summary>
    private Model3DGroup? _model;
    /// <summary>
    /// The lit or clay model built from _model. It is reused across camera changes and cleared when
    /// the mode, material or item changes.
    /// </summary>
    private Model3D? _shaded;
    /// <summary>
    /// Incremented for each load, so a load that finishes after a newer one started is discarded.
    /// </summary>
    private int _loadGeneration;
    private double _yaw;
    private double _pitch;
    private double _zoom = 1;
    /// <summary>
    /// Null unless a left-button drag is in progress. Each move replaces it, so rotation deltas are
    /// incremental.
    /// </summary>
    private Point? _dragStart;
    /// <summary>
    /// Blocks a second BeginClose while one is awaiting its preview refresh.
    /// </summary>
    private bool _closePending;
    private int _closeSlots;

    public BoardModelOverlayHost()
    {
        // The host stays hidden until Sync finds both an active item and a canvas.
        Visibility = Visibility.Hidden;
        _contentHost.RenderTransform = _contentReflection;
        // Centring the reflection origin makes a flip mirror the content in place rather than
        // about its corner.
        _contentHost.RenderTransformOrigin = new Point(0.5, 0.5);
        _frame.Child = _contentHost;
        _surface.Children.Add(_frame);
        // The surface is the only visual and logical child, matching the child-count and
        // GetVisualChild overrides below.
        AddVisualChild(_surface);
        AddLogicalChild(_surface);
        _frame.MouseLeftButtonDown += OnFrameMouseLeftButtonDown;
        _frame.MouseMove += OnFrameMouseMove;
        // Releasing the button ends the drag, and auto-orbit may resume.
        _frame.MouseLeftButtonUp += (_, _) => { _dragStart = null; _frame.ReleaseMouseCapture(); };
        _frame.MouseWheel += OnFrameMouseWheel;
        _syncTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(33) };
        _syncTimer.Tick += (_, _) => OnSyncTick();
        _viewportMotionSettleTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(120) };
        // The timer stops itself, so each burst of viewport changes triggers only one render.
        _viewportMotionSettleTimer.Tick += (_, _) => { _viewportMotionSettleTimer.Stop(); RenderContent(); };
        // Rehook treats an unloaded host as having no view model or canvas, so unloading drops
        // every subscription and Sync hides the host.
        Loaded += (_, _) => Rehook();
        Unloaded += (_, _) => Rehook();
        IsVisibleChanged += (_, _) => Sync();
    }

    public MainViewModel? ViewModel
    {
        get => (MainViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public BoardCanvas? BoardCanvas
    {
        get => (BoardCanvas?)GetValue(BoardCanvasProperty);
        set => SetValue(BoardCanvasProperty, value);
    }

    internal bool ModelClosePendingForDiagnostics => _closePending;
    internal int ModelCloseSlotCountForDiagnostics => _closeSlots;

    /// <summary>
    /// A copy of <paramref name="source"/> drawn with the material's base colour texture. Meshes without
    /// texture coordinates get planar ones across their two widest axes; <paramref name="applied"/>
    /// counts those meshes. Without a readable base colour the model keeps its own materials, and meshes
    /// without one get the neutral material.
    /// </summary>
    public static Model3DGroup CreateMaterialPreviewModel(Model3DGroup source, ModelMaterialSettings settings, out int applied)
    {
        ArgumentNullException.ThrowIfNull(source);
        applied = 0;
        // Works on the clone, so the caller's model is left untouched and the result can be
        // frozen.
        var copy = source.Clone();
        // A null settings object or a missing or unreadable path leaves baseColor null.
        var baseColor = TryLoadTexture(settings?.BaseColorPath);
        foreach (var geometry in EnumerateGeometry(copy))
        {
            // With no texture, or for non-mesh or empty geometry, only meshes lacking a material
            // are changed, so existing materials survive.
            if (baseColor is null || geometry.Geometry is not MeshGeometry3D mesh || mesh.Positions.Count == 0)
            {
                // A mesh with no material of its own (STL, OBJ without MTL, built-in shapes) is not
                // drawn, so it gets the neutral material the preview service uses.
                geometry.Material ??= new DiffuseMaterial(new SolidColorBrush(Model3DPreviewService.NeutralColor));
                continue;
            }
            // Coordinates are regenerated whenever their count differs from the position count,
            // including when there are none.
            if (mesh.TextureCoordinates.Count != mesh.Positions.Count)
            {
                mesh.TextureCoordinates = CreatePlanarCoordinates(mesh.Positions);
                applied++;
            }
            var material = new DiffuseMaterial(baseColor);
            geometry.Material = material;
            // Setting the back material as well keeps inside faces visible and textured.
            geometry.BackMaterial = material;
        }
        copy.Freeze();
        return copy;
    }

    private static ImageBrush? TryLoadTexture(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole file during EndInit, so read errors surface inside this try
            // and the file is not held afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // The URI needs an absolute path, so relative paths are resolved first.
            bitmap.UriSource = new Uri(Path.GetFullPath(path));
            bitmap.EndInit();
            bitmap.Freeze();
            var brush = new ImageBrush(bitmap) { ViewportUnits = BrushMappingMode.Absolute, TileMode = TileMode.Tile };
            brush.Freeze();
            return brush;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
        {
            AppLog.Warn("ModelPreview", "The base colour texture could not be read.", exception);
            return null;
        }
    }

    /// <summary>Projects the positions onto the plane of the mesh's two widest bounding-box axes, scaled to 0..1.</summary>
    private static PointCollection CreatePlanarCoordinates(Point3DCollection positions)
    {
        Rect3D bounds = Rect3D.Empty;
        foreach (var p in positions) bounds.Union(p);
        var sizes = new[] { bounds.SizeX, bounds.SizeY, bounds.SizeZ };
        // Drops the thinnest axis, with ties dropping the lower index. For sizes (4, 1, 2), Y is
        // dropped, so u maps X and v maps Z.
        int drop = sizes[0] <= sizes[1] && sizes[0] <= sizes[2] ? 0 : sizes[1] <= sizes[2] ? 1 : 2;
        int u = drop == 0 ? 1 : 0, v = drop == 2 ? 1 : 2;
        var origin = new[] { bounds.X, bounds.Y, bounds.Z };
        var coordinates = new PointCollection(positions.Count);
        foreach (var p in positions)
        {
            var c = new[] { p.X, p.Y, p.Z };
            // A zero-size axis yields 0. Continuing the example with origin X 1, Z 0: a point at X
            // 3, Z 0.5 maps to u = 2/4 = 0.5 and v = 1 - 0.5/2 = 0.75, because v is inverted.
            coordinates.Add(new Point(
                sizes[u] > 0 ? (c[u] - origin[u]) / sizes[u] : 0,
                sizes[v] > 0 ? 1 - (c[v] - origin[v]) / sizes[v] : 0));
        }
        return coordinates;
    }

    private static IEnumerable<GeometryModel3D> EnumerateGeometry(Model3D model)
    {
        // Walks groups depth-first; lights and other non-geometry models yield nothing.
        if (model is GeometryModel3D geometry) yield return geometry;
        else if (model is Model3DGroup group)
            foreach (var child in group.Children)
                foreach (var inner in EnumerateGeometry(child))
                    yield return inner;
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _surface;

    protected override System.Collections.IEnumerator LogicalChildren => new[] { _surface }.GetEnumerator();

    /// <summary>
    /// Reports zero desired size, so the host takes no layout space of its own; the frame is
    /// positioned absolutely on the surface.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        _surface.Measure(availableSize);
        return new Size();
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _surface.Arrange(new Rect(finalSize));
        return finalSize;
    }

    private void Rehook()
    {
        // Both references count as null while the host is unloaded, so the code below detaches
        // every old subscription before attaching the new ones.
        var viewModel = IsLoaded ? ViewModel : null;
        var canvas = IsLoaded ? BoardCanvas : null;
        if (!ReferenceEquals(_hookedViewModel, viewModel))
        {
            if (_hookedViewModel != null)
            {
                _hookedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _hookedViewModel.ModelInspectionCloseRequested -= OnCloseRequested;
                _hookedViewModel.ModelInspectionResetRequested -= OnResetRequested;
            }
            _hookedViewModel = viewModel;
            if (viewModel != null)
            {
                viewModel.PropertyChanged += OnViewModelPropertyChanged;
                viewModel.ModelInspectionCloseRequested += OnCloseRequested;
                viewModel.ModelInspectionResetRequested += OnResetRequested;
            }
        }
        if (!ReferenceEquals(_hookedCanvas, canvas))
        {
            if (_hookedCanvas != null) _hookedCanvas.ViewportTransformChanged -= OnViewportTransformChanged;
            _hookedCanvas = canvas;
            if (canvas != null) canvas.ViewportTransformChanged += OnViewportTransformChanged;
        }
        // Sync runs even when nothing changed, so a reload re-evaluates visibility and the timers.
        Sync();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.ActiveModelItem):
                Sync();
                break;
            case nameof(MainViewModel.ActiveModelRenderMode):
            case nameof(MainViewModel.ActiveModelMaterialRevision):
                // Mode and material changes invalidate the cached shaded model, so it is rebuilt.
                // View-setting and orbit changes below only re-render.
                _shaded = null;
                RenderContent();
                break;
            case nameof(MainViewModel.ActiveModelViewSettingsRevision):
            case nameof(MainViewModel.ModelAutoOrbitEnabled):
                RenderContent();
                break;
        }
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!ReferenceEquals(sender, _item)) return;
        if (e.PropertyName == nameof(ImageItemViewModel.IsSelected))
        {
            // Losing selection starts the close. Any other property change on the item re-places
            // the frame, since it may have moved, resized, rotated or flipped.
            if (!_item!.IsSelected) BeginClose(_item);
        }
        else PlaceOnCard();
    }

    private void OnViewportTransformChanged(object? sender, EventArgs e)
    {
        if (_item is null) return;
        // The frame follows the viewport immediately, while the content render waits for the
        // settle timer. Pan events every 16 ms keep restarting the timer, so the render happens
        // 120 ms after the last of them.
        PlaceOnCard();
        _viewportMotionSettleTimer.Stop();
        _viewportMotionSettleTimer.Start();
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        // With no item loaded here there is nothing to commit, so the inspection is stopped
        // directly.
        if (_item != null) BeginClose(_item);
        else _hookedViewModel?.StopActiveModelInspection();
    }

    private void OnResetRequested(object? sender, EventArgs e)
    {
        if (_item is null) return;
        (_yaw, _pitch, _zoom) = (28, -18, 1);
        RenderContent();
    }

    /// <summary>Follows the view model's active model: loads it when it changes, hides and quiesces when there is none.</summary>
    private void Sync()
    {
        // Unloaded hosts treat the active item as null, which releases the current item.
        var item = IsLoaded ? _hookedViewModel?.ActiveModelItem : null;
        if (!ReferenceEquals(item, _item))
        {
            if (_item != null) _item.PropertyChanged -= OnItemPropertyChanged;
            _item = item;
            _model = null;
            _shaded = null;
            // Old content is removed at once, so a new item never shows the previous model while
            // loading.
            _contentHost.Children.Clear();
            if (item != null)
            {
                item.PropertyChanged += OnItemPropertyChanged;
                (_yaw, _pitch, _zoom) = (item.ModelYawDegrees, item.ModelPitchDegrees, item.ModelZoom);
                _ = LoadAsync(item, ++_loadGeneration);
            }
        }
        if (_item != null && _hookedCanvas != null) Visibility = Visibility.Visible;
        // IsVisible is read only after the host is made Visible, so it reflects the ancestors; when
        // one of them shows again, IsVisibleChanged brings the host back here.
        if (_item is null || _hookedCanvas is null || !IsVisible)
        {
            _syncTimer.Stop();
            _viewportMotionSettleTimer.Stop();
            // Only a missing item or canvas hides the host. If an ancestor is hidden instead, the
            // host stays Visible so IsVisibleChanged can bring it back.
            if (_item is null || _hookedCanvas is null) Visibility = Visibility.Hidden;
            return;
        }
        PlaceOnCard();
        if (!_syncTimer.IsEnabled) _syncTimer.Start();
    }

    private async Task LoadAsync(ImageItemViewModel item, int generation)
    {
        var viewModel = _hookedViewModel;
        // A materialized packed model takes precedence over the item's preferred source.
        var source = !string.IsNullOrWhiteSpace(item.PackedModelMaterializedPath)
            ? item.PackedModelMaterializedPath
            : item.GetPreferredModelSource();
        // A missing file leaves the host showing the frame with no content.
        if (viewModel is null || !File.Exists(source)) return;
        try
        {
            // Resuming on the dispatcher thread is required because RenderContent builds UI
            // elements.
            var model = await viewModel.Model3DPreviews.LoadNormalizedModelAsync(source, CancellationToken.None).ConfigureAwait(true);
            // The result is dropped if a newer load started or the active item changed while
            // awaiting.
            if (generation != _loadGeneration || !ReferenceEquals(_item, item)) return;
            _model = model;
            RenderContent();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
        {
            AppLog.Warn("ModelPreview", "The inspected model could not be loaded.", exception);
        }
    }

    private void OnSyncTick()
    {
        if (_item is null) { _syncTimer.Stop(); return; }
        PlaceOnCard();
        // Auto-orbit pauses during a drag and until the model has loaded.
        if (_hookedViewModel?.ModelAutoOrbitEnabled == true && _dragStart is null && _model != null)
        {
            // For example, a yaw of 359.8 becomes 360.4 % 360 = 0.4. A negative yaw from dragging
            // stays negative, since % keeps the sign.
            _yaw = (_yaw + AutoOrbitDegreesPerTick) % 360;
            RenderContent();
        }
    }

    /// <summary>Builds the live content for the current view: a Viewport3D for Lit and Clay, the preview renderer's drawing for the wire modes.</summary>
    private void RenderContent()
    {
        var viewModel = _hookedViewModel;
        var item = _item;
        var model = _model;
        if (viewModel is null || item is null || model is null) return;
        var service = viewModel.Model3DPreviews;
        var mode = viewModel.ActiveModelRenderMode;
        UIElement content;
        if (mode is Model3DRenderMode.Wireframe or Model3DRenderMode.SolidWire)
        {
            // Before layout, the frame width is NaN, so the item's pixel size is used. Either way,
            // the size is clamped to 16..2048, so a 3000-pixel frame renders at 2048 and is
            // stretched.
            int width = (int)Math.Clamp(Math.Round(_frame.Width is > 0 ? _frame.Width : item.PixelWidth), 16, 2048);
            int height = (int)Math.Clamp(Math.Round(_frame.Height is > 0 ? _frame.Height : item.PixelHeight), 16, 2048);
            var bitmap = service.CreatePreviewBitmap(model, _yaw, _pitch, _zoom, width, height, item.ModelMaterial,
                item.ModelThreePointLightingEnabled, item.ModelKeepInFrameEnabled, item.ModelOrbitLightAngleDegrees, mode, null);
            content = new Image { Source = bitmap, Stretch = Stretch.Fill, IsHitTestVisible = false };
        }
        else
        {
            // The shaded model is built once per mode and material, so yaw, pitch and zoom changes
            // only rebuild the viewport.
            _shaded ??= mode == Model3DRenderMode.Clay
                ? service.CreateClayModel(model)
                : CreateMaterialPreviewModel(model, item.ModelMaterial, out _);
            var viewport = service.CreateViewport(_shaded, _yaw, _pitch,
                Model3DFraming.CameraDistance(_zoom) / Model3DFraming.CameraDistance(1), false, 0,
                item.ModelThreePointLightingEnabled, item.ModelOrbitLightAngleDegrees);
            // The content does not take hit tests, so mouse input reaches the frame's transparent
            // Border and its drag and wheel handlers.
            viewport.IsHitTestVisible = false;
            content = viewport;
        }
        _contentHost.Children.Clear();
        _contentHost.Children.Add(content);
        _contentHost.Opacity = item.Opacity;
        // Readiness flags are set once, after the dispatcher reaches Loaded priority. The canvas
        // is then invalidated to redraw with them, unless another item became active meanwhile.
        if (!item.IsModelLiveFrameReady)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (!ReferenceEquals(_item, item)) return;
                item.IsModelLiveFrameReady = true;
                item.IsModelLiveSelectionOutlineReady = true;
                _hookedCanvas?.InvalidateVisual();
            });
        }
    }

    private void PlaceOnCard()
    {
        var item = _item;
        var canvas = _hookedCanvas;
        // When the canvas gives no placement, only the frame collapses. The host and its timers
        // keep running and retry on the next tick.
        if (item is null || canvas is null || !canvas.TryGetModelOverlayPlacement(item, out var placement, out var rotation))
        {
            _frame.Visibility = Visibility.Collapsed;
            return;
        }
        // The placement is relative to the canvas, so the canvas origin is translated into this
        // host's coordinates first.
        var origin = canvas.TranslatePoint(new Point(), this);
        PositionFrame(new Rect(origin.X + placement.X, origin.Y + placement.Y, placement.Width, placement.Height), rotation, item);
    }

    /// <summary>Lays the frame over the card: sized to it, rotated about its centre, content reflected as the card is.</summary>
    private void PositionFrame(Rect bounds, double rotation, ImageItemViewModel item)
    {
        _frame.Visibility = Visibility.Visible;
        _frame.Width = bounds.Width;
        _frame.Height = bounds.Height;
        Canvas.SetLeft(_frame, bounds.X);
        Canvas.SetTop(_frame, bounds.Y);
        _frame.RenderTransformOrigin = new Point(0.5, 0.5);
        _frame.RenderTransform = rotation == 0 ? Transform.Identity : new RotateTransform(rotation);
        _contentReflection.ScaleX = item.FlipHorizontal ? -1 : 1;
        _contentReflection.ScaleY = item.FlipVertical ? -1 : 1;
    }

    private void OnFrameMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_item is null) return;
        _dragStart = e.GetPosition(_frame);
        // Capturing the mouse keeps the drag alive when the pointer leaves the frame.
        _frame.CaptureMouse();
        e.Handled = true;
    }

    private void OnFrameMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(_frame);
        var delta = position - start;
        _dragStart = position;
        // Half a degree per pixel: a 20-pixel drag to the right adds 10 degrees of yaw. Pitch is
        // held within 89 degrees of level.
        _yaw = (_yaw + delta.X * 0.5) % 360;
        _pitch = Math.Clamp(_pitch + delta.Y * 0.5, -89, 89);
        RenderContent();
    }

    private void OnFrameMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_item is null) return;
        // Each notch multiplies or divides the zoom by 1.1 (1 → 1.1 → 1.21), within 0.2..3,
        // whatever the size of the wheel delta.
        _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), 0.2, 3);
        RenderContent();
        e.Handled = true;
    }

    /// <summary>
    /// Commits the current view to the card, refreshes its cached preview, then ends the inspection
    /// (unless another model became active meanwhile). Each close in flight holds one slot.
    /// </summary>
    private async void BeginClose(ImageItemViewModel item)
    {
        var viewModel = _hookedViewModel;
        // The flag is set before the first await, so a deselect and a close request arriving
        // together commit only once.
        if (viewModel is null || _closePending) return;
        _closePending = true;
        _closeSlots++;
        try
        {
            viewModel.CommitModelInspection(item, _yaw, _pitch, _zoom, item.ModelOrbitLightAngleDegrees, item.ModelPreviewPath);
            await viewModel.RefreshModelPreviewAsync(item).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException)
        {
            AppLog.Warn("ModelPreview", "The inspected model's preview could not be refreshed on close.", exception);
        }
        finally
        {
            // Inspection is stopped only if this item is still active, and the flags are released
            // even when the refresh failed.
            if (ReferenceEquals(viewModel.ActiveModelItem, item)) viewModel.StopActiveModelInspection();
            _closeSlots--;
            _closePending = false;
        }
    }
}
