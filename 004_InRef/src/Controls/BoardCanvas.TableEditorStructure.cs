/*
 * Edits a table item on the board through a popup that sits over the active cell. Structural edits
 * (paste, add or remove a row or column, header toggle) first commit the cell being typed and then
 * reload the active cell. Each grown or removed row or column also changes the item's virtual
 * pixel size by a fixed step. Property and collection handlers hooked for the editor's lifetime
 * close it when its board, selection, tool or item goes away. OnTableEditorClosed then either
 * keeps the edits or restores the backup, unhooks those handlers and clears every editor field.
 * The rest builds the toolbar row that styles the active cell's text.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Media3D.Converters;
using System.Windows.Media.Imaging;
using InRef.Collaboration;
using InRef.Collaboration.Protocol;
using InRef.Models;
using InRef.Services;
using InRef.UI;
using InRef.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfClipboard = System.Windows.Clipboard;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfImage = System.Windows.Controls.Image;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPoint = System.Windows.Point;
using WpfPointConverter = System.Windows.PointConverter;
using WpfRect = System.Windows.Rect;
using WpfPen = System.Windows.Media.Pen;
using WpfProjectionCamera = System.Windows.Media.Media3D.ProjectionCamera;
using WpfQuaternion = System.Windows.Media.Media3D.Quaternion;
using WpfRotateTransform3D = System.Windows.Media.Media3D.RotateTransform3D;
using WpfSize = System.Windows.Size;
using WpfMatrix3D = System.Windows.Media.Media3D.Matrix3D;
using WpfVectorConverter = System.Windows.VectorConverter;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfVector = System.Windows.Vector;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Writes a clipboard grid into the open table, with its top-left value at (startRow,
    /// startColumn). The table grows to at most 200 rows and 50 columns. Example: a 3x4 paste at
    /// (2,1) into a 3-row, 2-column table gives endRow 5 and endColumn 5. That adds 2 rows and 3
    /// columns, grows the size by 3*150 = 450 wide and 2*38 = 76 high, and leaves cell (4,4)
    /// active.
    /// </summary>
    private void PasteTableIntoEditor(ClipboardTableData payload, int startRow, int startColumn)
    {
        // An empty payload or a closed editor changes nothing, not even the pending cell text.
        if (_tableEditItem is null || payload.RowCount == 0 || payload.ColumnCount == 0) return;
        // Saves the cell being typed before the grid changes, so that text is not lost or written
        // to a moved cell.
        CommitActiveTableCell();
        // The counts before growth are kept so the pixel size below grows only by the rows and
        // columns this paste actually added.
        int previousRows = _tableEditItem.TableRowCount;
        int previousColumns = _tableEditItem.TableColumnCount;
        int endRow = Math.Min(200, startRow + payload.RowCount);
        int endColumn = Math.Min(50, startColumn + payload.ColumnCount);
        // Each new row and column is added after the current last one until the pasted block fits
        // or the 200/50 limit is reached.
        while (_tableEditItem.TableRowCount < endRow)
            _tableEditItem.AddTableRow(_tableEditItem.TableRowCount - 1);
        while (_tableEditItem.TableColumnCount < endColumn)
            _tableEditItem.AddTableColumn(_tableEditItem.TableColumnCount - 1);
        // Both loops also stop at the table's real size, so anything beyond the limit is dropped.
        // The inner bound uses each row's own Count, so short rows in the payload write fewer
        // cells and never index past their end.
        for (int rowOffset = 0; rowOffset < payload.RowCount && startRow + rowOffset < _tableEditItem.TableRowCount; rowOffset++)
        {
            for (int columnOffset = 0; columnOffset < payload.Rows[rowOffset].Count && startColumn + columnOffset < _tableEditItem.TableColumnCount; columnOffset++)
                _tableEditItem.SetTableCell(startRow + rowOffset, startColumn + columnOffset, payload.Rows[rowOffset][columnOffset]);
        }
        // The payload's header flag is applied only when the paste starts at the top-left cell. A
        // pasted header landing mid-table stays ordinary data. The flag is only ever set here,
        // never cleared.
        if (startRow == 0 && startColumn == 0 && payload.HasHeaderRow)
            _tableEditItem.TableHasHeaderRow = true;
        // Each added column widens the item by 150 and each added row heightens it by 38. These
        // are the same steps the single add and remove methods use.
        _tableEditItem.SetVirtualPixelSize(
            _tableEditItem.PixelWidth + (_tableEditItem.TableColumnCount - previousColumns) * 150,
            _tableEditItem.PixelHeight + (_tableEditItem.TableRowCount - previousRows) * 38);
        // The active cell moves to the bottom-right of the pasted block, clamped into the table
        // when the paste was cut off at the limit.
        _tableEditActiveRow = Math.Min(_tableEditItem.TableRowCount - 1, startRow + payload.RowCount - 1);
        _tableEditActiveColumn = Math.Min(_tableEditItem.TableColumnCount - 1, startColumn + payload.ColumnCount - 1);
        LoadActiveTableCell(true);
        // WasTruncated picks the status message, so the user learns when part of the clipboard did
        // not fit.
        if (ViewModel is not null)
            ViewModel.StatusText = payload.WasTruncated
                ? "Pasted table cells (limited to table capacity)"
                : "Pasted table cells";
    }

    /// <summary>
    /// Inserts a row relative to the active row and moves focus to it only when focusNewRow is
    /// true.
    /// </summary>
    private void AddTableEditorRow(bool focusNewRow = true)
    {
        if (_tableEditItem is null) return;
        CommitActiveTableCell();
        int before = _tableEditItem.TableRowCount;
        // AddTableRow returns the new row's index, which becomes the active row below.
        int row = _tableEditItem.AddTableRow(_tableEditActiveRow);
        // The height grows only when the row count really rose. A call that adds no row leaves the
        // pixel size alone.
        if (_tableEditItem.TableRowCount > before)
            _tableEditItem.SetVirtualPixelSize(_tableEditItem.PixelWidth, _tableEditItem.PixelHeight + 38);
        if (focusNewRow)
        {
            _tableEditActiveRow = row;
            LoadActiveTableCell(true);
        }
    }

    /// <summary>
    /// Inserts a column relative to the active column, grows the width by 150 when a column was
    /// really added, and always makes the returned column active.
    /// </summary>
    private void AddTableEditorColumn()
    {
        if (_tableEditItem is null) return;
        CommitActiveTableCell();
        int before = _tableEditItem.TableColumnCount;
        int column = _tableEditItem.AddTableColumn(_tableEditActiveColumn);
        if (_tableEditItem.TableColumnCount > before)
            _tableEditItem.SetVirtualPixelSize(_tableEditItem.PixelWidth + 150, _tableEditItem.PixelHeight);
        _tableEditActiveColumn = column;
        LoadActiveTableCell(true);
    }

    /// <summary>
    /// Removes the active row. When RemoveTableRow reports false, the size and active row stay as
    /// they were.
    /// </summary>
    private void RemoveTableEditorRow()
    {
        if (_tableEditItem is null) return;
        CommitActiveTableCell();
        if (!_tableEditItem.RemoveTableRow(_tableEditActiveRow)) return;
        // Height shrinks by the 38 per-row step but never below 60.
        _tableEditItem.SetVirtualPixelSize(_tableEditItem.PixelWidth, Math.Max(60, _tableEditItem.PixelHeight - 38));
        // The active row is clamped so that removing the last row moves focus to the new last row.
        _tableEditActiveRow = Math.Min(_tableEditActiveRow, _tableEditItem.TableRowCount - 1);
        LoadActiveTableCell(true);
    }

    /// <summary>
    /// Column counterpart of RemoveTableEditorRow: width shrinks by 150 with a floor of 160, and
    /// the active column is clamped to the new last column.
    /// </summary>
    private void RemoveTableEditorColumn()
    {
        if (_tableEditItem is null) return;
        CommitActiveTableCell();
        if (!_tableEditItem.RemoveTableColumn(_tableEditActiveColumn)) return;
        _tableEditItem.SetVirtualPixelSize(Math.Max(160, _tableEditItem.PixelWidth - 150), _tableEditItem.PixelHeight);
        _tableEditActiveColumn = Math.Min(_tableEditActiveColumn, _tableEditItem.TableColumnCount - 1);
        LoadActiveTableCell(true);
    }

    /// <summary>
    /// The _tableEditSyncing guard skips changes made while the editor is setting the checkbox
    /// itself, so only user clicks reach the table.
    /// </summary>
    private void OnTableEditorHeaderChanged(object sender, RoutedEventArgs e)
    {
        if (_tableEditSyncing || _tableEditItem is null || _tableEditHeaderCheckBox is null) return;
        // The typed text is committed before the header flag changes, and the cell is then
        // reloaded to pick up the new state.
        CommitActiveTableCell();
        _tableEditItem.TableHasHeaderRow = _tableEditHeaderCheckBox.IsChecked == true;
        LoadActiveTableCell(false);
    }

    /// <summary>
    /// Lets a click on the open table move the editor to the clicked cell instead of being handled
    /// as a normal canvas click. Returns false for any other item, or for a point outside the
    /// table.
    /// </summary>
    private bool TryActivateOpenTableCell(ImageItemViewModel item, WpfPoint worldPoint)
    {
        if (!IsTableEditOpen || !ReferenceEquals(item, _tableEditItem) || !TryGetTableCellAtWorldPoint(item, worldPoint, out int row, out int column))
            return false;
        NavigateTableEditor(row, column, true);
        return true;
    }

    /// <summary>
    /// Maps a world point to a cell by splitting the item's bounds evenly into rows and columns.
    /// Example: top 100, height 380, 10 rows and a content Y of 250 give 150/380*10 = 3.94,
    /// truncated to row 3. Outside the bounds it returns false with row and column left at 0.
    /// </summary>
    private static bool TryGetTableCellAtWorldPoint(ImageItemViewModel item, WpfPoint worldPoint, out int row, out int column)
    {
        row = 0;
        column = 0;
        WpfRect bounds = item.WorldBounds;
        // The point is moved into the item's unrotated content space first, so the even split
        // works for rotated or flipped items too.
        WpfPoint contentPoint = item.WorldToContentPoint(worldPoint);
        if (!bounds.Contains(contentPoint))
            return false;
        // Math.Max keeps the divisor above zero for a collapsed table. The clamp keeps a point
        // exactly on the bottom or right edge, which scales to the full count, inside the last row
        // or column.
        row = Math.Clamp((int)((contentPoint.Y - bounds.Top) / Math.Max(SmoothZoomSnapLogScale, bounds.Height) * item.TableRowCount), 0, item.TableRowCount - 1);
        column = Math.Clamp((int)((contentPoint.X - bounds.Left) / Math.Max(SmoothZoomSnapLogScale, bounds.Width) * item.TableColumnCount), 0, item.TableColumnCount - 1);
        return true;
    }

    /// <summary>
    /// Moves and sizes the popup over the active cell on screen. It returns early until every
    /// editor part exists.
    /// </summary>
    private void UpdateTableEditorPlacement()
    {
        if (_tableEditPopup is null || _tableEditHost is null || _tableEditCellBorder is null
            || _tableEditCellTextBox is null || _tableEditItem is null)
            return;
        ImageItemViewModel item = _tableEditItem;
        WpfRect contentBounds = item.WorldBounds;
        // Cells are equal slices of the content bounds. Math.Max(1, …) avoids dividing by zero on
        // an empty table.
        double contentCellWidth = contentBounds.Width / Math.Max(1, item.TableColumnCount);
        double contentCellHeight = contentBounds.Height / Math.Max(1, item.TableRowCount);
        // Only the cell centre is mapped to world space. The world cell is then rebuilt around
        // that centre at its unrotated content size, and rotation is applied later through the
        // popup geometry.
        WpfPoint contentCenter = new(
            contentBounds.Left + (_tableEditActiveColumn + 0.5) * contentCellWidth,
            contentBounds.Top + (_tableEditActiveRow + 0.5) * contentCellHeight);
        WpfPoint worldCenter = item.ContentToWorldPoint(contentCenter);
        WpfRect worldCell = new(
            worldCenter.X - contentCellWidth * 0.5,
            worldCenter.Y - contentCellHeight * 0.5,
            contentCellWidth,
            contentCellHeight);
        WpfRect screenCell = WorldRectToScreenRect(worldCell);
        // When the cell is too small on screen, it is grown around its own centre to at least
        // MaximumImageItemScale wide and RotateHandleOffsetPx high, so the editor stays usable
        // when zoomed out.
        if (screenCell.Width < MaximumImageItemScale || screenCell.Height < RotateHandleOffsetPx)
        {
            WpfPoint center = new(screenCell.Left + screenCell.Width * 0.5, screenCell.Top + screenCell.Height * 0.5);
            screenCell = new WpfRect(center.X - Math.Max(MaximumImageItemScale, screenCell.Width) * 0.5,
                center.Y - Math.Max(RotateHandleOffsetPx, screenCell.Height) * 0.5,
                Math.Max(MaximumImageItemScale, screenCell.Width), Math.Max(RotateHandleOffsetPx, screenCell.Height));
        }
        // CalculatePopupGeometry returns the outer popup rectangle and the editor rectangle inside
        // it, plus the rotation to apply to the editor.
        InlineEditorPopupGeometry metrics = InlineTextEditorGeometry.CalculatePopupGeometry(screenCell, item.Rotation);
        WpfRect popupRect = metrics.PopupRect;
        _tableEditPopup.HorizontalOffset = popupRect.Left;
        _tableEditPopup.VerticalOffset = popupRect.Top;
        _tableEditHost.Width = popupRect.Width;
        _tableEditHost.Height = popupRect.Height;
        _tableEditCellBorder.Width = metrics.EditorRect.Width;
        _tableEditCellBorder.Height = metrics.EditorRect.Height;
        // popupRect is metrics.PopupRect, so the first and last terms cancel and the border is
        // placed at EditorRect's left and top.
        WpfCanvas.SetLeft(_tableEditCellBorder, metrics.PopupRect.Left + metrics.EditorRect.Left - popupRect.Left);
        WpfCanvas.SetTop(_tableEditCellBorder, metrics.PopupRect.Top + metrics.EditorRect.Top - popupRect.Top);
        _tableEditCellBorder.RenderTransformOrigin = new WpfPoint(0.5, 0.5);
        // Rotations smaller than 0.0001 degrees use the shared Identity transform rather than a
        // near-zero RotateTransform.
        _tableEditCellBorder.RenderTransform = Math.Abs(metrics.RotationDegrees) > 0.0001
            ? new System.Windows.Media.RotateTransform(metrics.RotationDegrees)
            : System.Windows.Media.Transform.Identity;
        // The base font size is 13 scaled by the item's scale (never below MinimumImageItemScale)
        // and by WorldScale, then clamped between ImageTitleFontSizeWorld and
        // RotateHandleOffsetPx. It is stored in the field as well as applied, and the active
        // cell's own text style is refreshed on top of it.
        _tableEditDefaultFontSize = Math.Clamp(
            13 * Math.Max(MinimumImageItemScale, item.Scale) * WorldScale,
            ImageTitleFontSizeWorld,
            RotateHandleOffsetPx);
        _tableEditCellTextBox.FontSize = _tableEditDefaultFontSize;
        RefreshActiveTableCellTextVisualStyle();
    }

    /// <summary>
    /// The cancel flag is set first because OnTableEditorClosed uses it to decide whether to
    /// restore the backup. A cancel skips committing the typed text.
    /// </summary>
    private void CloseTableEditor(bool cancel = false)
    {
        _tableEditCancel = cancel;
        if (!cancel)
            CommitActiveTableCell();
        if (_tableEditPopup is not null)
            _tableEditPopup.IsOpen = false;
    }

    /// <summary>
    /// Subscribes to the four change sources that can end an edit. Each subscription is matched by
    /// UnhookTableEditorLifetime, which must get the same objects to detach them.
    /// </summary>
    private void HookTableEditorLifetime(MainViewModel owner, BoardViewModel board, ImageItemViewModel item)
    {
        owner.PropertyChanged += OnTableEditorOwnerPropertyChanged;
        board.PropertyChanged += OnTableEditorBoardPropertyChanged;
        board.Items.CollectionChanged += OnTableEditorBoardItemsChanged;
        item.PropertyChanged += OnTableEditorItemPropertyChanged;
    }

    /// <summary>
    /// Null-tolerant, so close handling can pass whatever references it still holds.
    /// </summary>
    private void UnhookTableEditorLifetime(MainViewModel? owner, BoardViewModel? board, ImageItemViewModel? item)
    {
        if (owner is not null)
            owner.PropertyChanged -= OnTableEditorOwnerPropertyChanged;
        if (board is not null)
        {
            board.PropertyChanged -= OnTableEditorBoardPropertyChanged;
            board.Items.CollectionChanged -= OnTableEditorBoardItemsChanged;
        }
        if (item is not null)
            item.PropertyChanged -= OnTableEditorItemPropertyChanged;
    }

    /// <summary>
    /// Closes the editor, keeping its edits, when the main view model switches to a different board
    /// or the selection tool is turned off.
    /// </summary>
    private void OnTableEditorOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!IsTableEditOpen || _tableEditOwner is not { } owner)
            return;
        if (e.PropertyName == nameof(MainViewModel.Board) && !ReferenceEquals(owner.Board, _tableEditBoard))
            CloseTableEditor(false);
        else if (e.PropertyName == nameof(MainViewModel.IsSelectionToolActive) && !owner.IsSelectionToolActive)
            CloseTableEditor(false);
    }

    /// <summary>
    /// Reacts only to SelectionRevision changes. The editor stays open only while its item is the
    /// one and only selected item.
    /// </summary>
    private void OnTableEditorBoardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!IsTableEditOpen || e.PropertyName != nameof(BoardViewModel.SelectionRevision)
            || _tableEditBoard is not { } board || _tableEditItem is not { } item)
            return;
        if (board.SelectionCount != 1 || !ReferenceEquals(board.SelectedItem, item))
            CloseTableEditor(false);
    }

    /// <summary>
    /// Any change to the board's items closes the editor once its table is no longer in the
    /// collection, whatever kind of change removed it.
    /// </summary>
    private void OnTableEditorBoardItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (IsTableEditOpen && _tableEditBoard is { } board && _tableEditItem is { } item && !board.Items.Contains(item))
            CloseTableEditor(false);
    }

    /// <summary>
    /// Move, scale, rotate or flip changes on the edited item move the popup so it keeps following
    /// the cell.
    /// </summary>
    private void OnTableEditorItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (IsTableEditOpen && ReferenceEquals(sender, _tableEditItem)
            && (e.PropertyName is nameof(ImageItemViewModel.X) or nameof(ImageItemViewModel.Y)
                or nameof(ImageItemViewModel.Scale) or nameof(ImageItemViewModel.Rotation)
                or nameof(ImageItemViewModel.FlipHorizontal) or nameof(ImageItemViewModel.FlipVertical)))
            UpdateTableEditorPlacement();
        // Deselecting the edited item closes the editor and keeps its edits. This check runs
        // separately from the placement update above.
        if (IsTableEditOpen && e.PropertyName == nameof(ImageItemViewModel.IsSelected)
            && ReferenceEquals(sender, _tableEditItem) && _tableEditItem?.IsSelected == false)
            CloseTableEditor(false);
    }

    /// <summary>
    /// Ends an edit session. The fields are copied to locals first because they are cleared below
    /// while the locals are still needed for restoring, unhooking and the status text.
    /// </summary>
    private void OnTableEditorClosed(object? sender, EventArgs e)
    {
        ImageItemViewModel? item = _tableEditItem;
        TableEditBackup? backup = _tableEditBackup;
        MainViewModel? owner = _tableEditOwner;
        BoardViewModel? board = _tableEditBoard;
        Border? toolbar = _tableEditToolbar;
        // The backup is restored on an explicit cancel, or when the item is locked in the
        // outliner. A missing board counts as locked through the ?? true.
        bool restoreBackup = _tableEditCancel || (item is not null && (board?.IsOutlinerEffectivelyLocked(item) ?? true));
        // Handlers are detached before the backup is written back, so the restore's own property
        // changes do not reach the editor handlers.
        UnhookTableEditorLifetime(owner, board, item);
        if (restoreBackup && item is not null && backup is not null)
        {
            // The backup brings back structure, cells, header flag, fill and text styles, plus the
            // pixel size that row and column edits had changed.
            item.SetTableData(backup.Rows, backup.Columns, backup.Cells, backup.HasHeader, backup.FillStyles, backup.TextStyles);
            item.SetVirtualPixelSize(backup.PixelWidth, backup.PixelHeight);
        }
        owner?.HideTableEditorActionBar(item, toolbar);
        _tableEditPopup = null;
        _tableEditHost = null;
        _tableEditCellBorder = null;
        _tableEditCellTextBox = null;
        _tableEditToolbar = null;
        _tableEditSummary = null;
        _tableEditHeaderCheckBox = null;
        _tableEditFillKindComboBox = null;
        _tableEditFillPrimaryButton = null;
        _tableEditFillSecondaryButton = null;
        _tableEditFillClearButton = null;
        _tableEditFillPrimarySwatch = null;
        _tableEditFillSecondarySwatch = null;
        _tableEditOwner = null;
        _tableEditBoard = null;
        // Text style controls are reset while _tableEditItem still refers to the edited item; the
        // item field is cleared on the next line.
        ResetTableEditorTextStyleControls();
        _tableEditItem = null;
        _tableEditBackup = null;
        // Resetting the cancel flag means the next session starts as a normal, committing edit.
        _tableEditCancel = false;
        // Keyboard focus goes back to the canvas once the popup's text box is gone.
        Focus();
        InvalidateVisual();
        if (owner is not null)
            owner.StatusText = restoreBackup ? "Table edit cancelled" : "Table updated";
    }

    /// <summary>
    /// Row and column are always filled from the current active cell. Only the return value says
    /// whether they belong to an open editor on the given item.
    /// </summary>
    private bool TryGetActiveTableCell(ImageItemViewModel? item, out int row, out int column)
    {
        row = _tableEditActiveRow;
        column = _tableEditActiveColumn;
        return IsTableEditOpen && ReferenceEquals(item, _tableEditItem);
    }

    /// <summary>
    /// Starts editing from a context command. It refuses null items, non-table kinds and items
    /// locked in the outliner. A missing view model counts as locked.
    /// </summary>
    public bool BeginContextTableEdit(ImageItemViewModel? item)
    {
        if (item is null || item.Kind != ImageItemViewModel.BoardObjectKind.Table
            || (ViewModel?.Board.IsOutlinerEffectivelyLocked(item) ?? true))
            return false;
        StartTableEdit(item, null);
        return true;
    }

    /// <summary>
    /// Builds the editor visuals into a fixed 820x188 grid for inspection without opening the popup
    /// or hooking any lifetime handlers. It sets _tableEditItem and the active cell directly.
    /// </summary>
    internal FrameworkElement PrepareTableEditorVisualSmoke(ImageItemViewModel item)
    {
        _tableEditItem = item;
        // Row 1 is fixed. The column is 1 unless the table has a single column, when it is 0.
        _tableEditActiveRow = 1;
        _tableEditActiveColumn = Math.Min(1, item.TableColumnCount - 1);
        BuildTableEditorVisualTree();
        Grid root = new()
        {
            Width = 820,
            Height = 188,
            Background = WpfBrushes.Transparent,
        };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
        // The null-forgiving accesses rely on BuildTableEditorVisualTree having created the
        // toolbar, host and cell border.
        Border toolbar = new()
        {
            Child = _tableEditToolbar!,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 5, 8, 5),
        };
        toolbar.SetResourceReference(Border.BackgroundProperty, "Brush.PanelBg");
        toolbar.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
        AutomationProperties.SetAutomationId(toolbar, "TableEditorSmoke.ActionBarChrome");
        Grid.SetRow(toolbar, 0);
        root.Children.Add(toolbar);
        // Fixed sizes and a fixed cell position replace the placement UpdateTableEditorPlacement
        // would compute from the board.
        _tableEditHost!.Width = 820;
        _tableEditHost.Height = 50;
        _tableEditCellBorder!.Width = 220;
        _tableEditCellBorder.Height = 38;
        WpfCanvas.SetLeft(_tableEditCellBorder, 300);
        WpfCanvas.SetTop(_tableEditCellBorder, 6);
        Grid.SetRow(_tableEditHost, 1);
        root.Children.Add(_tableEditHost);
        LoadActiveTableCell(false);
        return root;
    }

    /// <summary>
    /// Builds the toolbar row for the active cell's text: font, size, bold, italic, underline,
    /// colour, automatic colour, alignment and clear formatting. Each control is stored in a field
    /// so other editor code can read and update it.
    /// </summary>
    private FrameworkElement CreateTableEditorTextStyleRow()
    {
        StackPanel row = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0),
        };
        TextBlock label = new()
        {
            Text = "Active cell text",
            VerticalAlignment = VerticalAlignment.Center,
            Width = 104,
            Margin = new Thickness(0, 0, 8, 0),
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        row.Children.Add(label);
        _tableEditTextFontComboBox = new ComboBox
        {
            Width = 132,
            Height = 28,
            Margin = new Thickness(0, 0, 6, 0),
            IsEditable = true,
            IsTextSearchEnabled = true,
            MaxDropDownHeight = 340,
            ToolTip = "Override the active cell's font, or use the table default",
        };
        // The table-default entry comes first, ahead of the installed font families, so a cell can
        // drop its font override.
        foreach (string fontName in new[] { TableDefaultFontOption }.Concat(FontFamilyCatalog.InstalledFamilyNames))
            _tableEditTextFontComboBox.Items.Add(fontName);
        // The combo is editable, so a typed font name can be applied on lost focus or a key press
        // as well as on list selection.
        _tableEditTextFontComboBox.SelectionChanged += OnTableEditorTextFontSelectionChanged;
        _tableEditTextFontComboBox.LostKeyboardFocus += OnTableEditorTextFontLostKeyboardFocus;
        _tableEditTextFontComboBox.PreviewKeyDown += OnTableEditorTextFontPreviewKeyDown;
        AutomationProperties.SetAutomationId(_tableEditTextFontComboBox, "Board.TableEditor.TextFont");
        row.Children.Add(_tableEditTextFontComboBox);
        // Text search is off so typed size numbers are not auto-completed to a list entry.
        _tableEditTextSizeComboBox = new ComboBox
        {
            Width = 64,
            Height = 28,
            Margin = new Thickness(0, 0, 6, 0),
            IsEditable = true,
            IsTextSearchEnabled = false,
            ToolTip = "Set the active cell font size; Auto follows the table",
        };
        foreach (string size in CommonTableCellFontSizes)
            _tableEditTextSizeComboBox.Items.Add(size);
        _tableEditTextSizeComboBox.SelectionChanged += OnTableEditorTextSizeSelectionChanged;
        _tableEditTextSizeComboBox.LostKeyboardFocus += OnTableEditorTextSizeLostKeyboardFocus;
        _tableEditTextSizeComboBox.PreviewKeyDown += OnTableEditorTextSizePreviewKeyDown;
        AutomationProperties.SetAutomationId(_tableEditTextSizeComboBox, "Board.TableEditor.TextSize");
        row.Children.Add(_tableEditTextSizeComboBox);
        // The three toggles share one click handler and differ only by their Tag strings.
        _tableEditTextBoldButton = CreateTableEditorTextToggle(Icons.FormattingBold, "Bold active cell text", "Bold");
        AutomationProperties.SetAutomationId(_tableEditTextBoldButton, "Board.TableEditor.TextBold");
        row.Children.Add(_tableEditTextBoldButton);
        _tableEditTextItalicButton = CreateTableEditorTextToggle(Icons.FormattingItalic, "Italicise active cell text", "Italic");
        AutomationProperties.SetAutomationId(_tableEditTextItalicButton, "Board.TableEditor.TextItalic");
        row.Children.Add(_tableEditTextItalicButton);
        _tableEditTextUnderlineButton = CreateTableEditorTextToggle(Icons.FormattingUnderline, "Underline active cell text", "Underline");
        AutomationProperties.SetAutomationId(_tableEditTextUnderlineButton, "Board.TableEditor.TextUnderline");
        row.Children.Add(_tableEditTextUnderlineButton);
        _tableEditTextColorButton = CreateTableEditorTextColorButton();
        AutomationProperties.SetAutomationId(_tableEditTextColorButton, "Board.TableEditor.TextColor");
        row.Children.Add(_tableEditTextColorButton);
        // The trailing false is passed through to CreateTableEditorButton, as for the clear button
        // below.
        _tableEditTextColorAutoButton = CreateTableEditorButton("Auto", "Use automatic contrast for the active cell text",
            OnTableEditorTextColorAutoClick, false);
        _tableEditTextColorAutoButton.MinWidth = 48;
        AutomationProperties.SetAutomationId(_tableEditTextColorAutoButton, "Board.TableEditor.TextColorAuto");
        row.Children.Add(_tableEditTextColorAutoButton);
        _tableEditTextAlignmentComboBox = new ComboBox
        {
            Width = 84,
            Height = 28,
            Margin = new Thickness(2, 0, 6, 0),
            ToolTip = "Align the active cell text",
        };
        // Each option carries its TableCellTextAlignment value in Tag, so the selected item yields
        // the enum directly.
        AddTableTextAlignmentOption("Inherit", TableCellTextAlignment.Inherit);
        AddTableTextAlignmentOption("Left", TableCellTextAlignment.Left);
        AddTableTextAlignmentOption("Center", TableCellTextAlignment.Center);
        AddTableTextAlignmentOption("Right", TableCellTextAlignment.Right);
        _tableEditTextAlignmentComboBox.SelectionChanged += OnTableEditorTextAlignmentChanged;
        AutomationProperties.SetAutomationId(_tableEditTextAlignmentComboBox, "Board.TableEditor.TextAlignment");
        row.Children.Add(_tableEditTextAlignmentComboBox);
        _tableEditTextClearButton = CreateTableEditorButton("Clear fmt", "Clear all formatting from the active cell",
            OnTableEditorTextClearClick, false);
        AutomationProperties.SetAutomationId(_tableEditTextClearButton, "Board.TableEditor.TextClear");
        row.Children.Add(_tableEditTextClearButton);
        return row;
    }

    /// <summary>
    /// Builds an icon toggle whose size and colours come from theme resources, so they follow theme
    /// changes.
    /// </summary>
    private ToggleButton CreateTableEditorTextToggle(System.Windows.Media.ImageSource source, string toolTip, string tag)
    {
        TintedIcon icon = new() { Source = source };
        icon.SetResourceReference(FrameworkElement.StyleProperty, "Style.ActionBar.Icon");
        EditorToggleButton button = new()
        {
            Content = icon,
            Tag = tag,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 4, 0),
            BorderThickness = new Thickness(1),
            ToolTip = toolTip,
        };
        button.SetResourceReference(FrameworkElement.WidthProperty, "Token.Size.ActionBar.ControlHeight");
        button.SetResourceReference(FrameworkElement.HeightProperty, "Token.Size.ActionBar.ControlHeight");
        button.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
        button.SetResourceReference(Control.BackgroundProperty, "Brush.ControlBg");
        button.SetResourceReference(Control.BorderBrushProperty, "Brush.Border");
        // The icon tint is bound to the button's Foreground, so the icon recolours whenever the
        // button's foreground changes.
        icon.SetBinding(TintedIcon.TintProperty, new Binding("Foreground") { Source = button });
        AutomationProperties.SetName(button, toolTip);
        button.Click += OnTableEditorTextToggleClick;
        return button;
    }

    /// <summary>
    /// Builds the colour button: a swatch and a label that start as "Auto". Both are kept in fields
    /// so they can later show the cell's colour. Left click and right-button release go to separate
    /// handlers.
    /// </summary>
    private Button CreateTableEditorTextColorButton()
    {
        _tableEditTextColorSwatch = new Border
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 5, 0),
            CornerRadius = new CornerRadius(2),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _tableEditTextColorSwatch.SetResourceReference(Border.BorderBrushProperty, "Brush.BorderSoft");
        _tableEditTextColorLabel = new TextBlock { Text = "Auto", VerticalAlignment = VerticalAlignment.Center };
        StackPanel content = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(_tableEditTextColorSwatch);
        content.Children.Add(_tableEditTextColorLabel);
        Button button = new()
        {
            Content = content,
            Width = 76,
            Height = 28,
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 4, 0),
            BorderThickness = new Thickness(1),
            ToolTip = "Pick an explicit text colour for the active cell",
        };
        button.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
        button.SetResourceReference(Control.BackgroundProperty, "Brush.ControlBg");
        button.SetResourceReference(Control.BorderBrushProperty, "Brush.Border");
        button.Click += OnTableEditorTextColorClick;
        button.MouseRightButtonUp += OnTableEditorTextColorContextMenu;
        return button;
    }

    /// <summary>
    /// Does nothing until the alignment combo exists, so it must be called after
    /// _tableEditTextAlignmentComboBox is created.
    /// </summary>
    private void AddTableTextAlignmentOption(string label, TableCellTextAlignment alignment)
    {
        _tableEditTextAlignmentComboBox?.Items.Add(new ComboBoxItem { Content = label, Tag = alignment });
    }
}
