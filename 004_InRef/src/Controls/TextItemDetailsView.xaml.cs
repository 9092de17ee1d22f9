/*
 * Handles mouse events of a text item's inspector: one opens a color picker for the outline color,
 * the others show saved-swatch menus for outline, box fill and box border colors. Each acts only
 * when the DataContext is an ImageItemViewModel of Text kind. Colors are stored as packed ARGB
 * uints and converted to and from WPF colors.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

public partial class TextItemDetailsView : InspectorDetailsViewBase
{
    public TextItemDetailsView() => InitializeComponent();

    private void OnPickTextOutlineColorPreview(object sender, MouseButtonEventArgs e)
    {
        // Handled is set before the kind check, so the click is consumed even when nothing is
        // picked.
        e.Handled = true;
        if (DataContext is not ImageItemViewModel item || item.Kind != ImageItemViewModel.BoardObjectKind.Text)
            return;

        var effects = item.TextEffects;
        var pickedColor = ToColor(effects.OutlineColorArgb);
        // The preview callback writes each previewed color to the effects live; a returned color
        // is written once more at the end.
        var color = ColorPickerService.PickColor(Window.GetWindow(this), pickedColor, true, "Pick Text Outline", null, preview =>
        {
            // Packs channels high to low: A 255, R 16, G 32, B 48 give 0xFF102030.
            effects.OutlineColorArgb = (uint)(preview.A << 24 | preview.R << 16 | preview.G << 8 | preview.B);
        }, sender as FrameworkElement);
        if (color.HasValue)
        {
            effects.OutlineColorArgb = (uint)(color.Value.A << 24 | color.Value.R << 16 | color.Value.G << 8 | color.Value.B);
        }
    }

    private void OnShowTextOutlineSavedSwatchMenu(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || DataContext is not ImageItemViewModel item || item.Kind != ImageItemViewModel.BoardObjectKind.Text)
            return;

        e.Handled = true;
        ColorPickerService.ShowSavedSwatchContextMenu(element, item.TextEffects.OutlineColorArgb);
    }

    private void OnShowTextBoxFillSavedSwatchMenu(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || DataContext is not ImageItemViewModel item || item.Kind != ImageItemViewModel.BoardObjectKind.Text)
            return;

        e.Handled = true;
        // Only the exact tag "Secondary" selects the secondary fill; any other or missing tag uses
        // the primary fill.
        var color = string.Equals(element.Tag as string, "Secondary", StringComparison.Ordinal)
            ? item.TextBoxFillSecondaryArgb
            : item.TextBoxFillArgb;
        ColorPickerService.ShowSavedSwatchContextMenu(element, color);
    }

    private void OnShowTextBoxBorderSavedSwatchMenu(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || DataContext is not ImageItemViewModel item || item.Kind != ImageItemViewModel.BoardObjectKind.Text)
            return;

        e.Handled = true;
        ColorPickerService.ShowSavedSwatchContextMenu(element, item.TextBoxBorderArgb);
    }

    /// <summary>
    /// Unpacks by shifting and truncating to bytes: 0xFF102030 gives A 255, R 16, G 32, B 48.
    /// </summary>
    private static Color ToColor(uint argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
}
