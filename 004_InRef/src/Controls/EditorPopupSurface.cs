/*
 * Wraps a templated Popup part in a ContentControl whose IsOpen property drives the whole open and
 * close cycle. Setting IsOpen true notifies the overlay coordinator, hooks the owner window's
 * Deactivated and PreviewKeyDown events and reapplies offsets. When the popup actually opens, the
 * surface registers with the coordinator and queues a clamp. The clamp asks EditorPopupPlacement
 * for the final side and tail offset and publishes them through two read-only properties. Closing
 * from the caller, Escape, owner deactivation or the popup's own Closed event all goes through
 * IsOpen becoming false, which resets those values, unregisters and unhooks. Every
 * placement-related property change reruns Reposition.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.Overlays;

namespace InRef.Controls;

/// <summary>Reusable editor overlay for popovers and callout surfaces.
/// Owns popup visibility, placement, owner-window dismissal, and coordinator registration.
/// Domain callers own content construction and their domain-specific property writes.</summary>
public class EditorPopupSurface : ContentControl
{
    /// <summary>
    /// Two-way by default, so when the popup closes itself and OnPopupClosed writes false, a bound
    /// source sees the change as well. The change callback is the only entry into the open and
    /// close work, and writing the current value again does not invoke it.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(
            nameof(IsOpen),
            typeof(bool),
            typeof(EditorPopupSurface),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

    public static readonly DependencyProperty PlacementTargetProperty =
        DependencyProperty.Register(
            nameof(PlacementTarget),
            typeof(UIElement),
            typeof(EditorPopupSurface),
            new PropertyMetadata(null, OnPlacementPropertyChanged));

    public static readonly DependencyProperty VerticalPlacementAnchorProperty =
        DependencyProperty.Register(
            nameof(VerticalPlacementAnchor),
            typeof(UIElement),
            typeof(EditorPopupSurface),
            new PropertyMetadata(null, OnPlacementPropertyChanged));

    public static readonly DependencyProperty PlacementProperty =
        DependencyProperty.Register(
            nameof(Placement),
            typeof(PlacementMode),
            typeof(EditorPopupSurface),
            new PropertyMetadata(PlacementMode.Bottom, OnPlacementPropertyChanged));

    public static readonly DependencyProperty PlacementHorizontalAlignmentProperty =
        DependencyProperty.Register(
            nameof(PlacementHorizontalAlignment),
            typeof(HorizontalAlignment),
            typeof(EditorPopupSurface),
            new PropertyMetadata(HorizontalAlignment.Left, OnPlacementPropertyChanged));

    /// <summary>
    /// Coerced so an AnchoredPopover overlay reports true whatever value was set. The change
    /// callback runs for the effective value, including when coercion alone flips it.
    /// </summary>
    public static readonly DependencyProperty ShowAnchorTailProperty =
        DependencyProperty.Register(
            nameof(ShowAnchorTail),
            typeof(bool),
            typeof(EditorPopupSurface),
            new PropertyMetadata(false, OnPlacementPropertyChanged, CoerceShowAnchorTail));

    /// <summary>
    /// Read-only, written only through the key: by the placement callback in ClampToWorkingArea, by
    /// a Placement change, and on close. It defaults to Bottom like Placement, so the two agree
    /// before the first clamp.
    /// </summary>
    private static readonly DependencyPropertyKey ResolvedPlacementPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(ResolvedPlacement),
            typeof(PlacementMode),
            typeof(EditorPopupSurface),
            new PropertyMetadata(PlacementMode.Bottom));

    public static readonly DependencyProperty ResolvedPlacementProperty =
        ResolvedPlacementPropertyKey.DependencyProperty;

    /// <summary>
    /// Tail offset from the last clamp. It is reset to zero on close and whenever ShowAnchorTail
    /// turns off, so a hidden tail never keeps a stale position.
    /// </summary>
    private static readonly DependencyPropertyKey AnchorTailOffsetPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(AnchorTailOffset),
            typeof(double),
            typeof(EditorPopupSurface),
            new PropertyMetadata(0.0));

    public static readonly DependencyProperty AnchorTailOffsetProperty =
        AnchorTailOffsetPropertyKey.DependencyProperty;

    public static readonly DependencyProperty OverlayKindProperty =
        DependencyProperty.Register(
            nameof(OverlayKind),
            typeof(EditorOverlayKind),
            typeof(EditorPopupSurface),
            new PropertyMetadata(EditorOverlayKind.Generic, OnOverlayKindChanged));

    public static readonly DependencyProperty StaysOpenProperty =
        DependencyProperty.Register(
            nameof(StaysOpen),
            typeof(bool),
            typeof(EditorPopupSurface),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CloseOnEscapeProperty =
        DependencyProperty.Register(
            nameof(CloseOnEscape),
            typeof(bool),
            typeof(EditorPopupSurface),
            new PropertyMetadata(true));

    public static readonly DependencyProperty CloseOnWindowDeactivateProperty =
        DependencyProperty.Register(
            nameof(CloseOnWindowDeactivate),
            typeof(bool),
            typeof(EditorPopupSurface),
            new PropertyMetadata(true));

    public static readonly DependencyProperty MaxOverlayHeightProperty =
        DependencyProperty.Register(
            nameof(MaxOverlayHeight),
            typeof(double),
            typeof(EditorPopupSurface),
            new PropertyMetadata(420.0));

    public static readonly DependencyProperty OpeningAnimationProperty =
        DependencyProperty.Register(
            nameof(OpeningAnimation),
            typeof(PopupAnimation),
            typeof(EditorPopupSurface),
            new PropertyMetadata(PopupAnimation.Fade));

    public static readonly DependencyProperty MinOverlayWidthProperty =
        DependencyProperty.Register(
            nameof(MinOverlayWidth),
            typeof(double),
            typeof(EditorPopupSurface),
            new PropertyMetadata(0.0));

    public static readonly DependencyProperty HorizontalOffsetProperty =
        DependencyProperty.Register(
            nameof(HorizontalOffset),
            typeof(double),
            typeof(EditorPopupSurface),
            new PropertyMetadata(0.0, OnPlacementPropertyChanged));

    public static readonly DependencyProperty VerticalOffsetProperty =
        DependencyProperty.Register(
            nameof(VerticalOffset),
            typeof(double),
            typeof(EditorPopupSurface),
            new PropertyMetadata(0.0, OnPlacementPropertyChanged));

    public static readonly DependencyProperty MarginToTargetProperty =
        DependencyProperty.Register(
            nameof(MarginToTarget),
            typeof(Thickness),
            typeof(EditorPopupSurface),
            new PropertyMetadata(new Thickness(0), OnPlacementPropertyChanged));

    /// <summary>
    /// Stays null until a template supplies PART_Popup, and every method that touches it checks for
    /// null first.
    /// </summary>
    private Popup? _popupPart;
    /// <summary>
    /// The window whose events are currently hooked, or null when none are.
    /// </summary>
    private Window? _ownerWindow;

    static EditorPopupSurface()
    {
        // DefaultStyleKey points at this type, so a theme style keyed by the type can apply.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(EditorPopupSurface), new FrameworkPropertyMetadata(typeof(EditorPopupSurface)));
        FocusableProperty.OverrideMetadata(typeof(EditorPopupSurface), new FrameworkPropertyMetadata(false));
        // Supplies the template as the metadata default, so the control has a PART_Popup even when
        // no style sets Template. Focusable is false so the surface itself cannot take keyboard
        // focus.
        TemplateProperty.OverrideMetadata(typeof(EditorPopupSurface), new FrameworkPropertyMetadata(EditorPopupTemplates.CreateSurfaceTemplate()));
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public UIElement? PlacementTarget
    {
        get => (UIElement)GetValue(PlacementTargetProperty);
        set => SetValue(PlacementTargetProperty, value);
    }

    public UIElement? VerticalPlacementAnchor
    {
        get => (UIElement)GetValue(VerticalPlacementAnchorProperty);
        set => SetValue(VerticalPlacementAnchorProperty, value);
    }

    public PlacementMode Placement
    {
        get => (PlacementMode)GetValue(PlacementProperty);
        set => SetValue(PlacementProperty, value);
    }

    public HorizontalAlignment PlacementHorizontalAlignment
    {
        get => (HorizontalAlignment)GetValue(PlacementHorizontalAlignmentProperty);
        set => SetValue(PlacementHorizontalAlignmentProperty, value);
    }

    public bool ShowAnchorTail
    {
        get => (bool)GetValue(ShowAnchorTailProperty);
        set => SetValue(ShowAnchorTailProperty, value);
    }

    public PlacementMode ResolvedPlacement => (PlacementMode)GetValue(ResolvedPlacementProperty);

    public double AnchorTailOffset => (double)GetValue(AnchorTailOffsetProperty);

    /// <summary>Broad role of this overlay. Defaults to <see cref="EditorOverlayKind.Generic"/> so
    /// existing hosts are unaffected. <see cref="EditorOverlayKind.AnchoredPopover"/> forces
    /// <see cref="ShowAnchorTail"/> to true at coercion time.</summary>
    public EditorOverlayKind OverlayKind
    {
        get => (EditorOverlayKind)GetValue(OverlayKindProperty);
        set => SetValue(OverlayKindProperty, value);
    }

    /// <summary>Whether the overlay remains open after the user moves the mouse away from the
    /// anchored surface. Defaults to <c>false</c>.</summary>
    public bool StaysOpen
    {
        get => (bool)GetValue(StaysOpenProperty);
        set => SetValue(StaysOpenProperty, value);
    }

    /// <summary>Whether Escape closes the overlay. On by default.</summary>
    public bool CloseOnEscape
    {
        get => (bool)GetValue(CloseOnEscapeProperty);
        set => SetValue(CloseOnEscapeProperty, value);
    }

    /// <summary>Whether the overlay closes when its owner window deactivates. On by default.</summary>
    public bool CloseOnWindowDeactivate
    {
        get => (bool)GetValue(CloseOnWindowDeactivateProperty);
        set => SetValue(CloseOnWindowDeactivateProperty, value);
    }

    /// <summary>Ceiling on the rendered overlay height, in device-independent pixels.</summary>
    public double MaxOverlayHeight
    {
        get => (double)GetValue(MaxOverlayHeightProperty);
        set => SetValue(MaxOverlayHeightProperty, value);
    }

    /// <summary>Popup animation used on open. <see cref="PopupAnimation.Fade"/> gives a subtle
    /// attention-moment emphasis as the overlay appears.</summary>
    public PopupAnimation OpeningAnimation
    {
        get => (PopupAnimation)GetValue(OpeningAnimationProperty);
        set => SetValue(OpeningAnimationProperty, value);
    }

    /// <summary>Minimum rendered width of the overlay panel, in device-independent pixels.
    /// Defaults to zero so existing callers are unaffected.</summary>
    public double MinOverlayWidth
    {
        get => (double)GetValue(MinOverlayWidthProperty);
        set => SetValue(MinOverlayWidthProperty, value);
    }

    /// <summary>Horizontal offset applied to the popup in addition to placement calculation.</summary>
    public double HorizontalOffset
    {
        get => (double)GetValue(HorizontalOffsetProperty);
        set => SetValue(HorizontalOffsetProperty, value);
    }

    /// <summary>Vertical offset applied to the popup in addition to placement calculation.</summary>
    public double VerticalOffset
    {
        get => (double)GetValue(VerticalOffsetProperty);
        set => SetValue(VerticalOffsetProperty, value);
    }

    /// <summary>Gap between the popup edge and the target, in device-independent pixels.
    /// Passed to <see cref="EditorPopupPlacement.Reposition"/> when the popup is clamped.</summary>
    public Thickness MarginToTarget
    {
        get => (Thickness)GetValue(MarginToTargetProperty);
        set => SetValue(MarginToTargetProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Detaches from the previous popup before replacing it, so re-templating neither leaves
        // handlers on the old part nor doubles them on the new one. Offsets are then copied onto
        // the new part, because earlier writes may have happened while no part existed.
        DetachPopupHandlers();
        _popupPart = GetTemplateChild("PART_Popup") as Popup;
        AttachPopupHandlers();
        ApplyRequestedOffsets();
    }

    /// <summary>
    /// Escape inside the surface's own tree closes it and marks the key handled so it stops
    /// routing. Any other key, or Escape while closed or with CloseOnEscape off, goes to the base
    /// handler.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (CloseOnEscape && e.Key == Key.Escape && IsOpen)
        {
            Close();
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    public void Close() => IsOpen = false;

    /// <summary>
    /// Offsets are copied even when closed, so the next open starts from them. The clamp is queued
    /// at Loaded priority, which the dispatcher runs after pending layout, so the popup child has
    /// been measured before placement reads it.
    /// </summary>
    public void Reposition()
    {
        ApplyRequestedOffsets();
        if (_popupPart is null || !IsOpen)
            return;

        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, ClampToWorkingArea);
    }

    /// <summary>
    /// Returns true when <paramref name="screenPoint"/> falls within the visible popup child.
    /// </summary>
    internal bool ContainsScreenPoint(System.Windows.Point screenPoint)
    {
        // A closed popup, a hidden child, a child with no size yet, or a child that is not a
        // FrameworkElement can never contain the point.
        if (_popupPart?.Child is not FrameworkElement child ||
            !_popupPart.IsOpen ||
            !child.IsVisible ||
            child.ActualWidth <= 0 ||
            child.ActualHeight <= 0)
        {
            return false;
        }

        Point topLeft = child.PointToScreen(new Point(0, 0));
        Point bottomRight = child.PointToScreen(new Point(child.ActualWidth, child.ActualHeight));
        // PointToScreen can map the far corner to the left of the origin when the child is
        // mirrored, for example under right-to-left flow where (0,0) lands at x=300 and the far
        // corner at x=100. Taking the min and max per axis rebuilds a normal rectangle from 100 to
        // 300.
        Rect screenBounds = new(
            new Point(Math.Min(topLeft.X, bottomRight.X), Math.Min(topLeft.Y, bottomRight.Y)),
            new Point(Math.Max(topLeft.X, bottomRight.X), Math.Max(topLeft.Y, bottomRight.Y)));
        return screenBounds.Contains(screenPoint);
    }

    /// <summary>
    /// Returns true when <paramref name="candidate"/> is a live element inside
    /// this popup's current popup-part child. Other child trees in the same
    /// overlay must not count as interactions with this popup.
    /// </summary>
    internal bool ContainsElement(DependencyObject? candidate)
    {
        DependencyObject? popupChild = _popupPart?.Child;
        if (popupChild is null || candidate is null)
            return false;

        // Walks up from the candidate until it reaches the popup child or runs out of parents, and
        // a candidate equal to the child counts as contained. An element in another popup's tree
        // reaches null and returns false.
        DependencyObject? current = candidate;
        while (current is not null)
        {
            if (ReferenceEquals(current, popupChild))
                return true;

            current = GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Returns true when the current mouse location is still over the visible
    /// popup child.
    /// </summary>
    internal bool ContainsCurrentMousePosition()
    {
        if (_popupPart?.Child is not FrameworkElement child ||
            !_popupPart.IsOpen ||
            !child.IsVisible ||
            child.ActualWidth <= 0 ||
            child.ActualHeight <= 0)
        {
            return false;
        }

        // The position is relative to the child, so the inclusive bounds run from 0 to
        // ActualWidth. With a width of 200, x = 200 is inside and x = 200.5 is not.
        System.Windows.Point position = Mouse.GetPosition(child);
        return position.X >= 0 &&
            position.Y >= 0 &&
            position.X <= child.ActualWidth &&
            position.Y <= child.ActualHeight;
    }

    /// <summary>
    /// Returns the base value for any other kind, so moving off AnchoredPopover restores whatever
    /// the caller set.
    /// </summary>
    private static object CoerceShowAnchorTail(
        DependencyObject d, object baseValue)
    {
        // Anchored popover always has a tail.
        if (d is EditorPopupSurface s && s.OverlayKind == EditorOverlayKind.AnchoredPopover)
        {
            return true;
        }

        return baseValue;
    }

    private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not EditorPopupSurface surface)
            return;

        if ((bool)e.NewValue)
            surface.OnOpenedRequested();
        else
            surface.OnClosedRequested();
    }

    /// <summary>
    /// Shared callback for every placement input. A new Placement is published as ResolvedPlacement
    /// at once, so it is current even while closed, when no clamp follows. Turning the tail off
    /// zeroes its offset. Reposition then reapplies offsets and queues a clamp if the surface is
    /// open.
    /// </summary>
    private static void OnPlacementPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not EditorPopupSurface surface)
            return;

        if (e.Property == PlacementProperty)
            surface.SetResolvedPlacement((PlacementMode)e.NewValue);

        if (e.Property == ShowAnchorTailProperty)
        {
            if (!(bool)e.NewValue)
                surface.SetAnchorTailOffset(0);
        }

        surface.Reposition();
    }

    private static void OnOverlayKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not EditorPopupSurface surface)
            return;

        // Coercion has to be rerun here because ShowAnchorTail depends on OverlayKind and WPF does
        // not recoerce it on its own. If the effective value changes, its callback also calls
        // Reposition.
        surface.CoerceValue(ShowAnchorTailProperty);
        surface.Reposition();
    }

    private void AttachPopupHandlers()
    {
        if (_popupPart is null)
            return;

        _popupPart.Opened += OnPopupOpened;
        _popupPart.Closed += OnPopupClosed;
    }

    private void DetachPopupHandlers()
    {
        if (_popupPart is null)
            return;

        _popupPart.Opened -= OnPopupOpened;
        _popupPart.Closed -= OnPopupClosed;
    }

    /// <summary>
    /// Runs when IsOpen turns true. Hooking the window here and again in OnPopupOpened is harmless,
    /// because HookOwnerWindow returns early when the window is the same.
    /// </summary>
    private void OnOpenedRequested()
    {
        EditorOverlayCoordinator.NotifyOpening(this);
        HookOwnerWindow();
        Reposition();
    }

    private void OnClosedRequested()
    {
        // Revert to the configured placement so the next Reposition starts
        // from the correct origin rather than the previous open's resolved side.
        SetResolvedPlacement(Placement);
        SetAnchorTailOffset(0);
        // Unregisters and unhooks so a closed surface stops receiving owner-window events. This
        // also runs when the popup closed on its own, by way of OnPopupClosed.
        EditorOverlayCoordinator.Unregister(this);
        UnhookOwnerWindow();
    }

    /// <summary>
    /// Registration waits until the popup has really opened. The clamp is queued rather than run
    /// here so layout of the newly shown child finishes first.
    /// </summary>
    private void OnPopupOpened(object? sender, EventArgs e)
    {
        EditorOverlayCoordinator.Register(this);
        HookOwnerWindow();
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, ClampToWorkingArea);
    }

    private void OnPopupClosed(object? sender, EventArgs e)
    {
        // Keeps IsOpen in step when the popup closes on its own. If IsOpen is already false, the
        // value does not change and the close work does not run again.
        IsOpen = false;
    }

    /// <summary>
    /// Does nothing for the same window. Moving to another window, or to none, unhooks the old one
    /// first, so a surface never listens to two windows. A null window leaves nothing hooked.
    /// </summary>
    private void HookOwnerWindow()
    {
        Window? window = Window.GetWindow(this);
        if (ReferenceEquals(window, _ownerWindow))
            return;

        UnhookOwnerWindow();
        _ownerWindow = window;
        if (_ownerWindow is not null)
        {
            _ownerWindow.Deactivated += OnOwnerWindowDeactivated;
            _ownerWindow.PreviewKeyDown += OnOwnerWindowPreviewKeyDown;
        }
    }

    private void UnhookOwnerWindow()
    {
        if (_ownerWindow is not null)
        {
            _ownerWindow.Deactivated -= OnOwnerWindowDeactivated;
            _ownerWindow.PreviewKeyDown -= OnOwnerWindowPreviewKeyDown;
        }

        _ownerWindow = null;
    }

    /// <summary>
    /// Deactivation closes the overlay only while it is open and CloseOnWindowDeactivate is on.
    /// </summary>
    private void OnOwnerWindowDeactivated(object? sender, EventArgs e)
    {
        if (CloseOnWindowDeactivate && IsOpen)
            Close();
    }

    /// <summary>
    /// Catches Escape pressed anywhere in the owner window, not only inside the surface. Marking it
    /// handled keeps later handlers that skip handled events from acting on it too.
    /// </summary>
    private void OnOwnerWindowPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (CloseOnEscape && IsOpen && e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Copies the requested offsets straight onto the Popup. ClampToWorkingArea later passes them
    /// to EditorPopupPlacement.Reposition as well.
    /// </summary>
    private void ApplyRequestedOffsets()
    {
        if (_popupPart is null)
            return;

        _popupPart.HorizontalOffset = HorizontalOffset;
        _popupPart.VerticalOffset = VerticalOffset;
    }

    private void ClampToWorkingArea()
    {
        // Needs both the popup part and a PlacementTarget. Without a target no placement is
        // computed and ResolvedPlacement keeps its last value.
        if (_popupPart is null || PlacementTarget is null)
            return;

        EditorPopupPlacement.Reposition(
            _popupPart,
            PlacementTarget,
            VerticalPlacementAnchor,
            Placement,
            PlacementHorizontalAlignment,
            ShowAnchorTail,
            MarginToTarget,
            HorizontalOffset,
            VerticalOffset,
            (placement, offset) =>
            {
                SetResolvedPlacement(placement);
                SetAnchorTailOffset(offset);
            });
    }

    private void SetResolvedPlacement(PlacementMode placement)
    {
        SetValue(ResolvedPlacementPropertyKey, placement);
    }

    private void SetAnchorTailOffset(double offset)
    {
        SetValue(AnchorTailOffsetPropertyKey, offset);
    }

    /// <summary>
    /// Picks a parent source for each kind of node: the visual parent for a Visual, Parent for a
    /// content element such as a Run that has no visual parent, and the logical tree for anything
    /// else. ContainsElement relies on this to keep walking through mixed trees.
    /// </summary>
    internal static DependencyObject? GetParent(DependencyObject current)
    {
        if (current is Visual)
            return VisualTreeHelper.GetParent(current);

        if (current is FrameworkContentElement contentElement)
            return contentElement.Parent;

        return LogicalTreeHelper.GetParent(current);
    }
}
