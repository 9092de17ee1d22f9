/*
 * Shows a material from the local asset library on a rotating 3D preview inside a WPF Grid, with
 * drag-to-orbit, wheel zoom and a toolbar of drop-downs for preview shape, environment preset and
 * lighting. The scene is built lazily: EnsureScene waits until the control is loaded, visible, not
 * in a minimized window and not suspended. It then prepares the material asynchronously once and
 * builds the scene from that result. ReleaseScene tears the scene down again on unload, hide or
 * minimize. Every setting change goes through SetShowcaseSettings, which updates the controls and
 * the scene, stores user preferences and starts a delayed save.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.UI;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;

namespace InRef.Controls;

/// <summary>
/// The Grid's children are the clipped orbit surface, an overlay message TextBlock, the top-right
/// toolbar and the bottom-right orbit toggle. Dispose detaches the lifetime, toolbar and preference
/// handlers and drops the cached prepared material.
/// </summary>
internal sealed class AssetLibraryMaterialPreview : Grid, IDisposable
{
    /// <summary>
    /// The idle orbit eases toward this yaw speed at rate 3 per second, so after one second it
    /// reaches 10 × (1 − e^−3) ≈ 9.5 degrees per second.
    /// </summary>
    private const double IdleDegreesPerSecond = 10;
    /// <summary>
    /// Each positive wheel delta multiplies the target view scale by 1.18, and each negative one
    /// divides by it; for example 1.0 becomes 1.18 and then 1.3924.
    /// </summary>
    private const double WheelZoomFactor = 1.18;
    /// <summary>
    /// Static, so it is shared by every preview in the process; new previews start with this value
    /// and SetAutoOrbitEnabled writes it back.
    /// </summary>
    private static bool _sessionAutoOrbitEnabled = true;

    private readonly Border _surface;
    private readonly TextBlock _error;
    /// <summary>
    /// Null when the library entry has no material; EnsureScene then shows a "not installed"
    /// message instead of building a scene.
    /// </summary>
    private readonly ModelMaterialSettings? _settings;
    /// <summary>
    /// Non-null only while a scene is attached to _surface; ReleaseScene disposes it and sets it
    /// back to null.
    /// </summary>
    private Model3DPbrScene? _scene;
    /// <summary>
    /// Result of the asynchronous preparation. ReleaseScene keeps it, so after unload, hide or a
    /// shape change the scene is rebuilt without preparing again; only Dispose clears it.
    /// </summary>
    private Model3DPbrMaterialResult? _preparedMaterial;
    /// <summary>
    /// Non-null while a preparation is running. It blocks a second concurrent start, and
    /// BeginMaterialPreparation compares against it to tell whether its own run is still the
    /// current one.
    /// </summary>
    private CancellationTokenSource? _preparationCancellation;
    private Window? _hostWindow;
    /// <summary>
    /// Last pointer position of an orbit drag, in surface coordinates; null when no drag is active.
    /// </summary>
    private WpfPoint? _drag;
    /// <summary>
    /// Rendering time of the previous frame. It is null right after subscribing, so the first frame
    /// only records a time and does not advance the orbit.
    /// </summary>
    private TimeSpan? _lastRenderingTime;
    private double _yaw;
    private double _pitch;
    /// <summary>
    /// Zoom is animated: _viewScale eases toward _targetViewScale in AdvanceOrbit, and the wheel
    /// only changes the target.
    /// </summary>
    private double _viewScale;
    private double _targetViewScale;
    /// <summary>
    /// Current idle yaw speed in degrees per second. It is reset to zero whenever the rendering
    /// loop starts or stops, so the orbit always ramps up from rest.
    /// </summary>
    private double _orbitSpeed;
    /// <summary>
    /// Count of outstanding AnimationSuspension handles. While it is above zero, EnsureScene does
    /// nothing and UpdateAnimationState keeps the rendering loop stopped.
    /// </summary>
    private int _animationSuspensions;
    /// <summary>
    /// True exactly while OnRendering is attached to CompositionTarget.Rendering.
    /// </summary>
    private bool _subscribed;
    private bool _disposed;
    private MaterialShowcaseSettings _showcaseSettings;
    private readonly Grid _lightingToolbar;
    private readonly EditorDropDownButton _lightingButton;
    private readonly Border _lightingPanel;
    private readonly CheckBox _shadowToggle;
    private readonly TextBlock _lightingStatus;
    private readonly List<LightingSlider> _lightingSliders;
    /// <summary>
    /// Delays saving preferences: every settings change restarts it, so the save runs 600 ms after
    /// the last change unless a flush comes first.
    /// </summary>
    private readonly DispatcherTimer _lightingSaveTimer;
    /// <summary>
    /// Holds the descriptor used to watch IsDropDownOpen on the lighting button, so the
    /// registration can be removed in DisposeLightingControls.
    /// </summary>
    private System.ComponentModel.DependencyPropertyDescriptor? _lightingOpenDescriptor;
    /// <summary>
    /// Set while settings are written into the controls, so that the controls' change events do not
    /// feed back into ChangeShowcaseSetting.
    /// </summary>
    private bool _syncingLighting;
    /// <summary>
    /// True after a change has been stored in memory but not yet saved; it stays true after a
    /// failed save, so the next flush tries again.
    /// </summary>
    private bool _lightingDirty;
    private bool _autoOrbitEnabled;
    /// <summary>
    /// Set while the orbit toggle's IsChecked is written from code, so OnAutoOrbitChanged ignores
    /// that change.
    /// </summary>
    private bool _syncingOrbitToggle;
    private readonly System.Windows.Controls.Primitives.ToggleButton _orbitButton;
    private readonly EditorDropDownButton _environmentButton;
    private readonly Border _environmentPanel;
    private readonly EditorListBox _environmentPicker;
    private System.ComponentModel.DependencyPropertyDescriptor? _environmentOpenDescriptor;
    /// <summary>
    /// Preview shape and tiling mirror _showcaseSettings through
    /// SyncShapeStateFromShowcaseSettings; they are not edited directly.
    /// </summary>
    private MaterialPreviewShape _previewShape = MaterialPreviewShape.Sphere;
    private bool _tilePlane;
    private readonly EditorDropDownButton _shapeButton;
    private readonly Border _shapePanel;
    private readonly UniformGrid _shapeGrid;
    private readonly CheckBox _tilePlaneToggle;
    /// <summary>
    /// Maps each shape to its toggle in the shape grid, so SyncShapeControls can check only the
    /// active one.
    /// </summary>
    private readonly Dictionary<MaterialPreviewShape, ToggleButton> _shapeButtons;
    /// <summary>
    /// Set while the shape controls are being synced, so the tile-plane toggle's events do not call
    /// SetPlaneTiling.
    /// </summary>
    private bool _syncingShapeControls;
    private System.ComponentModel.DependencyPropertyDescriptor? _shapeOpenDescriptor;
    /// <summary>
    /// The order of this array is the order of the three-column shape grid. The first entry is the
    /// fallback when a lookup finds no matching shape.
    /// </summary>
    private static readonly PreviewShapeOption[] PreviewShapes =
    [
        new(MaterialPreviewShape.RoundedCube, "Rounded cube", Icons.ModelPrimitiveCube),
        new(MaterialPreviewShape.Sphere, "Sphere", Icons.ModelPrimitiveSphere),
        new(MaterialPreviewShape.Plane, "Plane", Icons.ModelPrimitivePlane),
        new(MaterialPreviewShape.Cylinder, "Cylinder", Icons.ModelPrimitiveCylinder),
        new(MaterialPreviewShape.Cone, "Cone", Icons.ModelPrimitiveCone),
        new(MaterialPreviewShape.Capsule, "Capsule", Icons.ModelPrimitiveCapsule)
    ];

    /// <summary>
    /// Most controls are only created here and wired up in InitializeLightingControls. The Sphere
    /// framing set here is replaced by the saved shape's framing when InitializeShapeControls runs
    /// later in the constructor.
    /// </summary>
    internal AssetLibraryMaterialPreview(LocalAssetLibraryEntry entry)
    {
        // The 20-pixel margin is later widened at the top by InitializeLightingControls to make
        // room for the toolbar. The transparent background lets the surface receive mouse input
        // before any viewport is attached.
        _surface = new Border { ClipToBounds = true, Cursor = System.Windows.Input.Cursors.Hand, Background = WpfBrushes.Transparent, Margin = new Thickness(20) };
        _yaw = -32;
        _pitch = 22;
        _viewScale = Model3DPbrMaterialPipeline.MaterialShowcaseCanonicalViewScale(MaterialPreviewShape.Sphere);
        _targetViewScale = Model3DPbrMaterialPipeline.MaterialShowcaseCanonicalViewScale(MaterialPreviewShape.Sphere);
        // Uses the saved preferences if present and default settings otherwise, and normalizes
        // either one.
        _showcaseSettings = (UserPreferencesService.Current.MaterialShowcase ?? new MaterialShowcaseSettings()).Normalize();
        _lightingToolbar = new Grid { Height = 32, MaxWidth = 104, Margin = new Thickness(12, 8, 12, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top };
        _lightingButton = new EditorDropDownButton { Height = 32, Width = 32, Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(0), Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, ShowDropDownTail = true, DropDownStaysOpen = true, DropDownMaxHeight = 460, ToolTip = "Adjust material preview lighting" };
        _lightingPanel = new Border { Padding = new Thickness(12), Width = 264 };
        _shadowToggle = new CheckBox { Content = "Floor shadow", FontSize = 11, Margin = new Thickness(0, 8, 0, 5) };
        _lightingStatus = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        _lightingSliders = [];
        // The tick is queued at Background dispatcher priority, below input and rendering work.
        _lightingSaveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(600) };
        _autoOrbitEnabled = _sessionAutoOrbitEnabled;
        _orbitButton = new System.Windows.Controls.Primitives.ToggleButton { Width = 32, Height = 32, Padding = new Thickness(0), Margin = new Thickness(0, 0, 12, 12), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Focusable = true };
        _environmentButton = new EditorDropDownButton { Width = 32, Height = 32, Padding = new Thickness(0), Margin = new Thickness(4, 0, 0, 0), Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, ShowDropDownTail = true, DropDownStaysOpen = true, DropDownMaxHeight = 360 };
        _environmentPanel = new Border { Width = 264, Padding = new Thickness(8) };
        _environmentPicker = new EditorListBox { FontSize = 11, BorderThickness = new Thickness(0), Background = WpfBrushes.Transparent, SelectedValuePath = "Id" };
        _shapeButton = new EditorDropDownButton { Width = 32, Height = 32, Padding = new Thickness(0), Margin = new Thickness(0), Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, ShowDropDownTail = true, DropDownStaysOpen = true };
        _shapePanel = new Border { Width = 220, Padding = new Thickness(8) };
        _shapeGrid = new UniformGrid { Columns = 3 };
        _tilePlaneToggle = new CheckBox { Content = "Tile plane (4 × 4)", FontSize = 11, Margin = new Thickness(2, 8, 2, 2) };
        _shapeButtons = [];
        AutomationProperties.SetAutomationId(this, "AssetLibrary.Material.Preview");
        Background = CreateShowcaseBackdrop();
        // The preview works on the result of Clone and turns on ForceOpaque and parallax occlusion
        // on it. A missing material leaves _settings null.
        _settings = entry.Material?.Settings.Clone();
        if (_settings is not null)
        {
            _settings.ForceOpaque = true;
            _settings.ParallaxOcclusionEnabled = true;
        }

        AutomationProperties.SetAutomationId(_surface, "AssetLibrary.Material.Viewport");
        // Gives the surface its automation name from the current shape; it is called again
        // whenever the shape or tiling changes.
        UpdateShapeAccessibility();
        _surface.MouseLeftButtonDown += OnMouseDown;
        _surface.MouseLeftButtonUp += OnMouseUp;
        _surface.MouseMove += OnMouseMove;
        _surface.MouseWheel += OnMouseWheel;
        _surface.LostMouseCapture += OnLostMouseCapture;
        // Resizing the surface refits the camera to the new ActualWidth and ActualHeight.
        _surface.SizeChanged += OnSurfaceSizeChanged;
        Children.Add(_surface);

        // The same TextBlock shows both errors and the "Preparing" message; CreatePreparedScene
        // collapses it once a scene is attached.
        _error = AssetLibraryDetailContent.Message(string.Empty);
        _error.Margin = new Thickness(20);
        _error.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        _error.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        _error.TextAlignment = TextAlignment.Center;
        _error.TextWrapping = TextWrapping.Wrap;
        // Not hit-testable, so a message shown over the surface does not block drags or wheel
        // input.
        _error.IsHitTestVisible = false;
        _error.Visibility = Visibility.Collapsed;
        Children.Add(_error);
        // Builds the toolbar, drop-down panels and shape framing. It has to run before Loaded, so
        // the first scene already uses the saved shape and lighting.
        InitializeLightingControls();

        // Load, unload and visibility changes drive when the scene exists.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnVisibilityChanged;
    }

    /// <summary>
    /// Read-only views of pose, drag and animation state.
    /// </summary>
    internal Model3DPbrScene? PreviewScene => _scene;
    internal FrameworkElement OrbitSurface => _surface;
    internal bool IsOrbitRunning => _subscribed;
    internal bool IsDragging => _drag is not null;
    internal double CurrentYaw => _yaw;
    internal double CurrentPitch => _pitch;
    internal double CurrentViewScale => _viewScale;
    // Incremented each time a new scene is created and attached to the viewport.
    internal int SceneGeneration { get; private set; }

    /// <summary>
    /// Non-finite input and calls after Dispose are ignored. Yaw is stored unbounded and pitch is
    /// clamped to 8..58. For the plane, a pitch change also refits the scene, while a yaw-only
    /// change does not.
    /// </summary>
    internal void SetOrbitPose(double yaw, double pitch)
    {
        if (_disposed || !double.IsFinite(yaw) || !double.IsFinite(pitch)) return;
        var previousPitch = _pitch;
        // For example, a requested pitch of 70 becomes 58 and a pitch of 3 becomes 8.
        var clamped = Math.Clamp(pitch, 8, 58);
        if (_yaw != yaw || _pitch != clamped)
        {
            _yaw = yaw;
            _pitch = clamped;
            _scene?.SetMaterialShowcaseRotation(_yaw, _pitch);
            if (_previewShape == MaterialPreviewShape.Plane &&
                Math.Abs(_pitch - previousPitch) > 0.00001)
            {
                FitScene();
            }
        }
    }

    /// <summary>
    /// Returns false when there is no scene or pointer capture fails. Setting _drag before
    /// UpdateAnimationState pauses the idle orbit, although a zoom that is still easing keeps the
    /// loop running.
    /// </summary>
    internal bool BeginOrbitDrag(WpfPoint position, bool capturePointer = false)
    {
        if (_disposed || _scene is null) return false;
        if (capturePointer)
        {
            // Acquisition is only legitimate while the pointer is physically
            // over the orbit surface.
            if (!_surface.CaptureMouse() || !_surface.IsMouseCaptured) return false;
        }
        _drag = position;
        UpdateAnimationState();
        return true;
    }

    internal void MoveOrbitDrag(WpfPoint position)
    {
        if (_disposed || _drag is not { } previous) return;
        // Each pixel of movement turns 0.32 degrees. For example, dragging 100 px right and 20 px
        // down adds 32 degrees of yaw and 6.4 degrees of pitch, and the pitch is then clamped by
        // SetOrbitPose.
        SetOrbitPose(_yaw + (position.X - previous.X) * 0.32, _pitch + (position.Y - previous.Y) * 0.32);
        _drag = position;
    }

    /// <summary>
    /// _drag is cleared before capture is released. The LostMouseCapture event raised by the
    /// release calls back into this method and returns at once.
    /// </summary>
    internal void EndOrbitDrag()
    {
        if (_drag is null) return;
        _drag = null;
        if (_surface.IsMouseCaptured) _surface.ReleaseMouseCapture();
        UpdateAnimationState();
    }

    /// <summary>
    /// Each call increments the counter, ends any orbit drag and stops the loop, while the scene
    /// itself stays attached. Disposing the returned handle undoes one increment.
    /// </summary>
    internal IDisposable SuspendAnimationForAssetDrag()
    {
        _animationSuspensions++;
        EndOrbitDrag();
        StopAnimation();
        return new AnimationSuspension(this);
    }

    /// <summary>
    /// _owner is cleared on the first Dispose, so disposing a handle twice decrements the counter
    /// only once. EnsureScene restarts animation only after the last handle is gone, because it
    /// returns early while the count is still positive.
    /// </summary>
    private sealed class AnimationSuspension(AssetLibraryMaterialPreview owner) : IDisposable
    {
        private AssetLibraryMaterialPreview? _owner = owner;

        public void Dispose()
        {
            var owner = _owner;
            if (owner is null) return;
            _owner = null;
            owner._animationSuspensions--;
            if (!owner._disposed) owner.EnsureScene();
        }
    }

    /// <summary>
    /// Runs once per rendering frame and does nothing unless the loop is subscribed and a scene
    /// exists. The idle orbit and the zoom advance independently in the same call.
    /// </summary>
    internal void AdvanceOrbit(TimeSpan elapsed)
    {
        if (_disposed || !_subscribed || _scene is null) return;
        // Rendering events can be coalesced on startup or when the WPF window is
        // reactivated. Clamp the sample so one delayed frame cannot leap the camera.
        var seconds = Math.Clamp(elapsed.TotalSeconds, 0, 0.1);
        // Clamp turns a negative interval into 0 but passes NaN through; either case, or two
        // frames with the same time, skips the frame.
        if (!double.IsFinite(seconds) || seconds <= 0) return;
        if (_drag is null && _autoOrbitEnabled)
        {
            // Exponential easing toward the idle speed. At 60 frames per second (0.0167 s), the
            // first frame from rest gives 10 × (1 − e^−0.05) ≈ 0.49 degrees per second.
            _orbitSpeed += (IdleDegreesPerSecond - _orbitSpeed) * (1 - Math.Exp(-seconds * 3));
            _yaw += _orbitSpeed * seconds;
            _scene.SetMaterialShowcaseRotation(_yaw, _pitch);
        }

        if (Math.Abs(_targetViewScale - _viewScale) > 0.00001)
        {
            // Closes a fixed fraction of the remaining gap each frame; at the largest clamped step
            // of 0.1 s, that is 1 − e^−1.2 ≈ 70%. Once within 0.00001, the scale snaps to the
            // target so the loop can stop.
            _viewScale += (_targetViewScale - _viewScale) * (1 - Math.Exp(-seconds * 12));
            if (Math.Abs(_targetViewScale - _viewScale) <= 0.00001) _viewScale = _targetViewScale;
            FitScene();
        }

        // Unsubscribes the loop once the zoom has settled and the idle orbit is off or paused by a
        // drag.
        UpdateAnimationState();
    }

    /// <summary>
    /// The event is marked handled even when no drag starts, for example while the scene is still
    /// being prepared.
    /// </summary>
    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        BeginOrbitDrag(e.GetPosition(_surface), capturePointer: true);
        e.Handled = true;
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        EndOrbitDrag();
        e.Handled = true;
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs e) => EndOrbitDrag();

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_drag is null) return;
        // A button released outside the window can leave no MouseUp on the surface; seeing the
        // button up during a move ends the drag instead.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndOrbitDrag();
            return;
        }
        MoveOrbitDrag(e.GetPosition(_surface));
        e.Handled = true;
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The target is clamped to 0.65..24; for example 23 × 1.18 = 27.14 becomes 24.
        // UpdateAnimationState then starts the loop that eases toward the new target.
        _targetViewScale = Math.Clamp(_targetViewScale * (e.Delta > 0 ? WheelZoomFactor : 1 / WheelZoomFactor), 0.65, 24);
        UpdateAnimationState();
        e.Handled = true;
    }

    /// <summary>
    /// The host window is looked up on each load so its StateChanged event can release the scene
    /// while the window is minimized.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_disposed) return;
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is not null)
        {
            _hostWindow.StateChanged += OnHostStateChanged;
        }
        EnsureScene();
    }
    /// <summary>
    /// Unloading cancels any running preparation and drops the scene but keeps _preparedMaterial,
    /// so a later load can build the scene without preparing again.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        ReleaseScene();
        DetachHost();
    }
    /// <summary>
    /// Hiding the control releases the scene; showing it again goes through the same gated
    /// EnsureScene as loading.
    /// </summary>
    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            EnsureScene();
        }
        else
        {
            ReleaseScene();
        }
    }

    /// <summary>
    /// Minimizing releases the scene and any other window state re-ensures it; EnsureScene itself
    /// also refuses to build while the window is minimized.
    /// </summary>
    private void OnHostStateChanged(object? sender, EventArgs e)
    {
        if (_hostWindow?.WindowState == WindowState.Minimized)
        {
            ReleaseScene();
        }
        else
        {
            EnsureScene();
        }
    }

    private void OnSurfaceSizeChanged(object sender, SizeChangedEventArgs e)
    {
        FitScene();
    }

    /// <summary>
    /// Runs through its stages in order and stops after the first one that applies: if a scene
    /// exists, refit it and resume animation; if there are no settings, show an error; if there is
    /// no prepared material, start preparing; otherwise build the scene. Preparation calls back
    /// into this method when it finishes.
    /// </summary>
    private void EnsureScene()
    {
        // Any one of these conditions leaves the control without a scene; the matching event
        // (load, visibility, restore, or the last suspension ending) calls back in later.
        if (_disposed || !IsLoaded || !IsVisible || _hostWindow?.WindowState == WindowState.Minimized || _animationSuspensions > 0) return;
        if (_scene is not null)
        {
            FitScene();
            UpdateAnimationState();
            return;
        }
        if (_settings is null)
        {
            ShowError("The material maps are not installed locally.");
            return;
        }
        if (_preparedMaterial is null)
        {
            BeginMaterialPreparation();
            return;
        }
        CreatePreparedScene();
    }

    /// <summary>
    /// An async void handler that runs at most once at a time because of the token guard. Each
    /// attempt owns its own CancellationTokenSource and checks whether it is still current before
    /// it uses the result, reports an error or disposes the token.
    /// </summary>
    private async void BeginMaterialPreparation()
    {
        if (_disposed || _settings is null || _preparationCancellation is not null) return;
        var cancellation = new CancellationTokenSource();
        _preparationCancellation = cancellation;
        ShowError("Preparing material preview…");
        try
        {
            // ConfigureAwait(true) resumes on the dispatcher thread, so the fields and controls
            // below are touched on the UI thread.
            var material = await Model3DPbrMaterialPipeline
                .PrepareMaterialShowcaseAsync(_settings, cancellation.Token)
                .ConfigureAwait(true);
            // The result is dropped if the control was disposed or the run was cancelled or
            // replaced while it was awaited; ReleaseScene has already cleared and disposed the
            // token in that case.
            if (_disposed || cancellation.IsCancellationRequested ||
                !ReferenceEquals(_preparationCancellation, cancellation)) return;
            _preparedMaterial = material;
            // The token is cleared before EnsureScene, so the finally block finds it no longer
            // current and does not dispose it a second time.
            _preparationCancellation = null;
            cancellation.Dispose();
            EnsureScene();
        }
        catch (OperationCanceledException)
        {
            // Dispose/unload owns this transition; any replacement token performs its own attempt.
        }
        catch (Exception exception)
        {
            // Only the current attempt reports an error; a run that was cancelled or replaced
            // stays silent.
            if (!_disposed && ReferenceEquals(_preparationCancellation, cancellation))
            {
                ShowError("The 3D material preview could not start: " + exception.Message);
            }
        }
        finally
        {
            // Disposes the token only if this attempt still owns the field, as on the error path;
            // the success and cancellation paths have already cleared it.
            if (ReferenceEquals(_preparationCancellation, cancellation))
            {
                _preparationCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Builds the geometry for the current shape and tiling, then the scene from the cached
    /// prepared material, using the current pose, surface size and view scale. Any failure releases
    /// the partial scene and shows the message in the overlay.
    /// </summary>
    private void CreatePreparedScene()
    {
        if (_disposed || _settings is null || _preparedMaterial is null || _scene is not null) return;
        try
        {
            var geometry = MaterialPreviewGeometry.Create(_previewShape, _tilePlane);
            _scene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(
                geometry, _settings, _yaw, _pitch, _surface.ActualWidth, _surface.ActualHeight,
                _viewScale, _showcaseSettings, preparedMaterial: _preparedMaterial);
            // The map count must match: 5 when the settings have no metallic path and 6 when they
            // do. A mismatch is treated as a decoding failure.
            var expectedMaps = string.IsNullOrWhiteSpace(_settings.MetallicPath) ? 5 : 6;
            if (_scene.ActiveMapCount != expectedMaps)
            {
                throw new InvalidOperationException("One or more material maps could not be decoded.");
            }
            _surface.Child = _scene.Viewport;
            // Incremented only after the map check passes and the viewport is attached, so a
            // failed build does not count.
            SceneGeneration++;
            _error.Visibility = Visibility.Collapsed;
            UpdateAnimationState();
        }
        catch (Exception exception)
        {
            // This also closes the toolbar drop-downs and saves pending preferences, like every
            // other release.
            ReleaseScene();
            ShowError("The 3D material preview could not start: " + exception.Message);
        }
    }

    /// <summary>
    /// No-op without a scene. It is called on surface resize, on each zoom step and on plane pitch
    /// changes.
    /// </summary>
    private void FitScene()
    {
        if (_scene is not null)
        {
            Model3DPbrMaterialPipeline.FitMaterialShowcaseScene(_scene, _surface.ActualWidth, _surface.ActualHeight, _viewScale);
        }
    }

    /// <summary>
    /// Leaves any running preparation alone, because the prepared material does not depend on the
    /// shape; the new scene reuses _preparedMaterial.
    /// </summary>
    private void RebuildSceneForShape()
    {
        if (_disposed) return;
        ReleaseScene(cancelPreparation: false);
        EnsureScene();
    }

    private void UpdateAnimationState()
    {
        // Orbit and zoom animate on independent conditions; either keeps the
        // rendering loop subscribed.
        var wantsAnimation = (_autoOrbitEnabled && _drag is null) ||
                             Math.Abs(_targetViewScale - _viewScale) > 0.00001;
        // Any blocking condition stops the loop, including a drag that pauses the orbit when no
        // zoom is pending.
        if (_disposed || _scene is null || _animationSuspensions > 0 || !wantsAnimation)
        {
            StopAnimation();
            return;
        }
        // An already running loop is left alone, so the eased orbit speed carries on without
        // restarting from zero.
        if (_subscribed) return;
        // A new subscription forgets the previous frame time and speed, so the first frame does
        // not advance by the time spent paused.
        _lastRenderingTime = null;
        _orbitSpeed = 0;
        System.Windows.Media.CompositionTarget.Rendering += OnRendering;
        _subscribed = true;
    }

    /// <summary>
    /// Turns rendering times into intervals for AdvanceOrbit.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        if (e is not System.Windows.Media.RenderingEventArgs args) return;
        if (_lastRenderingTime is { } previous)
        {
            AdvanceOrbit(args.RenderingTime - previous);
        }
        // If AdvanceOrbit just stopped the loop, the time is not recorded; StopAnimation has
        // already cleared it, so a later subscription starts fresh.
        if (_subscribed)
        {
            _lastRenderingTime = args.RenderingTime;
        }
    }

    /// <summary>
    /// Can be called repeatedly: it unsubscribes only when subscribed, but always resets the timing
    /// and speed state.
    /// </summary>
    private void StopAnimation()
    {
        if (_subscribed)
        {
            System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
        }
        _subscribed = false;
        _lastRenderingTime = null;
        _orbitSpeed = 0;
    }

    private void ShowError(string message)
    {
        _error.Text = message;
        _error.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Passing false keeps a running preparation alive, which shape rebuilds use. Every release
    /// also closes the toolbar drop-downs and saves pending preferences, so choosing a new shape
    /// closes its own drop-down.
    /// </summary>
    private void ReleaseScene(bool cancelPreparation = true)
    {
        if (cancelPreparation && _preparationCancellation is { } cancellation)
        {
            _preparationCancellation = null;
            cancellation.Cancel();
            cancellation.Dispose();
        }
        CloseLightingControls();
        EndOrbitDrag();
        StopAnimation();
        _surface.Child = null;
        _scene?.Dispose();
        _scene = null;
    }

    /// <summary>
    /// Unhooks the StateChanged handler added in OnLoaded; a later load looks up the window again.
    /// </summary>
    private void DetachHost()
    {
        if (_hostWindow is not null)
        {
            _hostWindow.StateChanged -= OnHostStateChanged;
        }
        _hostWindow = null;
    }

    /// <summary>
    /// Runs only once. ReleaseScene cancels preparation and saves pending preferences before the
    /// lighting and toolbar handlers are removed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ReleaseScene();
        _preparedMaterial = null;
        DisposeLightingControls();
        DetachHost();
        Loaded -= OnLoaded;
        Unloaded -= OnUnloaded;
        IsVisibleChanged -= OnVisibilityChanged;
    }

    /// <summary>
    /// Lays the presets out as a three-column tile grid. Horizontal scrolling is turned off so the
    /// tiles fit the panel width, and CanContentScroll is false so vertical scrolling moves by
    /// pixels rather than by item.
    /// </summary>
    private void InitializeEnvironmentPicker()
    {
        var panel = new FrameworkElementFactory(typeof(UniformGrid));
        panel.SetValue(UniformGrid.ColumnsProperty, 3);

        _environmentPicker.ItemsPanel = new ItemsPanelTemplate(panel);
        _environmentPicker.ItemTemplate = CreateEnvironmentTileContent();
        _environmentPicker.ItemContainerStyle = CreateEnvironmentTileStyle();
        _environmentPicker.Padding = new Thickness(0);
        _environmentPicker.SetResourceReference(FocusVisualStyleProperty, "Style.EditorFocusVisual");
        ScrollViewer.SetHorizontalScrollBarVisibility(_environmentPicker, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(_environmentPicker, ScrollBarVisibility.Auto);
        ScrollViewer.SetCanContentScroll(_environmentPicker, false);
    }

    /// <summary>
    /// Each tile is a 48-pixel image well above a 26-pixel name. The thumbnail and the placeholder
    /// icon are named so the template trigger can target them by name.
    /// </summary>
    private static DataTemplate CreateEnvironmentTileContent()
    {
        var stack = new FrameworkElementFactory(typeof(StackPanel));

        var well = new FrameworkElementFactory(typeof(Grid));
        well.SetValue(HeightProperty, 48.0);
        well.SetValue(Grid.ClipToBoundsProperty, true);
        well.SetResourceReference(BackgroundProperty, "Brush.PanelBg2");

        var image = new FrameworkElementFactory(typeof(System.Windows.Controls.Image), "EnvironmentThumbnail");
        image.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("PreviewPath"));
        image.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.UniformToFill);
        image.SetValue(IsHitTestVisibleProperty, false);
        image.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
        well.AppendChild(image);

        var empty = new FrameworkElementFactory(typeof(UI.TintedIcon), "EnvironmentEmptyThumbnail");
        empty.SetValue(UI.TintedIcon.SourceProperty, UI.Icons.ModelMaterial);
        empty.SetValue(WidthProperty, 24.0);
        empty.SetValue(HeightProperty, 24.0);
        empty.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        empty.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        empty.SetValue(VisibilityProperty, Visibility.Collapsed);
        empty.SetValue(IsHitTestVisibleProperty, false);
        well.AppendChild(empty);
        stack.AppendChild(well);

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        name.SetValue(TextBlock.FontSizeProperty, 10.0);
        name.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        name.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        name.SetValue(HeightProperty, 26.0);
        name.SetValue(MarginProperty, new Thickness(0, 4, 0, 0));
        stack.AppendChild(name);

        // Presets without a preview image show the placeholder icon instead.
        var template = new DataTemplate(typeof(MaterialEnvironmentPreset)) { VisualTree = stack };
        var trigger = new DataTrigger { Binding = new Binding("PreviewPath"), Value = null };
        trigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed, "EnvironmentThumbnail"));
        trigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible, "EnvironmentEmptyThumbnail"));
        template.Triggers.Add(trigger);
        return template;
    }

    /// <summary>
    /// Replaces the item template with a 4-pixel-radius border whose brushes come from template
    /// bindings, so the style triggers can recolor it. Triggers added later win for the same
    /// property: selection overrides hover background, and keyboard focus overrides the selected
    /// border brush.
    /// </summary>
    private static Style CreateEnvironmentTileStyle()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
        presenter.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ContentControl.ContentTemplateProperty));
        presenter.SetValue(MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.AppendChild(presenter);

        var style = new Style(typeof(EditorListBoxItem));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(EditorListBoxItem)) { VisualTree = border }));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(3)));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(2)));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Brush.ControlBg")));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("Brush.BorderSoft")));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Brush.Text")));
        style.Setters.Add(new Setter(FocusVisualStyleProperty, new DynamicResourceExtension("Style.EditorFocusVisual")));
        // The preset name serves as both the automation name and the tooltip of each tile.
        style.Setters.Add(new Setter(AutomationProperties.NameProperty, new Binding("Name")));
        style.Setters.Add(new Setter(ToolTipProperty, new Binding("Name")));

        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Brush.ListItemHoverBg")));
        style.Triggers.Add(hover);

        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Brush.SelectionBg")));
        selected.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("Brush.SelectionBorder")));
        style.Triggers.Add(selected);

        var focused = new Trigger { Property = IsKeyboardFocusWithinProperty, Value = true };
        focused.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("Brush.Accent")));
        style.Triggers.Add(focused);
        return style;
    }



    internal MaterialShowcaseSettings CurrentShowcaseSettings => _showcaseSettings.Clone();
    internal FrameworkElement LightingToolbar => _lightingToolbar;
    internal EditorListBox EnvironmentSelector => _environmentPicker;
    internal EditorDropDownButton LightingButton => _lightingButton;

    /// <summary>
    /// Builds the toolbar first, then the lighting panel, and syncs the controls from the settings
    /// before it attaches the environment and shadow handlers. Slider handlers are attached
    /// earlier, in AddLightingSlider, but _syncingLighting mutes them during the sync.
    /// </summary>
    private void InitializeLightingControls()
    {
        // The top margin of 48 leaves room below the toolbar, which has a top margin of 8 and a
        // default height of 32.
        _surface.Margin = new Thickness(20, 48, 20, 20);
        Panel.SetZIndex(_lightingToolbar, 1);
        AutomationProperties.SetAutomationId(_lightingToolbar, "AssetLibrary.Material.LightingToolbar");
        AutomationProperties.SetAutomationId(_lightingButton, "AssetLibrary.Material.Lighting");
        AutomationProperties.SetName(_lightingButton, "Material preview lighting");
        AutomationProperties.SetAutomationId(_lightingPanel, "AssetLibrary.Material.LightingPanel");
        AutomationProperties.SetAutomationId(_shadowToggle, "AssetLibrary.Material.ShadowEnabled");
        InitializeToolbarControls();
        var stack = new StackPanel();
        _lightingPanel.Child = stack;
        _lightingButton.DropDownContent = _lightingPanel;
        AddLightingHeading(stack, "HDRI environment");
        // Ranges and steps per setting. The format strings drive the readout: "0.00×" shows 1.25
        // as "1.25×", "0°" shows 37.4 as "37°", and "0%" multiplies by 100, so 0.34 shows as
        // "34%".
        AddLightingSlider(stack, "Brightness", "EnvironmentIntensity", 0, 2, 0.05, s => s.EnvironmentIntensity,
            (s, v) => s.EnvironmentIntensity = v, "0.00×");
        AddLightingSlider(stack, "Rotation", "EnvironmentRotation", -180, 180, 5, s => s.EnvironmentRotation,
            (s, v) => s.EnvironmentRotation = v, "0°");
        AddLightingHeading(stack, "Sun");
        AddLightingSlider(stack, "Strength", "KeyIntensity", 0, 4, 0.1, s => s.KeyIntensity,
            (s, v) => s.KeyIntensity = v, "0.00×");
        AddLightingSlider(stack, "Direction", "KeyAzimuth", -180, 180, 5, s => s.KeyAzimuth,
            (s, v) => s.KeyAzimuth = v, "0°");
        AddLightingSlider(stack, "Elevation", "KeyElevation", 15, 80, 5, s => s.KeyElevation,
            (s, v) => s.KeyElevation = v, "0°");
        stack.Children.Add(_shadowToggle);
        AddLightingSlider(stack, "Shadow opacity", "ShadowOpacity", 0, 0.8, 0.02, s => s.ShadowOpacity,
            (s, v) => s.ShadowOpacity = v, "0%");
        var reset = new EditorButton
        {
            Content = "Reset studio lighting",
            Height = 28,
            FontSize = 11,
            Margin = new Thickness(0, 5, 0, 0)
        };
        AutomationProperties.SetAutomationId(reset, "AssetLibrary.Material.ResetLighting");
        // Goes through SetShowcaseSettings, so the controls, the scene and the stored preferences
        // all take the default values together.
        reset.Click += (_, _) =>
        {
            // A reset restores the default lighting while preserving the
            // chosen preview shape and plane tiling.
            SetShowcaseSettings(new MaterialShowcaseSettings
            {
                PreviewShape = _showcaseSettings.PreviewShape,
                TilePlane = _showcaseSettings.TilePlane
            });
        };
        stack.Children.Add(reset);

        _lightingStatus.Margin = new Thickness(0, 8, 0, 0);
        _lightingStatus.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        AutomationProperties.SetAutomationId(_lightingStatus, "AssetLibrary.Material.LightingStatus");
        stack.Children.Add(_lightingStatus);
        SyncLightingControls();
        _environmentPicker.SelectionChanged += OnEnvironmentChanged;
        _shadowToggle.Checked += OnShadowChanged;
        _shadowToggle.Unchecked += OnShadowChanged;
        _lightingSaveTimer.Tick += OnLightingSaveTick;
        // IsDropDownOpen is observed through a DependencyPropertyDescriptor registration, which
        // DisposeLightingControls removes again.
        _lightingOpenDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            EditorDropDownButton.IsDropDownOpenProperty, typeof(EditorDropDownButton));
        _lightingOpenDescriptor?.AddValueChanged(_lightingButton, OnLightingPopupChanged);
        SizeChanged += OnLightingSizeChanged;
        UpdateLightingLayout();
    }

    /// <summary>
    /// The first heading in a panel has no top margin, and later headings are spaced 7 pixels from
    /// the content above.
    /// </summary>
    private static void AddLightingHeading(Panel panel, string text)
    {
        var heading = AssetLibraryDetailContent.Message(text);
        heading.FontSize = 11;
        heading.FontWeight = FontWeights.SemiBold;
        heading.Margin = new Thickness(0, panel.Children.Count == 0 ? 0 : 7, 0, 5);
        panel.Children.Add(heading);
    }

    /// <summary>
    /// Adds a labelled slider row and records its read function and format, so SyncLightingControls
    /// can push values back. The id is used both in the automation id and, through that id, to
    /// decide when the slider is enabled.
    /// </summary>
    private void AddLightingSlider(
        Panel panel, string label, string id, double min, double max, double step,
        Func<MaterialShowcaseSettings, double> read,
        Action<MaterialShowcaseSettings, double> write, string format)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var name = AssetLibraryDetailContent.Message(label);
        name.FontSize = 11;
        var readout = AssetLibraryDetailContent.Message(string.Empty);
        readout.FontSize = 11;
        readout.FontWeight = FontWeights.SemiBold;
        readout.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(readout, 1);
        // LargeChange is five steps; for example, rotation moves 25 degrees per page.
        var slider = new Slider { Minimum = min, Maximum = max, SmallChange = step, LargeChange = step * 5, Height = 20 };
        AutomationProperties.SetAutomationId(slider, "AssetLibrary.Material." + id);
        AutomationProperties.SetName(slider, label);
        Grid.SetRow(slider, 1);
        Grid.SetColumnSpan(slider, 2);
        row.Children.Add(name);
        row.Children.Add(readout);
        row.Children.Add(slider);
        panel.Children.Add(row);
        _lightingSliders.Add(new LightingSlider(slider, readout, read, format));
        // Each value change goes through ChangeShowcaseSetting, which is muted while syncing and
        // otherwise updates the scene and restarts the save timer.
        slider.ValueChanged += (_, _) => ChangeShowcaseSetting(s => write(s, slider.Value));
        // Releasing a dragged slider saves the preferences right away.
        slider.AddHandler(Thumb.DragCompletedEvent,
            new DragCompletedEventHandler((_, _) => FlushLightingPreferences()));
        // Wheel input over a slider is swallowed.
        slider.PreviewMouseWheel += (_, e) => e.Handled = true;
    }

    /// <summary>
    /// A selection that is not a string id, such as a cleared selection, is ignored. The focus
    /// state is read before the popup closes, so focus returns to the button only if the user was
    /// in the list.
    /// </summary>
    private void OnEnvironmentChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLighting || _disposed) return;
        if (_environmentPicker.SelectedValue is not string id) return;
        var hadFocus = _environmentPicker.IsKeyboardFocusWithin;
        ChangeShowcaseSetting(s => s.EnvironmentId = id);
        _environmentButton.IsDropDownOpen = false;
        if (hadFocus && IsVisible) _environmentButton.Focus();
    }

    /// <summary>
    /// Checked and Unchecked both route here; the value is taken from the toggle's current state.
    /// </summary>
    private void OnShadowChanged(object sender, RoutedEventArgs e) =>
        ChangeShowcaseSetting(s => s.ShadowEnabled = _shadowToggle.IsChecked == true);

    /// <summary>
    /// Opening this drop-down ends any drag and closes the other two; closing it saves pending
    /// preferences.
    /// </summary>
    private void OnLightingPopupChanged(object? sender, EventArgs e)
    {
        if (_lightingButton.IsDropDownOpen)
        {
            EndOrbitDrag();
            _shapeButton.IsDropDownOpen = false;
            _environmentButton.IsDropDownOpen = false;
        }
        else FlushLightingPreferences();
    }
    /// <summary>
    /// The debounce timer fires the same flush as closing a popup.
    /// </summary>
    private void OnLightingSaveTick(object? sender, EventArgs e) => FlushLightingPreferences();

    /// <summary>
    /// Only width changes matter, because the layout sizes depend only on ActualWidth.
    /// </summary>
    private void OnLightingSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged) UpdateLightingLayout();
    }

    /// <summary>
    /// Fits the toolbar and panels into the width minus the toolbar's 12-pixel side margins. With a
    /// control size of 32 the toolbar is capped at 3 × 32 + 8 = 104, covering the two 4-pixel gaps.
    /// With a width of 100, the available 76 gives a toolbar of 76 and panels raised to the minimum
    /// of 168.
    /// </summary>
    private void UpdateLightingLayout()
    {
        var available = Math.Max(0, ActualWidth - 24);
        var controlSize = TryFindResource("Token.Size.ActionBar.ControlHeight") is double size ? size : 32.0;
        _lightingToolbar.MaxWidth = controlSize * 3 + 8;
        _lightingToolbar.Width = Math.Min(_lightingToolbar.MaxWidth, available);
        _environmentPanel.Width = Math.Min(264, Math.Max(168, available));
        _lightingPanel.Width = Math.Min(264, Math.Max(168, available));
    }

    /// <summary>
    /// Edits the result of Clone rather than the live settings, so SetShowcaseSettings can compare
    /// the previous shape and tiling with the new ones.
    /// </summary>
    private void ChangeShowcaseSetting(Action<MaterialShowcaseSettings> change)
    {
        if (_syncingLighting || _disposed) return;
        var next = _showcaseSettings.Clone();
        change(next);
        SetShowcaseSettings(next);
    }

    /// <summary>
    /// Normalizes and stores the settings, syncs the shape state and controls, and resets the
    /// framing if the shape changed. It then rebuilds or updates the scene and records the
    /// preferences. A scene update failure is logged and shown as a status line, but the settings
    /// are still saved.
    /// </summary>
    internal void SetShowcaseSettings(MaterialShowcaseSettings settings)
    {
        if (_disposed) return;
        var previousShape = _previewShape;
        var previousPlaneTiling = _tilePlane;
        _showcaseSettings = settings.Normalize();
        SyncShapeStateFromShowcaseSettings();
        var shapeChanged = previousShape != _previewShape;
        if (shapeChanged)
        {
            ResetFramingForShape(previousShape, _previewShape);
        }
        SyncLightingControls();
        try
        {
            // Tiling only changes the geometry of the plane, so toggling it while another shape is
            // shown updates the controls without a rebuild.
            if (shapeChanged ||
                (_previewShape == MaterialPreviewShape.Plane && previousPlaneTiling != _tilePlane))
            {
                RebuildSceneForShape();
            }
            else if (_scene is not null)
            {
                Model3DPbrMaterialPipeline.ApplyMaterialShowcaseSettings(_scene, _showcaseSettings);
            }
            // A successful update clears any earlier failure message.
            SetLightingStatus(string.Empty);
        }
        catch (Exception exception)
        {
            AppLog.Error("MaterialPreview", "Preview lighting could not be updated.", exception);
            SetLightingStatus("Preview lighting could not be updated.");
        }
        // The in-memory preference changes immediately; the disk save waits for the timer or a
        // flush. Calling Stop before Start restarts the full 600 ms interval.
        UserPreferencesService.Current.MaterialShowcase = _showcaseSettings.Clone();
        _lightingDirty = true;
        _lightingSaveTimer.Stop();
        _lightingSaveTimer.Start();
    }

    /// <summary>
    /// Writes every setting into its control while change events are muted. Environment sliders are
    /// disabled when the environment id is "none", shadow opacity follows the shadow toggle, and
    /// the sun sliders stay enabled.
    /// </summary>
    private void SyncLightingControls()
    {
        _syncingLighting = true;
        try
        {
            _environmentPicker.SelectedValue = _showcaseSettings.EnvironmentId;
            UpdateEnvironmentToolTip();
            _shadowToggle.IsChecked = _showcaseSettings.ShadowEnabled;
            foreach (var lighting in _lightingSliders)
            {
                var value = lighting.Read(_showcaseSettings);
                lighting.Control.Value = value;
                // Formatting uses the invariant culture, so readouts such as "1.25×" do not switch
                // to a comma decimal separator.
                lighting.Readout.Text = value.ToString(
                    lighting.Format, System.Globalization.CultureInfo.InvariantCulture);
                var id = AutomationProperties.GetAutomationId(lighting.Control);
                lighting.Control.IsEnabled = id.EndsWith("ShadowOpacity", StringComparison.Ordinal)
                    ? _showcaseSettings.ShadowEnabled
                    : !id.Contains("Environment", StringComparison.Ordinal)
                      || _showcaseSettings.EnvironmentId != "none";
            }
        }
        finally { _syncingLighting = false; }
    }

    /// <summary>
    /// Called by the timer, by popups closing, by the end of a slider drag and by scene release. It
    /// saves only when something changed, and after a failed save it leaves the flag set and shows
    /// a status line.
    /// </summary>
    internal void FlushLightingPreferences()
    {
        _lightingSaveTimer.Stop();
        if (_lightingDirty)
        {
            UserPreferencesService.Save();
            _lightingDirty = UserPreferencesService.LastPersistenceError is not null;
            if (_lightingDirty) SetLightingStatus("Lighting is active, but preferences could not be saved.");
        }
    }

    private void SetLightingStatus(string text)
    {
        _lightingStatus.Text = text;
        _lightingStatus.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Closing a drop-down fires its popup handler, which may flush already; the explicit flush
    /// also covers the shape drop-down, whose handler does not save.
    /// </summary>
    private void CloseLightingControls()
    {
        _shapeButton.IsDropDownOpen = false;
        _lightingButton.IsDropDownOpen = false;
        _environmentButton.IsDropDownOpen = false;
        FlushLightingPreferences();
    }

    /// <summary>
    /// Undoes the subscriptions made in InitializeLightingControls and, through
    /// DisposeToolbarControls, those of the toolbar and shape controls.
    /// </summary>
    private void DisposeLightingControls()
    {
        _lightingSaveTimer.Tick -= OnLightingSaveTick;
        _lightingOpenDescriptor?.RemoveValueChanged(_lightingButton, OnLightingPopupChanged);
        SizeChanged -= OnLightingSizeChanged;
        _environmentPicker.SelectionChanged -= OnEnvironmentChanged;
        DisposeToolbarControls();
        _shadowToggle.Checked -= OnShadowChanged;
        _shadowToggle.Unchecked -= OnShadowChanged;
    }


    internal ToggleButton OrbitButton => _orbitButton;
    internal EditorDropDownButton EnvironmentButton => _environmentButton;
    internal bool IsAutoOrbitEnabled => _autoOrbitEnabled;

    /// <summary>
    /// Binds the toolbar buttons to the shared size and style resources, fills the environment
    /// drop-down and lays out the shape, environment and lighting buttons left to right. The orbit
    /// toggle is added as its own child in the bottom-right corner.
    /// </summary>
    private void InitializeToolbarControls()
    {
        foreach (var control in new Control[] { _orbitButton, _shapeButton, _environmentButton, _lightingButton })
        {
            control.SetResourceReference(WidthProperty, "Token.Size.ActionBar.ControlHeight");
            control.SetResourceReference(HeightProperty, "Token.Size.ActionBar.ControlHeight");
            if (control is EditorDropDownButton dropDown)
                dropDown.SetResourceReference(EditorDropDownButton.TriggerStyleProperty, "Style.ActionBar.Button");
        }
        _lightingToolbar.SetResourceReference(HeightProperty, "Token.Size.ActionBar.ControlHeight");
        _orbitButton.SetResourceReference(StyleProperty, "Style.ActionBar.ToggleButton");
        _orbitButton.SetResourceReference(FocusVisualStyleProperty, "Style.EditorFocusVisual");
        _orbitButton.Content = ToolbarIcon(Icons.ToolbarOrbit);
        _environmentButton.Content = ToolbarIcon(Icons.ModelMaterial);
        _lightingButton.Content = ToolbarIcon(Icons.ToolbarLighting);
        AutomationProperties.SetAutomationId(_orbitButton, "AssetLibrary.Material.AutoOrbit");
        AutomationProperties.SetName(_orbitButton, "Automatic orbit");
        AutomationProperties.SetAutomationId(_environmentButton, "AssetLibrary.Material.Environment");
        AutomationProperties.SetName(_environmentButton, "HDRI environment");
        AutomationProperties.SetAutomationId(_environmentPicker, "AssetLibrary.Material.EnvironmentPresets");
        AutomationProperties.SetName(_environmentPicker, "HDRI environment presets");
        AutomationProperties.SetAutomationId(_environmentPanel, "AssetLibrary.Material.EnvironmentPanel");
        InitializeShapeControls();
        InitializeEnvironmentPicker();
        _environmentPicker.ItemsSource = MaterialShowcaseEnvironment.Presets;

        var environmentStack = new StackPanel();
        AddLightingHeading(environmentStack, "HDRI environment");
        environmentStack.Children.Add(_environmentPicker);
        _environmentPanel.Child = environmentStack;
        _environmentButton.DropDownContent = _environmentPanel;

        var buttons = new FrameworkElement[] { _shapeButton, _environmentButton, _lightingButton };
        for (var i = 0; i < buttons.Length; i++)
        {
            _lightingToolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(buttons[i], i);
            _lightingToolbar.Children.Add(buttons[i]);
        }
        Children.Add(_lightingToolbar);
        Panel.SetZIndex(_orbitButton, 1);
        Children.Add(_orbitButton);
        // The automatic-orbit choice lasts for the session and is shared by
        // every preview.
        _orbitButton.IsChecked = _autoOrbitEnabled;
        UpdateOrbitToolTip();
        _orbitButton.Checked += OnAutoOrbitChanged;
        _orbitButton.Unchecked += OnAutoOrbitChanged;
        // Registered with handledEventsToo, so Enter and Escape still close the popup when the
        // list box has already handled the key.
        _environmentPicker.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnEnvironmentPresetKeyDown), true);
        _environmentOpenDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            EditorDropDownButton.IsDropDownOpenProperty, typeof(EditorDropDownButton));
        _environmentOpenDescriptor?.AddValueChanged(_environmentButton, OnEnvironmentPopupChanged);
    }

    /// <summary>
    /// Builds a new icon tree on each call, since a WPF element can have only one parent;
    /// SyncShapeControls calls it on every sync. The icon frame size comes from the shared token
    /// resource.
    /// </summary>
    private static FrameworkElement ToolbarIcon(System.Windows.Media.ImageSource source)
    {
        var image = new UI.TintedIcon { Source = source, IsHitTestVisible = false };
        var icon = new Viewbox
        {
            IsHitTestVisible = false,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = image
        };
        icon.SetResourceReference(WidthProperty, "Token.Size.ActionBar.IconFrame");
        icon.SetResourceReference(HeightProperty, "Token.Size.ActionBar.IconFrame");
        var root = new Grid
        {
            ClipToBounds = true,
            IsHitTestVisible = false
        };
        root.SetResourceReference(WidthProperty, "Token.Size.ActionBar.IconFrame");
        root.SetResourceReference(HeightProperty, "Token.Size.ActionBar.IconFrame");
        root.Children.Add(icon);
        return root;
    }

    internal void SetAutoOrbitEnabled(bool enabled)
    {
        SetAutoOrbitState(enabled, persistForSession: true);
    }

    /// <summary>
    /// Passing false changes only this preview and leaves the shared session choice as it is. The
    /// speed reset makes a newly enabled orbit ramp up from rest.
    /// </summary>
    private void SetAutoOrbitState(bool enabled, bool persistForSession)
    {
        if (_disposed) return;
        _autoOrbitEnabled = enabled;
        if (persistForSession) _sessionAutoOrbitEnabled = enabled;
        _orbitSpeed = 0;
        // IsChecked is written only when it differs, under _syncingOrbitToggle so
        // OnAutoOrbitChanged does not run again.
        if (_orbitButton.IsChecked != enabled)
        {
            _syncingOrbitToggle = true;
            try { _orbitButton.IsChecked = enabled; }
            finally { _syncingOrbitToggle = false; }
        }
        UpdateOrbitToolTip();
        UpdateAnimationState();
    }

    private void OnAutoOrbitChanged(object sender, RoutedEventArgs e)
    {
        if (!_syncingOrbitToggle) SetAutoOrbitEnabled(_orbitButton.IsChecked == true);
    }

    private void UpdateOrbitToolTip() =>
        _orbitButton.ToolTip = _autoOrbitEnabled ? "Pause automatic orbit" : "Start automatic orbit";

    /// <summary>
    /// First throws if no preset has the current id, so EnvironmentId is expected to match one of
    /// the presets.
    /// </summary>
    private void UpdateEnvironmentToolTip()
    {
        var preset = MaterialShowcaseEnvironment.Presets.First(p => p.Id == _showcaseSettings.EnvironmentId);
        _environmentButton.ToolTip = "HDRI environment: " + preset.Name;
    }

    /// <summary>
    /// Opening this drop-down closes the other two and ends any drag. Focus moves into the list at
    /// Input priority, after the popup has opened, and only if the control is still live and the
    /// popup is still open.
    /// </summary>
    private void OnEnvironmentPopupChanged(object? sender, EventArgs e)
    {
        if (_environmentButton.IsDropDownOpen)
        {
            EndOrbitDrag();
            _shapeButton.IsDropDownOpen = false;
            _lightingButton.IsDropDownOpen = false;
            // Move focus into the presets once the popup has opened.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
            {
                if (!_disposed && _environmentButton.IsDropDownOpen) _environmentPicker.Focus();
            }));
        }
        else FlushLightingPreferences();
    }

    /// <summary>
    /// Only Enter and Escape are acted on; all other keys keep their normal list behaviour.
    /// </summary>
    private void OnEnvironmentPresetKeyDown(object sender, KeyEventArgs e)
    {
        if (_disposed ||
            e.Key is not (Key.Enter or Key.Escape)) return;
        _environmentButton.IsDropDownOpen = false;
        // Return focus to the environment button unless the lighting popup is open.
        if (IsVisible && !_lightingButton.IsDropDownOpen) _environmentButton.Focus();
        e.Handled = true;
    }

    private void DisposeToolbarControls()
    {
        _orbitButton.Checked -= OnAutoOrbitChanged;
        _orbitButton.Unchecked -= OnAutoOrbitChanged;
        // RemoveHandler matches by target and method, so a new delegate for the same method
        // removes the one added earlier.
        _environmentPicker.RemoveHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnEnvironmentPresetKeyDown));
        _environmentOpenDescriptor?.RemoveValueChanged(_environmentButton, OnEnvironmentPopupChanged);
        DisposeShapeControls();
    }

    internal MaterialPreviewShape CurrentPreviewShape => _previewShape;
    internal bool IsPlaneTiled => _tilePlane;
    internal EditorDropDownButton ShapeButton => _shapeButton;
    internal CheckBox TilePlaneToggle => _tilePlaneToggle;

    /// <summary>
    /// Builds one toggle per entry in PreviewShapes; its Tag carries the shape for OnShapeClicked.
    /// </summary>
    private void InitializeShapeControls()
    {
        AutomationProperties.SetAutomationId(_shapeButton, "AssetLibrary.Material.PreviewShape");
        AutomationProperties.SetName(_shapeButton, "Material preview shape");
        AutomationProperties.SetAutomationId(_shapePanel, "AssetLibrary.Material.PreviewShapePanel");
        AutomationProperties.SetAutomationId(_shapeGrid, "AssetLibrary.Material.PreviewShapes");
        AutomationProperties.SetName(_shapeGrid, "Material preview shapes");
        AutomationProperties.SetAutomationId(_tilePlaneToggle, "AssetLibrary.Material.TilePlane");
        AutomationProperties.SetName(_tilePlaneToggle, "Tile plane four by four");

        var stack = new StackPanel();
        AddLightingHeading(stack, "Preview shape");
        stack.Children.Add(_shapeGrid);
        stack.Children.Add(_tilePlaneToggle);
        _shapePanel.Child = stack;
        _shapeButton.DropDownContent = _shapePanel;

        foreach (var option in PreviewShapes)
        {
            var icon = new UI.TintedIcon
            {
                Source = option.Icon,
                Width = 20,
                Height = 20,
                IsHitTestVisible = false
            };
            var label = AssetLibraryDetailContent.Message(option.Name);
            label.FontSize = 10;
            label.TextAlignment = TextAlignment.Center;
            label.TextWrapping = TextWrapping.Wrap;
            label.Height = 24;
            label.Margin = new Thickness(0, 3, 0, 0);
            var content = new StackPanel { IsHitTestVisible = false };
            content.Children.Add(icon);
            content.Children.Add(label);
            var button = new ToggleButton
            {
                Width = 64,
                Height = 60,
                Padding = new Thickness(4),
                Margin = new Thickness(2),
                Content = content,
                Tag = option.Shape,
                ToolTip = option.Name
            };
            button.SetResourceReference(StyleProperty, "Style.ActionBar.ToggleButton");
            button.SetResourceReference(FocusVisualStyleProperty, "Style.EditorFocusVisual");
            AutomationProperties.SetAutomationId(button,
                "AssetLibrary.Material.Shape." + option.Shape);
            AutomationProperties.SetName(button, option.Name + " preview shape");
            button.Click += OnShapeClicked;
            _shapeButtons.Add(option.Shape, button);
            _shapeGrid.Children.Add(button);
        }

        _tilePlaneToggle.Checked += OnTilePlaneChanged;
        _tilePlaneToggle.Unchecked += OnTilePlaneChanged;
        _shapeOpenDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            EditorDropDownButton.IsDropDownOpenProperty, typeof(EditorDropDownButton));
        _shapeOpenDescriptor?.AddValueChanged(_shapeButton, OnShapePopupChanged);

        // Take the initial shape from the showcase settings and set its home
        // framing before the first scene is built.
        var previousShape = _previewShape;
        SyncShapeStateFromShowcaseSettings();
        // force applies the home framing even when the saved shape equals the constructor's Sphere
        // default.
        ResetFramingForShape(previousShape, _previewShape, force: true);
    }

    /// <summary>
    /// Enum.IsDefined rejects integer values cast to the enum that name no shape. Clicking the
    /// shape that is already selected toggles its button off, but SetShowcaseSettings always
    /// resyncs the buttons, so it ends up checked again.
    /// </summary>
    internal void SetPreviewShape(MaterialPreviewShape shape)
    {
        if (_disposed || !Enum.IsDefined(shape)) return;
        var next = _showcaseSettings.Clone();
        next.PreviewShape = ShapeId(shape);
        SetShowcaseSettings(next);
        _shapeButton.IsDropDownOpen = false;
    }

    /// <summary>
    /// The tiling choice is stored for any shape but only rebuilds the scene while the plane is
    /// shown.
    /// </summary>
    internal void SetPlaneTiling(bool enabled)
    {
        if (_disposed) return;
        var next = _showcaseSettings.Clone();
        next.TilePlane = enabled;
        SetShowcaseSettings(next);
    }

    private void OnShapeClicked(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { Tag: MaterialPreviewShape shape }) SetPreviewShape(shape);
    }

    private void OnTilePlaneChanged(object sender, RoutedEventArgs e)
    {
        if (!_syncingShapeControls) SetPlaneTiling(_tilePlaneToggle.IsChecked == true);
    }

    private void OnShapePopupChanged(object? sender, EventArgs e)
    {
        if (!_shapeButton.IsDropDownOpen) return;
        EndOrbitDrag();
        _environmentButton.IsDropDownOpen = false;
        _lightingButton.IsDropDownOpen = false;
    }

    /// <summary>
    /// The tile toggle is enabled only for the plane, but it always shows the stored tiling value.
    /// The toolbar icon and tooltip follow the active shape.
    /// </summary>
    private void SyncShapeControls()
    {
        _syncingShapeControls = true;
        try
        {
            foreach (var pair in _shapeButtons) pair.Value.IsChecked = pair.Key == _previewShape;
            _tilePlaneToggle.IsEnabled = _previewShape == MaterialPreviewShape.Plane;
            _tilePlaneToggle.IsChecked = _tilePlane;
            var option = Array.Find(PreviewShapes, candidate => candidate.Shape == _previewShape) ?? PreviewShapes[0];
            _shapeButton.Content = ToolbarIcon(option.Icon);
            _shapeButton.ToolTip = _previewShape == MaterialPreviewShape.Plane && _tilePlane
                ? "Preview shape: tiled plane (4 × 4)"
                : "Preview shape: " + option.Name;
        }
        finally { _syncingShapeControls = false; }
    }

    /// <summary>
    /// _showcaseSettings is the source of truth; unknown shape ids parse as Sphere.
    /// </summary>
    private void SyncShapeStateFromShowcaseSettings()
    {
        _previewShape = ParseShape(_showcaseSettings.PreviewShape);
        _tilePlane = _showcaseSettings.TilePlane;
        SyncShapeControls();
        UpdateShapeAccessibility();
    }

    /// <summary>
    /// The plane gets yaw 0 and pitch 52, and every other shape gets yaw −32 and pitch 22; both
    /// pitches lie inside SetOrbitPose's 8..58 clamp. The zoom target equals the start value, so no
    /// zoom animation follows a shape change.
    /// </summary>
    private void ResetFramingForShape(MaterialPreviewShape previousShape, MaterialPreviewShape shape, bool force = false)
    {
        if (!force && previousShape == shape) return;
        if (shape == MaterialPreviewShape.Plane)
        {
            _yaw = 0;
            _pitch = 52;
        }
        else
        {
            _yaw = -32;
            _pitch = 22;
        }
        _viewScale = Model3DPbrMaterialPipeline.MaterialShowcaseCanonicalViewScale(shape);
        _targetViewScale = _viewScale;
    }

    /// <summary>
    /// Any unknown or empty id falls back to the sphere.
    /// </summary>
    private static MaterialPreviewShape ParseShape(string id) => id switch
    {
        "rounded_cube" => MaterialPreviewShape.RoundedCube,
        "sphere" => MaterialPreviewShape.Sphere,
        "plane" => MaterialPreviewShape.Plane,
        "cylinder" => MaterialPreviewShape.Cylinder,
        "cone" => MaterialPreviewShape.Cone,
        "capsule" => MaterialPreviewShape.Capsule,
        _ => MaterialPreviewShape.Sphere
    };

    /// <summary>
    /// The default arm covers RoundedCube, and "rounded_cube" parses back to it, so all six shapes
    /// survive a round trip through ParseShape.
    /// </summary>
    private static string ShapeId(MaterialPreviewShape shape) => shape switch
    {
        MaterialPreviewShape.Sphere => "sphere",
        MaterialPreviewShape.Plane => "plane",
        MaterialPreviewShape.Cylinder => "cylinder",
        MaterialPreviewShape.Cone => "cone",
        MaterialPreviewShape.Capsule => "capsule",
        _ => "rounded_cube"
    };

    /// <summary>
    /// Falls back to the first option if the shape has none, and names the tiled plane separately.
    /// </summary>
    private void UpdateShapeAccessibility()
    {
        var option = Array.Find(PreviewShapes, candidate => candidate.Shape == _previewShape) ?? PreviewShapes[0];
        var shape = _previewShape == MaterialPreviewShape.Plane && _tilePlane
            ? "Tiled plane material preview"
            : option.Name + " material preview";
        AutomationProperties.SetName(_surface, shape + ". Drag to orbit; wheel to zoom.");
    }

    private void DisposeShapeControls()
    {
        _shapeOpenDescriptor?.RemoveValueChanged(_shapeButton, OnShapePopupChanged);
        _tilePlaneToggle.Checked -= OnTilePlaneChanged;
        _tilePlaneToggle.Unchecked -= OnTilePlaneChanged;
        foreach (var button in _shapeButtons.Values) button.Click -= OnShapeClicked;
    }

    private sealed record PreviewShapeOption(MaterialPreviewShape Shape, string Name, System.Windows.Media.ImageSource Icon);

    /// <summary>
    /// Read and Format are stored so SyncLightingControls can refresh each slider and readout; the
    /// write side lives only in the slider's ValueChanged handler.
    /// </summary>
    private sealed record LightingSlider(Slider Control, TextBlock Readout,
        Func<MaterialShowcaseSettings, double> Read, string Format);

    /// <summary>
    /// The stops stay fully transparent out to 42% of the radius, then darken to alpha 0x08 at 74%
    /// and 0x16 at the edge, with the centre set slightly above the middle.
    /// </summary>
    private static System.Windows.Media.Brush CreateShowcaseBackdrop()
    {
        // A calm, neutral translucent vignette behind the transparent 3D viewport.
        var brush = new System.Windows.Media.RadialGradientBrush
        {
            Center = new WpfPoint(0.5, 0.46),
            GradientOrigin = new WpfPoint(0.5, 0.46),
            RadiusX = 0.72,
            RadiusY = 0.72,
            GradientStops = new System.Windows.Media.GradientStopCollection
            {
                new(WpfColor.FromArgb(0, 0, 0, 0), 0.00),
                new(WpfColor.FromArgb(0, 0, 0, 0), 0.42),
                new(WpfColor.FromArgb(0x08, 0, 0, 0), 0.74),
                new(WpfColor.FromArgb(0x16, 0, 0, 0), 1.00)
            }
        };
        // Freezing makes the brush read-only, so WPF does not track it for changes.
        brush.Freeze();
        return brush;
    }
}
