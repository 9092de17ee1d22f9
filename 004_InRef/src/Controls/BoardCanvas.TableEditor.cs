/*
 * Builds and runs an in-place editor for one table item on the board: a transparent host canvas
 * holds a bordered text box for the active cell, and a toolbar holds row and column buttons, a
 * header toggle, fill controls and a text-style row. All parts share the fields _tableEditItem
 * (the table being edited), _tableEditActiveRow and _tableEditActiveColumn (the active cell), and
 * _tableEditSyncing (true while code rather than the user is filling the controls). Every action
 * that changes the cell or the table first calls CommitActiveTableCell so typed text reaches the
 * model. Moving to another cell goes through NavigateTableEditor into LoadActiveTableCell, which
 * reloads text, fill and style. Fill edits update the model, then refresh the fill controls, then
 * the cell's look, then request a canvas redraw.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using InRef.ViewModels;
using InRef.Models;
using InRef.Services;
using Microsoft.Web.WebView2.Wpf;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Creates the editor controls once and keeps them in fields for the other methods to reuse.
    /// Only the cell border is put under the host canvas here; the toolbar is built inside its own
    /// Border and its placement is done elsewhere.
    /// </summary>
    private void BuildTableEditorVisualTree()
    {
        _tableEditHost = new Canvas { Background = Brushes.Transparent };

        // Single-line box: with AcceptsReturn false and no wrapping, Enter never inserts a
        // newline, which leaves it free for the navigation in OnTableCellEditorPreviewKeyDown.
        _tableEditCellTextBox = new TextBox
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 4, 8, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            AcceptsReturn = false,
            TextWrapping = TextWrapping.NoWrap,
            FontSize = 13
        };
        // SetResourceReference makes these brushes follow theme resource changes. Assigning a
        // brush directly later, as RefreshActiveTableCellVisualStyle does, replaces the reference
        // with that brush.
        _tableEditCellTextBox.SetResourceReference(Control.BackgroundProperty, "Brush.ControlBg");
        _tableEditCellTextBox.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
        _tableEditCellTextBox.SetResourceReference(TextBoxBase.CaretBrushProperty, "Brush.Text");
        // A preview handler sees Tab, Enter, Escape, arrows and Ctrl+V before the TextBox handles
        // them.
        _tableEditCellTextBox.PreviewKeyDown += OnTableCellEditorPreviewKeyDown;

        _tableEditCellBorder = new Border
        {
            Child = _tableEditCellTextBox,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(2),
            Effect = new DropShadowEffect
            {
                BlurRadius = 9,
                ShadowDepth = 2,
                Opacity = 0.38,
                Color = Colors.Black
            }
        };
        // These theme brushes are only starting values; RefreshActiveTableCellVisualStyle
        // overwrites the background with the active cell's own fill.
        _tableEditCellBorder.SetResourceReference(Border.BackgroundProperty, "Brush.ControlBg");
        _tableEditCellBorder.SetResourceReference(Border.BorderBrushProperty, "Brush.Accent");
        AutomationProperties.SetAutomationId(_tableEditCellTextBox, "Board.TableEditor.Cell");
        _tableEditHost.Children.Add(_tableEditCellBorder);

        var panel = new StackPanel { Orientation = Orientation.Vertical };
        var mainRow = new StackPanel { Orientation = Orientation.Horizontal };
        _tableEditSummary = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 142,
            Margin = new Thickness(0, 0, 8, 0)
        };
        _tableEditSummary.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");
        AutomationProperties.SetAutomationId(_tableEditSummary, "Board.TableEditor.ActiveCell");
        mainRow.Children.Add(_tableEditSummary);
        // The toolbar's Add Row passes true, while the Tab/Enter path that grows the table passes
        // false.
        mainRow.Children.Add(CreateTableEditorButton("Add Row", "Add a row after this cell", (_, _) => AddTableEditorRow(true)));
        mainRow.Children.Add(CreateTableEditorButton("Add Column", "Add a column after this cell", (_, _) => AddTableEditorColumn()));
        mainRow.Children.Add(CreateTableEditorButton("Remove Row", "Remove this row", (_, _) => RemoveTableEditorRow()));
        mainRow.Children.Add(CreateTableEditorButton("Remove Column", "Remove this column", (_, _) => RemoveTableEditorColumn()));
        // LoadActiveTableCell sets IsChecked from the model while _tableEditSyncing is true, and
        // that also raises Checked or Unchecked.
        _tableEditHeaderCheckBox = new CheckBox
        {
            Content = "Header",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
            ToolTip = "Style the first row as a header"
        };
        _tableEditHeaderCheckBox.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
        _tableEditHeaderCheckBox.Checked += OnTableEditorHeaderChanged;
        _tableEditHeaderCheckBox.Unchecked += OnTableEditorHeaderChanged;
        mainRow.Children.Add(_tableEditHeaderCheckBox);
        // Done closes with false, the same call Ctrl+Enter makes; only Ctrl+Escape passes true.
        mainRow.Children.Add(CreateTableEditorButton("Done", "Finish editing (Ctrl+Enter)", (_, _) => CloseTableEditor(false), true));
        panel.Children.Add(mainRow);

        var fillRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0)
        };
        var fillLabel = new TextBlock
        {
            Text = "Active cell fill",
            VerticalAlignment = VerticalAlignment.Center,
            Width = 104,
            Margin = new Thickness(0, 0, 8, 0)
        };
        fillLabel.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        fillRow.Children.Add(fillLabel);

        // Each item stores its TableCellFillKind in Tag. Selection is read and matched by that
        // Tag, never by the label text or the item's position.
        _tableEditFillKindComboBox = new ComboBox
        {
            Width = 152,
            Height = 28,
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Choose a fill for the active table cell"
        };
        // The combo box was assigned just above, so the null-conditional inside
        // AddTableFillKindOption always finds it here.
        AddTableFillKindOption("Default", TableCellFillKind.Default);
        AddTableFillKindOption("Solid", TableCellFillKind.Solid);
        AddTableFillKindOption("Linear gradient", TableCellFillKind.LinearGradient);
        AddTableFillKindOption("Diagonal stripes", TableCellFillKind.DiagonalStripes);
        AddTableFillKindOption("Dots", TableCellFillKind.Dots);
        AddTableFillKindOption("Crosshatch", TableCellFillKind.Crosshatch);
        // SelectionChanged also fires when RefreshActiveTableCellFillControls selects an item from
        // code; the handler ignores those calls through _tableEditSyncing.
        _tableEditFillKindComboBox.SelectionChanged += OnTableEditorFillKindChanged;
        AutomationProperties.SetAutomationId(_tableEditFillKindComboBox, "Board.TableEditor.FillKind");
        fillRow.Children.Add(_tableEditFillKindComboBox);

        // The out parameter stores the swatch Border in a field so its background can later show
        // the cell's colour. Right-click opens the saved-swatch menu instead of the picker.
        _tableEditFillPrimaryButton = CreateTableEditorColorButton("Primary", "Pick the active cell's primary fill colour", OnTableEditorPrimaryColorClick, out _tableEditFillPrimarySwatch);
        _tableEditFillPrimaryButton.MouseRightButtonUp += OnTableEditorPrimaryColorContextMenu;
        AutomationProperties.SetAutomationId(_tableEditFillPrimaryButton, "Board.TableEditor.FillPrimary");
        fillRow.Children.Add(_tableEditFillPrimaryButton);

        _tableEditFillSecondaryButton = CreateTableEditorColorButton("Secondary", "Pick the active cell's secondary fill colour", OnTableEditorSecondaryColorClick, out _tableEditFillSecondarySwatch);
        _tableEditFillSecondaryButton.MouseRightButtonUp += OnTableEditorSecondaryColorContextMenu;
        AutomationProperties.SetAutomationId(_tableEditFillSecondaryButton, "Board.TableEditor.FillSecondary");
        fillRow.Children.Add(_tableEditFillSecondaryButton);

        _tableEditFillClearButton = CreateTableEditorButton("Clear", "Restore the active cell's default fill", OnTableEditorClearFillClick);
        AutomationProperties.SetAutomationId(_tableEditFillClearButton, "Board.TableEditor.FillClear");
        fillRow.Children.Add(_tableEditFillClearButton);

        panel.Children.Add(fillRow);
        panel.Children.Add(CreateTableEditorTextStyleRow());

        _tableEditToolbar = new Border
        {
            Child = panel,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };
        _tableEditToolbar.SetResourceReference(Border.BackgroundProperty, "Brush.PanelBg");
        AutomationProperties.SetAutomationId(_tableEditToolbar, "Board.TableEditor.Toolbar");
    }

    /// <summary>
    /// Labels longer than five characters get a wider minimum: "Add Column" (10) gets 72, while
    /// "Done" (4) and "Clear" (5) get 54. An emphasized button uses the selection background and
    /// accent border.
    /// </summary>
    private Button CreateTableEditorButton(string label, string toolTip, RoutedEventHandler click, bool emphasized = false)
    {
        var button = new Button
        {
            Content = label,
            ToolTip = toolTip,
            MinWidth = label.Length > 5 ? 72 : 54,
            Height = 28,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 4, 0),
            BorderThickness = new Thickness(1),
            FontSize = ImageTitleFontSizeWorld
        };
        button.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
        button.SetResourceReference(Control.BackgroundProperty, emphasized ? "Brush.SelectionBg" : "Brush.ControlBg");
        button.SetResourceReference(Control.BorderBrushProperty, emphasized ? "Brush.Accent" : "Brush.Border");
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The swatch starts with no background; RefreshActiveTableCellFillControls paints it with the
    /// cell's colour.
    /// </summary>
    private Button CreateTableEditorColorButton(string label, string toolTip, RoutedEventHandler click, out Border swatch)
    {
        swatch = new Border
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 6, 0),
            CornerRadius = new CornerRadius(2),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        swatch.SetResourceReference(Border.BorderBrushProperty, "Brush.BorderSoft");

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(swatch);
        content.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center
        });

        var button = new Button
        {
            Content = content,
            ToolTip = toolTip,
            MinWidth = label == "Secondary" ? 104 : 92,
            Height = 28,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 6, 0),
            BorderThickness = new Thickness(1)
        };
        button.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
        button.SetResourceReference(Control.BackgroundProperty, "Brush.ControlBg");
        button.SetResourceReference(Control.BorderBrushProperty, "Brush.Border");
        button.Click += click;
        return button;
    }

    private void AddTableFillKindOption(string label, TableCellFillKind kind)
    {
        _tableEditFillKindComboBox?.Items.Add(new ComboBoxItem
        {
            Content = label,
            Tag = kind
        });
    }

    /// <summary>
    /// Falls back to Default when nothing is selected or the selected item's Tag is not a fill
    /// kind.
    /// </summary>
    private TableCellFillKind GetSelectedTableFillKind()
        => _tableEditFillKindComboBox?.SelectedItem is ComboBoxItem { Tag: TableCellFillKind kind }
            ? kind
            : TableCellFillKind.Default;

    /// <summary>
    /// Copies the active cell's stored fill into the combo box, both swatches and the enabled state
    /// of the colour and Clear buttons.
    /// </summary>
    private void RefreshActiveTableCellFillControls()
    {
        if (_tableEditItem == null || _tableEditFillKindComboBox == null)
        {
            return;
        }

        var fillStyle = _tableEditItem.GetTableCellFillStyle(_tableEditActiveRow, _tableEditActiveColumn);
        // The earlier flag value is restored, not just cleared. When LoadActiveTableCell calls
        // this with the flag already true, it stays true until LoadActiveTableCell resets it.
        var previousSyncing = _tableEditSyncing;
        _tableEditSyncing = true;
        try
        {
            // Linear search by Tag. If no item matches, the current selection is left as it was.
            foreach (var item in _tableEditFillKindComboBox.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag is TableCellFillKind kind && kind == fillStyle.FillKind)
                {
                    _tableEditFillKindComboBox.SelectedItem = item;
                    break;
                }
            }

            if (_tableEditFillPrimarySwatch != null)
            {
                _tableEditFillPrimarySwatch.Background = GetArgbBrush(fillStyle.PrimaryArgb);
            }

            if (_tableEditFillSecondarySwatch != null)
            {
                _tableEditFillSecondarySwatch.Background = GetArgbBrush(fillStyle.SecondaryArgb);
            }

            // Primary is enabled for any non-default kind. Secondary is enabled only for the four
            // two-colour kinds, so Solid enables Primary but not Secondary. Clear follows
            // fillStyle.IsDefault rather than the kind.
            var hasFill = fillStyle.FillKind != TableCellFillKind.Default;
            var usesSecondary = fillStyle.FillKind is TableCellFillKind.LinearGradient
                or TableCellFillKind.DiagonalStripes
                or TableCellFillKind.Dots
                or TableCellFillKind.Crosshatch;
            if (_tableEditFillPrimaryButton != null)
            {
                _tableEditFillPrimaryButton.IsEnabled = hasFill;
            }
            if (_tableEditFillSecondaryButton != null)
            {
                _tableEditFillSecondaryButton.IsEnabled = usesSecondary;
            }
            if (_tableEditFillClearButton != null)
            {
                _tableEditFillClearButton.IsEnabled = !fillStyle.IsDefault;
            }
        }
        finally
        {
            _tableEditSyncing = previousSyncing;
        }
    }

    /// <summary>
    /// Gives the overlay text box the active cell's fill and text colour so it looks like the cell
    /// beneath it.
    /// </summary>
    private void RefreshActiveTableCellVisualStyle()
    {
        if (_tableEditItem == null || _tableEditCellTextBox == null || _tableEditCellBorder == null)
        {
            return;
        }

        var fillStyle = _tableEditItem.GetTableCellFillStyle(_tableEditActiveRow, _tableEditActiveColumn);
        var isHeaderCell = _tableEditItem.TableHasHeaderRow && _tableEditActiveRow == 0;
        Brush fillBrush;
        // Default fill uses the theme palette: a header cell (row 0 with a header row) gets the
        // header surface, and other rows alternate by parity. For example, row 3 gives 3 & 1 = 1
        // and uses the alternate surface; row 2 uses the plain surface.
        if (fillStyle.FillKind == TableCellFillKind.Default)
        {
            var theme = BoardTableThemePalette.Resolve(this);
            fillBrush = isHeaderCell
                ? GetArgbBrush(theme.HeaderSurfaceArgb)
                : (_tableEditActiveRow & 1) == 1
                    ? GetArgbBrush(theme.AlternateSurfaceArgb)
                    : GetArgbBrush(theme.SurfaceArgb);
        }
        else
        {
            // The scale passed to the renderer never falls below SmoothZoomSnapLogScale, even when
            // WorldScale is smaller.
            fillBrush = BoardTableRenderer.CreateCellFillBrush(fillStyle, Math.Max(SmoothZoomSnapLogScale, WorldScale), ArgbBrushResolver);
        }

        var textStyle = _tableEditItem.GetTableCellTextStyle(_tableEditActiveRow, _tableEditActiveColumn);
        // The text brush comes from the fill, the cell's text style and the theme's text colour
        // together.
        var foreground = BoardTableRenderer.GetCellTextBrush(
            fillStyle,
            textStyle,
            BoardTableThemePalette.Resolve(this).TextArgb,
            ArgbBrushResolver);
        _tableEditCellBorder.Background = fillBrush;
        _tableEditCellTextBox.Background = fillBrush;
        _tableEditCellTextBox.Foreground = foreground;
        // The caret uses the text brush so it contrasts with custom fills the same way the text
        // does.
        _tableEditCellTextBox.CaretBrush = foreground;
        _tableEditCellTextBox.FontFamily = _tableEditItem.TextFontFamily;
        RefreshActiveTableCellTextVisualStyle();
    }

    /// <summary>
    /// Stores typed text first, then changes only the fill kind. Choosing Default removes the
    /// cell's style entirely instead of storing a Default entry.
    /// </summary>
    private void OnTableEditorFillKindChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_tableEditSyncing || _tableEditItem == null)
        {
            return;
        }

        CommitActiveTableCell();
        var kind = GetSelectedTableFillKind();
        if (kind == TableCellFillKind.Default)
        {
            _tableEditItem.ClearTableCellFillStyle(_tableEditActiveRow, _tableEditActiveColumn);
        }
        else
        {
            // Switching between non-default kinds keeps the cell's existing primary and secondary
            // colours, so for example Solid to Dots reuses the same primary.
            var fillStyle = _tableEditItem.GetTableCellFillStyle(_tableEditActiveRow, _tableEditActiveColumn);
            _tableEditItem.SetTableCellFillStyle(_tableEditActiveRow, _tableEditActiveColumn, new TableCellFillStyle(
                kind,
                fillStyle.PrimaryArgb,
                fillStyle.SecondaryArgb));
        }

        // Controls are refreshed before the visual style, and the canvas is invalidated so the
        // table drawn on it shows the change too.
        RefreshActiveTableCellFillControls();
        RefreshActiveTableCellVisualStyle();
        InvalidateVisual();
    }

    private void OnTableEditorPrimaryColorClick(object sender, RoutedEventArgs e)
    {
        PickActiveTableCellFillColor(primary: true);
    }

    private void OnTableEditorSecondaryColorClick(object sender, RoutedEventArgs e)
    {
        PickActiveTableCellFillColor(primary: false);
    }

    private void OnTableEditorPrimaryColorContextMenu(object sender, MouseButtonEventArgs e)
    {
        ShowActiveTableCellFillColorContextMenu(sender, e, primary: true);
    }

    private void OnTableEditorSecondaryColorContextMenu(object sender, MouseButtonEventArgs e)
    {
        ShowActiveTableCellFillColorContextMenu(sender, e, primary: false);
    }

    /// <summary>
    /// Marks the right-click handled so it does not travel further, then shows the saved-swatch
    /// menu for the current colour of the chosen slot. Unlike the picker, this does not check the
    /// fill kind.
    /// </summary>
    private void ShowActiveTableCellFillColorContextMenu(object sender, MouseButtonEventArgs e, bool primary)
    {
        if (_tableEditItem == null || sender is not FrameworkElement uiElement)
        {
            return;
        }

        var fillStyle = _tableEditItem.GetTableCellFillStyle(_tableEditActiveRow, _tableEditActiveColumn);
        e.Handled = true;
        ColorPickerService.ShowSavedSwatchContextMenu(
            uiElement,
            primary ? fillStyle.PrimaryArgb : fillStyle.SecondaryArgb);
    }

    /// <summary>
    /// Opens the colour picker for one slot of the active cell's fill and writes back only that
    /// slot.
    /// </summary>
    private void PickActiveTableCellFillColor(bool primary)
    {
        if (_tableEditItem == null)
        {
            return;
        }

        CommitActiveTableCell();
        var fillStyle = _tableEditItem.GetTableCellFillStyle(_tableEditActiveRow, _tableEditActiveColumn);
        // A Default fill has no colours to pick. The buttons are disabled in that state, and this
        // return covers any call that still gets through.
        if (fillStyle.FillKind == TableCellFillKind.Default)
        {
            return;
        }

        var initialArgb = primary ? fillStyle.PrimaryArgb : fillStyle.SecondaryArgb;
        var picked = ColorPickerService.PickColor(
            Window.GetWindow(this),
            TableEditorColorFromArgb(initialArgb),
            true,
            primary ? "Pick Primary Cell Fill" : "Pick Secondary Cell Fill",
            ViewModel?.Board);
        // A null result means the picker was cancelled, so the model is left as it was.
        if (picked == null)
        {
            return;
        }

        var pickedArgb = TableEditorArgbFromColor(picked.Value);
        _tableEditItem.SetTableCellFillStyle(_tableEditActiveRow, _tableEditActiveColumn, new TableCellFillStyle(
            fillStyle.FillKind,
            primary ? pickedArgb : fillStyle.PrimaryArgb,
            primary ? fillStyle.SecondaryArgb : pickedArgb));
        RefreshActiveTableCellFillControls();
        RefreshActiveTableCellVisualStyle();
        InvalidateVisual();
    }

    private void OnTableEditorClearFillClick(object sender, RoutedEventArgs e)
    {
        if (_tableEditItem == null)
        {
            return;
        }

        CommitActiveTableCell();
        _tableEditItem.ClearTableCellFillStyle(_tableEditActiveRow, _tableEditActiveColumn);
        RefreshActiveTableCellFillControls();
        RefreshActiveTableCellVisualStyle();
        InvalidateVisual();
    }

    /// <summary>
    /// Unpacks a 0xAARRGGBB value into bytes. For example, 0x80FF0000 gives A 128, R 255, G 0, B 0.
    /// </summary>
    private static Color TableEditorColorFromArgb(uint argb)
        => Color.FromArgb(
            (byte)((argb >> 24) & 0xFF),
            (byte)((argb >> 16) & 0xFF),
            (byte)((argb >> 8) & 0xFF),
            (byte)(argb & 0xFF));

    /// <summary>
    /// Exact inverse of TableEditorColorFromArgb, so converting a colour there and back returns the
    /// same uint.
    /// </summary>
    private static uint TableEditorArgbFromColor(Color color)
        => ((uint)color.A << 24)
            | ((uint)color.R << 16)
            | ((uint)color.G << 8)
            | color.B;

    /// <summary>
    /// Loads the model's state for the active cell into the text box and toolbar, then places the
    /// editor and focuses it.
    /// </summary>
    private void LoadActiveTableCell(bool selectAll)
    {
        if (_tableEditItem == null || _tableEditCellTextBox == null)
        {
            return;
        }

        // The indices are clamped because rows or columns may have been removed since they were
        // set. The table must have at least one row and one column: with a count of zero the upper
        // bound becomes -1, and Math.Clamp throws.
        _tableEditActiveRow = Math.Clamp(_tableEditActiveRow, 0, _tableEditItem.TableRowCount - 1);
        _tableEditActiveColumn = Math.Clamp(_tableEditActiveColumn, 0, _tableEditItem.TableColumnCount - 1);

        // While the flag is true, CommitActiveTableCell and the fill-kind handler do nothing.
        // Filling the box, combo and checkbox from the model is therefore never taken as a user
        // edit.
        _tableEditSyncing = true;
        _tableEditCellTextBox.Text = _tableEditItem.GetTableCell(_tableEditActiveRow, _tableEditActiveColumn);
        _tableEditCellTextBox.FontWeight = _tableEditItem.TableHasHeaderRow && _tableEditActiveRow == 0
            ? FontWeights.SemiBold
            : FontWeights.Normal;
        RefreshActiveTableCellVisualStyle();
        RefreshActiveTableCellFillControls();
        RefreshActiveTableCellTextControls();
        if (_tableEditHeaderCheckBox != null)
        {
            _tableEditHeaderCheckBox.IsChecked = _tableEditItem.TableHasHeaderRow;
        }
        if (_tableEditSummary != null)
        {
            // Positions are shown 1-based: row 0, column 2 appears as "R1 C3".
            _tableEditSummary.Text = $"{_tableEditItem.TableSummary} · R{_tableEditActiveRow + 1} C{_tableEditActiveColumn + 1}";
        }
        AutomationProperties.SetName(_tableEditCellTextBox, $"Row {_tableEditActiveRow + 1}, column {_tableEditActiveColumn + 1}");
        _tableEditSyncing = false;

        UpdateTableEditorPlacement();
        RefreshActiveTableCellTextVisualStyle();
        // Focus and selection are queued at Input priority so they run after the current update.
        // The null check covers the editor being cleared before the callback runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (_tableEditCellTextBox == null)
            {
                return;
            }

            _tableEditCellTextBox.Focus();
            if (selectAll)
            {
                // selectAll is true for cell-to-cell navigation, so typing replaces the content;
                // otherwise the caret goes to the end of the text.
                _tableEditCellTextBox.SelectAll();
            }
            else
            {
                _tableEditCellTextBox.CaretIndex = _tableEditCellTextBox.Text.Length;
            }
        }));
        InvalidateVisual();
    }

    /// <summary>
    /// Writes the text box into the active cell. It skips the write while syncing, when there is no
    /// item or box, or when the board reports the item locked. With no ViewModel the ?? true counts
    /// the item as locked.
    /// </summary>
    private void CommitActiveTableCell()
    {
        if (_tableEditSyncing || _tableEditItem == null || _tableEditCellTextBox == null || (ViewModel?.Board.IsOutlinerEffectivelyLocked(_tableEditItem) ?? true))
        {
            return;
        }

        _tableEditItem.SetTableCell(_tableEditActiveRow, _tableEditActiveColumn, _tableEditCellTextBox.Text);
    }

    /// <summary>
    /// The old cell is committed before the indices change, so the text goes to the cell it was
    /// typed in. Clamping stops moves at the edges: Up from row 0 reloads row 0.
    /// </summary>
    private void NavigateTableEditor(int row, int column, bool selectAll = true)
    {
        if (_tableEditItem == null)
        {
            return;
        }

        CommitActiveTableCell();
        _tableEditActiveRow = Math.Clamp(row, 0, _tableEditItem.TableRowCount - 1);
        _tableEditActiveColumn = Math.Clamp(column, 0, _tableEditItem.TableColumnCount - 1);
        LoadActiveTableCell(selectAll);
    }

    private void OnTableCellEditorPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_tableEditItem == null)
        {
            return;
        }

        // Ctrl+V is taken over only when the clipboard parses as a table; otherwise the key falls
        // through to the TextBox's normal paste.
        if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
            && ClipboardTableParser.TryParse(ClipboardUtil.TryGetDataObject(), out var table))
        {
            PasteTableIntoEditor(table, _tableEditActiveRow, _tableEditActiveColumn);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            CloseTableEditor((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control);
            e.Handled = true;
            return;
        }

        // This check must come before the Tab/Enter branch, which would otherwise treat Ctrl+Enter
        // as a move to the next cell.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            CloseTableEditor(false);
            e.Handled = true;
            return;
        }

        // Tab and Enter walk the cells in row-major order, and Shift walks backward. For example,
        // with 3 columns at row 1, column 2, the index is 1*3+2+1 = 6, which is row 2, column 0.
        if (e.Key is Key.Tab or Key.Enter)
        {
            var shiftTab = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            var index = _tableEditActiveRow * _tableEditItem.TableColumnCount + _tableEditActiveColumn + (shiftTab ? -1 : 1);
            // Moving forward past the last cell calls AddTableEditorRow. The index then becomes
            // the first cell of whatever is now the last row: if there are 3 rows, 2*3 = 6.
            if (!shiftTab && index >= _tableEditItem.TableRowCount * _tableEditItem.TableColumnCount)
            {
                AddTableEditorRow(false);
                index = (_tableEditItem.TableRowCount - 1) * _tableEditItem.TableColumnCount;
            }

            // The clamp keeps Shift+Tab at row 0, column 0 in place, since -1 becomes 0.
            index = Math.Clamp(index, 0, _tableEditItem.TableRowCount * _tableEditItem.TableColumnCount - 1);
            NavigateTableEditor(index / _tableEditItem.TableColumnCount, index % _tableEditItem.TableColumnCount);
            e.Handled = true;
            return;
        }

        // Only bare Up and Down move between rows. Left, Right and modified arrows stay with the
        // TextBox for caret movement.
        if (e.Key is Key.Up or Key.Down && Keyboard.Modifiers == ModifierKeys.None)
        {
            NavigateTableEditor(_tableEditActiveRow + (e.Key == Key.Up ? -1 : 1), _tableEditActiveColumn);
            e.Handled = true;
        }
    }
}
