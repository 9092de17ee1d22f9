/*
 * Places the floating tool rail inside the viewport overlay, keeping it at least 14 units from
 * every side and snapping it to the side it is closest to. It also positions each small tool
 * flyout beside the rail, next to its own button. Tool buttons and picker events close any open
 * pickers, start placements through the view model and give keyboard focus back to the board. The
 * arrow style palette closes on a click outside it, on Escape, or when the arrow tool turns off;
 * its handlers are attached once and removed when the palette unloads. A second part holds back
 * new sidebar content while a pen or brush stroke is drawn on the same board. It uses a timer,
 * created on first use, that keeps re-arming while input continues and shows the content once
 * input has been quiet for the reveal delay.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Overlays;
using InRef.Services;
using InRef.ViewModels;
using InRef.Windows;

namespace InRef
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Clamps the requested position into the range 14..maxLeft and 14..maxTop, then updates
        /// the flyout placements and the snap edge shown by the auto-hide chrome. Example: an
        /// overlay 300 wide and a rail 52 wide give maxLeft 300 - 52 - 14 = 234, so a request for
        /// left 260 becomes 234. When the overlay is narrower than the rail plus both margins,
        /// maxLeft falls to 14 and the rail pins to the left margin.
        /// </summary>
        private void SetToolRailPosition(double left, double top)
        {
            // Both hosts are needed for measuring, so before they exist the call does nothing.
            if (ToolRailHost is null || ViewportOverlayHost is null)
            {
                return;
            }

            var maxLeft = Math.Max(14.0, ViewportOverlayHost.ActualWidth - ToolRailHost.ActualWidth - 14.0);
            var maxTop = Math.Max(14.0, ViewportOverlayHost.ActualHeight - ToolRailHost.ActualHeight - 14.0);
            // maxLeft and maxTop are never below 14, so negative or oversized requests still land
            // inside the margins.
            left = Math.Max(14.0, Math.Min(maxLeft, left));
            top = Math.Max(14.0, Math.Min(maxTop, top));

            Canvas.SetLeft(ToolRailHost, left);
            Canvas.SetTop(ToolRailHost, top);
            UpdateAttachedToolFlyoutPlacements();
            _autoHideChrome.UpdateToolRailSnapEdge();
        }

        /// <summary>
        /// Measures the rail's distance to each of the four overlay sides, stores the smallest as
        /// the current snap edge and moves the rail against it. Example: an overlay 800x600 and a
        /// rail 52x300 at left 700, top 100 give left 700, right 48, top 100 and bottom 200, so
        /// Right wins. OrderBy is a stable sort, so on a tie the earlier entry in Left, Right, Top,
        /// Bottom order wins.
        /// </summary>
        private void SnapToolRailToNearestEdge()
        {
            if (ToolRailHost is null || ViewportOverlayHost is null)
            {
                return;
            }

            var left = GetToolRailLeft();
            var top = GetToolRailTop();
            // The right and bottom gaps are floored at zero when the rail overhangs the overlay.
            var right = Math.Max(0.0, ViewportOverlayHost.ActualWidth - (left + ToolRailHost.ActualWidth));
            var bottom = Math.Max(0.0, ViewportOverlayHost.ActualHeight - (top + ToolRailHost.ActualHeight));
            var nearestEdge = new[]
            {
                (Edge: ToolRailSnapEdge.Left, Distance: left),
                (Edge: ToolRailSnapEdge.Right, Distance: right),
                (Edge: ToolRailSnapEdge.Top, Distance: top),
                (Edge: ToolRailSnapEdge.Bottom, Distance: bottom)
            }.OrderBy(x => x.Distance).First().Edge;

            // Stored before moving, because flyout placement and UpdateToolRailChrome both read
            // this field.
            _toolRailSnapEdge = nearestEdge;
            SnapToolRailToEdge(nearestEdge);
        }

        /// <summary>
        /// Pushes the rail against the given edge at the 14-unit margin and clamps the other
        /// coordinate into range, so the rail keeps its position along that edge. An edge value not
        /// handled below leaves both coordinates as they are, and only the clamping in
        /// SetToolRailPosition applies.
        /// </summary>
        private void SnapToolRailToEdge(ToolRailSnapEdge edge)
        {
            if (ToolRailHost is null || ViewportOverlayHost is null)
            {
                return;
            }

            var currentLeft = GetToolRailLeft();
            var currentTop = GetToolRailTop();
            var maxLeft = Math.Max(14.0, ViewportOverlayHost.ActualWidth - ToolRailHost.ActualWidth - 14.0);
            var maxTop = Math.Max(14.0, ViewportOverlayHost.ActualHeight - ToolRailHost.ActualHeight - 14.0);
            var snappedLeft = currentLeft;
            var snappedTop = currentTop;

            switch (edge)
            {
                case ToolRailSnapEdge.Left:
                    snappedLeft = 14.0;
                    snappedTop = Math.Max(14.0, Math.Min(maxTop, currentTop));
                    break;
                case ToolRailSnapEdge.Right:
                    snappedLeft = maxLeft;
                    snappedTop = Math.Max(14.0, Math.Min(maxTop, currentTop));
                    break;
                case ToolRailSnapEdge.Top:
                    snappedLeft = Math.Max(14.0, Math.Min(maxLeft, currentLeft));
                    snappedTop = 14.0;
                    break;
                case ToolRailSnapEdge.Bottom:
                    snappedLeft = Math.Max(14.0, Math.Min(maxLeft, currentLeft));
                    snappedTop = maxTop;
                    break;
            }

            SetToolRailPosition(snappedLeft, snappedTop);
            // Refreshes the corner radius and the icon picker's opening side for the new snap
            // edge.
            UpdateToolRailChrome();
        }

        /// <summary>
        /// Gives the rail one uniform corner radius equal to the largest corner of the panel radius
        /// resource. Example: a resource of 4,8,12,6 gives 12 on every corner. It also makes the
        /// icon picker's drop-down open away from the snapped edge.
        /// </summary>
        private void UpdateToolRailChrome()
        {
            if (ToolRailHost is null)
            {
                return;
            }

            // A missing resource, or one that is not a CornerRadius, gives null here, and the
            // fallback of 8 is used instead.
            var toolRailRadius = TryFindResource("Token.CornerRadius.Panel") as CornerRadius?
                ?? new CornerRadius(8);
            var radius = Math.Max(
                Math.Max(toolRailRadius.TopLeft, toolRailRadius.TopRight),
                Math.Max(toolRailRadius.BottomRight, toolRailRadius.BottomLeft));
            ToolRailHost.CornerRadius = new CornerRadius(radius);

            if (IconToolButton is not null)
            {
                // A rail snapped left opens the picker to its right, and so on for each edge; any
                // other value falls back to Right.
                IconToolButton.Placement = _toolRailSnapEdge switch
                {
                    ToolRailSnapEdge.Left => PlacementMode.Right,
                    ToolRailSnapEdge.Right => PlacementMode.Left,
                    ToolRailSnapEdge.Top => PlacementMode.Bottom,
                    ToolRailSnapEdge.Bottom => PlacementMode.Top,
                    _ => PlacementMode.Right
                };
            }

            UpdateAttachedToolFlyoutPlacements();
        }

        /// <summary>
        /// Prepares the icon browser only when the drop-down reports that it is closed at the time
        /// of this click.
        /// </summary>
        private void OnIconToolButtonClick(object sender, RoutedEventArgs e)
        {
            if (IconToolButton.IsDropDownOpen)
            {
                return;
            }

            IconPickerBrowser.PrepareForOpen();
        }

        /// <summary>
        /// Closes all four board-item drop-downs and hides the arrow style palette, so no chooser
        /// stays open when another tool is picked.
        /// </summary>
        private void CloseBoardItemPickers()
        {
            ShapeToolButton.IsDropDownOpen = false;
            IconToolButton.IsDropDownOpen = false;
            ModelToolButton.IsDropDownOpen = false;
            InteractiveToolButton.IsDropDownOpen = false;
            ArrowStylePaletteHost.Visibility = Visibility.Collapsed;
        }

        private void OnRasterPaintSubToolClick(object sender, RoutedEventArgs e)
        {
            // Each button carries its sub-tool in Tag; a sender without a RasterPaintSubToolKind
            // tag is ignored.
            if (sender is FrameworkElement { Tag: RasterPaintSubToolKind kind })
                _vm.RasterPaintSubTool = kind;
        }

        /// <summary>
        /// The board is focused first so it is the keyboard target. Outside raster edit mode, an
        /// Escape key-down is raised on the board so its own Escape handling runs before the
        /// selection tool is activated. Focus is set again at the end, after the pickers close.
        /// </summary>
        private void OnSelectToolButtonClick(object sender, RoutedEventArgs e)
        {
            Board?.Focus();

            if (!_vm.IsRasterImageEditMode && Board is not null)
            {
                var source = PresentationSource.FromVisual(Board);
                if (source is not null)
                {
                    // Built by hand from the board's presentation source and the current tick
                    // count, and routed as KeyDown with the board as its source. When the board
                    // has no presentation source, this step is skipped.
                    var tap = new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, Key.Escape)
                    {
                        RoutedEvent = Keyboard.KeyDownEvent,
                        Source = Board
                    };
                    Board.RaiseEvent(tap);
                }
            }

            _vm.ActivateSelectionTool();
            CloseBoardItemPickers();
            Board?.Focus();
        }

        private void OnBoardItemPickerButtonClick(object sender, RoutedEventArgs e)
        {
            // When the button reports its drop-down closed, the arrow style palette is hidden so
            // it does not stay up beside the picker.
            if (sender is EditorDropDownButton dropDownButton && !dropDownButton.IsDropDownOpen)
            {
                ArrowStylePaletteHost.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// An async void event handler. ConfigureAwait(true) resumes on the UI thread, so the focus
        /// call after the placement await runs there.
        /// </summary>
        private async void OnModelPrimitivePaletteClick(object sender, ModelPrimitiveChosenEventArgs e)
        {
            ModelToolButton.IsDropDownOpen = false;
            await _vm.BeginBuiltInModelPlacementAsync(e.Primitive).ConfigureAwait(true);
            Board.Focus();
        }

        private void OnGaugeStyleChosen(object? sender, GaugeStyleChosenEventArgs e)
        {
            // Closes the interactive picker before placement begins, in the same way as the
            // checkbox handler below.
            InteractiveToolButton.IsDropDownOpen = false;
            _vm.BeginGaugePlacement(e.GaugeStyle);
            Board?.Focus();
        }

        private void OnCheckboxChosen(object? sender, EventArgs e)
        {
            InteractiveToolButton.IsDropDownOpen = false;
            _vm.BeginInteractivePlacement(ImageItemViewModel.InteractiveStyleKind.Checkbox);
            Board?.Focus();
        }

        /// <summary>
        /// Shows the arrow style flyout while the Arrow tool button is checked
        /// and hides it otherwise.
        /// </summary>
        private void OnArrowToolButtonClick(object sender, RoutedEventArgs e)
        {
            // Attaches the dismiss handlers on first use, both here and on palette load; the flag
            // turns repeat calls into no-ops.
            EnsureAttachedFlyoutDismissHandlers();
            if (ArrowToolButton.IsChecked == true)
            {
                // The other pickers are closed first so the palette is the only chooser shown.
                CloseBoardItemPickers();
                ArrowStylePaletteHost.Visibility = Visibility.Visible;
                // Placed right after becoming visible; until the palette has a measured size, the
                // 48 by 110 fallback is used.
                UpdateAttachedToolFlyoutPlacements();
            }
            else
            {
                ArrowStylePaletteHost.Visibility = Visibility.Collapsed;
            }
        }

        private void OnArrowStylePickerChosen(object? sender, ArrowStyleChosenEventArgs e)
        {
            // Choosing a style updates the placement draft, turns the arrow tool on, hides the
            // palette and names the style in the status line.
            _vm.ArrowPlacementDraft.Style = e.Style;
            _vm.ArrowToolEnabled = true;
            ArrowStylePaletteHost.Visibility = Visibility.Collapsed;
            _vm.StatusText = $"{e.Style} arrow: drag between objects or place either end freely.";
            Board?.Focus();
        }

        private void OnIconPickerRequested(object? sender, EventArgs e)
        {
            // Deferred at Input priority so the drop-down opens after the current input has been
            // processed. The window may have unloaded or been hidden by then, so that is checked
            // first.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (!IsLoaded || !IsVisible)
                {
                    return;
                }

                // Other editor overlays and the shape picker are closed so only the icon picker is
                // open.
                EditorOverlayCoordinator.CloseAll(this);
                ShapeToolButton.IsDropDownOpen = false;
                IconPickerBrowser.PrepareForOpen();
                IconToolButton.IsDropDownOpen = true;
            }));
        }

        private void OnIconPickerChosen(object? sender, IconChosenEventArgs e)
        {
            // If placement cannot start, the picker stays open and shows the view model's status
            // text as the reason.
            if (!_vm.BeginIconPlacement(e.Icon))
            {
                IconPickerBrowser.ShowMessage(_vm.StatusText);
                return;
            }

            IconToolButton.IsDropDownOpen = false;
            Board?.Focus();
        }

        private void OnIconPickerCloseRequested(object? sender, EventArgs e)
        {
            IconToolButton.IsDropDownOpen = false;
            Board?.Focus();
        }

        /// <summary>
        /// Each sub-tool host re-places every attached flyout when it loads or resizes, because a
        /// flyout's measured height sets how its top is centred on its button.
        /// </summary>
        private void OnPenSubToolHostLoaded(object sender, RoutedEventArgs e)
        {
            UpdateAttachedToolFlyoutPlacements();
        }

        private void OnPenSubToolHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAttachedToolFlyoutPlacements();
        }

        private void OnTextSubToolHostLoaded(object sender, RoutedEventArgs e)
        {
            UpdateAttachedToolFlyoutPlacements();
        }

        private void OnTextSubToolHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAttachedToolFlyoutPlacements();
        }

        private void OnNoteSubToolHostLoaded(object sender, RoutedEventArgs e)
        {
            UpdateAttachedToolFlyoutPlacements();
        }

        private void OnNoteSubToolHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAttachedToolFlyoutPlacements();
        }

        private void OnParentSubToolHostLoaded(object sender, RoutedEventArgs e)
        {
            UpdateAttachedToolFlyoutPlacements();
        }

        private void OnParentSubToolHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAttachedToolFlyoutPlacements();
        }

        private void OnUnparentSubToolClick(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click goes no further. Any parenting in progress is cancelled
            // without a status message, and the parent is cleared only if the command allows it.
            e.Handled = true;
            _vm.ParentingMode.Cancel(_vm, showStatus: false);
            if (_vm.ClearParentCommand.CanExecute(null))
            {
                _vm.ClearParentCommand.Execute(null);
            }
            Board?.Focus();
        }

        private void OnSnipSubToolHostLoaded(object sender, RoutedEventArgs e)
        {
            UpdateAttachedToolFlyoutPlacements();
        }

        private void OnSnipSubToolHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAttachedToolFlyoutPlacements();
        }

        /// <summary>
        /// Turns the eyedropper on and refreshes the options bar and flyouts before sampling, so
        /// the tool state is shown while the screen sample is awaited. Focus returns to the board
        /// afterwards on the UI thread.
        /// </summary>
        private async void OnEyedropperSubToolClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            _vm.EyedropperToolEnabled = true;
            _vm.ToolOptionsBar.Refresh();
            UpdateAttachedToolFlyoutPlacements();
            await _vm.SampleEyedropperFromScreenAsync().ConfigureAwait(true);
            Board?.Focus();
        }

        private void OnArrowStylePaletteHostLoaded(object sender, RoutedEventArgs e)
        {
            EnsureAttachedFlyoutDismissHandlers();
            UpdateAttachedToolFlyoutPlacements();
        }

        /// <summary>
        /// Subscribes once to view model changes and to window-wide preview mouse and key events.
        /// OnArrowStylePaletteHostUnloaded removes them and clears the flag, so a later load
        /// attaches them again.
        /// </summary>
        private void EnsureAttachedFlyoutDismissHandlers()
        {
            if (_attachedFlyoutDismissHandlersAttached)
            {
                return;
            }

            _attachedFlyoutDismissHandlersAttached = true;
            _vm.PropertyChanged += OnAttachedFlyoutToolStateChanged;
            PreviewMouseDown += OnAttachedFlyoutPreviewMouseDown;
            PreviewKeyDown += OnAttachedFlyoutPreviewKeyDown;
        }

        private void OnArrowStylePaletteHostUnloaded(object sender, RoutedEventArgs e)
        {
            // Removes exactly the three subscriptions that EnsureAttachedFlyoutDismissHandlers
            // added; if they were never added, there is nothing to do.
            if (!_attachedFlyoutDismissHandlersAttached)
            {
                return;
            }

            _attachedFlyoutDismissHandlersAttached = false;
            _vm.PropertyChanged -= OnAttachedFlyoutToolStateChanged;
            PreviewMouseDown -= OnAttachedFlyoutPreviewMouseDown;
            PreviewKeyDown -= OnAttachedFlyoutPreviewKeyDown;
        }

        private void OnAttachedFlyoutToolStateChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change that turns the arrow tool off hides the palette; turning it on does
            // not show it.
            if (e.PropertyName == nameof(MainViewModel.ArrowToolEnabled)
                && !_vm.ArrowToolEnabled)
            {
                ArrowStylePaletteHost.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Preview events on the window see every mouse-down before its target. A press inside the
        /// palette or on the arrow button keeps the palette open; any other press hides it. The
        /// event is not marked handled, so the click still reaches its target.
        /// </summary>
        private void OnAttachedFlyoutPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ArrowStylePaletteHost.Visibility != Visibility.Visible)
            {
                return;
            }

            if (e.OriginalSource is DependencyObject source
                && (IsWithinAttachedFlyout(ArrowStylePaletteHost, source)
                    || IsWithinAttachedFlyout(ArrowToolButton, source)))
            {
                return;
            }

            ArrowStylePaletteHost.Visibility = Visibility.Collapsed;
        }

        private void OnAttachedFlyoutPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape hides the open palette and moves focus back to the arrow button. It is marked
            // handled so the key-down does not go on to other Escape handlers.
            if (e.Key != Key.Escape || ArrowStylePaletteHost.Visibility != Visibility.Visible)
            {
                return;
            }

            ArrowStylePaletteHost.Visibility = Visibility.Collapsed;
            ArrowToolButton.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// Walks up from the source until it finds the ancestor or runs out of parents.
        /// VisualTreeHelper.GetParent accepts only Visual and Visual3D nodes, so other nodes, such
        /// as a Run inside text, step up through the logical tree instead.
        /// </summary>
        private static bool IsWithinAttachedFlyout(DependencyObject ancestor, DependencyObject source)
        {
            for (DependencyObject? current = source;
                 current is not null;
                 current = current is Visual || current is Visual3D
                     ? VisualTreeHelper.GetParent(current)
                     : LogicalTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, ancestor))
                {
                    return true;
                }
            }

            return false;
        }

        private void OnArrowStylePaletteHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAttachedToolFlyoutPlacements();
        }

        /// <summary>
        /// Positions the smaller tool flyouts in the viewport overlay beside the
        /// tool rail, next to the button each one belongs to.
        /// </summary>
        private void UpdateAttachedToolFlyoutPlacements()
        {
            // The last two arguments are the fallback width and height, used until a flyout has a
            // measured or explicit size.
            if (PenToolButton is not null && PenSubToolHost is not null)
            {
                UpdateAttachedToolFlyoutPlacement(PenToolButton, PenSubToolHost, 48, 254);
            }

            if (SnipToolButton is not null && SnipSubToolHost is not null)
            {
                UpdateAttachedToolFlyoutPlacement(SnipToolButton, SnipSubToolHost, 48, 38);
            }

            if (TextToolButton is not null && TextSubToolHost is not null)
            {
                UpdateAttachedToolFlyoutPlacement(TextToolButton, TextSubToolHost, 48, 38);
            }

            if (NoteToolButton is not null && NoteSubToolHost is not null)
            {
                UpdateAttachedToolFlyoutPlacement(NoteToolButton, NoteSubToolHost, 48, 38);
            }

            if (ParentToolButton is not null && ParentSubToolHost is not null)
            {
                UpdateAttachedToolFlyoutPlacement(ParentToolButton, ParentSubToolHost, 48, 38);
            }

            if (ArrowToolButton is not null && ArrowStylePaletteHost is not null)
            {
                UpdateAttachedToolFlyoutPlacement(ArrowToolButton, ArrowStylePaletteHost, 48, 110);
            }
        }

        /// <summary>
        /// Centres the flyout vertically on its anchor button and places it beside the rail, on the
        /// right unless the rail is snapped right, then clamps it 2 units inside the overlay.
        /// Example: an anchor at y 200 and 40 high, a flyout 38 high, and a rail at x 14 and 52
        /// wide snapped left give top 200 + (40 - 38) / 2 = 201 and left 14 + 52 + 8 = 74.
        /// </summary>
        private void UpdateAttachedToolFlyoutPlacement(
            FrameworkElement anchor,
            FrameworkElement flyout,
            double fallbackWidth,
            double fallbackHeight)
        {
            // Skips placement when the rail or overlay canvas is missing, or when the anchor is
            // neither loaded nor sized.
            if (ToolRailHost is null || ViewportOverlayCanvas is null ||
                (!anchor.IsLoaded && (anchor.ActualWidth <= 0 || anchor.ActualHeight <= 0)))
            {
                return;
            }

            // Attached tool-family flyouts keep the main toolbar anchored and therefore
            // only make sense while the whole button is visible. Once it is clipped by
            // the toolbar's ScrollViewer, hide the flyout instead of exposing only the
            // part of the palette that still fits within Board.
            if (ToolRailScrollViewer is { ActualHeight: > 0 })
            {
                // The anchor's top in the scroll viewer's coordinates. Half a unit of tolerance
                // absorbs rounding at the viewport edges.
                var anchorInToolbarViewport = anchor.TranslatePoint(new Point(0, 0), ToolRailScrollViewer);
                var fullyVisible =
                    anchorInToolbarViewport.Y >= -0.5 &&
                    anchorInToolbarViewport.Y + anchor.ActualHeight <= ToolRailScrollViewer.ActualHeight + 0.5;
                // SetCurrentValue hides the flyout through opacity and hit testing without
                // replacing bindings or styles on those properties. Visibility is left alone, so
                // the flyout's open state is kept.
                flyout.SetCurrentValue(UIElement.OpacityProperty, fullyVisible ? 1.0 : 0.0);
                flyout.SetCurrentValue(UIElement.IsHitTestVisibleProperty, fullyVisible);
                if (!fullyVisible)
                {
                    return;
                }
            }

            // Size falls back from measured size to explicit size to the caller's fallback; an
            // unset Width or Height is NaN and fails the test.
            var flyoutWidth = flyout.ActualWidth > 0 ? flyout.ActualWidth : flyout.Width is > 0 and not double.NaN ? flyout.Width : fallbackWidth;
            var flyoutHeight = flyout.ActualHeight > 0 ? flyout.ActualHeight : flyout.Height is > 0 and not double.NaN ? flyout.Height : fallbackHeight;
            // When the overlay has neither a measured nor a set size, these values end up as 0 or
            // NaN and the clamps below are skipped.
            var overlayWidth = ViewportOverlayCanvas.ActualWidth > 0 ? ViewportOverlayCanvas.ActualWidth : ViewportOverlayCanvas.Width;
            var overlayHeight = ViewportOverlayCanvas.ActualHeight > 0 ? ViewportOverlayCanvas.ActualHeight : ViewportOverlayCanvas.Height;
            var origin = anchor.TranslatePoint(new Point(0, 0), ViewportOverlayCanvas);
            var buttonHeight = anchor.ActualHeight > 0 ? anchor.ActualHeight : 40.0;
            var railOrigin = ToolRailHost.TranslatePoint(new Point(0, 0), ViewportOverlayCanvas);
            var railWidth = ToolRailHost.ActualWidth > 0 ? ToolRailHost.ActualWidth : 52.0;
            const double gap = 8.0;

            // Gives the flyout's left edge on either side of the rail, separated from it by the
            // gap.
            double DetachedLeft(bool onLeft) =>
                onLeft ? railOrigin.X - flyoutWidth - gap : railOrigin.X + railWidth + gap;

            var top = origin.Y + (buttonHeight - flyoutHeight) * 0.5;
            var placeOnLeft = _toolRailSnapEdge == ToolRailSnapEdge.Right;
            var left = DetachedLeft(placeOnLeft);
            // A flyout that would run past the overlay's right edge moves to the rail's left side.
            if (!placeOnLeft && overlayWidth > 0 && left + flyoutWidth > overlayWidth - 2)
            {
                placeOnLeft = true;
                left = DetachedLeft(placeOnLeft);
            }

            // If the left side runs past 2 as well, it goes back to the right and the clamp below
            // keeps it inside. Example: a rail at x 14 and a 200-wide flyout give 14 - 200 - 8 =
            // -194.
            if (placeOnLeft && left < 2)
            {
                placeOnLeft = false;
                left = DetachedLeft(placeOnLeft);
            }

            if (overlayWidth > 0)
            {
                // Keeps a 2-unit margin. When the flyout is wider than the overlay, Math.Max wins
                // and left becomes 2.
                left = Math.Max(2, Math.Min(overlayWidth - flyoutWidth - 2, left));
            }

            if (overlayHeight > 0)
            {
                top = Math.Max(2, Math.Min(overlayHeight - flyoutHeight - 2, top));
            }

            // Tells the chrome which side faces the rail, and the offset from the flyout's centre
            // to the anchor's centre. Before clamping, the top is centred on the anchor, so this
            // offset is zero unless a clamp moved the flyout.
            if (flyout is EditorPopupChrome chrome)
            {
                chrome.ResolvedPlacement = placeOnLeft ? PlacementMode.Left : PlacementMode.Right;
                chrome.AnchorTailOffset = origin.Y + buttonHeight * 0.5 - (top + flyoutHeight * 0.5);
            }

            Canvas.SetLeft(flyout, left);
            Canvas.SetTop(flyout, top);
        }

        private void OnShapePresetPaletteClick(object sender, RoutedEventArgs e)
        {
            // The preset comes from the button's Tag string, parsed ignoring case; an unparsable
            // tag, or Custom, does nothing.
            if (sender is not FrameworkElement { Tag: string rawPreset }
                || !Enum.TryParse<ImageItemViewModel.ShapePresetKind>(rawPreset, ignoreCase: true, out var preset)
                || preset == ImageItemViewModel.ShapePresetKind.Custom)
            {
                return;
            }

            // Checks that there is room for one new item. At the limit, the status text explains
            // why and the picker stays open.
            if (!_vm.CanStartBoardItemCreation(1))
            {
                _vm.StatusText = $"Cannot add a shape. The {_vm.CurrentEditionName} board item limit of {_vm.CurrentBoardItemLimit} has been reached.";
                return;
            }

            _vm.BeginShapePlacement(preset);
            ShapeToolButton.IsDropDownOpen = false;
            Board?.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// A read-only dependency property, set here through its property key.
        /// </summary>
        public bool IsSidebarContentRevealDeferred
            => (bool)GetValue(IsSidebarContentRevealDeferredProperty);

        /// <summary>
        /// Records the current board and whether it has outliner items, then returns whether
        /// showing sidebar content should be held back. A different board, or a state where
        /// deferral is not allowed, cancels any pending reveal and returns false. Otherwise,
        /// content appearing for the first time, or any call while already deferred, marks the
        /// reveal as deferred and restarts the quiet delay. A board that already had content and is
        /// not deferred returns false and starts nothing.
        /// </summary>
        internal bool UpdateSidebarContentRevealDeferral()
        {
            var currentBoard = _vm.Board;
            var sameBoard = ReferenceEquals(currentBoard, _sidebarContentBoard);
            var hadContent = _sidebarHadContent;
            _sidebarContentBoard = currentBoard;
            _sidebarHadContent = _vm.HasOutlinerItems;
            if (!sameBoard || !CanDeferSidebarContentReveal())
            {
                CancelPendingSidebarContentReveal();
                return false;
            }

            // Sidebar content that appears while drawing on the same board is
            // held back so the layout change does not interrupt the stroke.
            // Further input while deferred restarts the quiet window.
            if (!hadContent || IsSidebarContentRevealDeferred)
            {
                SetValue(IsSidebarContentRevealDeferredPropertyKey, true);
                RestartSidebarContentRevealDelay();
            }
            return IsSidebarContentRevealDeferred;
        }

        /// <summary>
        /// Deferral applies only while the window is loaded, the sidebar is open with outliner
        /// items, raster edit mode is off, and the pen or board brush tool is on. It also requires
        /// that the outliner is not being auto-hidden for an open vault.
        /// </summary>
        private bool CanDeferSidebarContentReveal()
        {
            return IsLoaded
                && _vm.IsSidebarOpen
                && _vm.HasOutlinerItems
                && !_vm.IsRasterImageEditMode
                && (_vm.PenToolEnabled || _vm.BoardBrushToolEnabled)
                && (!_vm.Shell.AutoHideOutlinerWhileVaultOpen || !_vm.IsVaultOpen);
        }

        internal void UpdatePendingSidebarRevealOnPointer(MouseEventArgs e)
        {
            // A left-button pointer event over the board, captured within it, or during a
            // latency-sensitive gesture pushes the reveal further out.
            if (IsSidebarContentRevealDeferred
                && e.LeftButton == MouseButtonState.Pressed
                && (Board.IsMouseOver || Board.IsMouseCaptureWithin || _vm.IsLatencySensitiveBoardGestureActive))
            {
                RestartSidebarContentRevealDelay();
            }
        }

        /// <summary>
        /// Records the input time on every call. The timer is created on first use at
        /// ApplicationIdle priority, together with the view model and Unloaded subscriptions;
        /// CancelPendingSidebarContentReveal removes all of them at once. A timer that is already
        /// running is not restarted, so its next tick works out the remaining quiet time from the
        /// recorded tick.
        /// </summary>
        private void RestartSidebarContentRevealDelay()
        {
            _sidebarRevealLastInputTick = Environment.TickCount64;
            if (_sidebarContentRevealTimer is null)
            {
                _sidebarContentRevealTimer = new DispatcherTimer(
                    DispatcherPriority.ApplicationIdle,
                    Dispatcher)
                {
                    Interval = SidebarContentRevealDelay
                };
                _sidebarContentRevealTimer.Tick += OnSidebarContentRevealTimer;
                _vm.PropertyChanged += OnSidebarContentRevealStateChanged;
                Unloaded += OnSidebarContentRevealUnloaded;
            }
            if (!_sidebarContentRevealTimer.IsEnabled)
            {
                _sidebarContentRevealTimer.Interval = SidebarContentRevealDelay;
                _sidebarContentRevealTimer.Start();
            }
        }

        /// <summary>
        /// Stops the timer, then checks whether input has been quiet long enough on the same board
        /// while deferral still applies. A live gesture re-arms the timer for a full delay;
        /// otherwise it waits only for the rest. Example: with a 300 ms delay and the last input
        /// 120 ms ago, the next interval is 180 ms, and Math.Max keeps it at least 1 ms.
        /// </summary>
        private void OnSidebarContentRevealTimer(object? sender, EventArgs e)
        {
            _sidebarContentRevealTimer?.Stop();
            var quietElapsed = Environment.TickCount64 - _sidebarRevealLastInputTick;
            var liveGestureInProgress = _vm.IsLatencySensitiveBoardGestureActive
                || Board.IsMouseCaptureWithin
                || (Mouse.LeftButton == MouseButtonState.Pressed && Board.IsMouseOver);
            if (ReferenceEquals(_sidebarContentBoard, _vm.Board)
                && CanDeferSidebarContentReveal()
                && (liveGestureInProgress || quietElapsed < SidebarContentRevealDelay.TotalMilliseconds))
            {
                // A live gesture keeps this short timer armed and keeps the
                // sidebar content hidden until input goes quiet.
                if (_sidebarContentRevealTimer is not null)
                {
                    _sidebarContentRevealTimer.Interval = liveGestureInProgress
                        ? SidebarContentRevealDelay
                        : TimeSpan.FromMilliseconds(Math.Max(1, SidebarContentRevealDelay.TotalMilliseconds - quietElapsed));
                    _sidebarContentRevealTimer.Start();
                }
                return;
            }

            // Once input is quiet, the remaining work runs inside a ColdStrokeTiming scope that is
            // disposed when the method returns. The pending state is cleared, and the sidebar
            // layout is updated unless the window has unloaded or the dispatcher is shutting down.
            using var scope = ColdStrokeTiming.Measure("Sidebar.RevealAfterDrawing");
            CancelPendingSidebarContentReveal();
            if (IsLoaded && !Dispatcher.HasShutdownStarted)
            {
                _autoHideChrome.UpdateSidebarLayout();
            }
        }

        private void OnSidebarContentRevealStateChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only properties that affect the board identity or CanDeferSidebarContentReveal are
            // watched. When one of them ends the deferral, the sidebar is laid out at once instead
            // of waiting for the timer.
            switch (e.PropertyName)
            {
                case nameof(_vm.Board):
                case nameof(_vm.PenToolEnabled):
                case nameof(_vm.BoardBrushToolEnabled):
                case nameof(_vm.IsRasterImageEditMode):
                case nameof(_vm.IsSidebarOpen):
                case nameof(_vm.IsVaultOpen):
                case nameof(_vm.Shell.AutoHideOutlinerWhileVaultOpen):
                    // The outliner must clear on an explicit mode/visibility
                    // transition, not merely because the current stroke ended.
                    if (!ReferenceEquals(_sidebarContentBoard, _vm.Board)
                        || !CanDeferSidebarContentReveal())
                    {
                        CancelPendingSidebarContentReveal();
                        _autoHideChrome.UpdateSidebarLayout();
                    }
                    break;
            }
        }

        private void OnSidebarContentRevealUnloaded(object sender, RoutedEventArgs e)
        {
            // Unloading drops the timer and every subscription created with it.
            CancelPendingSidebarContentReveal();
        }

        /// <summary>
        /// Tears down the timer and the handlers attached with it, if there are any, and always
        /// clears the deferred flag; repeat calls only clear the flag again.
        /// </summary>
        internal void CancelPendingSidebarContentReveal()
        {
            if (_sidebarContentRevealTimer is not null)
            {
                _sidebarContentRevealTimer.Stop();
                _sidebarContentRevealTimer.Tick -= OnSidebarContentRevealTimer;
                _sidebarContentRevealTimer = null;
                _vm.PropertyChanged -= OnSidebarContentRevealStateChanged;
                Unloaded -= OnSidebarContentRevealUnloaded;
            }
            SetValue(IsSidebarContentRevealDeferredPropertyKey, false);
        }

        private void UpdateOutlinerLayout()
        {
            if (OutlinerRowDef is null)
            {
                return;
            }
            // The outliner row takes the remaining height when expanded and sizes to its content
            // otherwise; the method does nothing before the row exists.
            OutlinerRowDef.Height = _vm.IsOutlinerOrRasterExpanded
                ? new GridLength(1, GridUnitType.Star)
                : GridLength.Auto;
        }

        private void OnOutlinerExpandButtonClicked(object sender, RoutedEventArgs e)
        {
            // Toggles the panel, and when that leaves it expanded, makes sure the auto-hide
            // sidebar is shown.
            _vm.ToggleOutlinerPanel();
            if (_vm.IsOutlinerExpanded)
            {
                _autoHideChrome.ShowSidebar();
            }
        }

        private void OnSidebarHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
        }
    }
}
