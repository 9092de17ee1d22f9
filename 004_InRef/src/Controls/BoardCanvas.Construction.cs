/*
 * Holds the board canvas's per-instance state and sets it up. The state covers retained visuals,
 * brush and pen caches, scene-index grids, reusable scratch collections, timers and interaction
 * sessions. The constructor attaches the visual children and registers the tools. It then wires
 * the hover and hold-to-drag timers, the load and unload lifecycle, and the input events. It also
 * fills a case-insensitive table that maps keyboard command ids to actions. The camera is a single
 * world-to-screen matrix. Its M11 is read as the zoom, and the collaboration and bookmark methods
 * convert between that matrix and a camera given as a world-space viewport center plus a scale.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Models;
using InRef.Services;
using InRef.Tools;
using InRef.ViewModels;
using InRef.Tools.Text;
using InRef.Tools.Transform;
using Microsoft.Web.WebView2.Wpf;
using SkiaSharp;

using MediaBrushes = System.Windows.Media.Brushes;
using MediaPen = System.Windows.Media.Pen;
using BoardSceneCellKey = (int X, int Y);

namespace InRef.Controls
{
    public sealed partial class BoardCanvas : FrameworkElement
    {
        private readonly DrawingVisual _retainedNavigationBackdropVisual = new DrawingVisual();
        private readonly DrawingVisual _retainedNavigationVisual = new DrawingVisual();
        /// <summary>
        /// Bitmap sources waiting to be processed, in arrival order; both collections are
        /// concurrent types, so they can be written from more than one thread.
        /// </summary>
        private readonly ConcurrentQueue<string> _pendingBitmapAvailableSources = new ConcurrentQueue<string>();
        /// <summary>
        /// Used as a case-insensitive set, with byte values that are never read, so a source
        /// already waiting in the queue can be detected by name without scanning the queue.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _queuedBitmapAvailableSources = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<ImageItemViewModel> _observedItems = new HashSet<ImageItemViewModel>();
        private readonly HashSet<ImageItemViewModel> _observedVideoItems = new HashSet<ImageItemViewModel>();
        private readonly HashSet<ImageItemViewModel> _observedInlinePlayingVideoItems = new HashSet<ImageItemViewModel>();
        private readonly HashSet<BoardFeedbackNoteViewModel> _observedFeedbackNotes = new HashSet<BoardFeedbackNoteViewModel>();
        /// <summary>
        /// A negative value means no link pens have been built for any world scale yet, so the
        /// first lookup never matches.
        /// </summary>
        private double _linkPenScaleCache = -1.0;
        /// <summary>
        /// Brushes keyed by a packed ARGB value, so each distinct colour gets one brush instance.
        /// </summary>
        private readonly Dictionary<uint, Brush> _argbBrushCache = new Dictionary<uint, Brush>();
        private readonly Dictionary<ulong, MediaPen> _segmentationPenCache = new Dictionary<ulong, MediaPen>();
        private readonly Dictionary<ulong, MediaPen> _linkPenCache = new Dictionary<ulong, MediaPen>();
        private readonly Dictionary<ulong, MediaPen> _flowBoxBorderPenCache = new Dictionary<ulong, MediaPen>();
        /// <summary>
        /// A ConditionalWeakTable does not keep its keys alive, so an entry disappears once its
        /// view model is garbage-collected and needs no manual removal.
        /// </summary>
        private readonly ConditionalWeakTable<ImageItemViewModel, MediaTitleTextCacheEntry> _mediaTitleTextCache = new ConditionalWeakTable<ImageItemViewModel, MediaTitleTextCacheEntry>();
        private double _framePenScaleCache = -1.0;
        private double _gridPenScaleCache = -1.0;
        /// <summary>
        /// NaN compares unequal to every value, including itself, so the first comparison against
        /// any of these four fields always misses and forces the dot tile to be built.
        /// </summary>
        private double _gridDotTileStepCache = double.NaN;
        private double _gridDotTileRadiusCache = double.NaN;
        private double _gridDotTileViewportXCache = double.NaN;
        private double _gridDotTileViewportYCache = double.NaN;
        private readonly EditorToolTip _hoverToolTip = new EditorToolTip();
        private readonly DispatcherTimer _hoverTimer = new DispatcherTimer();
        /// <summary>
        /// -1 means no group polygon point is under the pointer.
        /// </summary>
        private int _hoverGroupPolyIndex = -1;
        /// <summary>
        /// Maps world coordinates to screen pixels; the matrices built in this file use a uniform
        /// scale with no rotation, so M11 alone gives the zoom.
        /// </summary>
        private Matrix _worldToScreen = Matrix.Identity;
        private double _smoothZoomTargetScale = 1.0;
        private Matrix _smoothZoomTargetMatrix = Matrix.Identity;
        /// <summary>
        /// Starts dirty so that the first scene query builds the grid index before it reads it.
        /// </summary>
        private bool _sceneIndexDirty = true;
        /// <summary>
        /// Fine and coarse grids hold item lists keyed by integer (X, Y) cell coordinates.
        /// </summary>
        private readonly Dictionary<BoardSceneCellKey, List<ImageItemViewModel>> _sceneCells = new Dictionary<BoardSceneCellKey, List<ImageItemViewModel>>();
        private readonly Dictionary<BoardSceneCellKey, List<ImageItemViewModel>> _sceneCoarseCells = new Dictionary<BoardSceneCellKey, List<ImageItemViewModel>>();
        private readonly List<ImageItemViewModel> _sceneOverflow = new List<ImageItemViewModel>();
        /// <summary>
        /// Records which cells each item was placed in.
        /// </summary>
        private readonly Dictionary<ImageItemViewModel, SceneMembership> _sceneMembership = new Dictionary<ImageItemViewModel, SceneMembership>();
        private List<ImageItemViewModel> _sceneAllItems = new List<ImageItemViewModel>();
        private Rect _sceneCoverageBounds = Rect.Empty;
        /// <summary>
        /// An empty rect marked valid means the coverage bounds currently cover nothing.
        /// </summary>
        private bool _sceneCoverageBoundsValid = true;
        private Dictionary<Guid, ImageItemViewModel?> _sceneItemsById = new Dictionary<Guid, ImageItemViewModel?>();
        private Dictionary<Guid, List<ImageItemViewModel>> _sceneChildrenByParent = new Dictionary<Guid, List<ImageItemViewModel>>();
        private readonly Dictionary<ImageItemViewModel, Guid?> _sceneParentByItem = new Dictionary<ImageItemViewModel, Guid?>();
        /// <summary>
        /// Work collections kept as fields and reused across queries and geometry updates.
        /// </summary>
        private readonly HashSet<ImageItemViewModel> _sceneQueryFoundScratch = new HashSet<ImageItemViewModel>();
        private readonly List<ImageItemViewModel> _sceneQueryOrderedScratch = new List<ImageItemViewModel>();
        private readonly HashSet<ImageItemViewModel> _sceneGeometryAffectedScratch = new HashSet<ImageItemViewModel>();
        private readonly HashSet<Guid> _sceneGeometryAncestorIdsScratch = new HashSet<Guid>();
        private readonly Dictionary<Guid, Rect> _sceneGeometryBoundsScratch = new Dictionary<Guid, Rect>();
        private readonly Dictionary<Guid, Rect> _frameBoundsCacheScratch = new Dictionary<Guid, Rect>();
        private readonly List<ImageItemViewModel> _frameVisibleItemsScratch = new List<ImageItemViewModel>();
        private readonly HashSet<ImageItemViewModel> _overviewNonFineFoundScratch = new HashSet<ImageItemViewModel>();
        private readonly List<ImageItemViewModel> _overviewNonFineOrderedScratch = new List<ImageItemViewModel>();
        private readonly List<KeyValuePair<BoardSceneCellKey, CellOverviewEntry>> _cellOverviewEvictionScratch = new List<KeyValuePair<BoardSceneCellKey, CellOverviewEntry>>();
        private Rect _cachedSceneQueryRect = Rect.Empty;
        private readonly BoundedSceneQuery _boundedSceneQuery = new BoundedSceneQuery();
        private readonly DrawingGroup _boardSceneDrawing = new DrawingGroup();
        private readonly Stopwatch _realMousePerformanceTimer = new Stopwatch();
        private readonly List<double> _realMouseInputEventTimesMs = new List<double>();
        private readonly List<double> _realMouseRenderEventTimesMs = new List<double>();
        private readonly List<double> _realMouseRenderDurationsMs = new List<double>();
        private readonly List<double> _realMouseZoomPresentationEventTimesMs = new List<double>();
        private readonly List<double> _realMouseDisplayedWorldScales = new List<double>();
        private readonly List<bool> _realMouseZoomAnimationActiveStates = new List<bool>();
        private readonly Dictionary<Guid, BitmapSource> _snipLiveVideoFrames = new Dictionary<Guid, BitmapSource>();
        private readonly Dictionary<Guid, LiveVideoForegroundClipCacheEntry> _liveVideoForegroundClipCache = new Dictionary<Guid, LiveVideoForegroundClipCacheEntry>();
        private readonly Dictionary<BoardSceneCellKey, CellOverviewEntry> _cellOverviewCache = new Dictionary<BoardSceneCellKey, CellOverviewEntry>();
        private readonly Dictionary<string, HashSet<BoardSceneCellKey>> _cellOverviewSourceWaiters = new Dictionary<string, HashSet<BoardSceneCellKey>>(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<BoardSceneCellKey> _cellOverviewRefreshQueue = new Queue<BoardSceneCellKey>();
        private readonly HashSet<BoardSceneCellKey> _cellOverviewRefreshQueued = new HashSet<BoardSceneCellKey>();
        private readonly List<KeyValuePair<BoardSceneCellKey, List<ImageItemViewModel>>> _visibleCellOverviewScratch = new List<KeyValuePair<BoardSceneCellKey, List<ImageItemViewModel>>>();
        private readonly Dictionary<BoardSceneCellKey, KeyValuePair<BoardSceneCellKey, List<ImageItemViewModel>>> _visibleCellOverviewByKeyScratch = new Dictionary<BoardSceneCellKey, KeyValuePair<BoardSceneCellKey, List<ImageItemViewModel>>>();
        private readonly HashSet<BoardSceneCellKey> _builtCellOverviewKeysScratch = new HashSet<BoardSceneCellKey>();
        private readonly DrawingVisual _arrowDragVisual = new NonHitTestDrawingVisual();
        private readonly Dictionary<Guid, Rect> _arrowGestureFrameBoundsCache = new Dictionary<Guid, Rect>();
        private readonly InRef.Tools.Arrow.ArrowTransformInteraction _arrowTransform = new InRef.Tools.Arrow.ArrowTransformInteraction();
        private readonly List<ImageItemViewModel> _smartPenSurfaces = new List<ImageItemViewModel>(32);
        private readonly HashSet<ImageItemViewModel> _smartPenEqualZ = new HashSet<ImageItemViewModel>();
        /// <summary>
        /// Room for 32 sampled paint values, plus a 4-byte buffer for the channels of one pixel.
        /// </summary>
        private readonly uint[] _smartPenSampledPaint = new uint[32];
        private readonly byte[] _smartPenPixel = new byte[4];
        private readonly List<Point> _penPointsWorld = new List<Point>();
        /// <summary>
        /// Stroke width in world units, so its on-screen thickness changes with zoom.
        /// </summary>
        private double _penStrokeWidthWorld = 4.0;
        /// <summary>
        /// A -1 epoch and NaN scale and smoothing never match real values, so the first pen preview
        /// is always rebuilt.
        /// </summary>
        private long _cachedPenPreviewEpoch = -1L;
        private double _cachedPenPreviewWorldScale = double.NaN;
        private double _cachedPenPreviewSmoothing = double.NaN;
        private readonly DrawingVisual _penCursorVisual = new NonHitTestDrawingVisual();
        private readonly DrawingVisual _activeToolCursorVisual = new NonHitTestDrawingVisual();
        private readonly ConditionalWeakTable<ImageItemViewModel, AuthoredContentEntry> _authoredContentCache = new ConditionalWeakTable<ImageItemViewModel, AuthoredContentEntry>();
        private readonly ImageItemDrawingCache _imageItemDrawingCache = new ImageItemDrawingCache(2048, 134217728L);
        private readonly ConditionalWeakTable<ImageItemViewModel, StrokeGeometryCacheEntry> _strokeGeometryCache = new ConditionalWeakTable<ImageItemViewModel, StrokeGeometryCacheEntry>();
        private readonly Dictionary<Guid, ModelOutlineRequest> _pendingModelOutlines = new Dictionary<Guid, ModelOutlineRequest>();
        private readonly BoardBackgroundPresenter _boardBackgroundPresenter = new BoardBackgroundPresenter();
        /// <summary>
        /// Empty rect, NaN scale and a -1 epoch together mean no pan render cache has been captured
        /// yet.
        /// </summary>
        private Rect _panRenderCacheWorldRect = Rect.Empty;
        private double _panRenderCacheScale = double.NaN;
        private long _panRenderCacheContentEpoch = -1L;
        private readonly Dictionary<Guid, Rect> _itemDragFrameBoundsCache = new Dictionary<Guid, Rect>();
        private readonly SelectionBracketDrawingCache _selectionBracketDrawings = new SelectionBracketDrawingCache();
        private readonly Dictionary<string, Action> _boardKeyHandlers = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        private readonly BoardToolManager _toolManager = new BoardToolManager();
        private readonly DispatcherTimer _holdToDragTimer = new DispatcherTimer();
        private HashSet<ImageItemViewModel> _boxSelectionCandidates = new HashSet<ImageItemViewModel>();
        private HashSet<ImageItemViewModel> _boxSelectionCandidateScratch = new HashSet<ImageItemViewModel>();
        private readonly Dictionary<Guid, Rect> _boxSelectionFrameBoundsCache = new Dictionary<Guid, Rect>();
        private int _dragGroupPolyIndex = -1;
        private Rect _autoParentFeedbackTargetBounds = Rect.Empty;
        private Rect _autoParentFeedbackDraggedBounds = Rect.Empty;
        private readonly Dictionary<string, Action> _eyedropperKeyHandlers = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        private readonly BoardSmartAlignmentController _smartAlignmentController = new BoardSmartAlignmentController();
        private double _tableEditDefaultFontSize = 13.0;
        /// <summary>
        /// Text and hyperlink spans saved when inline editing begins, used to restore the content
        /// if the edit is abandoned.
        /// </summary>
        private string _inlineEditBackup = "";
        private string _inlineEditPreviousText = string.Empty;
        private List<TextHyperlinkSpan> _inlineEditLinks = new List<TextHyperlinkSpan>();
        private List<TextHyperlinkSpan> _inlineEditLinksBackup = new List<TextHyperlinkSpan>();
        private readonly ConditionalWeakTable<ImageItemViewModel, NoteTextFitCacheEntry> _noteTextFitCache = new ConditionalWeakTable<ImageItemViewModel, NoteTextFitCacheEntry>();
        private readonly LiveCropSession _liveCrop = new LiveCropSession();
        private readonly ImageWarpInteraction _imageWarpInteraction = new ImageWarpInteraction();
        private readonly HashSet<ImageItemViewModel> _transformSceneGeometryDirtyItems = new HashSet<ImageItemViewModel>();

        public BoardCanvas()
        {
            AddVisualChild(_retainedNavigationBackdropVisual);
            AddVisualChild(_retainedNavigationVisual);
            AddVisualChild(_penCursorVisual);
            AddVisualChild(_activeToolCursorVisual);
            AddVisualChild(_arrowDragVisual);
            // Focusable lets the canvas receive the KeyDown, KeyUp and TextInput events hooked
            // below. A null FocusVisualStyle hides the focus rectangle, and ClipToBounds keeps
            // drawing inside the control's area.
            Focusable = true;
            FocusVisualStyle = null;
            SnapsToDevicePixels = true;
            ClipToBounds = true;
            // Registers one instance of each of the nine tools with the tool manager when the
            // canvas is constructed.
            _toolManager.Register(new InRef.Tools.PenTool());
            _toolManager.Register(new InRef.Tools.Text.TextTool());
            _toolManager.Register(new InRef.Tools.Placement.BoardItemPlacementTool());
            _toolManager.Register(new InRef.Tools.Arrow.ArrowTool());
            _toolManager.Register(new InRef.Tools.Transform.TransformTool());
            _toolManager.Register(new InRef.Tools.Raster.RasterPaintTool());
            _toolManager.Register(new InRef.Tools.Raster.BoardBrushTool());
            _toolManager.Register(new InRef.Tools.Selection.ParentingTool());
            _toolManager.Register(new InRef.Tools.Selection.SelectionTool());

            // Opens at the mouse position. StaysOpen keeps it from closing on outside clicks, so
            // it closes through the hover logic or CloseHoverTooltip instead.
            _hoverToolTip.Placement = PlacementMode.MousePoint;
            _hoverToolTip.PlacementTarget = this;
            _hoverToolTip.StaysOpen = true;
            _hoverToolTip.Closed += OnHoverTooltipClosed;
            // Wheel input over the tooltip goes to the canvas's own wheel handler, so zooming
            // keeps working while the pointer is over the tooltip.
            _hoverToolTip.PreviewMouseWheel += OnMouseWheel;
            // Replaces the timer created at the field with one that runs at Background priority
            // and fires 450 ms after it is started.
            _hoverTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(450)
            };
            _hoverTimer.Tick += (_, _) =>
            {
                // Stops at once, so each start yields at most one tick. The tooltip opens only if
                // showing is still allowed and the pending item is still the exact item under the
                // pointer, which means the pointer has stayed on the same item for the full delay.
                _hoverTimer.Stop();
                if (!CanShowHoverTooltip())
                    return;
                if (_pendingHoverItem is null)
                    return;
                if (!ReferenceEquals(_pendingHoverItem, _hoverItem))
                    return;

                // Builds the content from the values recorded when the hover began, not from a
                // fresh lookup.
                _hoverToolTip.Content = BuildHoverTooltipContent(
                    _pendingHoverItem,
                    _pendingHoverBoundsWorld,
                    _pendingHoverChildCount);
                _hoverToolTip.IsOpen = true;
            };

            // A press that is held for 220 ms without being released is what starts a
            // hold-to-drag.
            _holdToDragTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(220)
            };
            _holdToDragTimer.Tick += (_, _) =>
            {
                // The timer is stopped before the drag attempt, so it cannot tick again while the
                // drag is starting.
                StopHoldToDragTimer();
                TryBeginHoldToDrag();
            };

            Loaded += (_, _) =>
            {
                // Unsubscribing first keeps the handler from being attached twice when Loaded is
                // raised more than once for the same canvas. The event is reached through the type
                // name, so the subscription is removed again in Unloaded.
                BoardBackgroundService.BackgroundChanged -= OnBoardBackgroundChanged;
                BoardBackgroundService.BackgroundChanged += OnBoardBackgroundChanged;
                Focus();
                // Restores the saved camera once the canvas is loaded and has a layout size.
                RestorePresentedBoardViewCamera();
                InvalidateVisual();
            };
            Unloaded += (_, _) =>
            {
                // Teardown on unload: cancels queued redraws and pending cache priming, saves the
                // camera, stops zoom animation, restores the GC latency mode and closes the hover
                // tooltip and table-edit popup.
                CancelQueuedBoardSceneRedraw();
                // Saves the current camera so a later Loaded can restore it with
                // RestorePresentedBoardViewCamera.
                RememberPresentedBoardViewCamera();
                BoardBackgroundService.BackgroundChanged -= OnBoardBackgroundChanged;
                CancelPendingPanRenderCachePrime();
                StopSmoothZoomAnimation();
                RestoreNavigationGcLatencyMode();
                // The hover item is cleared before the tooltip is closed, so a pending hover tick
                // finds no match and does not reopen it.
                _hoverItem = null;
                CloseHoverTooltip();
                if (_tableEditPopup?.IsOpen == true)
                    _tableEditPopup.IsOpen = false;
            };
            // The Preview variants are tunnelling events, so the canvas gets mouse input before
            // any descendant element does.
            PreviewMouseWheel += OnMouseWheel;
            PreviewMouseDown += OnMouseDown;
            PreviewMouseUp += OnMouseUp;
            PreviewMouseMove += OnMouseMove;
            LostMouseCapture += OnLostMouseCapture;
            MouseLeave += OnMouseLeave;
            LostKeyboardFocus += OnLostKeyboardFocus;
            KeyDown += OnKeyDown;
            KeyUp += OnKeyUp;
            TextInput += OnTextInput;
            // Command ids map to actions in a case-insensitive table. Handlers that change content
            // first cancel an unfinished pen stroke.
            _boardKeyHandlers["board.delete_selected"] = () =>
            {
                if (IsPenDrawing)
                    CancelPenStroke();
                DeleteSelected();
            };
            _boardKeyHandlers["board.frame_selection"] = () =>
            {
                // Frames the selection when the view model exists and something is selected.
                // Otherwise, including when there is no view model, it frames everything.
                if (ViewModel is { Board.SelectionCount: > 0 })
                    FrameSelection();
                else
                    FrameAll();
            };
            _boardKeyHandlers["board.select_all"] = SelectAll;
            _boardKeyHandlers["board.zoom_1_to_1"] = Zoom1To1;
            _boardKeyHandlers["board.normalize_size"] = NormalizeSizeSelected;
            _boardKeyHandlers["board.arrange_selection"] = ArrangeSelected;
            _boardKeyHandlers["board.reset_rotation"] = ResetSelectedRotation;
            _boardKeyHandlers["board.mirror_horizontal"] = () => MirrorSelected(horizontal: true);
            _boardKeyHandlers["board.mirror_vertical"] = () => MirrorSelected(horizontal: false);
            _boardKeyHandlers["board.crop_selection"] = () =>
            {
                // Crop applies only when exactly one item is selected; a null view model gives a
                // null count, which is not equal to 1.
                if (ViewModel?.Board.SelectionCount == 1)
                    BeginCropForSelection();
            };
            _boardKeyHandlers["board.toggle_snap"] = () =>
            {
                if (ViewModel is null)
                    return;
                ViewModel.SnapEnabled = !ViewModel.SnapEnabled;
                // While drawing, the preview point is snapped again at the last known mouse
                // position, so the new snap setting takes effect without waiting for the mouse to
                // move.
                if (IsPenDrawing)
                {
                    var previewPoint = ResolvePenPreviewSnap(ViewModel, _lastMouseWorld);
                    UpdatePenPreviewPoint(previewPoint);
                }
                RefreshPenHoverFeedback(ViewModel, _hasMousePos);
            };
            _boardKeyHandlers["board.toggle_arrow_tool"] = () =>
            {
                if (ViewModel is null)
                    return;
                // A stroke and polyline in progress are cancelled before the tool switches, so no
                // half-finished pen state carries over to the arrow tool.
                if (IsPenDrawing)
                {
                    CancelPenStroke();
                    CancelPenPolyline();
                }
                ViewModel.ArrowToolEnabled = !ViewModel.ArrowToolEnabled;
                ViewModel.StatusText = ViewModel.ArrowToolEnabled
                    ? "Arrow tool enabled. Drag between object snap points, or drag in empty space for a free arrow."
                    : "Arrow tool disabled.";
                RefreshBoardInteractionStatus();
                RequestInvalidate();
            };
            _boardKeyHandlers["board.join_selected_strokes"] = () =>
            {
                if (IsPenDrawing)
                    CancelPenStroke();
                CancelPenPolyline();
                // Comparing with true treats a null view model as "cannot join".
                if (ViewModel?.CanJoinSelection() == true)
                    ViewModel.JoinSelection();
            };
            // Cancels any stroke or polyline in progress before stepping the history back; redo
            // below does the same before stepping forward.
            _boardKeyHandlers["board.undo"] = () =>
            {
                if (IsPenDrawing)
                    CancelPenStroke();
                CancelPenPolyline();
                ViewModel?.Undo();
            };
            _boardKeyHandlers["board.redo"] = () =>
            {
                if (IsPenDrawing)
                    CancelPenStroke();
                CancelPenPolyline();
                ViewModel?.Redo();
            };
            // Eyedropper shortcuts go into their own handler table, not the board table.
            InitializeEyedropperKeyHandlers();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Measure must not report an infinite size, so each infinite dimension is replaced
            // with MaximumImageItemScale and each finite one is taken as offered.
            return new Size(
                double.IsInfinity(availableSize.Width) ? MaximumImageItemScale : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? MaximumImageItemScale : availableSize.Height);
        }

        /// <summary>
        /// Reads only M11, which equals the zoom because the camera matrices built here scale X and
        /// Y equally and have no rotation.
        /// </summary>
        private double WorldScale => _worldToScreen.M11;

        public bool CanActivateViewBookmark()
        {
            MainViewModel? viewModel = ViewModel;
            // A bookmark can be activated only when a view model exists, no modal edit mode is on,
            // no element holds mouse capture and no drag, pan, box selection, link, transform,
            // eraser, snip, gradient or pen gesture is in progress.
            if (viewModel is null ||
                viewModel.IsRasterImageEditMode ||
                viewModel.HasPendingBoardItemPlacement ||
                viewModel.SnipToolEnabled ||
                viewModel.ParentingMode.IsActive ||
                IsInlineEditOpen ||
                IsTableEditOpen ||
                Mouse.Captured is not null)
            {
                return false;
            }

            return !_panning &&
                   !_draggingItem &&
                   !_pendingItemDrag &&
                   !_boxSelecting &&
                   !_boxSelectionArmed &&
                   !_draggingGroupPolyPoint &&
                   !_draggingLink &&
                   !_transformDragging &&
                   !_eraserDragging &&
                   !_snipDragging &&
                   !_eyedropperGradientDragging &&
                   !IsPenDrawing;
        }

        public bool TryCaptureViewBookmarkCamera(out BoardCameraPresence camera)
        {
            camera = default;
            // A canvas with no layout size has no viewport center to record.
            if (ActualWidth <= 0 || ActualHeight <= 0)
                return false;

            // Stops any zoom animation first, so the recorded camera is the matrix in force at
            // that moment and the animation does not move on from it afterwards.
            StopSmoothZoomAnimation();
            camera = CaptureCollaborationCamera();
            // The bookmark view model gets the final say; a camera it cannot normalize makes the
            // capture fail.
            return BoardViewBookmarkViewModel.TryNormalizeCamera(camera, out camera);
        }

        public BoardCameraPresence CaptureCollaborationCamera()
        {
            // Screen center of the viewport, with negative sizes clamped to zero. For an 800x600
            // canvas this is (400, 300), which is then mapped back into world space.
            var viewportCenter = new Point(
                Math.Max(0.0, ActualWidth) * 0.5,
                Math.Max(0.0, ActualHeight) * 0.5);
            Point world = ScreenToWorld(viewportCenter);

            return new BoardCameraPresence(world.X, world.Y, WorldScale);
        }

        public bool ApplyCollaborationCamera(
            BoardCameraPresence camera,
            bool navigationActive = true)
        {
            if (!camera.IsValid || ActualWidth <= 0 || ActualHeight <= 0)
                return false;

            // Clamps the requested zoom to the canvas's allowed range, so a remote camera cannot
            // push the view past the local limits.
            double scale = Math.Clamp(
                camera.WorldToScreenScale,
                MinWorldScale,
                MaxWorldScale);
            // The translation places the camera's world center at the viewport center. For an
            // 800x600 canvas, center (100, 50) and scale 2, the offsets are 400-200=200 and
            // 300-100=200. The world point (100, 50) then maps to (2*100+200, 2*50+200) = (400,
            // 300).
            var next = new Matrix(
                scale,
                0,
                0,
                scale,
                (ActualWidth * 0.5) - (camera.CenterX * scale),
                (ActualHeight * 0.5) - (camera.CenterY * scale));
            // Returns false with no redraw when the resulting matrix is unchanged.
            if (_worldToScreen.Equals(next))
                return false;

            StopSmoothZoomAnimation();
            // Callers can pass false to apply the camera without marking it as user navigation.
            if (navigationActive)
                MarkNavigationActivity();
            SetWorldToScreen(next);
            InvalidateVisual();
            return true;
        }

        public Point ProjectCollaborationPoint(CollaborationPoint worldPoint)
        {
            // Uses the current matrix as it stands; the result can fall outside the canvas when
            // the point is not in view.
            return _worldToScreen.Transform(new Point(worldPoint.X, worldPoint.Y));
        }
    }
}
