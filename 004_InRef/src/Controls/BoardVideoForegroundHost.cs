/*
 * Draws a board canvas's live video foreground as a separate layer that ignores input and is
 * clipped to its own bounds; the drawing itself is done by
 * `BoardCanvas.RenderLiveVideoForeground`. While loaded, it subscribes to the view model, to that
 * view model's current `VideoOverlayState`, and to the board canvas. On their changes it
 * recomputes a cached flag that says whether the canvas reports any live foreground items.
 * Rendering and repaint requests depend on that flag, so viewport, size and geometry events cost
 * nothing while no video is live. Subscriptions are made on `Loaded` and removed on `Unloaded`.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed class BoardVideoForegroundHost : FrameworkElement
{
    /// <summary>
    /// `AffectsRender` repaints on any swap, and the change callback rewires event subscriptions
    /// only while loaded.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(MainViewModel),
        typeof(BoardVideoForegroundHost),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnViewModelChanged));

    public static readonly DependencyProperty BoardCanvasProperty = DependencyProperty.Register(
        nameof(BoardCanvas),
        typeof(BoardCanvas),
        typeof(BoardVideoForegroundHost),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnBoardCanvasChanged));

    /// <summary>
    /// The instances currently subscribed to, kept apart from the property values so the exact
    /// objects can be unsubscribed later.
    /// </summary>
    private MainViewModel? _hookedViewModel;
    private VideoOverlayState? _hookedOverlayState;
    private BoardCanvas? _hookedBoardCanvas;
    /// <summary>
    /// Cached result of `RefreshLiveForegroundContent`; it gates `OnRender` and every repaint
    /// request except the one made after hooking a source.
    /// </summary>
    private bool _hasLiveForegroundContent;
    /// <summary>
    /// Counts every viewport event, while `_viewportInvalidateCount` counts only those that caused
    /// a repaint; the difference is the number of repaints skipped.
    /// </summary>
    private int _viewportChangeCount;
    private int _viewportInvalidateCount;
    private int _foregroundRenderCount;

    internal int ViewportChangeCountForDiagnostics => _viewportChangeCount;
    internal int ViewportInvalidateCountForDiagnostics => _viewportInvalidateCount;
    internal int ForegroundRenderCountForDiagnostics => _foregroundRenderCount;
    internal bool HasLiveForegroundContentForDiagnostics => _hasLiveForegroundContent;

    public BoardVideoForegroundHost()
    {
        // Input passes through to the elements underneath, and `ClipToBounds` keeps foreground
        // drawing inside this element.
        IsHitTestVisible = false;
        ClipToBounds = true;
        Loaded += (_, _) => HookCurrentSources();
        Unloaded += (_, _) => UnhookSources();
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

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // When nothing is live, the base render leaves the layer empty, which also erases a
        // previously drawn frame.
        if (!_hasLiveForegroundContent)
        {
            return;
        }

        _foregroundRenderCount++;
        BoardCanvas?.RenderLiveVideoForeground(drawingContext);
    }

    private static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var host = (BoardVideoForegroundHost)d;
        // While unloaded, no subscription is made; `HookCurrentSources` picks up the current value
        // on `Loaded`.
        if (host.IsLoaded)
        {
            host.HookViewModel(e.OldValue as MainViewModel, e.NewValue as MainViewModel);
        }
    }

    private static void OnBoardCanvasChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var host = (BoardVideoForegroundHost)d;
        if (host.IsLoaded)
        {
            host.HookBoardCanvas(e.OldValue as BoardCanvas, e.NewValue as BoardCanvas);
        }
    }

    private void HookCurrentSources()
    {
        // The previously hooked instance is passed as the old value, so any earlier subscription
        // is released before the current one is added.
        HookViewModel(_hookedViewModel, ViewModel);
        HookBoardCanvas(_hookedBoardCanvas, BoardCanvas);
        RefreshLiveForegroundContent();
        InvalidateVisual();
    }

    private void UnhookSources()
    {
        // Passing null removes all handlers and clears the hooked fields; `HookViewModel` also
        // drops the overlay state.
        HookViewModel(_hookedViewModel, null);
        HookBoardCanvas(_hookedBoardCanvas, null);
    }

    private void HookViewModel(MainViewModel? oldValue, MainViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= OnViewModelPropertyChanged;
        }

        // The overlay state is detached first, so the old view model's state never stays
        // subscribed; it is reattached only when a new view model exists.
        HookOverlayState(null);
        _hookedViewModel = newValue;

        if (newValue is not null)
        {
            newValue.PropertyChanged += OnViewModelPropertyChanged;
            HookOverlayState(newValue.VideoOverlayState);
        }

        RefreshLiveForegroundContent();
        InvalidateVisual();
    }

    private void HookOverlayState(VideoOverlayState? state)
    {
        // Returning early on the same instance prevents the handler from being attached twice.
        if (ReferenceEquals(_hookedOverlayState, state))
        {
            return;
        }

        if (_hookedOverlayState is not null)
        {
            _hookedOverlayState.PropertyChanged -= OnOverlayStatePropertyChanged;
        }

        _hookedOverlayState = state;

        if (_hookedOverlayState is not null)
        {
            _hookedOverlayState.PropertyChanged += OnOverlayStatePropertyChanged;
        }
    }

    private void HookBoardCanvas(BoardCanvas? oldValue, BoardCanvas? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.VideoForegroundInvalidated -= OnVideoForegroundInvalidated;
            oldValue.VideoForegroundGeometryInvalidated -= OnVideoForegroundGeometryInvalidated;
            oldValue.ViewportTransformChanged -= OnBoardViewportTransformChanged;
            oldValue.SizeChanged -= OnBoardCanvasSizeChanged;
        }

        _hookedBoardCanvas = newValue;

        if (newValue is not null)
        {
            newValue.VideoForegroundInvalidated += OnVideoForegroundInvalidated;
            newValue.VideoForegroundGeometryInvalidated += OnVideoForegroundGeometryInvalidated;
            newValue.ViewportTransformChanged += OnBoardViewportTransformChanged;
            newValue.SizeChanged += OnBoardCanvasSizeChanged;
        }

        RefreshLiveForegroundContent();
        InvalidateVisual();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The overlay state object itself was replaced, so the subscription moves to the new
        // instance read from the sender.
        if (e.PropertyName is nameof(MainViewModel.VideoOverlayState))
        {
            HookOverlayState((sender as MainViewModel)?.VideoOverlayState);
        }

        // Any of these properties can change whether the canvas reports live foreground items.
        if (e.PropertyName is nameof(MainViewModel.VideoOverlayState) or
            nameof(MainViewModel.Board) or
            nameof(MainViewModel.VideoPlayback) or
            nameof(MainViewModel.ActiveBoardTab) or
            nameof(MainViewModel.EraserToolEnabled) or
            nameof(MainViewModel.PenToolEnabled) or
            nameof(MainViewModel.BoardBrushToolEnabled) or
            nameof(MainViewModel.SnipToolEnabled))
        {
            RefreshAndInvalidateIfNeeded();
        }
    }

    private void OnOverlayStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(VideoOverlayState.Item) or
            nameof(VideoOverlayState.IsVisible) or
            nameof(VideoOverlayState.IsSuspended))
        {
            RefreshAndInvalidateIfNeeded();
        }
    }

    private void OnVideoForegroundInvalidated(object? sender, EventArgs e)
    {
        RefreshAndInvalidateIfNeeded();
    }

    /// <summary>
    /// Geometry changes move the content without adding or removing it, so only a repaint is
    /// needed.
    /// </summary>
    private void OnVideoForegroundGeometryInvalidated(object? sender, EventArgs e)
    {
        if (_hasLiveForegroundContent)
        {
            InvalidateVisual();
        }
    }

    private void OnBoardCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_hasLiveForegroundContent)
        {
            InvalidateVisual();
        }
    }

    private void OnBoardViewportTransformChanged(object? sender, EventArgs e)
    {
        // This counter is incremented before the gate, so it includes events that are then
        // ignored.
        _viewportChangeCount++;
        if (!_hasLiveForegroundContent)
        {
            return;
        }

        _viewportInvalidateCount++;
        InvalidateVisual();
    }

    private void RefreshAndInvalidateIfNeeded()
    {
        // A repaint is requested when the flag flipped or content is still live. For example,
        // true→false returns true and repaints once to clear the layer, while false→false requests
        // nothing.
        if (RefreshLiveForegroundContent() || _hasLiveForegroundContent)
        {
            InvalidateVisual();
        }
    }

    private bool RefreshLiveForegroundContent()
    {
        var hadContent = _hasLiveForegroundContent;
        // Unloaded, view-model-less or canvas-less states all count as no content; `Any()` stops
        // at the first item returned.
        _hasLiveForegroundContent = IsLoaded &&
                                    ViewModel is not null &&
                                    BoardCanvas?.GetLiveVideoForegroundItems(ViewModel).Any() == true;

        // Returns true only when the flag changed value.
        return hadContent != _hasLiveForegroundContent;
    }
}
