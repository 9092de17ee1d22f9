using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using InRef.Windows;

namespace InRef.Services;

/// <summary>
/// The colour picker, the saved-swatch menu, where an anchored picker opens, and (in
/// ColorPickerService.Screen.cs) the desktop eyedropper.
/// </summary>
public static partial class ColorPickerService
{
    /// <summary>
    /// Set on a bar (it is inherited by everything inside): pickers opened from its controls line
    /// up with the bar's edge instead of the control's.
    /// </summary>
    public static readonly DependencyProperty VerticalPlacementAnchorProperty = DependencyProperty.RegisterAttached(
        "VerticalPlacementAnchor", typeof(FrameworkElement), typeof(ColorPickerService),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static FrameworkElement? GetVerticalPlacementAnchor(DependencyObject element)
        => (FrameworkElement?)element.GetValue(VerticalPlacementAnchorProperty);

    public static void SetVerticalPlacementAnchor(DependencyObject element, FrameworkElement? value)
        => element.SetValue(VerticalPlacementAnchorProperty, value);

    /// <summary>
    /// Opens the picker modally and returns the chosen colour, or null when cancelled (then the
    /// live preview is put back to the initial colour). Picking one of the board's gradients hands
    /// it to <paramref name="gradientPicked"/> and closes the picker.
    /// </summary>
    public static Color? PickColor(
        Window? owner,
        Color initial,
        bool allowAlpha = true,
        string title = "Pick Colour",
        IColorPaletteHost? board = null,
        Action<Color>? previewChanged = null,
        FrameworkElement? placementTarget = null,
        Action<IReadOnlyList<uint>>? gradientPicked = null,
        IReadOnlyList<uint>? initialGradientArgb = null,
        ColorPickerBooleanOption? popupOption = null)
    {
        var picker = new ColorPickerWindow(initial)
        {
            Title = title,
            AllowAlpha = allowAlpha,
            PaletteHost = board,
            PreviewChanged = previewChanged,
            GradientPicked = gradientPicked,
            InitialGradientArgb = initialGradientArgb,
            PopupOption = popupOption
        };
        if (owner is { IsLoaded: true }) picker.Owner = owner;
        if (placementTarget is not null && PresentationSource.FromVisual(placementTarget) is { CompositionTarget: { } target })
        {
            picker.WindowStartupLocation = WindowStartupLocation.Manual;
            picker.Loaded += (_, _) =>
            {
                var fromDevice = target.TransformFromDevice;
                Rect ScreenBounds(FrameworkElement element) => new(
                    fromDevice.Transform(element.PointToScreen(new Point(0, 0))),
                    fromDevice.Transform(element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight))));
                var anchor = GetVerticalPlacementAnchor(placementTarget);
                var placement = CalculateAnchoredPlacement(
                    ScreenBounds(placementTarget),
                    new Size(picker.ActualWidth, picker.ActualHeight),
                    SystemParameters.WorkArea,
                    verticalAnchorBounds: anchor is { IsLoaded: true } ? ScreenBounds(anchor) : null);
                picker.PointTailAt(placement.Placement, placement.AnchorTailOffset);
                picker.Left = placement.Position.X;
                picker.Top = placement.Position.Y;
            };
        }
        else
        {
            picker.WindowStartupLocation = picker.Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        }

        if (picker.ShowDialog() == true) return picker.SelectedColor;
        previewChanged?.Invoke(initial);
        return null;
    }

    /// <summary>
    /// Where a popup of <paramref name="contentSize"/> opens beside an anchor: above it when there
    /// is room (else below), centred on it and kept <paramref name="margin"/> inside the work area;
    /// the tail offset points from the popup's centre back to the anchor's centre. A vertical
    /// anchor (the bar a control sits in) gives the edge to open from.
    /// </summary>
    internal static AnchoredPopupPlacement CalculateAnchoredPlacement(
        Rect anchorBounds,
        Size contentSize,
        Rect workArea,
        double gap = 11,
        double margin = 8,
        double scale = 1,
        Rect? verticalAnchorBounds = null)
    {
        gap *= scale;
        var edge = verticalAnchorBounds ?? anchorBounds;
        var anchorCentreX = anchorBounds.Left + anchorBounds.Width / 2;
        var maxX = Math.Max(workArea.Left + margin, workArea.Right - margin - contentSize.Width);
        var x = Math.Clamp(anchorCentreX - contentSize.Width / 2, workArea.Left + margin, maxX);

        var roomAbove = edge.Top - gap - (workArea.Top + margin);
        var roomBelow = workArea.Bottom - margin - (edge.Bottom + gap);
        var above = roomAbove >= contentSize.Height || roomAbove >= roomBelow;
        var y = above ? edge.Top - gap - contentSize.Height : edge.Bottom + gap;
        var maxY = Math.Max(workArea.Top + margin, workArea.Bottom - margin - contentSize.Height);
        y = Math.Clamp(y, workArea.Top + margin, maxY);

        return new AnchoredPopupPlacement(
            new Point(x, y),
            above ? PlacementMode.Top : PlacementMode.Bottom,
            anchorCentreX - (x + contentSize.Width / 2));
    }

    /// <summary>
    /// A one-item menu for a colour: save it to the user's swatches, or remove it when it is
    /// already saved. <paramref name="changed"/> runs after either.
    /// </summary>
    public static ContextMenu CreateSavedSwatchContextMenu(FrameworkElement host, uint argb, Action? changed = null)
    {
        var saved = UserColorSwatchStore.Contains(argb);
        var item = new MenuItem
        {
            Uid = saved ? "saved-colour-swatch.remove" : "saved-colour-swatch.add",
            Header = saved ? "Remove from Swatches" : "Save to Swatches"
        };
        item.Click += (_, _) =>
        {
            if (saved) UserColorSwatchStore.Remove(argb);
            else UserColorSwatchStore.Add(argb);
            changed?.Invoke();
        };
        var menu = new ContextMenu { PlacementTarget = host, Placement = PlacementMode.MousePoint };
        menu.Items.Add(item);
        return menu;
    }

    public static void ShowSavedSwatchContextMenu(FrameworkElement element, uint argb, Action? changed = null)
    {
        var menu = CreateSavedSwatchContextMenu(element, argb, changed);
        menu.IsOpen = true;
    }
}
