/*
 * Draws an interactive board of image items, links and feedback notes as a WPF element, and keeps
 * it in sync with a MainViewModel and that view model's current board. When the ViewModel property
 * changes, the canvas detaches from the old view model's streamer, board and collection events and
 * attaches to the new one's. Change notifications from those sources arrive at RequestInvalidate
 * and its siblings. These funnel into one dispatcher callback, guarded by an Interlocked flag, so
 * a burst of notifications becomes a single InvalidateVisual. While panning, item dragging or
 * transform dragging use retained visuals, redraw requests are dropped, and overlays are drawn on
 * five retained child visuals layered over the canvas's own rendering.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using InRef.Geom;
using InRef.Systems.Boards.Application;
using InRef.Tools.Arrow;
using InRef.Tools.Text;
using InRef.Tools.Transform;
using InRef.Tools;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
	/// <summary>
	/// Supplies a plain FrameworkElementAutomationPeer so UI automation can see the custom element.
	/// </summary>
	protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);

	/// <summary>
	/// Must stay equal to the number of non-throwing arms in GetVisualChild. WPF walks indices 0 to
	/// Count-1, so a mismatch either hides a visual or hits the ArgumentOutOfRangeException arm.
	/// </summary>
	protected override int VisualChildrenCount => 5;

	/// <summary>
	/// Index order is z-order: WPF draws children in ascending index above the element's own
	/// OnRender content, so the navigation backdrop sits lowest and the arrow drag visual is
	/// topmost.
	/// </summary>
	protected override Visual GetVisualChild(int index) => index switch
	{
		0 => _retainedNavigationBackdropVisual,
		1 => _retainedNavigationVisual,
		2 => _penCursorVisual,
		3 => _activeToolCursorVisual,
		4 => _arrowDragVisual,
		_ => throw new ArgumentOutOfRangeException(nameof(index))
	};

	/// <summary>
	/// Accepts the whole arranged size as given; nothing is laid out for the visual children here.
	/// </summary>
	protected override Size ArrangeOverride(Size finalSize) => finalSize;

	private const double MaxWorldScale = 32.0;

	// Debounce: batch multiple notifications within a single render into one redraw.
	private int _invalidatePending;
	/// <summary>
	/// Holds the single queued redraw so a later request can raise its priority instead of queuing
	/// a second one. The dispatched callback sets it back to null when it runs.
	/// </summary>
	private DispatcherOperation? _invalidateOperation;

	private int _streamingInvalidateRequested;
	private int _streamingInvalidationActive;
	private DispatcherTimer? _streamingInvalidationTimer;

	private const int StreamingNavigationQuietMilliseconds = 90;
	private const int MaxStreamingNotificationsPerTick = 256;
	private const double WheelZoomNotchFactor = 1.12;
	private const double SmoothZoomTimeConstantSeconds = 0.030;
	private const double SmoothZoomSnapLogScale = 0.001;
	private const double SmoothZoomMaximumLogStepPerFrame = 0.0769610411361284;
	private const double SmoothZoomMaximumTargetLeadLogScale = 0.91;

	/// <summary>
	/// Set by HookBoard and cleared at the end of UnhookBoard. UnhookBoard only uses it as a guard
	/// and returns early while it is null, so an unhook without a matching hook does nothing.
	/// </summary>
	private MainViewModel? _hookedVm;
	/// <summary>
	/// Records the board that RehookBoardItems subscribed to, taken from vm.Board at hook time.
	/// </summary>
	private BoardViewModel? _hookedBoard;

	private const double MinimumGridSpacingPixels = 24.0;
	private const double MaximumGridLinesPerAxis = 450.0;
	private const double ImageCornerRadiusScreenPx = 6.0;
	private const double ImageTitleBarHeightWorld = 20.0;
	private const double ImageTitleBarPadXWorld = 8.0;
	private const double ImageTitleBarPadYWorld = 2.0;
	private const double ImageTitleFontSizeWorld = 12.0;
	private const double ImageFrameThicknessScreenPx = 3.0;
	private const double MinWorldScale = 0.005;
	private Color _linkTextColorCache;
	private Color _linkControlColorCache;
	private Color _linkBorderColorCache;
	private Pen? _penLink;
	private Pen? _penLinkSelected;
	private Pen? _penLinkGhost;
	private Func<uint, Brush>? _argbBrushResolver;
	private Brush? _brushPort;
	private Brush? _brushPortHover;
	private Pen? _penPort;
	private bool _renderErrorLogged;
	private Color _frameBorderColorCache;
	private Color _frameMutedColorCache;
	private Color _frameSelectionColorCache;
	private Color _frameControlColorCache;
	private Pen? _penFrame;
	private Pen? _penFrameLocked;
	private Pen? _penSelected;
	private Pen? _penSelectedLocked;
	private Brush? _handleFill;
	private Brush? _handleFillActive;
	private Brush? _handleGlyph;
	private Brush? _handleFillLocked;
	private Pen? _penHandle;
	private Pen? _penHandleLocked;
	private Pen? _penGridMinor;
	private Pen? _penGridMajor;
	private Pen? _penGridAxis;
	private Brush? _brushGridDot;
	private DrawingBrush? _gridDotTileBrush;
	private Color _gridTextColorCache;
	private Color _gridAccentColorCache;
	private ImageItemViewModel? _hoverItem;
	private ImageItemViewModel? _pendingHoverItem;
	private Rect _pendingHoverBoundsWorld;
	private int _pendingHoverChildCount;
	private ImageItemViewModel? _hoverFlowPortItem;
	private BoardLinkViewModel.Port _hoverFlowPort;
	private bool _hoverFlowPortValid;
	private DispatcherTimer? _navigationGcLatencyTimer;
	private GCLatencyMode? _navigationPreviousGcLatencyMode;
	private long _lastNavigationActivityTick;
	private long _navigationActivityEpoch;
	private long _navigationSettledEpoch;
	private int _navigationSettlePending;
	private bool _smoothZoomActive;
	private long _smoothZoomLastFrameTimestamp;
	private int _smoothZoomLastDirection;
	/// <summary>
	/// Checked only inside the dispatched redraw callback, not in RequestInvalidate. While panning,
	/// requests still queue a callback, but the callback then drops the redraw.
	/// </summary>
	private bool _panning;
	private MouseButton? _panOwnerButton;
	private Point _panStartScreen;
	private Point _panPreviousScreen;
	private Matrix _panStartMatrix;
	private const long MaxIndexedCellsPerItem = 128L;
	private const long MaxCoordinateCellsPerQuery = 4096L;
	private const int MaxRetainedCellOverviewEntries = 1536;
	private const int TargetRetainedCellOverviewEntries = 1280;
	private int _sceneIndexFullRebuildCount;
	private BoardViewModel? _indexedBoard;
	private long _cellOverviewAccessEpoch;
	private IReadOnlyList<ImageItemViewModel>? _cachedSceneQueryResult;
	private bool _cachedSceneQueryPreservesZOrder;
	private SceneQueryMetrics _lastSceneQueryMetrics;
	private bool _boardSceneConnected;
	private int _boardSceneLayoutRenderCount;
	private (int DrawableObjects, int DrawnObjects, int FullResolutionItems, int LightweightItems) _boardSceneFrameCounters;
	private DispatcherOperation? _boardSceneRedrawOperation;
	private bool _boardViewCameraRestorePending;
	private long _renderPerformanceSequence;
	private long _performanceTestViewportGeneration;
	private string? _lastRenderPerformanceError;
	private double? _realMouseMouseUpEventTimeMs;
	private double? _realMouseMouseUpHandlerCompletedTimeMs;
	private double? _realMouseReleasePresentedFrameTimeMs;
	private int _realMouseMouseUpEventCount;
	private bool _realMousePerformanceTracking;
	private bool _realMouseTrackWheelOnly;
	private bool _realMouseTrackActiveGestureOnly;
	private bool _realMouseZoomPresentationTrackingHooked;
	private bool _realMouseHasLastWheelTargetScale;
	private double _realMouseLastWheelTargetScale;
	private int _realMouseNoOpWheelInputEventCount;
	private Point? _realMouseLastTrackedScreenPosition;
	private bool _realMouseRetainedCompositorFramePending;
	private bool _realMouseRetainedCompositorRenderingHooked;
	private int _realMouseDraggingInputEventCount;
	private Guid? _realMouseDraggedItemId;
	private int _realMouseFullBoardRenderCountDuringGesture;
	private double _realMouseMinimumWorldScale;
	private double _realMouseMaximumWorldScale;
	private bool _fullUiSelectionTraceActive;
	private int _fullUiSelectionTraceSequence;
	private BoardVideoOverlayHost? _liveVideoCaptureHost;
	private BoardInlineVideoHost? _inlineVideoCaptureHost;
	private bool? _lastNotifiedBoardToolInputOwnership;
	private VideoOverlayState? _localToolCursorVideoOverlayState;
	private const int CellOverviewPixelWidth = 256;
	private const int CellOverviewPixelHeight = 128;
	private const int CellOverviewPreviewDecodeWidth = 64;
	private const int MaxCellOverviewBuildsPerRender = 1;
	private const int MaxCellOverviewRefreshesPerRender = 1;
	private const int MaxCellOverviewAdmissionRetriesPerRender = 1;
	private const int MaxPendingCellOverviewCompositions = 8;
	private const int MaxPendingCellOverviewRequests = 32;
	private const int MaxPendingPackedCellOverviewRequests = 256;
	private const int CellOverviewAdmissionRetryDelayMilliseconds = 31000;
	private int _cellOverviewProbeCursor;
	private int _lastCellOverviewVisibleCellCount;
	private int _lastCellOverviewBuildCount;
	private int _lastCellOverviewBitmapDrawCount;
	private int _lastCellOverviewFallbackDrawCount;
	private int _pendingCellOverviewCompositions;
	private bool? _navigationCellOverviewMode;
	private bool _lastRenderedCellOverviewMode;
	private DispatcherTimer? _cellOverviewAdmissionRetryTimer;
	private bool _draggingLink;
	private ImageItemViewModel? _linkFromItem;
	private BoardLinkViewModel.Port _linkFromPort;
	private Point _linkFromWorld;
	private Point _linkDragWorld;
	private uint _arrowGestureColorArgb;
	private ImageItemViewModel? _linkHoverToItem;
	private BoardLinkViewModel.Port _linkHoverToPort;
	private bool _linkHoverHasTarget;
	private bool _arrowDragRetainedVisualVisible;
	private long _arrowDragRetainedVisualUpdateCount;
	private const double DefaultEraserDiameterPx = 22.0;
	private bool _eraserDragging;
	private ImageItemViewModel? _hoverSegmentGroup;
	private GroupSegmentationResolver.Address _hoverSegmentAddress;
	private bool _hoverSegmentValid;
	private uint _penGestureColorArgb;
	private IReadOnlyList<uint>? _penGestureGradientArgb;
	private bool _penGesturePaintCaptured;
	private ImageItemViewModel? _penGestureStyleSource;
	internal const int MaxSmartPenCandidateVisits = 512;
	internal const int MaxSmartPenSurfaces = 32;
	private Brush? _smartPenPresentedBackground;
	private Brush? _smartPenPresentedGradient;
	private PenInteractionState _penState;
	private Point _penStartWorld;
	private Point _penLastWorld;
	private Point _penPreviewWorld;
	private bool _penHasPreviewPoint;
	private PenStrokeJoinCandidate? _penHoverJoinCandidate;
	private PenStrokeJoinCandidate? _penStartJoinCandidate;
	private PenStrokeJoinCandidate? _penEndJoinCandidate;
	private bool _penCloseToOwnStart;
	private bool _penPolylineActive;
	private Point _penPolylineAnchorWorld;
	private PenStrokeJoinCandidate? _penPolylineAnchorJoinCandidate;
	private long _penPreviewEpoch;
	private bool _cachedPenPreviewStraight;
	private List<Point>? _cachedPenPreviewPoints;
	private bool _penCursorVisualVisible;
	private long _penCursorVisualUpdateCount;
	private bool _activeToolCursorVisualVisible;
	private long _activeToolCursorVisualUpdateCount;
	private ImageSource? _activeToolCursorIconSource;
	private ImageBrush? _activeToolCursorOpacityMask;
	private int _authoredContentBuildCount;
	private const double FeedbackMarkerRadiusWorld = 10.0;
	private int _imageItemDrawingBuildCount;
	private const int PanCacheMaximumItemsPerSlice = 32;
	private const double PanCacheSliceBudgetMilliseconds = 1.5;
	private PanCacheBuild? _panCacheBuild;
	private DispatcherOperation? _panCacheBuildOperation;
	private const double PanRenderCacheOverscanScreenPixels = 1024.0;
	private const double PanRenderCacheTrailingScreenPixels = 256.0;
	private const double PanRenderCacheInitialScreenPixels = 768.0;
	private const int PanRenderCachePrimeIdleDelayMilliseconds = 750;
	private IReadOnlyList<ImageItemViewModel>? _panRenderCacheItems;
	private DrawingGroup? _panRenderDrawing;
	private MainViewModel? _panRenderCacheViewModel;
	private BoardViewModel? _panRenderCacheBoard;
	private int _panRenderCachePrefetchCandidates;
	private int _panRenderCacheVisibleCandidates;
	private int _panRenderCacheVisibleMediaItems;
	private Vector _panRenderCacheDirectionScreen;
	private int _panPerformanceCacheBuildCount;
	private int _panPerformanceTransformHitCount;
	private int _panPerformanceTransformMissCount;
	private string? _panPerformanceLastError;
	private ViewportState? _panRenderCacheView;
	private Dictionary<Guid, List<ImageItemViewModel>>? _panRenderCacheChildrenByParent;
	private int _panRenderPrimePending;
	private DispatcherTimer? _panRenderPrimeTimer;
	private MainViewModel? _panRenderPrimeViewModel;
	private ViewportState? _panRenderPrimeView;
	private long _panRenderPrimeContentEpoch;
	private bool _retainedNavigationVisualActive;
	private long _panRenderContentEpoch;
	private bool _panGestureHasRetainedSnapshot;
	private bool _panGestureNeedsRenderCache;
	/// <summary>
	/// A non-null backdrop together with _transformDragging suppresses redraws both when they are
	/// requested and when the queued callback runs.
	/// </summary>
	private DrawingGroup? _itemDragBackdropDrawing;
	private List<ImageItemViewModel>? _itemDragRenderItems;
	private Dictionary<Guid, List<ImageItemViewModel>>? _itemDragChildrenByParent;
	private ViewportState? _itemDragRenderView;
	private int _itemDragPrefetchCandidates;
	private int _itemDragVisibleCandidates;
	private int _itemDragVisibleMediaItems;
	/// <summary>
	/// While set, RequestInvalidate returns right after marking content dirty and never queues a
	/// redraw.
	/// </summary>
	private bool _draggingItem;
	private Point _dragStartWorld;
	private Dictionary<ImageItemViewModel, Point>? _dragStartPositions;
	private HashSet<ImageItemViewModel>? _dragMovementRoots;
	private ImageItemViewModel? _dragPrimaryItem;
	private IDisposable? _itemDragPositionBatch;
	private bool _pendingItemDrag;
	private ImageItemViewModel? _pendingDragItem;
	private Point _pendingDragStartScreen;
	private Point _pendingDragStartWorld;
	private bool _pendingCollapseSelectionOnClick;
	private bool _draggingFeedbackNote;
	private BoardFeedbackNoteViewModel? _dragFeedbackNote;
	private Vector _feedbackNoteDragOffsetWorld;
	private ImageItemViewModel? _pendingImageTitleEditItem;
	private Point _pendingImageTitleEditStartScreen;
	private Point _pendingImageTitleEditStartWorld;
	private bool _boxSelecting;
	private bool _boxSelectionArmed;
	private bool _boxSelectionAdditive;
	private bool _boxSelectionClearsOnClick;
	private HashSet<Guid>? _boxSelectionBaseIds;
	private IDisposable? _boxSelectionUpdateBatch;
	private bool _performanceBoxSelectionActive;
	private Point _boxStartScreen;
	private Point _boxNowScreen;
	private bool _draggingGroupPolyPoint;
	private ImageItemViewModel? _dragGroupPolyItem;
	private Rect _dragGroupPolyBoundsWorld;
	private bool _hasMousePos;
	private Point _lastMouseScreen;
	private Point _lastMouseWorld;
	private bool _hasPenLivePreviewScreen;
	private Point _lastPenLivePreviewScreen;
	private BoardToolContext? _cachedBoardToolContext;
	private BoardAutoParentProposal? _autoParentPreview;
	private List<ImageItemViewModel>? _autoParentPreviewRoots;
	private AutoParentFeedbackKind _autoParentFeedbackKind;
	private ImageItemViewModel? _autoParentFeedbackTarget;
	private Point _autoParentFeedbackDraggedAnchor;
	private long _autoParentPreviewLastEvaluationMs;
	private bool _eyedropperGradientDragging;
	private Point _eyedropperGradientStartCanvas;
	private Point _eyedropperGradientNowCanvas;
	private ImageItemViewModel? _gaugeDragItem;
	private double _gaugeDragValue;
	private string? _gaugeDragVoterId;
	private BoardViewModel? _gaugeDragBoard;
	private RenderTargetBitmap? _boxSelectionBackdrop;
	private const double MinimumSnipSelectionScreenSize = 3.0;
	private const double MinimumImageItemScale = 0.01;
	private const double MaximumImageItemScale = 100.0;
	private bool _snipDragging;
	private Point _snipStartScreen;
	private Point _snipNowScreen;
	private RenderTargetBitmap? _snipBackdrop;
	private bool _suppressTransientOverlayRendering;
	/// <summary>
	/// UnhookBoard closes this popup if it is open, so a table editor does not stay open against a
	/// detached view model.
	/// </summary>
	private Popup? _tableEditPopup;
	private Canvas? _tableEditHost;
	private Border? _tableEditCellBorder;
	private TextBox? _tableEditCellTextBox;
	private Border? _tableEditToolbar;
	private TextBlock? _tableEditSummary;
	private CheckBox? _tableEditHeaderCheckBox;
	private ComboBox? _tableEditFillKindComboBox;
	private Button? _tableEditFillPrimaryButton;
	private Button? _tableEditFillSecondaryButton;
	private Button? _tableEditFillClearButton;
	private Border? _tableEditFillPrimarySwatch;
	private Border? _tableEditFillSecondarySwatch;
	private MainViewModel? _tableEditOwner;
	private BoardViewModel? _tableEditBoard;
	private ImageItemViewModel? _tableEditItem;
	private TableEditBackup? _tableEditBackup;
	private int _tableEditActiveRow;
	private int _tableEditActiveColumn;
	private bool _tableEditCancel;
	private bool _tableEditSyncing;
	private const string TableDefaultFontOption = "Table default";
	private ComboBox? _tableEditTextFontComboBox;
	private ComboBox? _tableEditTextSizeComboBox;
	private ToggleButton? _tableEditTextBoldButton;
	private ToggleButton? _tableEditTextItalicButton;
	private ToggleButton? _tableEditTextUnderlineButton;
	private Button? _tableEditTextColorButton;
	private Button? _tableEditTextColorAutoButton;
	private Border? _tableEditTextColorSwatch;
	private TextBlock? _tableEditTextColorLabel;
	private ComboBox? _tableEditTextAlignmentComboBox;
	private Button? _tableEditTextClearButton;
	private Popup? _inlineEditPopup;
	private Canvas? _inlineEditHost;
	private Border? _inlineEditBorder;
	private TextBox? _inlineEditTextBox;
	private Border? _inlineEditToolbar;
	private Grid? _inlineEditToolbarGrid;
	private StackPanel? _inlineEditLinkRow;
	private TextBox? _inlineEditLinkTargetBox;
	private Button? _inlineEditLinkButton;
	private TextBlock? _inlineEditLinkCountText;
	private InlineTextStyleToolbar? _inlineEditStyleToolbar;
	private ImageItemViewModel? _inlineEditItem;
	private bool _inlineEditIsName;
	private bool _inlineEditCancel;
	private bool _inlineEditSyncing;
	private Point? _inlineEditCaretScreenPoint;
	private int _inlineEditCaretRequestVersion;
	private int _inlineEditPendingLinkStart;
	private int _inlineEditPendingLinkLength;
	private int _inlineEditBackupPixelWidth;
	private int _inlineEditBackupPixelHeight;
	private double _inlineEditBackupTextSize;
	private TextAlignment _inlineEditBackupAlignment;
	private bool _inlineEditBackupAutoSize;
	private TextObjectStyleSnapshot? _inlineEditBackupStyle;
	private const double ResizeHandleSizePx = 11.0;
	private const double ResizeHandleHitSizePx = 22.0;
	private const double RotateHandleRadiusPx = 10.0;
	private const double RotateHandleHitRadiusPx = 18.0;
	private const double RotateHandleOffsetPx = 30.0;
	private const double RotateHandleGlyphSizePx = 16.0;
	private TransformMode _transformMode;
	/// <summary>
	/// Only blocks redraws in combination with a non-null _itemDragBackdropDrawing; a transform
	/// drag without that backdrop still redraws normally.
	/// </summary>
	private bool _transformDragging;
	private ImageItemViewModel? _transformItem;
	private BoardFeedbackNoteViewModel? _feedbackTransformNote;
	private Point _feedbackTransformStartPointerWorld;
	private double _feedbackTransformStartScale;
	private double _feedbackTransformStartRotation;
	private double _feedbackTransformStartAngleRad;
	private TransformHandle _transformHandle;
	private TransformHandle _hoverTransformHandle;
	private Key _transformInvokeKey;
	private ImageWarpHandle _imageWarpHandle;
	private ImageWarpHandle _hoverImageWarpHandle;
	private Rect _transformStartBoundsWorld;
	private Point _transformAnchorWorld;
	private Point _transformCenterWorld;
	private double _transformStartX;
	private double _transformStartY;
	private double _transformStartScale;
	private double _transformStartRotation;
	private int _transformStartPixelW;
	private int _transformStartPixelH;
	private bool _transformStartSizeOverride;
	private bool _transformStartTextAutoSize;
	private List<List<Point>>? _transformStartStrokeLocalPaths;
	private Vector _transformPointerGrabOffsetLocal;
	private IDisposable? _transformEditBatch;
	private bool _transformBoardWasDirty;
	private double _transformMinWorldW;
	private double _transformMinWorldH;
	private double _transformRotateStartAngleRad;
	private bool _suppressSelectionRendering;

	// ── Property ──────────────────────────────────────────────────────────
	public MainViewModel? ViewModel
	{
		// Both accessors go through the dependency property, so bound values and code assignments
		// share the same storage.
		get => (MainViewModel?)GetValue(ViewModelProperty);
		set => SetValue(ViewModelProperty, value);
	}

	public bool IsReferenceOverlayMode
	{
		get => (bool)GetValue(IsReferenceOverlayModeProperty);
		set => SetValue(IsReferenceOverlayModeProperty, value);
	}

	/// <summary>
	/// The order of steps matters. Smooth zoom and the pending pan-cache prime are stopped first,
	/// so nothing queued keeps working against the outgoing view model. Then the old view model's
	/// streamer events are removed and its board is unhooked, and only after that is the new one
	/// wired up. Both branches use type patterns, so a null old or new value simply skips that
	/// branch. Assigning null therefore detaches everything and leaves the canvas unhooked.
	/// </summary>
	private static void OnVmChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var canvas = (BoardCanvas)d;
		canvas.StopSmoothZoomAnimation();
		canvas.CancelPendingPanRenderCachePrime();
		if (e.OldValue is MainViewModel old)
		{
			// A live crop is cancelled and its original restored while the old view model is still
			// attached, before any of its handlers are removed.
			canvas.CancelLiveCropEdit(restoreOriginal: true);
			old.Streamer.Invalidated      -= canvas.OnStreamerInvalidated;
			old.Streamer.BitmapAvailable  -= canvas.OnStreamerBitmapAvailable;
			// Runs after both streamer handlers are removed, so the old streamer can no longer
			// call into this canvas and re-arm the pump it resets.
			canvas.ResetStreamingInvalidationPump();
			canvas.UnhookBoard(old);
		}
		if (e.NewValue is MainViewModel viewModel)
		{
			// Streamer handlers are attached before HookBoard, mirroring the reverse order used on
			// the old view model.
			viewModel.Streamer.Invalidated += canvas.OnStreamerInvalidated;
			viewModel.Streamer.BitmapAvailable += canvas.OnStreamerBitmapAvailable;
			canvas.HookBoard(viewModel);
		}
		// Calls InvalidateVisual directly rather than RequestInvalidate. This bypasses the
		// coalescing flag and every gesture check, so a view model swap repaints even in the
		// middle of a drag.
		canvas.InvalidateVisual();
	}

	// ── View state (owned by canvas) ─────────────────────────────────────
	private bool IsRetainedToolOverlayGestureActive => _draggingLink || IsSizedItemPlacementDragActive;

	/// <summary>
	/// MarkPanRenderContentDirty runs before the gesture checks. The dirty mark is therefore
	/// recorded even when the redraw is skipped during an item drag, a transform drag with a
	/// backdrop, an active arrow transform or a retained tool-overlay gesture.
	/// </summary>
	private void RequestInvalidate()
	{
		MarkPanRenderContentDirty();
		if (_draggingItem || (_transformDragging && _itemDragBackdropDrawing != null) || _arrowTransform.IsActive || IsRetainedToolOverlayGestureActive)
			return;
		QueueVisualInvalidation();
	}

	/// <summary>
	/// Skips both the dirty mark and the request-time gesture checks. The queued callback still
	/// applies its own panning, transform and overlay checks.
	/// </summary>
	private void RequestCursorOnlyInvalidate() => QueueVisualInvalidation();

	/// <summary>
	/// Marks content dirty and queues at no lower than Render priority. Unlike RequestInvalidate,
	/// it does not return early for active gestures, so the callback's checks are the only gate.
	/// </summary>
	internal void RequestGestureCompletionInvalidate()
	{
		MarkPanRenderContentDirty();
		QueueVisualInvalidation(DispatcherPriority.Render);
	}

	/// <summary>
	/// An explicit minimumPriority is used as given. Otherwise the priority is Render while a
	/// raster stroke is in progress and Background in all other cases. Example: a Background redraw
	/// is pending and RequestGestureCompletionInvalidate asks for Render. Because Background ranks
	/// below Render, the pending operation is promoted to Render and no second operation is queued.
	/// </summary>
	private void QueueVisualInvalidation(DispatcherPriority? minimumPriority = null)
	{
		var priority = minimumPriority
			?? (ViewModel?.IsRasterStrokeInProgress == true
				? DispatcherPriority.Render
				: DispatcherPriority.Background);
		// Exchange sets the flag to 1 and returns the old value. A returned 1 means a callback is
		// already queued, so this request only adjusts that callback's priority. The priority is
		// raised but never lowered, and only while the operation is still Pending.
		if (Interlocked.Exchange(ref _invalidatePending, 1) == 1)
		{
			if (_invalidateOperation is { Status: DispatcherOperationStatus.Pending } operation && operation.Priority < priority)
				operation.Priority = priority;
			return;
		}

		_invalidateOperation = Dispatcher.BeginInvoke(priority, new Action(() =>
		{
			// Both the operation field and the flag are cleared before the gesture checks. A
			// request arriving during or after this callback therefore queues a fresh one, and a
			// redraw dropped below is not retried automatically.
			_invalidateOperation = null;
			Interlocked.Exchange(ref _invalidatePending, 0);
			// The && binds tighter than ||, so the middle test is a transform drag with a backdrop
			// drawing, matching the condition in RequestInvalidate.
			if (_panning || _transformDragging && _itemDragBackdropDrawing != null || IsRetainedToolOverlayGestureActive)
				return;
			// Open inline and table editors are repositioned before the repaint, so their
			// placement follows the current view in the same pass.
			if (IsInlineEditOpen) UpdateInlineEditorPlacement();
			if (IsTableEditOpen) UpdateTableEditorPlacement();
			InvalidateVisual();
			// Active content layers are native siblings composited after this WPF visual.
			// Share the same coalesced invalidation so an open toolbar cannot mark only the
			// canvas dirty while a settled retained video frame remains visible above it.
			NotifyVideoForegroundInvalidated();
		}));
	}

	//  Hooking
	private void HookBoard(MainViewModel vm)
	{
		// The view model is recorded first; every subscription below is removed again, one for
		// one, by UnhookBoard.
		_hookedVm = vm;
		vm.PropertyChanged += OnVmPropertyChanged;
		vm.ParentingMode.StateChanged += OnParentingModeStateChanged;
		// UnhookBoard passes null to the same method, which serves as its release path.
		HookLocalToolCursorOcclusionState(vm.VideoOverlayState);
		vm.BoardTextEditRequested += OnBoardTextEditRequested;
		vm.BoardTableEditRequested += OnBoardTableEditRequested;

		// Board-level hooks come last among the subscriptions, after the view model's own events
		// and edit-request handlers are attached.
		RehookBoardItems(vm);
		SyncSnipToolAvailability(vm);
	}

	private void UnhookBoard(MainViewModel vm)
	{
		// The guard tests the field, but all unsubscriptions below use the vm argument, so the
		// caller must pass the view model that was hooked.
		if (_hookedVm == null) return;
		// Snip availability is synced with null before any handler is removed.
		SyncSnipToolAvailability(null);

		vm.PropertyChanged -= OnVmPropertyChanged;
		vm.ParentingMode.StateChanged -= OnParentingModeStateChanged;
		HookLocalToolCursorOcclusionState(null);
		vm.BoardTextEditRequested -= OnBoardTextEditRequested;
		vm.BoardTableEditRequested -= OnBoardTableEditRequested;
		if (_tableEditPopup?.IsOpen == true) _tableEditPopup.IsOpen = false;

		// Board collections are released before _hookedVm is cleared, so the board hooks are torn
		// down while the view model is still recorded as hooked.
		UnhookBoardItems();
		_hookedVm = null;
	}

	private void RehookBoardItems(MainViewModel vm)
	{
		// Any previous board hooks are released before the current vm.Board is taken and its
		// events are attached.
		UnhookBoardItems();
		_hookedBoard = vm.Board;
		// The camera property handler is attached and the presented camera restored before
		// collection handlers and per-item observation are set up.
		_hookedBoard.PropertyChanged += OnBoardViewCameraPropertyChanged;
		RestorePresentedBoardViewCamera();
		_hookedBoard.Items.CollectionChanged += OnItemsChanged;
		_hookedBoard.Links.CollectionChanged += OnLinksChanged;
		((INotifyCollectionChanged)_hookedBoard.FeedbackNotes).CollectionChanged += OnFeedbackNotesChanged;
		// CollectionChanged only reports later changes, so items already on the board are observed
		// here one by one. Text items also get AutoExpandTextBounds, with null as the second
		// argument.
		foreach (var item in _hookedBoard.Items)
		{
			ObserveItem(item);
			if (item.Kind == ImageItemViewModel.BoardObjectKind.Text)
				AutoExpandTextBounds(item, null);
		}
		// Links already present get the property handler directly; links added later arrive
		// through OnLinksChanged.
		foreach (var link in _hookedBoard.Links)
			link.PropertyChanged += OnLinkPropertyChanged;
		// Feedback notes already present are observed here, because the CollectionChanged
		// subscription above only covers later additions.
		foreach (var fb in _hookedBoard.FeedbackNotes)
			ObserveFeedbackNote(fb);
	}
}
