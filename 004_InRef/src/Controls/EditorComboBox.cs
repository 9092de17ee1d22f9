/*
 * Extends ComboBox so its dropdown can be placed by EditorPopupPlacement with a top placement and
 * centre alignment, instead of the template's own settings. When the template is applied, it saves
 * the PART_Popup placement settings, hooks the popup's Opened event and its child's SizeChanged,
 * then applies the mode chosen by UseActionBarPopupPlacement. While that mode is on and the popup
 * is open, each of those events queues a deferred Reposition call. That call's callback publishes
 * the chosen placement and tail offset through two read-only dependency properties. Turning the
 * mode off restores the saved template settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace InRef.Controls;

public class EditorComboBox : ComboBox
{
    /// <summary>
    /// Written only by the callback in RepositionActionBarPopup; it holds Top until the first
    /// reposition runs.
    /// </summary>
    private static readonly DependencyPropertyKey ResolvedPlacementPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(ResolvedPlacement),
            typeof(PlacementMode),
            typeof(EditorComboBox),
            new PropertyMetadata(PlacementMode.Top));
    public static readonly DependencyProperty ResolvedPlacementProperty =
        ResolvedPlacementPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey AnchorTailOffsetPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(AnchorTailOffset),
            typeof(double),
            typeof(EditorComboBox),
            new PropertyMetadata(0.0));
    public static readonly DependencyProperty AnchorTailOffsetProperty =
        AnchorTailOffsetPropertyKey.DependencyProperty;

    /// <summary>
    /// Changing either this flag or VerticalPlacementAnchor reruns ApplyActionBarPopupPlacement
    /// through the same callback.
    /// </summary>
    public static readonly DependencyProperty UseActionBarPopupPlacementProperty =
        DependencyProperty.Register(
            nameof(UseActionBarPopupPlacement),
            typeof(bool),
            typeof(EditorComboBox),
            new PropertyMetadata(false, OnUseActionBarPopupPlacementChanged));

    public static readonly DependencyProperty VerticalPlacementAnchorProperty =
        DependencyProperty.Register(
            nameof(VerticalPlacementAnchor),
            typeof(UIElement),
            typeof(EditorComboBox),
            new PropertyMetadata(null, OnUseActionBarPopupPlacementChanged));

    private Popup _popupPart;
    /// <summary>
    /// Snapshot of the template popup's placement, taken in OnApplyTemplate, so that turning the
    /// action-bar mode off can put the popup back exactly as the template defined it.
    /// </summary>
    private PlacementMode _templatePopupPlacement;
    private double _templatePopupHorizontalOffset;
    private double _templatePopupVerticalOffset;
    private CustomPopupPlacementCallback _templatePopupPlacementCallback;
    private bool _hasTemplatePopupPlacement;

    public PlacementMode ResolvedPlacement => (PlacementMode)GetValue(ResolvedPlacementProperty);
    public double AnchorTailOffset => (double)GetValue(AnchorTailOffsetProperty);
    public bool UseActionBarPopupPlacement
    {
        get => (bool)GetValue(UseActionBarPopupPlacementProperty);
        set => SetValue(UseActionBarPopupPlacementProperty, value);
    }
    public UIElement VerticalPlacementAnchor
    {
        get => (UIElement)GetValue(VerticalPlacementAnchorProperty);
        set => SetValue(VerticalPlacementAnchorProperty, value);
    }

    /// <summary>
    /// Items that are not already EditorComboBoxItem instances are wrapped in a new
    /// EditorComboBoxItem.
    /// </summary>
    protected override DependencyObject GetContainerForItemOverride()
    {
        return new EditorComboBoxItem();
    }

    protected override bool IsItemItsOwnContainerOverride(object item)
    {
        return item is EditorComboBoxItem;
    }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
    {
        return new System.Windows.Automation.Peers.ComboBoxAutomationPeer(this);
    }

    public override void OnApplyTemplate()
    {
        // Unhooks the popup from the previous template first, so a discarded popup no longer
        // triggers repositioning on this control.
        if (_popupPart != null)
        {
            _popupPart.Opened -= OnActionBarPopupOpened;

            if (_popupPart.Child is FrameworkElement previousChild)
            {
                previousChild.SizeChanged -= OnActionBarPopupSizeChanged;
            }
        }

        base.OnApplyTemplate();
        // If the template has no PART_Popup, the flag stays false and ApplyActionBarPopupPlacement
        // does nothing.
        _popupPart = GetTemplateChild("PART_Popup") as Popup;
        _hasTemplatePopupPlacement = _popupPart != null;

        if (_popupPart != null)
        {
            _templatePopupPlacement = _popupPart.Placement;
            _templatePopupHorizontalOffset = _popupPart.HorizontalOffset;
            _templatePopupVerticalOffset = _popupPart.VerticalOffset;
            _templatePopupPlacementCallback = _popupPart.CustomPopupPlacementCallback;

            _popupPart.Opened += OnActionBarPopupOpened;

            if (_popupPart.Child is FrameworkElement child)
            {
                child.SizeChanged += OnActionBarPopupSizeChanged;
            }
        }

        // Applies the current mode now, because the flag may have been set before any template
        // existed.
        ApplyActionBarPopupPlacement();
    }

    private static void OnUseActionBarPopupPlacementChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is EditorComboBox comboBox)
        {
            comboBox.ApplyActionBarPopupPlacement();
        }
    }

    private void ApplyActionBarPopupPlacement()
    {
        // Guards against a property change arriving before OnApplyTemplate has found and
        // snapshotted a popup.
        if (_popupPart == null || !_hasTemplatePopupPlacement)
        {
            return;
        }

        // Resets the popup to Top with zero offsets and no custom callback before the deferred
        // reposition runs. The queued call only happens if the popup is already open; otherwise
        // Opened triggers it later.
        if (UseActionBarPopupPlacement)
        {
            _popupPart.Placement = PlacementMode.Top;
            _popupPart.HorizontalOffset = 0;
            _popupPart.VerticalOffset = 0;
            _popupPart.CustomPopupPlacementCallback = null;
            QueueActionBarPopupPlacement();
            return;
        }

        // Restores all four saved values, including the template's custom placement callback,
        // which the action-bar mode clears.
        _popupPart.Placement = _templatePopupPlacement;
        _popupPart.HorizontalOffset = _templatePopupHorizontalOffset;
        _popupPart.VerticalOffset = _templatePopupVerticalOffset;
        _popupPart.CustomPopupPlacementCallback = _templatePopupPlacementCallback;
    }

    private void OnActionBarPopupOpened(object sender, EventArgs e)
    {
        QueueActionBarPopupPlacement();
    }

    private void OnActionBarPopupSizeChanged(object sender, SizeChangedEventArgs e)
    {
        QueueActionBarPopupPlacement();
    }

    private void QueueActionBarPopupPlacement()
    {
        // Skips the work when the mode is off or the popup is closed, so plain combo boxes pay
        // nothing on size changes.
        if (UseActionBarPopupPlacement && _popupPart?.IsOpen == true)
        {
            // Loaded priority runs after the dispatcher's render and layout work, so the popup
            // content already has its measured size when the reposition happens.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RepositionActionBarPopup));
        }
    }

    private void RepositionActionBarPopup()
    {
        // Checked again because the mode may have been switched off between queuing and running.
        if (!UseActionBarPopupPlacement || _popupPart == null)
        {
            return;
        }

        // This control is the target and VerticalPlacementAnchor, which may be null, is the extra
        // anchor. The lambda stores the resolved placement and tail offset through the private
        // keys, since the public properties are read-only.
        EditorPopupPlacement.Reposition(
            _popupPart,
            this,
            VerticalPlacementAnchor,
            PlacementMode.Top,
            HorizontalAlignment.Center,
            true,
            new Thickness(0),
            0,
            0,
            (placement, tailOffset) =>
            {
                SetValue(ResolvedPlacementPropertyKey, placement);
                SetValue(AnchorTailOffsetPropertyKey, tailOffset);
            });
    }
}
