/*
 * Inspector panel for a table item, taken from the DataContext as an ImageItemViewModel whose
 * IsTable is true. It handles font picking, asking the main view model to edit cells, starting an
 * arrow from the table, and adding or removing the last row or column while resizing the item.
 * Font editing runs as a session. Gaining focus records a baseline, each text change applies at
 * once, and losing focus commits the final name and clears the baseline. The baseline must be set
 * before text changes are applied.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

public partial class TableDetailsView : UserControl
{
    /// <summary>
    /// Normalized family name when the font edit session began; null means no session is open, and
    /// text changes are then ignored.
    /// </summary>
    private string? _fontEditBaseline;
    /// <summary>
    /// Family, source path and asset id at the start of the session, restored whole if the user
    /// types the starting name again.
    /// </summary>
    private (string? Family, string? Path, string? AssetId) _fontEditStart;

    public IReadOnlyList<string> InstalledFontFamilyNames => FontFamilyCatalog.InstalledFamilyNames;

    public TableDetailsView()
    {
        InitializeComponent();
    }

    private ImageItemViewModel? Table => DataContext as ImageItemViewModel;

    private void OnTableFontSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Applies the selection only while the user is working the combo box, so selection changes
        // made while it is neither open nor focused leave the font untouched.
        if (sender is not ComboBox { SelectedItem: string familyName } comboBox
            || Table is not { IsTable: true } table
            || !(comboBox.IsDropDownOpen || comboBox.IsKeyboardFocusWithin))
            return;

        ApplyInstalledFont(table, familyName);
    }

    private void OnTableFontInputGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Keeps the first baseline when focus events repeat during one session, so the start
        // values are not replaced by names already applied.
        if (Table is not { IsTable: true } table || _fontEditBaseline is not null)
            return;

        _fontEditBaseline = FontFamilyCatalog.NormalizeFamilyName(table.TextFontFamilyName);
        _fontEditStart = (table.TextFontFamilyName, table.TextFontSourcePath, table.TextFontAssetId);
    }

    private void OnTableFontInputTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox
            || !comboBox.IsKeyboardFocusWithin
            || Table is not { IsTable: true } table
            || _fontEditBaseline is null)
            return;

        // Prefers the text of the inner TextBox that raised the event and falls back to the combo
        // box text.
        var editable = FontFamilyCatalog.NormalizeFamilyName(
            (e.OriginalSource as TextBox)?.Text ?? comboBox.Text);
        // Typing back to the starting name restores the starting family, path and asset id.
        if (!string.Equals(editable, _fontEditBaseline, StringComparison.CurrentCultureIgnoreCase))
            ApplyInstalledFont(table, editable);
        else
            (table.TextFontFamilyName, table.TextFontSourcePath, table.TextFontAssetId) = _fontEditStart;
    }

    private void OnTableFontInputLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus that is still inside the combo box does not end the session.
        if (sender is not ComboBox comboBox
            || comboBox.IsKeyboardFocusWithin
            || Table is not { IsTable: true } table)
            return;

        // Clears the baseline before the checks below so the next focus always opens a new
        // session; with no session open, nothing is committed.
        var baseline = _fontEditBaseline;
        _fontEditBaseline = null;
        var familyName = FontFamilyCatalog.NormalizeFamilyName(comboBox.Text);
        if (baseline is null
            || string.Equals(familyName, baseline, StringComparison.CurrentCultureIgnoreCase))
            return;

        ApplyInstalledFont(table, familyName);
    }

    /// <summary>
    /// Choosing an installed family clears the source path and asset id, so the font is identified
    /// by its normalized name alone.
    /// </summary>
    private static void ApplyInstalledFont(ImageItemViewModel table, string familyName)
    {
        table.TextFontFamilyName = FontFamilyCatalog.NormalizeFamilyName(familyName);
        table.TextFontSourcePath = null;
        table.TextFontAssetId = null;
    }

    private void OnEditCellsClick(object sender, RoutedEventArgs e)
    {
        if (Table is not { IsTable: true } table)
            return;
        // Does nothing unless the main window's DataContext is a MainViewModel.
        if (Application.Current?.MainWindow?.DataContext is not MainViewModel viewModel)
            return;

        viewModel.RequestBoardTableEdit(table);
    }

    private void OnConnectWithArrowClick(object sender, RoutedEventArgs e)
    {
        if (Table is not { IsTable: true } table)
            return;
        if (Application.Current?.MainWindow?.DataContext is not MainViewModel viewModel)
            return;

        // Selects the table, makes it the primary selection and refreshes the board selection,
        // then turns on the arrow tool.
        table.IsSelected = true;
        viewModel.Board.SetPrimarySelection(table);
        viewModel.Board.UpdateSelection();
        viewModel.ArrowToolEnabled = true;
    }

    private void OnAddRowClick(object sender, RoutedEventArgs e)
    {
        if (Table is not { IsTable: true } table)
            return;

        var before = table.TableRowCount;
        table.AddTableRow(table.TableRowCount - 1);
        // Grows the item only if a row was really added, by 38 px per row; a height of 200 becomes
        // 238.
        if (table.TableRowCount > before)
            table.SetVirtualPixelSize(table.PixelWidth, table.PixelHeight + 38);
    }

    private void OnAddColumnClick(object sender, RoutedEventArgs e)
    {
        if (Table is not { IsTable: true } table)
            return;

        var before = table.TableColumnCount;
        table.AddTableColumn(table.TableColumnCount - 1);
        if (table.TableColumnCount > before)
            table.SetVirtualPixelSize(table.PixelWidth + 150, table.PixelHeight);
    }

    private void OnRemoveRowClick(object sender, RoutedEventArgs e)
    {
        if (Table is not { IsTable: true } table)
            return;

        // Shrinks only when the removal reports success, never below 60 px; a height of 80 becomes
        // 60, not 42.
        if (table.RemoveTableRow(table.TableRowCount - 1))
            table.SetVirtualPixelSize(table.PixelWidth, Math.Max(60, table.PixelHeight - 38));
    }

    private void OnRemoveColumnClick(object sender, RoutedEventArgs e)
    {
        if (Table is not { IsTable: true } table)
            return;

        // Never narrower than 160 px; a width of 250 becomes 160, not 100.
        if (table.RemoveTableColumn(table.TableColumnCount - 1))
            table.SetVirtualPixelSize(Math.Max(160, table.PixelWidth - 150), table.PixelHeight);
    }
}
