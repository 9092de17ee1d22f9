using System;
using System.ComponentModel;
using System.Windows;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// The local tool cursor above media. Live video and an inspected model are drawn by native hosts
/// stacked over the canvas, so the tool cursor must be redrawn above them when media comes under
/// or goes from under the pointer (see HasLocalToolCursorOverlayContent); the presence overlay
/// learns of such changes through LocalToolCursorOverlayInvalidated. The cursor shown for the
/// viewport is worked out again only when the pointer or the cursor state changed, or when forced.
/// </summary>
public sealed partial class BoardCanvas
{
    private readonly record struct ViewportCursorState(
        Point? ScreenPoint,
        System.Windows.Input.Cursor? OverrideCursor,
        TransformMode TransformMode,
        InRef.Tools.Arrow.ArrowTransformMode ArmedArrowMode,
        bool ActiveToolCursor);

    private ViewportCursorState? _lastViewportCursorState;

    /// <summary>Raised when the cursor drawn above media must be redrawn.</summary>
    internal event EventHandler? LocalToolCursorOverlayInvalidated;

    internal void NotifyLocalToolCursorOverlayInvalidated() =>
        LocalToolCursorOverlayInvalidated?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Follows the view model's video overlay so that showing, hiding or suspending the overlay
    /// re-evaluates the cursor drawn above media.
    /// </summary>
    private void HookLocalToolCursorOcclusionState(VideoOverlayState? state)
    {
        if (ReferenceEquals(_localToolCursorVideoOverlayState, state))
            return;
        if (_localToolCursorVideoOverlayState is not null)
            _localToolCursorVideoOverlayState.PropertyChanged -= OnLocalToolCursorOcclusionStateChanged;
        _localToolCursorVideoOverlayState = state;
        if (state is not null)
            state.PropertyChanged += OnLocalToolCursorOcclusionStateChanged;
    }

    private void OnLocalToolCursorOcclusionStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or "" or nameof(VideoOverlayState.Item) or nameof(VideoOverlayState.IsVisible)
            or nameof(VideoOverlayState.IsSuspended) or nameof(VideoOverlayState.Bounds) or nameof(VideoOverlayState.Rotation))
        {
            RefreshLocalToolCursorForMediaOcclusionChange();
        }
    }

    /// <summary>Item properties that can put media under, or take it from under, the pointer.</summary>
    private static bool IsMediaCursorOcclusionProperty(string? propertyName) => propertyName is
        nameof(ImageItemViewModel.IsInlineVideoPlaying) or nameof(ImageItemViewModel.Kind)
        or nameof(ImageItemViewModel.X) or nameof(ImageItemViewModel.Y)
        or nameof(ImageItemViewModel.InteractionPosition) or nameof(ImageItemViewModel.Z)
        or nameof(ImageItemViewModel.Scale) or nameof(ImageItemViewModel.Rotation)
        or nameof(ImageItemViewModel.PixelWidth) or nameof(ImageItemViewModel.PixelHeight)
        or nameof(ImageItemViewModel.Opacity) or nameof(ImageItemViewModel.OutlinerVisible);

    /// <summary>
    /// Media appeared, moved or went away under a pointer that did not move: the cursor is worked
    /// out again and both layers above the board are told to redraw.
    /// </summary>
    private void RefreshLocalToolCursorForMediaOcclusionChange()
    {
        if (_hasMousePos)
            RefreshViewportCursor(_lastMouseScreen, force: true);
        NotifyLocalToolCursorOverlayInvalidated();
        NotifyVideoForegroundInvalidated();
    }
}
