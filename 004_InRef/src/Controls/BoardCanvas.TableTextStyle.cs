/*
 * Keeps the table cell editor's text-style toolbar and its overlay text box in step with the style
 * stored for the active cell, and turns toolbar input into new styles. Most handlers read the
 * active cell's style, build a changed copy with a record `with` expression and pass it to
 * ApplyActiveTableCellTextStyle. That method commits the cell, stores or clears the style, then
 * refreshes the controls and redraws. The _tableEditSyncing flag is raised while controls are
 * refreshed, so the change events this raises do not write back. The rest of the file places and
 * styles the inline editor for the other board object kinds.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using FrameworkElement = System.Windows.FrameworkElement;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;
using Color = System.Windows.Media.Color;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Returns early unless a table is being edited and both the font and size combo boxes exist;
    /// the other controls are optional. The previous _tableEditSyncing value is saved and restored
    /// in finally, so a nested call leaves the flag as it found it. The selection changes made here
    /// raise events, and the handlers ignore those events.
    /// </summary>
    private void RefreshActiveTableCellTextControls()
    {
        if (_tableEditItem is null || _tableEditTextFontComboBox is null || _tableEditTextSizeComboBox is null)
        {
            return;
        }

        var style = _tableEditItem.GetTableCellTextStyle(_tableEditActiveRow, _tableEditActiveColumn);
        var syncing = _tableEditSyncing;
        _tableEditSyncing = true;
        try
        {
            // An empty or whitespace font name means the table's own font, which is listed under
            // TableDefaultFontOption.
            var fontDisplay = string.IsNullOrWhiteSpace(style.FontFamilyName) ? TableDefaultFontOption : style.FontFamilyName;
            // The match ignores case. A font that is not yet listed, such as one typed by the
            // user, is appended so that it can be selected.
            var fontOption = _tableEditTextFontComboBox.Items.OfType<string>().FirstOrDefault(option => string.Equals(option, fontDisplay, StringComparison.OrdinalIgnoreCase));
            if (fontOption is null)
            {
                _tableEditTextFontComboBox.Items.Add(fontDisplay);
                fontOption = fontDisplay;
            }
            _tableEditTextFontComboBox.SelectedItem = fontOption;
            // Text is set as well as SelectedItem, so the combo's text part shows the same value
            // as the selection.
            _tableEditTextFontComboBox.Text = fontOption;

            // A size of zero or less means automatic and shows as "Auto". A positive size shows
            // with at most two decimals in the current culture: 14 gives "14", 12.5 gives "12.5"
            // and 10.333 gives "10.33".
            var sizeDisplay = style.FontSize > 0d
                ? style.FontSize.ToString("0.##", CultureInfo.CurrentCulture)
                : "Auto";
            var sizeOption = _tableEditTextSizeComboBox.Items.OfType<string>().FirstOrDefault(option => string.Equals(option, sizeDisplay, StringComparison.OrdinalIgnoreCase));
            if (sizeOption is null)
            {
                _tableEditTextSizeComboBox.Items.Add(sizeDisplay);
                sizeOption = sizeDisplay;
            }
            _tableEditTextSizeComboBox.SelectedItem = sizeOption;
            _tableEditTextSizeComboBox.Text = sizeOption;

            if (_tableEditTextBoldButton is not null)
                _tableEditTextBoldButton.IsChecked = style.Bold;
            if (_tableEditTextItalicButton is not null)
                _tableEditTextItalicButton.IsChecked = style.Italic;
            if (_tableEditTextUnderlineButton is not null)
                _tableEditTextUnderlineButton.IsChecked = style.Underline;

            if (_tableEditTextColorSwatch is not null)
            {
                // An explicit colour fills the swatch directly. With no colour, the swatch is
                // bound to the theme resource instead, so it follows theme changes.
                if (style.TextArgb is { } argb)
                {
                    _tableEditTextColorSwatch.Background = GetArgbBrush(argb);
                }
                else
                {
                    _tableEditTextColorSwatch.SetResourceReference(Border.BackgroundProperty, "Brush.ControlBg");
                }
            }
            if (_tableEditTextColorLabel is not null)
                _tableEditTextColorLabel.Text = style.TextArgb.HasValue ? "Colour" : "Auto";
            // Auto can only be pressed when there is an explicit colour to remove.
            if (_tableEditTextColorAutoButton is not null)
                _tableEditTextColorAutoButton.IsEnabled = style.TextArgb.HasValue;

            if (_tableEditTextAlignmentComboBox is not null)
            {
                // Each alignment item carries its TableCellTextAlignment in Tag. If no item
                // matches, the current selection is left as it is.
                foreach (var item in _tableEditTextAlignmentComboBox.Items.OfType<ComboBoxItem>())
                {
                    if (item.Tag is TableCellTextAlignment alignment && alignment == style.Alignment)
                    {
                        _tableEditTextAlignmentComboBox.SelectedItem = item;
                        break;
                    }
                }
            }

            if (_tableEditTextClearButton is not null)
                _tableEditTextClearButton.IsEnabled = !style.IsDefault;
        }
        finally
        {
            _tableEditSyncing = syncing;
        }
    }

    /// <summary>
    /// Makes the overlay text box look like the styled cell, so typed text matches the stored
    /// formatting.
    /// </summary>
    private void RefreshActiveTableCellTextVisualStyle()
    {
        if (_tableEditItem is null || _tableEditCellTextBox is null)
        {
            return;
        }

        var style = _tableEditItem.GetTableCellTextStyle(_tableEditActiveRow, _tableEditActiveColumn);
        var headerCell = _tableEditItem.TableHasHeaderRow && _tableEditActiveRow == 0;
        // An empty font name falls back to the table item's font family.
        _tableEditCellTextBox.FontFamily = string.IsNullOrWhiteSpace(style.FontFamilyName)
            ? _tableEditItem.TextFontFamily
            : FontFamilyCatalog.Resolve(style.FontFamilyName);
        // An explicit size is multiplied by the item scale and the world scale, each held above
        // its floor, then clamped to 8–96. For example, size 12 at scale 2 with WorldScale 1.5
        // gives 36, and size 12 at scale 10 with WorldScale 2 gives 240, which clamps to 96. An
        // automatic size uses _tableEditDefaultFontSize.
        _tableEditCellTextBox.FontSize = style.FontSize > 0d
            ? Math.Clamp(style.FontSize * Math.Max(MinimumImageItemScale, _tableEditItem.Scale) * Math.Max(SmoothZoomSnapLogScale, WorldScale), 8d, 96d)
            : _tableEditDefaultFontSize;
        // Cells in row 0 of a table with a header row are SemiBold unless Bold is set explicitly.
        _tableEditCellTextBox.FontWeight = style.Bold ? FontWeights.Bold : headerCell ? FontWeights.SemiBold : FontWeights.Normal;
        _tableEditCellTextBox.FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal;
        _tableEditCellTextBox.TextDecorations = style.Underline ? TextDecorations.Underline : null;
        _tableEditCellTextBox.TextAlignment = BoardTableRenderer.ResolveTextAlignment(style.Alignment);
        // The brush is worked out from the cell's fill, its text style and the theme palette's
        // text colour. The caret takes the same brush, so it is drawn in the text colour.
        var cellTextBrush = BoardTableRenderer.GetCellTextBrush(
            _tableEditItem.GetTableCellFillStyle(_tableEditActiveRow, _tableEditActiveColumn),
            style,
            BoardTableThemePalette.Resolve(this).TextArgb,
            ArgbBrushResolver);
        _tableEditCellTextBox.Foreground = cellTextBrush;
        _tableEditCellTextBox.CaretBrush = cellTextBrush;
    }

    /// <summary>
    /// Covers picks from the dropdown; typed names are handled by the lost-focus and Enter
    /// handlers. If SelectedItem is not a string, the combo's Text is used instead.
    /// </summary>
    private void OnTableEditorTextFontSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_tableEditSyncing || _tableEditTextFontComboBox is null)
        {
            return;
        }
        SetActiveTableCellTextFont(_tableEditTextFontComboBox.SelectedItem as string ?? _tableEditTextFontComboBox.Text);
    }

    private void OnTableEditorTextFontLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus moving inside the combo, for example into its dropdown, is ignored. The typed font
        // is applied only when focus leaves the control.
        if (_tableEditSyncing || sender is not ComboBox combo || combo.IsKeyboardFocusWithin)
        {
            return;
        }
        SetActiveTableCellTextFont(combo.Text);
    }

    /// <summary>
    /// There is no syncing check here, but ApplyActiveTableCellTextStyle checks the flag. Marking
    /// the key handled stops this Enter from being processed further.
    /// </summary>
    private void OnTableEditorTextFontPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not ComboBox combo)
        {
            return;
        }
        SetActiveTableCellTextFont(combo.Text);
        e.Handled = true;
    }

    private void SetActiveTableCellTextFont(string? selected)
    {
        var style = GetActiveTableCellTextStyle();
        // The input is trimmed. A blank value, or the default option in any letter case, is stored
        // as an empty name, which means the table font.
        var fontName = string.IsNullOrWhiteSpace(selected) || string.Equals(selected.Trim(), TableDefaultFontOption, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : selected.Trim();
        style = style with { FontFamilyName = fontName };
        ApplyActiveTableCellTextStyle(style);
    }

    private void OnTableEditorTextSizeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_tableEditSyncing || _tableEditTextSizeComboBox is null)
        {
            return;
        }
        ApplyActiveTableCellTextSize(_tableEditTextSizeComboBox.SelectedItem as string ?? _tableEditTextSizeComboBox.Text);
    }

    private void OnTableEditorTextSizeLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_tableEditSyncing || sender is not ComboBox combo || combo.IsKeyboardFocusWithin)
        {
            return;
        }
        ApplyActiveTableCellTextSize(combo.Text);
    }

    private void OnTableEditorTextSizePreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not ComboBox combo)
        {
            return;
        }
        ApplyActiveTableCellTextSize(combo.Text);
        e.Handled = true;
    }

    /// <summary>
    /// Blank text or "Auto" in any case becomes 0, which means automatic. Otherwise the current
    /// culture is tried first, then the invariant culture, so "12.5" can still parse where the
    /// culture uses a comma for decimals. Text that fails both attempts only resets the controls to
    /// the stored size, and nothing is saved.
    /// </summary>
    private void ApplyActiveTableCellTextSize(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        double value;
        if (trimmed.Length == 0 || string.Equals(trimmed, "Auto", StringComparison.OrdinalIgnoreCase))
        {
            value = 0d;
        }
        else if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
            && !double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            RefreshActiveTableCellTextControls();
            return;
        }

        var style = GetActiveTableCellTextStyle();
        style = style with { FontSize = value };
        ApplyActiveTableCellTextStyle(style);
    }

    /// <summary>
    /// Bold, Italic and Underline share this handler, and the button's Tag string picks the flag to
    /// change. An unknown tag leaves the style as it is, but it is still applied, which commits the
    /// cell and refreshes.
    /// </summary>
    private void OnTableEditorTextToggleClick(object sender, RoutedEventArgs e)
    {
        if (_tableEditSyncing || sender is not ToggleButton button)
        {
            return;
        }
        var style = GetActiveTableCellTextStyle();
        var isChecked = button.IsChecked == true;
        style = (button.Tag as string) switch
        {
            "Bold" => style with { Bold = isChecked },
            "Italic" => style with { Italic = isChecked },
            "Underline" => style with { Underline = isChecked },
            _ => style
        };
        ApplyActiveTableCellTextStyle(style);
    }

    private void OnTableEditorTextColorClick(object sender, RoutedEventArgs e)
    {
        if (_tableEditItem is null)
        {
            return;
        }
        var style = GetActiveTableCellTextStyle();
        // The picker starts from the cell's explicit colour, or from a fixed fallback value when
        // the colour is automatic. A null result means the picker was dismissed, and the style is
        // left as it is.
        var picked = ColorPickerService.PickColor(
            Window.GetWindow(this),
            TableEditorColorFromArgb(style.TextArgb ?? 0xFFF0F2F6u),
            false,
            "Pick Cell Text Colour",
            ViewModel?.Board);
        if (picked is { } color)
        {
            style = style with { TextArgb = TableEditorArgbFromColor(color) };
            ApplyActiveTableCellTextStyle(style);
        }
    }

    /// <summary>
    /// Right-clicking offers the saved-swatch menu for the colour in use. That is the explicit
    /// colour, or for automatic text the solid colour the overlay text box currently shows.
    /// </summary>
    private void OnTableEditorTextColorContextMenu(object sender, MouseButtonEventArgs e)
    {
        if (_tableEditItem is null || sender is not FrameworkElement button)
        {
            return;
        }
        var style = GetActiveTableCellTextStyle();
        var argb = style.TextArgb;
        if (argb is null && _tableEditCellTextBox?.Foreground is SolidColorBrush fg)
        {
            argb = TableEditorArgbFromColor(fg.Color);
        }

        // With no colour to offer, the event stays unhandled, so normal context-menu handling
        // continues.
        if (argb is null)
        {
            return;
        }
        e.Handled = true;
        ColorPickerService.ShowSavedSwatchContextMenu(button, argb.Value);
    }

    /// <summary>
    /// Removing TextArgb puts the cell back on automatic colour, which is resolved from the fill
    /// and the theme.
    /// </summary>
    private void OnTableEditorTextColorAutoClick(object sender, RoutedEventArgs e)
    {
        var style = GetActiveTableCellTextStyle();
        style = style with { TextArgb = null };
        ApplyActiveTableCellTextStyle(style);
    }

    private void OnTableEditorTextAlignmentChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections without a TableCellTextAlignment Tag are ignored.
        if (_tableEditSyncing
            || _tableEditTextAlignmentComboBox?.SelectedItem is not ComboBoxItem { Tag: TableCellTextAlignment alignment })
        {
            return;
        }

        var style = GetActiveTableCellTextStyle();
        style = style with { Alignment = alignment };
        ApplyActiveTableCellTextStyle(style);
    }

    /// <summary>
    /// Resets every text property of the active cell in one step. It follows the same commit,
    /// change and refresh order as ApplyActiveTableCellTextStyle, but it skips the syncing check.
    /// </summary>
    private void OnTableEditorTextClearClick(object sender, RoutedEventArgs e)
    {
        if (_tableEditItem is null)
        {
            return;
        }
        CommitActiveTableCell();
        _tableEditItem.ClearTableCellTextStyle(_tableEditActiveRow, _tableEditActiveColumn);
        RefreshActiveTableCellTextControls();
        RefreshActiveTableCellVisualStyle();
        InvalidateVisual();
    }

    /// <summary>
    /// Returns TableCellTextStyle.Default when no table is being edited, so callers can build on
    /// the result without null checks.
    /// </summary>
    private TableCellTextStyle GetActiveTableCellTextStyle()
        => _tableEditItem?.GetTableCellTextStyle(_tableEditActiveRow, _tableEditActiveColumn) ?? TableCellTextStyle.Default;

    /// <summary>
    /// This is the shared write path for style changes. It does nothing while controls are being
    /// synced, which stops refresh-raised events from looping back. A style equal to the default is
    /// cleared rather than stored, so a cell that has been put back to default holds no style
    /// entry.
    /// </summary>
    private void ApplyActiveTableCellTextStyle(TableCellTextStyle style)
    {
        if (_tableEditSyncing || _tableEditItem is null)
        {
            return;
        }
        CommitActiveTableCell();
        if (style.IsDefault)
        {
            _tableEditItem.ClearTableCellTextStyle(_tableEditActiveRow, _tableEditActiveColumn);
        }
        else
        {
            _tableEditItem.SetTableCellTextStyle(_tableEditActiveRow, _tableEditActiveColumn, style);
        }
        RefreshActiveTableCellTextControls();
        RefreshActiveTableCellVisualStyle();
        // The canvas draws the table cells, so it must be invalidated to show the new style
        // outside the overlay.
        InvalidateVisual();
    }

    /// <summary>
    /// Drops the references to the toolbar controls and resets the automatic font size to 13. With
    /// the combo boxes null, RefreshActiveTableCellTextControls returns at once.
    /// </summary>
    private void ResetTableEditorTextStyleControls()
    {
        _tableEditTextFontComboBox = null;
        _tableEditTextSizeComboBox = null;
        _tableEditTextBoldButton = null;
        _tableEditTextItalicButton = null;
        _tableEditTextUnderlineButton = null;
        _tableEditTextColorButton = null;
        _tableEditTextColorAutoButton = null;
        _tableEditTextColorSwatch = null;
        _tableEditTextColorLabel = null;
        _tableEditTextAlignmentComboBox = null;
        _tableEditTextClearButton = null;
        _tableEditDefaultFontSize = 13.0;
    }

    /// <summary>
    /// Shrinks the bounds on every side by the content inset times the item scale, with width and
    /// height floored at 0. For example, a 200×100 box with inset 8 at scale 1.5 gives an inset of
    /// 12 and a 176×76 rectangle.
    /// </summary>
    private Rect GetTextInnerWorldRect(ImageItemViewModel item, Rect boundsWorld)
    {
        var scale = Math.Max(MinimumImageItemScale, item.Scale);
        var insetPx = TextBoxLayoutPolicy.GetContentInsetPx(item) * scale;
        return new Rect(
            boundsWorld.X + insetPx,
            boundsWorld.Y + insetPx,
            Math.Max(0.0, boundsWorld.Width - insetPx * 2.0),
            Math.Max(0.0, boundsWorld.Height - insetPx * 2.0));
    }

    /// <summary>
    /// Keeps the editor inside the canvas with a 2px margin. The origin is clamped into [0,
    /// Actual−2], and the size is cut to the space left, but the minimum wins over the cut. For
    /// example, with ActualWidth 500, X 450, width 200 and a minimum of 140, the room left is 48,
    /// yet the width becomes 140 and runs past the edge.
    /// </summary>
    private Rect ClampInlineEditorScreenRect(Rect screenRect, double minWidth, double minHeight)
    {
        var x = Math.Max(0.0, Math.Min(ActualWidth - 2.0, screenRect.X));
        var y = Math.Max(0.0, Math.Min(ActualHeight - 2.0, screenRect.Y));
        var width = Math.Max(minWidth, Math.Min(ActualWidth - x - 2.0, screenRect.Width));
        var height = Math.Max(minHeight, Math.Min(ActualHeight - y - 2.0, screenRect.Height));
        return new Rect(x, y, Math.Max(0, width), Math.Max(0, height));
    }

    /// <summary>
    /// When editing a name, images get a title strip RotateHandleOffsetPx tall, centred vertically
    /// and at least 140 wide. Other kinds get a 34px field inset by 6px. When editing content,
    /// text, shape and note editors follow each kind's text area and are only held to at least 1px;
    /// they are not clamped to the canvas.
    /// </summary>
    private Rect GetInlineEditorScreenRect(ImageItemViewModel item, Rect boundsWorld, bool editName)
    {
        if (editName)
        {
            var titleScreen = WorldRectToScreenRect(boundsWorld);
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Image)
            {
                var titleRect = new Rect(
                    titleScreen.X,
                    titleScreen.Y + (titleScreen.Height - RotateHandleOffsetPx) * 0.5,
                    Math.Max(140.0, titleScreen.Width),
                    RotateHandleOffsetPx);
                return ClampInlineEditorScreenRect(titleRect, 140.0, RotateHandleOffsetPx);
            }

            var left = titleScreen.X + 6.0;
            var top = titleScreen.Y + 6.0;
            var width = Math.Max(140.0, titleScreen.Width - ImageTitleFontSizeWorld);
            const double height = 34.0;
            return ClampInlineEditorScreenRect(new Rect(left, top, width, height), 140.0, height);
        }

        if (item.Kind == ImageItemViewModel.BoardObjectKind.Text)
        {
            // Code blocks edit their body rectangle instead of the inset text area.
            var textRect = item.IsCodeBlock
                ? CodeBlockRenderer.GetBodyWorldRect(item)
                : GetTextInnerWorldRect(item, boundsWorld);
            var contentScreen = GetInlineContentScreenRect(item, textRect);
            return new Rect(contentScreen.X, contentScreen.Y, Math.Max(1.0, contentScreen.Width), Math.Max(1.0, contentScreen.Height));
        }

        if (item.Kind == ImageItemViewModel.BoardObjectKind.Shape)
        {
            var scale = Math.Max(MinimumImageItemScale, item.Scale);
            // The inset is 14 per unit of scale, capped at a quarter of the shorter side. For
            // example, a 40×200 shape at scale 1 gets min(14, 10) = 10, which leaves 20×180 for
            // text.
            var halfWorld = Math.Min(14.0 * scale, Math.Min(boundsWorld.Width, boundsWorld.Height) * 0.25);
            var shapeTextRect = new Rect(
                boundsWorld.X + halfWorld,
                boundsWorld.Y + halfWorld,
                Math.Max(0, boundsWorld.Width - halfWorld * 2),
                Math.Max(0, boundsWorld.Height - halfWorld * 2));
            var contentScreen = GetInlineContentScreenRect(item, shapeTextRect);
            return new Rect(contentScreen.X, contentScreen.Y, Math.Max(1.0, contentScreen.Width), Math.Max(1.0, contentScreen.Height));
        }

        if (item.Kind == ImageItemViewModel.BoardObjectKind.Note)
        {
            var scale = Math.Max(MinimumImageItemScale, item.Scale);
            var noteInsetWorld = 14.0 * scale;
            var noteTextWidth = Math.Max(0, boundsWorld.Width - noteInsetWorld * 2.0);
            // The note's text height comes from NoteTextLayout for its pixel height times the
            // scale, not from the bounds height.
            var noteTextHeight = NoteTextLayout.GetAvailableTextHeight(item.PixelHeight) * scale;
            var noteTextRect = new Rect(
                boundsWorld.X + noteInsetWorld,
                boundsWorld.Y + noteInsetWorld,
                noteTextWidth,
                noteTextHeight);
            var contentScreen = GetInlineContentScreenRect(item, noteTextRect);
            // The note editor is widened by 2px on each side of the content rectangle.
            return new Rect(
                contentScreen.X - 2.0,
                contentScreen.Y,
                Math.Max(1.0, contentScreen.Width + 4.0),
                Math.Max(1.0, contentScreen.Height));
        }

        // Any other kind gets its screen box inset by 3px, at least 80×40, then clamped to the
        // canvas.
        var screen = WorldRectToScreenRect(boundsWorld);
        var fallback = new Rect(screen.X + 3.0, screen.Y + 3.0, Math.Max(80.0, screen.Width - 6.0), Math.Max(40.0, screen.Height - 6.0));
        return ClampInlineEditorScreenRect(fallback, 80.0, 40.0);
    }

    /// <summary>
    /// Content editing of text, notes and shapes uses a borderless, transparent look, so the text
    /// appears to be edited in place. Name editing and other kinds get a rounded popup in theme
    /// colours with padding.
    /// </summary>
    private void ApplyInlineEditorVisualStyle(ImageItemViewModel item, bool editName)
    {
        if (_inlineEditTextBox is null || _inlineEditBorder is null)
        {
            return;
        }

        var textFlow = !editName && item.Kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Note or ImageItemViewModel.BoardObjectKind.Shape;
        // Code blocks use the theme's code text colour, and notes take a contrast colour worked
        // out from their tint. Each theme lookup carries a fallback brush.
        _inlineEditTextBox.Foreground = item.IsCodeBlock
            ? GetThemeBrush("Brush.Code.Text", new SolidColorBrush(Color.FromRgb(212, 212, 212)))
            : item.Kind switch
        {
            ImageItemViewModel.BoardObjectKind.Text => item.TextColorBrush,
            ImageItemViewModel.BoardObjectKind.Shape => item.TextColorBrush,
            ImageItemViewModel.BoardObjectKind.Note => GetNoteTextBrush(item),
            _ => GetThemeBrush("Brush.Board.PopupText", new SolidColorBrush(Color.FromArgb(238, 238, 238, 238)))
        };
        // Code blocks are always Normal. Note content is SemiBold. Text items are Bold only when
        // TextBold is set.
        _inlineEditTextBox.FontWeight = item.IsCodeBlock
            ? FontWeights.Normal
            : item.Kind == ImageItemViewModel.BoardObjectKind.Note && !editName
            ? FontWeights.SemiBold
            : item.Kind == ImageItemViewModel.BoardObjectKind.Text && item.TextBold
                ? FontWeights.Bold
                : FontWeights.Normal;
        _inlineEditTextBox.FontStyle = !item.IsCodeBlock && item.Kind == ImageItemViewModel.BoardObjectKind.Text && item.TextItalic
            ? FontStyles.Italic
            : FontStyles.Normal;
        TextDecorationCollection? deco = null;
        // Underline and strikethrough are merged into a new collection from the first entry of
        // each stock collection. When neither applies, the value stays null, which clears any
        // decoration.
        if (!item.IsCodeBlock && item.Kind == ImageItemViewModel.BoardObjectKind.Text && (item.TextUnderline || item.TextStrikethrough))
        {
            deco = new TextDecorationCollection();
            if (item.TextUnderline)
            {
                deco.Add(TextDecorations.Underline[0]);
            }

            if (item.TextStrikethrough)
            {
                deco.Add(TextDecorations.Strikethrough[0]);
            }
        }

        _inlineEditTextBox.TextDecorations = deco;

        if (textFlow)
        {
            _inlineEditBorder.CornerRadius = new CornerRadius();
            // The editor border gets the background from InlineTextCaretPolicy rather than
            // Transparent.
            _inlineEditBorder.Background = InlineTextCaretPolicy.HitTestBackground;
            _inlineEditBorder.BorderBrush = Brushes.Transparent;
            _inlineEditBorder.BorderThickness = new Thickness(0.0);
            _inlineEditTextBox.Background = Brushes.Transparent;
            _inlineEditTextBox.Padding = new Thickness(0.0);
            _inlineEditTextBox.CaretBrush = _inlineEditTextBox.Foreground;
            // Notes always use Segoe UI; text and shapes use the item's own font.
            _inlineEditTextBox.FontFamily =
                item.Kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape
                    ? item.TextFontFamily
                    : FontFamilyCatalog.Resolve("Segoe UI");
            _inlineEditTextBox.TextAlignment = item.IsCodeBlock ? TextAlignment.Left : item.TextAlignment;
            // Code blocks align to the top, text and notes follow NoteVerticalAlignment, and
            // shapes are centred.
            _inlineEditTextBox.VerticalContentAlignment = item.Kind == ImageItemViewModel.BoardObjectKind.Text && item.IsCodeBlock
                ? VerticalAlignment.Top
                : item.Kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Note
                ? item.NoteVerticalAlignment
                : item.Kind == ImageItemViewModel.BoardObjectKind.Shape
                ? VerticalAlignment.Center
                : VerticalAlignment.Top;
            // Notes use Ideal formatting. Other kinds clear the local value, so the inherited
            // setting applies again.
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Note)
            {
                TextOptions.SetTextFormattingMode(_inlineEditTextBox, TextFormattingMode.Ideal);
            }
            else
            {
                _inlineEditTextBox.ClearValue(TextOptions.TextFormattingModeProperty);
            }
            // The editor takes the item's opacity, while the popup style below always resets it to
            // fully opaque.
            _inlineEditTextBox.Opacity = item.Opacity;
            return;
        }

        _inlineEditBorder.CornerRadius = new CornerRadius(6.0);
        _inlineEditBorder.Background = GetThemeBrush("Brush.Board.PopupBg", new SolidColorBrush(Color.FromArgb(242, 27, 27, 27)));
        _inlineEditBorder.BorderBrush = GetThemeBrush("Brush.Board.PopupBorder", new SolidColorBrush(Color.FromArgb(204, 80, 80, 80)));
        _inlineEditBorder.BorderThickness = new Thickness(1.0);
        _inlineEditTextBox.Background = Brushes.Transparent;
        _inlineEditTextBox.Padding = new Thickness(6.0);
        _inlineEditTextBox.CaretBrush = _inlineEditTextBox.Foreground;
        _inlineEditTextBox.FontFamily = FontFamilyCatalog.Resolve("Segoe UI");
        _inlineEditTextBox.TextAlignment = TextAlignment.Left;
        _inlineEditTextBox.VerticalContentAlignment = VerticalAlignment.Top;
        _inlineEditTextBox.ClearValue(TextOptions.TextFormattingModeProperty);
        _inlineEditTextBox.Opacity = 1.0;
    }

    /// <summary>
    /// Chooses near-black or white text from the tint's luminance, using 0.299/0.587/0.114 weights
    /// over the RGB bytes; alpha is ignored. Tint (255,235,59) gives about 220.9, which is at least
    /// 150, so the text is dark. Tint (30,60,120) gives about 57.9, so the text is white.
    /// </summary>
    private static Brush GetNoteTextBrush(ImageItemViewModel item)
    {
        var tint = item.TintArgb;
        var r = (byte)((tint >> 16) & 0xFF);
        var g = (byte)((tint >> 8) & 0xFF);
        var b = (byte)(tint & 0xFF);
        var luminance = 0.299 * r + 0.587 * g + 0.114 * b;
        var foreground = new SolidColorBrush(luminance >= 150
            ? Color.FromArgb(255, 8, 8, 8)
            : Color.FromArgb(255, 255, 255, 255));
        // Freezing makes the new brush read-only, so WPF does not need to track changes to it.
        foreground.Freeze();
        return foreground;
    }
}
