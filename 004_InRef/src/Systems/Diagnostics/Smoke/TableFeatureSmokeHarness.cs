/*
 * Runs an end-to-end smoke check of the board's table feature when the app is started with a
 * command-line switch, and writes PNG images, JSON files and a saved project file into an output
 * folder. TryRunFromArgs finds the switch and picks the folder. It then calls RunChecks and writes
 * a JSON report whose succeeded flag and exit code show whether any step threw. RunChecks runs the
 * parser, model, clipboard, command, persistence and rendering checks in a fixed order. The styled
 * table returned by RunModelChecks is the specimen that later steps copy and compare against.
 * Every check goes through Require, which throws on the first false condition, so the run stops at
 * the first failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.Shell;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Holds no fields; each check builds its own view models or controls and disposes or detaches
/// them. The one global state it changes is the current theme, which RenderThemeVariants puts back
/// itself.
/// </summary>
public static class TableFeatureSmokeHarness
{
    /// <summary>
    /// Compared case-insensitively against every argument, so the switch can appear anywhere on the
    /// command line.
    /// </summary>
    public const string CommandLineSwitch = "--table-smoke";

    /// <summary>
    /// Returns false with exit code 0 when the switch is absent, so the caller can go on with
    /// normal startup. Otherwise it returns true whatever the outcome: exitCode is 0 when every
    /// step passed and 1 when any step threw. A failure becomes a report file and a stderr line
    /// rather than an exception for the caller.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        // A null args array is treated as empty, so FindIndex returns -1 and the method reports
        // "not handled" instead of throwing.
        var switchIndex = Array.FindIndex(
            args ?? Array.Empty<string>(),
            value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            exitCode = 0;
            return false;
        }

        // The argument after the switch is the output folder only if it exists and does not start
        // with "--". For example, "--table-smoke out" writes to the full path of "out", while
        // "--table-smoke --verbose" or a trailing switch falls back to the generated diagnostics
        // folder. The null-forgiving operator holds because a non-negative switchIndex means args
        // was not null.
        var outputDirectory = switchIndex + 1 < args!.Length
            && !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(args[switchIndex + 1])
            : GeneratedArtifactPaths.Diagnostics("table-smoke");
        // Created before the try block, so the catch block has a folder to write its failure
        // report into. CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(outputDirectory);

        try
        {
            // If RunChecks throws, neither the performance file nor the success report is written,
            // and control goes straight to the catch block.
            RunChecks(outputDirectory);
            // Times the table renderer on a plain, a rotated and a rotated styled table.
            File.WriteAllText(
                Path.Combine(outputDirectory, "table-rendering-performance.json"),
                BoardTableRenderingPerformanceProbe.Run(typeof(App).Assembly));
            // The checks and artifacts arrays are fixed text and are not built from what actually
            // ran. They have to be edited by hand whenever RunChecks or the rendered file names
            // change.
            File.WriteAllText(
                Path.Combine(outputDirectory, "table-smoke-report.json"),
                JsonSerializer.Serialize(new
                {
                    succeeded = true,
                    documentVersion = BoardDocument.CurrentVersion,
                    checks = new[]
                    {
                        "HTML table import with header, entities, line breaks, and colspan",
                        "TSV and quoted CSV import",
                        "structured table precedence over clipboard bitmap",
                        "native InRef table clipboard round-trip",
                        "native clipboard hierarchy filtering and id remapping",
                        "table structure and cell mutation",
                        "sparse table cell fills and row/column style remapping",
                        "sparse table cell text styles and row/column remapping",
                        "table font family persistence",
                        "per-cell font, size, emphasis, colour, and alignment persistence",
                        "menu and board context creation/edit routes",
                        "document save/open and history restore round-trip",
                        "attached table arrow persistence and id-based endpoint tracking",
                        "solid, gradient, stripes, dots, and crosshatch retained-mode rendering",
                        "detached single-cell overlay and bottom action-bar editor rendering",
                        "active-cell identity, fill, and font automation controls",
                        "light and dark theme palette rendering for default cells and editor chrome"
                    },
                    artifacts = new[]
                    {
                        "table-board.png",
                        "table-cell-editor.png",
                        "table-inspector.png",
                        "table-theme-light.png",
                        "table-theme-dark.png",
                        "table-editor-theme-light.png",
                        "table-editor-theme-dark.png",
                        "table-document.json",
                        "table-smoke.inref",
                        "table-rendering-performance.json"
                    }
                },
                new JsonSerializerOptions { WriteIndented = true }));
            // Success goes to stdout and failure to stderr, alongside the 0/1 exit code.
            Console.WriteLine("TABLE SMOKE PASSED: " + outputDirectory);
            exitCode = 0;
        }
        catch (Exception exception)
        {
            // Writes the report with succeeded = false and the full exception text, which includes
            // the Require message naming the failed check. Images and files written before the
            // failure stay in the folder.
            File.WriteAllText(
                Path.Combine(outputDirectory, "table-smoke-report.json"),
                JsonSerializer.Serialize(new
                {
                    succeeded = false,
                    exception = exception.ToString()
                },
                new JsonSerializerOptions { WriteIndented = true }));
            Console.Error.WriteLine($"TABLE SMOKE FAILED: {exception}");
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// The order matters in two places. First, parser and paste checks need nothing from the model.
    /// Second, RunModelChecks must come before the steps that take its specimen: the clipboard
    /// round trip, persistence, the cell editor and the inspector. Those steps expect the
    /// specimen's 4×4 shape and its specific cell text.
    /// </summary>
    private static void RunChecks(string outputDirectory)
    {
        // The scope returned here stays active for every check below, including the native copy in
        // RunNativeClipboardRoundTrip. It is disposed when RunChecks returns or throws.
        using var _ = ClipboardUtil.SuppressSystemWritesForDiagnostics();
        // Fails fast, with a message that names the version the production code reports, when the
        // document format predates per-cell text styles.
        Require(
            BoardDocument.CurrentVersion >= 25,
            $"The table text-style smoke requires document v25 or newer, but production reports v{BoardDocument.CurrentVersion}.");
        // The sample HTML covers a th header row, the &amp; entity, a <br> inside a cell,
        // colspan='2' and a non-ASCII pound sign. Row 0 is Name plus Plan spanning two columns, so
        // the expected grid is 2 rows by 3 columns.
        Require(
            ClipboardTableParser.TryParseHtml(
                "<table><tr><th>Name</th><th colspan='2'>Plan</th></tr><tr><td>A &amp; B</td><td>Ready<br>Today</td><td>£3</td></tr></table>",
                out var import),
            "HTML table was not detected.");
        Require(import.RowCount == 2 && import.ColumnCount == 3, "HTML table dimensions were not preserved.");
        Require(import.HasHeaderRow, "HTML header cells were not detected.");
        // Colspan is expanded by keeping the text in the first spanned column and leaving the
        // extra column empty, giving Name, Plan, "".
        Require(import.Rows[0].SequenceEqual(new[] { "Name", "Plan", string.Empty }), "HTML colspan was not expanded.");
        // Entities are decoded and <br> becomes a single "\n", so the cell reads "Ready\nToday".
        Require(import.Rows[1][0] == "A & B" && import.Rows[1][1] == "Ready\nToday", "HTML cell text was not decoded.");

        // Wraps the same table in the Windows CF_HTML clipboard envelope and parses it again.
        // CF_HTML headers give UTF-8 byte offsets, so the multi-byte £ in the last cell shows
        // whether offsets and encoding survive the wrap.
        var roundTripHtml = ClipboardTableParser.CreateClipboardHtml(
            "<table><tr><th>Name</th><th colspan='2'>Plan</th></tr><tr><td>A &amp; B</td><td>Ready<br>Today</td><td>£3</td></tr></table>");
        Require(
            ClipboardTableParser.TryParseHtml(roundTripHtml, out var wrappedImport) && wrappedImport.Rows[1][2] == "£3",
            "CF_HTML wrapped table did not round-trip.");

        // CRLF separates rows and tabs separate columns: the three lines give 3 rows by 2 columns,
        // and Rows[2][1] is the last field, "Waiting".
        Require(
            ClipboardTableParser.TryParseTsv("Name\tStatus\r\nAlpha\tReady\r\nBeta\tWaiting", out var tsv)
            && tsv is { RowCount: 3, ColumnCount: 2 }
            && tsv.Rows[2][1] == "Waiting",
            "TSV table import failed.");
        // The quoted second field holds a bare LF. It must stay one cell, Rows[1][1], rather than
        // splitting into a new row.
        Require(
            ClipboardTableParser.TryParseCsv("Name,Notes\r\nAlpha,\"Line 1\nLine 2\"", out var csv)
            && csv.Rows[1][1] == "Line 1\nLine 2",
            "Quoted CSV table import failed.");

        // Reuses the same HTML so the expected shape (2×3 with a header) is already established by
        // the checks above.
        RunExternalPastePrecedence("<table><tr><th>Name</th><th colspan='2'>Plan</th></tr><tr><td>A &amp; B</td><td>Ready<br>Today</td><td>£3</td></tr></table>");
        TableRenderingRegressionChecks.Run(outputDirectory);
        // The returned specimen is a 4×4 table with a header, item-wide font and colour, and
        // sparse fills and text styles. The following steps rely on that exact content.
        var specimen = RunModelChecks();
        RunNativeClipboardRoundTrip(specimen);
        ClipboardHierarchyRegressionChecks.Run(outputDirectory);
        RunCommandSurfaceChecks();
        RunPersistenceRoundTrip(outputDirectory, specimen);
        // The render steps come last. RenderThemeVariants switches the global theme and restores
        // it itself, so the renders before it use whatever theme was current at startup.
        RenderBoard(outputDirectory);
        RenderCellEditor(outputDirectory, specimen);
        RenderInspector(outputDirectory, specimen);
        RenderThemeVariants(outputDirectory);
    }

    /// <summary>
    /// Puts three representations of one table on a DataObject: CF_HTML, tab-separated Unicode text
    /// and a bitmap. It pastes them into an empty board and requires that the result is a single
    /// Table whose shape and header match the HTML.
    /// </summary>
    private static void RunExternalPastePrecedence(string html)
    {
        // Startup recovery is suppressed so no previous session leaks into the board, and Clear
        // removes the initial board content before pasting.
        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        viewModel.Board.Clear();
        var data = new DataObject();
        data.SetData(DataFormats.Html, ClipboardTableParser.CreateClipboardHtml(html));
        data.SetData(DataFormats.UnicodeText, "Name\tPlan\tBudget\r\nA & B\tReady\t£3");
        // A 2×2 transparent bitmap is enough: only the presence of a bitmap format on the
        // DataObject matters to the precedence check.
        data.SetData(DataFormats.Bitmap, new WriteableBitmap(2, 2, 96, 96, PixelFormats.Bgra32, null));

        // Blocking on the task keeps the harness synchronous. GetResult rethrows the paste's own
        // exception rather than wrapping it in an AggregateException.
        viewModel.PasteFromDataObjectAsync(data, new Point(320, 220)).GetAwaiter().GetResult();

        // Single throws if the paste produced no item or more than one, for example a table and an
        // image. That also fails the smoke.
        var item = viewModel.Board.Items.Single();
        Require(item.Kind == ImageItemViewModel.BoardObjectKind.Table, "A bitmap representation won over structured table data.");
        Require(item.TableHasHeaderRow && item.TableRowCount == 2 && item.TableColumnCount == 3, "External table paste changed its shape or header.");
    }

    /// <summary>
    /// Copies a table styled like the specimen through the app's own copy command and pastes the
    /// captured payload into a second, separate view model. It then requires the same kind, cell
    /// text, header flag and full presentation.
    /// </summary>
    private static void RunNativeClipboardRoundTrip(ImageItemViewModel specimen)
    {
        using var source = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        source.Board.Clear();
        // Builds a fresh table from the specimen's rows, columns, cells and header flag.
        // CopyTablePresentation then adds the font and sparse styles, because AddTableAtWorld
        // takes only structure.
        var copied = source.AddTableAtWorld(
            new Point(300, 220),
            specimen.TableRowCount,
            specimen.TableColumnCount,
            specimen.TableCells,
            specimen.TableHasHeaderRow);
        copied.Name = "Copied styled table";
        CopyTablePresentation(specimen, copied);
        // The copy command works on the selection, so the new table is made the only selected item
        // first.
        source.Board.ReplaceSelectionWithSingleItem(copied);
        source.CopySelectionToClipboard();
        // Reads the private _internalClipboardData field by reflection instead of the system
        // clipboard. Renaming that field makes this step throw MissingFieldException at run time,
        // not at compile time.
        var field = typeof(MainViewModel).GetField("_internalClipboardData", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(typeof(MainViewModel).FullName, "_internalClipboardData");
        var nativeData = field.GetValue(source) as IDataObject
            ?? throw new InvalidDataException("Native InRef copy did not retain its internal clipboard payload.");

        // A separate MainViewModel with a cleared board receives the paste, so the pasted table is
        // built only from the data object.
        using var target = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        target.Board.Clear();
        target.PasteFromDataObjectAsync(nativeData, new Point(400, 300)).GetAwaiter().GetResult();
        var pasted = target.Board.Items.Single();
        Require(pasted.Kind == ImageItemViewModel.BoardObjectKind.Table, "Native clipboard changed the table kind.");
        // Cell (2,2) holds the "Ready\nfor QA" text set in RunModelChecks. Growth there appended
        // the new row and column after index 2, so this cell keeps its position.
        Require(pasted.GetTableCell(2, 2) == "Ready\nfor QA" && pasted.TableHasHeaderRow, "Native clipboard lost table data.");
        RequireTablePresentationEquivalent(copied, pasted, "Native clipboard");
    }

    /// <summary>
    /// Builds the shared specimen: a 3×3 table with a header, grown to 4×4, with a multiline cell,
    /// item-wide font and colour, five fills and four text styles. Before returning it, the method
    /// checks growth, TSV/CSV export and the sparse fill and text-style rules.
    /// </summary>
    private static ImageItemViewModel RunModelChecks()
    {
        var item = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 600, 152, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Table,
            Name = "Release table"
        };
        // The nine strings fill the 3×3 grid, and hasHeaderRow marks row 0 as the header.
        item.SetTableData(
            rowCount: 3,
            columnCount: 3,
            cells: ["Feature", "Owner", "Status", "Tables", "Ash", "Ready", "Clipboard", "Jo", "In review"],
            hasHeaderRow: true);
        // The embedded "\n" is what the TSV and CSV export checks below look for.
        item.SetTableCell(2, 2, "Ready\nfor QA");

        // Both methods return the index of the inserted line. Inserting after the last row and
        // column of a 3×3 table gives index 3 for each, which the (3,3) check below confirms.
        var newRow = item.AddTableRow(afterRow: 2);
        var newColumn = item.AddTableColumn(afterColumn: 2);
        item.SetTableCell(newRow, newColumn, "Notes");
        Require(item.TableRowCount == 4 && item.TableColumnCount == 4, "Table growth failed.");
        Require(item.GetTableCell(2, 2) == "Ready\nfor QA" && item.GetTableCell(3, 3) == "Notes", "Table growth moved or lost cell data.");
        // TSV export keeps the newline as-is. CSV export must wrap the field in double quotes,
        // mirroring the quoted CSV import checked earlier.
        Require(item.ExportTableAsTsv().Contains("Ready\nfor QA", StringComparison.Ordinal), "TSV export lost multiline data.");
        Require(item.ExportTableAsCsv().Contains("\"Ready\nfor QA\"", StringComparison.Ordinal), "CSV export did not quote multiline data.");

        // Item-wide font and colour, which every later round trip compares through
        // RequireTablePresentationEquivalent.
        item.TextFontFamilyName = "Georgia";
        item.TextColorArgb = 0xFFF4F7FB;
        // Applied before the two model-check methods, so the specimen they receive already carries
        // fills and text styles. Those methods do their mutation tests on fresh items and use the
        // specimen only for reconstruction and coverage.
        ApplyRenderedFillSpecimen(item);
        ApplyRenderedTextStyleSpecimen(item);
        RunFillModelChecks(item);
        RunTextStyleModelChecks(item);
        return item;
    }

    /// <summary>
    /// Checks the sparse fill rules on a blank 3×3 table: fills are stored only for non-default
    /// cells, they shift with inserted or removed rows and columns, and clearing a fill removes its
    /// entry. It then rebuilds the specimen from its copied lists to show that SetTableData
    /// restores fills and text styles unchanged.
    /// </summary>
    private static void RunFillModelChecks(ImageItemViewModel specimen)
    {
        // Enum.GetValues returns values sorted by their underlying value. Adding, removing or
        // reordering a fill kind therefore fails the next check, and that check is the signal to
        // extend the renderer and the rendered specimen too.
        var expectedKinds = new[]
        {
            TableCellFillKind.Default,
            TableCellFillKind.Solid,
            TableCellFillKind.LinearGradient,
            TableCellFillKind.DiagonalStripes,
            TableCellFillKind.Dots,
            TableCellFillKind.Crosshatch
        };
        Require(
            Enum.GetValues<TableCellFillKind>().SequenceEqual(expectedKinds),
            "The table fill-kind contract changed or lost a required fill.");
        Require(TableCellFillStyle.Default.IsDefault, "The default table fill style was not recognized as default.");

        var item = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 480, 114, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Table
        };
        item.SetTableData(3, 3, Enumerable.Repeat(string.Empty, 9), hasHeaderRow: false);
        // The sparse contract for an untouched cell: the store holds no entries, the getter
        // returns the default style, and TryGet returns false with a default out value.
        Require(
            item.TableCellFillStyles.Count == 0
            && item.GetTableCellFillStyle(1, 1).IsDefault
            && !item.TryGetTableCellFillStyle(1, 1, out var untouched)
            && untouched.IsDefault,
            "Untouched cells did not use the sparse default fill contract.");

        // Three non-default fills are placed on the diagonal. Setting Default on (0,2) below must
        // not add a fourth entry, so the count stays at 3.
        item.SetTableCellFillStyle(0, 0, TableCellFillKind.Solid, 0xFF315A88, 0xFF315A88);
        item.SetTableCellFillStyle(1, 1, TableCellFillKind.LinearGradient, 0xFF5A3F91, 0xFF1F78A8);
        item.SetTableCellFillStyle(2, 2, new TableCellFillStyle(TableCellFillKind.Crosshatch, 0xFF23384A, 0xFF8CC8FF));
        item.SetTableCellFillStyle(0, 2, TableCellFillStyle.Default);
        Require(item.TableCellFillStyles.Count == 3 && item.GetTableCellFillStyle(0, 2).IsDefault, "Default fills were stored instead of remaining sparse.");

        // Inserting after row 0 and column 0 shifts every cell at index 1 or above by one. Traced:
        // (0,0) stays, (1,1) moves to (2,2), (2,2) moves to (3,3), and the new (1,1) has no fill.
        item.AddTableRow(afterRow: 0);
        item.AddTableColumn(afterColumn: 0);
        Require(
            item.GetTableCellFillStyle(0, 0).FillKind == TableCellFillKind.Solid
            && item.GetTableCellFillStyle(2, 2).FillKind == TableCellFillKind.LinearGradient
            && item.GetTableCellFillStyle(3, 3).FillKind == TableCellFillKind.Crosshatch
            && item.GetTableCellFillStyle(1, 1).IsDefault,
            "Inserting a row/column did not remap sparse cell fills.");
        // Removing index 1 in both directions undoes the shift. Both calls must return true, so a
        // removal that reports failure also stops the smoke.
        Require(item.RemoveTableRow(1) && item.RemoveTableColumn(1), "Could not remove the inserted row/column during fill remapping checks.");
        Require(
            item.GetTableCellFillStyle(0, 0).FillKind == TableCellFillKind.Solid
            && item.GetTableCellFillStyle(1, 1).FillKind == TableCellFillKind.LinearGradient
            && item.GetTableCellFillStyle(2, 2).FillKind == TableCellFillKind.Crosshatch,
            "Removing a row/column did not remap sparse cell fills.");

        // Clearing the gradient at (1,1) removes its entry, so the count drops from 3 to 2 and the
        // cell reads as default again.
        item.ClearTableCellFillStyle(1, 1);
        Require(
            item.TableCellFillStyles.Count == 2 && item.GetTableCellFillStyle(1, 1).IsDefault,
            "Clearing a table cell fill did not restore sparse default behavior.");

        // The six-argument SetTableData takes the specimen's copied fill and text-style lists.
        // Both lists are then compared entry by entry against the specimen.
        var reconstructed = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 600, 152, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Table
        };
        reconstructed.SetTableData(
            specimen.TableRowCount,
            specimen.TableColumnCount,
            specimen.TableCells,
            specimen.TableHasHeaderRow,
            specimen.CopyTableCellFillStyles(),
            specimen.CopyTableCellTextStyles());
        RequireTableFillStylesEquivalent(specimen, reconstructed, nameof(ImageItemViewModel.SetTableData));
        RequireTableTextStylesEquivalent(specimen, reconstructed, nameof(ImageItemViewModel.SetTableData));
    }

    /// <summary>
    /// Places one cell for each non-default fill kind. RenderBoard requires every non-default kind
    /// to appear, so a new kind also needs a cell here. The Solid fill passes the same colour
    /// twice.
    /// </summary>
    private static void ApplyRenderedFillSpecimen(ImageItemViewModel item)
    {
        item.SetTableCellFillStyle(0, 0, TableCellFillKind.Solid, 0xFF315A88, 0xFF315A88);
        item.SetTableCellFillStyle(0, 1, TableCellFillKind.LinearGradient, 0xFF7A3FA0, 0xFF1D7FA8);
        item.SetTableCellFillStyle(1, 0, TableCellFillKind.DiagonalStripes, 0xFF203449, 0xFF5FA7D8);
        item.SetTableCellFillStyle(1, 1, TableCellFillKind.Dots, 0xFF26323F, 0xFFFFC857);
        item.SetTableCellFillStyle(2, 0, TableCellFillKind.Crosshatch, 0xFF253445, 0xFF83D6C5);
    }

    /// <summary>
    /// Mirrors RunFillModelChecks for per-cell text styles: the enum contract, sparse storage,
    /// remapping on insert and remove, and clearing. It ends with a coverage check that the
    /// specimen sets every style field and uses each alignment.
    /// </summary>
    private static void RunTextStyleModelChecks(ImageItemViewModel specimen)
    {
        // Kept as a local because the coverage check at the end of this method requires each of
        // these alignments, Inherit included, to appear in the specimen.
        var expectedAlignments = new[]
        {
            TableCellTextAlignment.Inherit,
            TableCellTextAlignment.Left,
            TableCellTextAlignment.Center,
            TableCellTextAlignment.Right
        };
        Require(
            Enum.GetValues<TableCellTextAlignment>().SequenceEqual(expectedAlignments),
            "The table text-alignment contract changed or lost a required alignment.");
        Require(TableCellTextStyle.Default.IsDefault, "The default table cell text style was not recognized as default.");

        var item = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 480, 114, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Table
        };
        item.SetTableData(3, 3, Enumerable.Repeat(string.Empty, 9), hasHeaderRow: false);
        Require(
            item.TableCellTextStyles.Count == 0
            && item.GetTableCellTextStyle(1, 1).IsDefault
            && !item.TryGetTableCellTextStyle(1, 1, out var untouched)
            && untouched.IsDefault,
            "Untouched cells did not use the sparse default text-style contract.");

        // The three cells use both setter forms: the record overload and the overload that takes
        // each field as a parameter.
        item.SetTableCellTextStyle(0, 0, new TableCellTextStyle(
            "Consolas",
            18,
            Bold: true,
            Italic: false,
            Underline: false,
            TableCellTextAlignment.Left,
            0xFFF8D66D));
        item.SetTableCellTextStyle(1, 1, "Georgia", 17, bold: false, italic: true, underline: false,
            TableCellTextAlignment.Center, 0xFF9FE3C2);
        item.SetTableCellTextStyle(2, 2, new TableCellTextStyle(
            "Segoe UI",
            16,
            Bold: false,
            Italic: false,
            Underline: true,
            TableCellTextAlignment.Right,
            0xFF8CC8FF));
        // Setting the Default style must not store an entry, so the count stays at 3.
        item.SetTableCellTextStyle(0, 2, TableCellTextStyle.Default);
        Require(
            item.TableCellTextStyles.Count == 3 && item.GetTableCellTextStyle(0, 2).IsDefault,
            "Default text styles were stored instead of remaining sparse.");

        // Same shift as the fill check. Alignment identifies each entry here: Left stays at (0,0),
        // Center moves to (2,2) and Right moves to (3,3).
        item.AddTableRow(afterRow: 0);
        item.AddTableColumn(afterColumn: 0);
        Require(
            item.GetTableCellTextStyle(0, 0).Alignment == TableCellTextAlignment.Left
            && item.GetTableCellTextStyle(2, 2).Alignment == TableCellTextAlignment.Center
            && item.GetTableCellTextStyle(3, 3).Alignment == TableCellTextAlignment.Right
            && item.GetTableCellTextStyle(1, 1).IsDefault,
            "Inserting a row/column did not remap sparse cell text styles.");
        Require(item.RemoveTableRow(1) && item.RemoveTableColumn(1), "Could not remove the inserted row/column during text-style remapping checks.");
        Require(
            item.GetTableCellTextStyle(0, 0).Alignment == TableCellTextAlignment.Left
            && item.GetTableCellTextStyle(1, 1).Alignment == TableCellTextAlignment.Center
            && item.GetTableCellTextStyle(2, 2).Alignment == TableCellTextAlignment.Right,
            "Removing a row/column did not remap sparse cell text styles.");

        // Clearing the Center style at (1,1) leaves 2 stored entries.
        item.ClearTableCellTextStyle(1, 1);
        Require(
            item.TableCellTextStyles.Count == 2 && item.GetTableCellTextStyle(1, 1).IsDefault,
            "Clearing a table cell text style did not restore sparse default behavior.");

        // Checked against the specimen, not the local item. At least one entry must be bold, one
        // italic and one underlined. Every entry needs a font family, a positive size and a
        // colour. Every alignment in expectedAlignments must appear, and Inherit comes only from
        // cell (1,1) in ApplyRenderedTextStyleSpecimen.
        Require(
            specimen.TableCellTextStyles.Any(entry => entry.Bold)
            && specimen.TableCellTextStyles.Any(entry => entry.Italic)
            && specimen.TableCellTextStyles.Any(entry => entry.Underline)
            && specimen.TableCellTextStyles.All(entry => !string.IsNullOrWhiteSpace(entry.FontFamilyName))
            && specimen.TableCellTextStyles.All(entry => entry.FontSize > 0)
            && specimen.TableCellTextStyles.All(entry => entry.TextArgb.HasValue)
            && expectedAlignments.All(alignment =>
                specimen.TableCellTextStyles.Any(entry => entry.Alignment == alignment)),
            "The styled table specimen did not exercise every text-style field and alignment.");
    }

    /// <summary>
    /// Four cells with distinct fonts, sizes, colours and alignments. Cell (1,1) combines bold,
    /// italic and underline with Inherit alignment and is the only Inherit entry. Removing it
    /// breaks the coverage checks in RunTextStyleModelChecks and RenderBoard.
    /// </summary>
    private static void ApplyRenderedTextStyleSpecimen(ImageItemViewModel item)
    {
        item.SetTableCellTextStyle(0, 0, new TableCellTextStyle(
            "Consolas",
            19,
            Bold: true,
            Italic: false,
            Underline: false,
            TableCellTextAlignment.Left,
            0xFFFFE082));
        item.SetTableCellTextStyle(0, 1, new TableCellTextStyle(
            "Georgia",
            18,
            Bold: false,
            Italic: true,
            Underline: false,
            TableCellTextAlignment.Center,
            0xFFB9F6CA));
        item.SetTableCellTextStyle(1, 0, new TableCellTextStyle(
            "Segoe UI",
            17,
            Bold: false,
            Italic: false,
            Underline: true,
            TableCellTextAlignment.Right,
            0xFF90CAF9));
        item.SetTableCellTextStyle(1, 1, new TableCellTextStyle(
            "Cambria",
            16,
            Bold: true,
            Italic: true,
            Underline: true,
            TableCellTextAlignment.Inherit,
            0xFFF8BBD0));
    }

    /// <summary>
    /// Checks the ways a user reaches tables: an enabled Table entry in the Add menu, an add-table
    /// action in the empty-canvas context menu, and edit and rasterize actions in the menu for a
    /// selected table.
    /// </summary>
    private static void RunCommandSurfaceChecks()
    {
        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        viewModel.Board.Clear();

        // Single throws when there is no "Add" group or more than one.
        var insertMenu = viewModel.EditorMenuGroups.Single(group => group.Id == "Add");
        Require(
            insertMenu.Items.Any(item => item.Id == "insert.table" && item.Label == "Table" && item.IsEnabled),
            "The Add menu did not expose an enabled Table command.");

        var blankMenu = BoardContextMenuResolver.Resolve(viewModel, BoardContextTargetKind.Canvas);
        Require(
            blankMenu.ActionIds.Contains("board.context.add-table"),
            "The blank-board context menu did not expose Table creation.");

        // AddTableAtWorld is called with only a position. The ReferenceEquals check below requires
        // that the new table becomes the primary selection, which the item context menu then
        // resolves against.
        var table = viewModel.AddTableAtWorld(new Point(240, 180));
        var objectMenu = BoardContextMenuResolver.Resolve(viewModel, BoardContextTargetKind.Item);
        Require(
            objectMenu.ActionIds.Contains("board.context.edit-table")
            && objectMenu.ActionIds.Contains("board.context.rasterize")
            && ReferenceEquals(objectMenu.Selection.PrimaryItem, table),
            "The selected-table context menu did not expose edit and rasterize actions.");
    }

    /// <summary>
    /// Saves a rotated, styled table plus an attached arrow to a second shape, checks the
    /// serialized document, writes the project file and opens it in a new view model. It checks
    /// that a moved table drags the arrow endpoint, then repeats the restore through the in-memory
    /// history document.
    /// </summary>
    private static void RunPersistenceRoundTrip(string outputDirectory, ImageItemViewModel specimen)
    {
        ImageItemViewModel sourceItem;
        BoardLinkViewModel sourceLink;
        using (var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true))
        {
            viewModel.Board.Clear();
            sourceItem = viewModel.AddTableAtWorld(
                new Point(500, 300),
                specimen.TableRowCount,
                specimen.TableColumnCount,
                specimen.TableCells,
                specimen.TableHasHeaderRow);
            sourceItem.Name = specimen.Name;
            // A non-zero rotation is saved with the table; rotation itself is not compared by the
            // checks below.
            sourceItem.Rotation = 7.5;
            CopyTablePresentation(specimen, sourceItem);

            // A plain Shape item serves as the arrow's far end. It is added without marking the
            // board dirty and without an automatic name.
            var targetItem = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 240, 120, false, false, false, null)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Shape,
                Name = "Table link target",
                X = 980,
                Y = 340
            };
            viewModel.Board.Add(targetItem, markDirty: false, autoAssignName: false);

            // Both endpoints are attached by item id and port. The stored world points lie far
            // from both items, so an endpoint resolved from them instead of the ids would not move
            // with the table in the check further down.
            sourceLink = new BoardLinkViewModel
            {
                FromEndpointKind = BoardLinkViewModel.EndpointKind.Attached,
                ToEndpointKind = BoardLinkViewModel.EndpointKind.Attached,
                FromId = sourceItem.Id,
                FromPort = BoardLinkViewModel.Port.Right,
                ToId = targetItem.Id,
                ToPort = BoardLinkViewModel.Port.Left,
                FromWorldPoint = new Point(-9000, -9000),
                ToWorldPoint = new Point(-8000, -8000),
                ColorArgb = 0xFF66C7BE
            };
            viewModel.Board.AddLink(sourceLink, updateSelection: false, markDirty: true);

            var savePath = Path.Combine(outputDirectory, "table-smoke.inref");
            // Builds the document through the private save path builder, writes it as indented
            // JSON, and deserializes that JSON for the field checks. The checks therefore see what
            // the JSON form carries.
            var document = CaptureSavedDocument(viewModel, savePath);
            var documentJson = JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Path.Combine(outputDirectory, "table-document.json"), documentJson);

            var roundTrip = JsonSerializer.Deserialize<BoardDocument>(documentJson)
                ?? throw new InvalidDataException("Table document JSON deserialized to null.");
            Require(roundTrip.Version == BoardDocument.CurrentVersion, $"Table document version was {roundTrip.Version}, expected {BoardDocument.CurrentVersion}.");
            // The specimen was grown to 4×4 in RunModelChecks, so 4 rows, 4 columns and 16 cells
            // are expected. The kind is stored as a byte.
            var savedItem = roundTrip.Items.Single(candidate => candidate.Id == sourceItem.Id);
            Require(
                savedItem.Kind == (byte)ImageItemViewModel.BoardObjectKind.Table
                && savedItem.TableRows is 4
                && savedItem.TableColumns is 4
                && savedItem.TableCells?.Count == 16
                && savedItem.TableHasHeaderRow == true,
                "Save serialization lost table data.");
            Require(
                string.Equals(savedItem.TextFontFamilyName, sourceItem.TextFontFamilyName, StringComparison.Ordinal)
                && savedItem.TextColorArgb == sourceItem.TextColorArgb,
                "Save serialization lost the table font presentation.");
            // Only the counts of sparse entries are compared here. Field-by-field equality is
            // checked after the package is opened.
            Require(
                savedItem.TableCellFillStyles?.Count == sourceItem.TableCellFillStyles.Count,
                "Save serialization lost sparse table cell fills.");
            Require(
                savedItem.TableCellTextStyles?.Count == sourceItem.TableCellTextStyles.Count,
                "Save serialization lost sparse table cell text styles.");
            var savedLink = roundTrip.Links.Single(candidate => candidate.Id == sourceLink.Id);
            Require(
                savedLink.FromId == sourceItem.Id
                && savedLink.ToId == targetItem.Id
                && savedLink.FromEndpointKind == (byte)BoardLinkViewModel.EndpointKind.Attached
                && savedLink.ToEndpointKind == (byte)BoardLinkViewModel.EndpointKind.Attached,
                "Save serialization lost the attached table arrow contract.");

            // Writes the .inref file to the same path the document was built for, reads it back,
            // and applies it to a separate view model. This covers the file format rather than the
            // JSON alone.
            InRefProjectFormat.Save(savePath, document);
            var loaded = InRefProjectFormat.Load(savePath);
            using var openedViewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            openedViewModel.ApplyHistoryDocument(loaded, savePath, savePath, preserveActiveSecurityBoundary: false);
            var opened = ValidateRestoredTableAndLink(
                openedViewModel,
                sourceItem,
                targetItem.Id,
                sourceLink.Id,
                "Package open");
            var openedLink = openedViewModel.Board.Links.Single(candidate => candidate.Id == sourceLink.Id);
            // Resolves the attached endpoint, moves the opened table by (137, -53) and resolves
            // again. The endpoint must move by the same delta within 0.001, which shows it follows
            // the table through its id.
            var openedFromBeforeMove = ResolveAttachedEndpoint(openedViewModel, openedLink, fromEndpoint: true);
            opened.X += 137;
            opened.Y += -53;
            var openedFromAfterMove = ResolveAttachedEndpoint(openedViewModel, openedLink, fromEndpoint: true);
            Require(
                Math.Abs(openedFromAfterMove.X - openedFromBeforeMove.X - 137) <= 0.001
                && Math.Abs(openedFromAfterMove.Y - openedFromBeforeMove.Y - -53) <= 0.001
                && openedLink.FromId == opened.Id,
                "The attached arrow endpoint did not follow the moved table object by id.");

            // The history document is built from the original view model, which is still alive
            // inside the using block. It is applied with an empty path and a null second path.
            var memoryDocument = CaptureHistoryDocument(viewModel);
            using var restoredViewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            restoredViewModel.ApplyHistoryDocument(memoryDocument, string.Empty, null, preserveActiveSecurityBoundary: false);
            ValidateRestoredTableAndLink(
                restoredViewModel,
                sourceItem,
                targetItem.Id,
                sourceLink.Id,
                "History restore");
        }
    }

    /// <summary>
    /// Finds the restored table by its id and requires the same kind, cells, shape, header flag and
    /// full presentation. It then requires that the arrow target still exists and that the link
    /// keeps both attached ids. It returns the restored table so the caller can move it.
    /// </summary>
    private static ImageItemViewModel ValidateRestoredTableAndLink(
        MainViewModel restored,
        ImageItemViewModel expectedTable,
        Guid expectedTargetId,
        Guid expectedLinkId,
        string operation)
    {
        var restoredItem = restored.Board.Items.Single(candidate => candidate.Id == expectedTable.Id);
        Require(restoredItem.Kind == ImageItemViewModel.BoardObjectKind.Table, operation + " changed the table kind.");
        Require(
            restoredItem.TableCells.SequenceEqual(expectedTable.TableCells)
            && restoredItem.TableRowCount == expectedTable.TableRowCount
            && restoredItem.TableColumnCount == expectedTable.TableColumnCount
            && restoredItem.TableHasHeaderRow == expectedTable.TableHasHeaderRow,
            operation + " lost table cells or structure.");
        RequireTablePresentationEquivalent(expectedTable, restoredItem, operation);

        Require(restored.Board.FindItem(expectedTargetId) is not null, operation + " lost the table arrow target item.");
        var restoredLink = restored.Board.Links.Single(candidate => candidate.Id == expectedLinkId);
        Require(
            restoredLink.FromEndpointKind == BoardLinkViewModel.EndpointKind.Attached
            && restoredLink.ToEndpointKind == BoardLinkViewModel.EndpointKind.Attached
            && restoredLink.FromId == restoredItem.Id
            && restoredLink.ToId == expectedTargetId,
            operation + " lost the attached table arrow ids.");
        return restoredItem;
    }

    /// <summary>
    /// Calls the canvas's private TryResolveLinkEndpoint through reflection and returns the world
    /// point it resolves for one end of the link. It requires a true result and an attached flag.
    /// </summary>
    private static Point ResolveAttachedEndpoint(
        MainViewModel viewModel,
        BoardLinkViewModel link,
        bool fromEndpoint)
    {
        // The canvas is bound only for this call, and the finally block unbinds it even when the
        // resolver throws.
        var canvas = new BoardCanvas { ViewModel = viewModel };
        try
        {
            // Only items that take part in the canvas are indexed. ToDictionary throws if two such
            // items share an id.
            var itemsById = viewModel.Board.Items
                .Where(item => item.ParticipatesInCanvas)
                .ToDictionary(item => item.Id);
            // Groups canvas children by parent id, building each parent's list the first time a
            // child names it.
            var childrenByParentId = new Dictionary<Guid, List<ImageItemViewModel>>();
            foreach (var child in viewModel.Board.Items.Where(item => item.ParticipatesInCanvas && item.ParentId.HasValue))
            {
                var parentId = child.ParentId!.Value;
                if (!childrenByParentId.TryGetValue(parentId, out var children))
                {
                    children = [];
                    childrenByParentId.Add(parentId, children);
                }

                children.Add(child);
            }

#pragma warning disable CS8619
            // Renaming the private method, or changing its parameter order, breaks this at run
            // time with MissingMethodException or an argument mismatch. The array below must
            // follow that signature slot for slot.
            var method = typeof(BoardCanvas).GetMethod("TryResolveLinkEndpoint", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(typeof(BoardCanvas).FullName, "TryResolveLinkEndpoint");
            // Reflection copies ref and out results back into the arguments array. After the call,
            // slot 5 holds the resolved point and slot 7 the attached flag; the defaults here are
            // only the values passed in.
            object?[] arguments =
                [
                    link,
                    fromEndpoint,
                    itemsById,
                    childrenByParentId,
                    new Dictionary<Guid, Rect>(),
                    default(Point),
                    default(Vector),
                    false
                ];
            // The as cast yields null if the method does not return a bool, and null also fails
            // the check below.
            var resolved = method.Invoke(canvas, arguments) as bool?;
            Require(resolved == true && arguments[7] is true, "The production arrow resolver did not recognize the table endpoint as attached.");
#pragma warning restore CS8619
            // Throws rather than returning default(Point) if slot 5 does not hold a Point after
            // the call.
            return arguments[5] as Point? ?? throw new InvalidDataException("The production arrow resolver returned no endpoint point.");
        }
        finally
        {
            canvas.ViewModel = null;
        }
    }

    /// <summary>
    /// Copies the item-wide font and colour fields, then replays every sparse fill and text style
    /// through the public setters. It adds entries without clearing existing ones, so the target
    /// should start with no sparse styles.
    /// </summary>
    private static void CopyTablePresentation(ImageItemViewModel source, ImageItemViewModel target)
    {
        target.TextFontFamilyName = source.TextFontFamilyName;
        target.TextFontSourcePath = source.TextFontSourcePath;
        target.TextFontAssetId = source.TextFontAssetId;
        target.TextColorArgb = source.TextColorArgb;
        foreach (var fill in source.CopyTableCellFillStyles())
        {
            target.SetTableCellFillStyle(fill.Row, fill.Column, fill.FillKind, fill.PrimaryArgb, fill.SecondaryArgb);
        }

        foreach (var textStyle in source.CopyTableCellTextStyles())
        {
            target.SetTableCellTextStyle(
                textStyle.Row,
                textStyle.Column,
                textStyle.FontFamilyName,
                textStyle.FontSize,
                textStyle.Bold,
                textStyle.Italic,
                textStyle.Underline,
                textStyle.Alignment,
                textStyle.TextArgb);
        }
    }

    /// <summary>
    /// Presentation equality used by every round trip: the four item-wide font fields must match
    /// exactly, and then the fill and text-style lists must match entry by entry.
    /// </summary>
    private static void RequireTablePresentationEquivalent(
        ImageItemViewModel expected,
        ImageItemViewModel actual,
        string operation)
    {
        Require(
            string.Equals(actual.TextFontFamilyName, expected.TextFontFamilyName, StringComparison.Ordinal)
            && string.Equals(actual.TextFontSourcePath, expected.TextFontSourcePath, StringComparison.Ordinal)
            && string.Equals(actual.TextFontAssetId, expected.TextFontAssetId, StringComparison.Ordinal)
            && actual.TextColorArgb == expected.TextColorArgb,
            operation + " lost the table font presentation.");
        RequireTableFillStylesEquivalent(expected, actual, operation);
        RequireTableTextStylesEquivalent(expected, actual, operation);
    }

    /// <summary>
    /// Both lists are sorted by row and then column, so the order in which entries are stored does
    /// not matter. Counts are compared first, then each pair field by field.
    /// </summary>
    private static void RequireTableFillStylesEquivalent(
        ImageItemViewModel expected,
        ImageItemViewModel actual,
        string operation)
    {
        var expectedFills = expected.CopyTableCellFillStyles()
            .OrderBy(entry => entry.Row)
            .ThenBy(entry => entry.Column)
            .ToList();
        var actualFills = actual.CopyTableCellFillStyles()
            .OrderBy(entry => entry.Row)
            .ThenBy(entry => entry.Column)
            .ToList();
        Require(
            actualFills.Count == expectedFills.Count,
            $"{operation} restored {actualFills.Count} sparse table fills instead of {expectedFills.Count}.");
        for (var index = 0; index < expectedFills.Count; index++)
        {
            var retained = expectedFills[index];
            var restored = actualFills[index];
            Require(
                restored.Row == retained.Row
                && restored.Column == retained.Column
                && restored.FillKind == retained.FillKind
                && restored.PrimaryArgb == retained.PrimaryArgb
                && restored.SecondaryArgb == retained.SecondaryArgb,
                $"{operation} changed sparse table fill {index}.");
        }
    }

    /// <summary>
    /// Same approach as the fill comparison. Font size allows a 0.001 difference, and every other
    /// field must match exactly.
    /// </summary>
    private static void RequireTableTextStylesEquivalent(
        ImageItemViewModel expected,
        ImageItemViewModel actual,
        string operation)
    {
        var expectedStyles = expected.CopyTableCellTextStyles()
            .OrderBy(entry => entry.Row)
            .ThenBy(entry => entry.Column)
            .ToList();
        var actualStyles = actual.CopyTableCellTextStyles()
            .OrderBy(entry => entry.Row)
            .ThenBy(entry => entry.Column)
            .ToList();
        Require(
            actualStyles.Count == expectedStyles.Count,
            $"{operation} restored {actualStyles.Count} sparse table text styles instead of {expectedStyles.Count}.");
        for (var index = 0; index < expectedStyles.Count; index++)
        {
            var retained = expectedStyles[index];
            var restored = actualStyles[index];
            Require(
                restored.Row == retained.Row
                && restored.Column == retained.Column
                && string.Equals(restored.FontFamilyName, retained.FontFamilyName, StringComparison.Ordinal)
                && Math.Abs(restored.FontSize - retained.FontSize) <= 0.001
                && restored.Bold == retained.Bold
                && restored.Italic == retained.Italic
                && restored.Underline == retained.Underline
                && restored.Alignment == retained.Alignment
                && restored.TextArgb == retained.TextArgb,
                $"{operation} changed sparse table text style {index}.");
        }
    }

    /// <summary>
    /// Builds the document the app would write for the given path, through the private
    /// BuildDocumentForPath(string).
    /// </summary>
    private static BoardDocument CaptureSavedDocument(MainViewModel viewModel, string path)
    {
        return InvokeDocumentBuilder(viewModel, "BuildDocumentForPath", [typeof(string)], [path]);
    }

    /// <summary>
    /// Builds the in-memory history snapshot of the current board through the private
    /// BuildHistoryDocument(BoardViewModel).
    /// </summary>
    private static BoardDocument CaptureHistoryDocument(MainViewModel viewModel)
    {
        return InvokeDocumentBuilder(viewModel, "BuildHistoryDocument", [typeof(BoardViewModel)], [viewModel.Board]);
    }

    /// <summary>
    /// Looks up the exact private overload by its parameter types and invokes it. A null result
    /// becomes InvalidDataException, and the real exception inside a TargetInvocationException is
    /// rethrown as the inner exception, so the report names the actual cause.
    /// </summary>
    private static BoardDocument InvokeDocumentBuilder(
        MainViewModel viewModel,
        string methodName,
        Type[] parameterTypes,
        object?[] arguments)
    {
        var method = typeof(MainViewModel).GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic, null, parameterTypes, null)
            ?? throw new MissingMethodException(typeof(MainViewModel).FullName, methodName);
        try
        {
            return method.Invoke(viewModel, arguments) as BoardDocument
                ?? throw new InvalidDataException(methodName + " returned null.");
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            throw new InvalidOperationException(methodName + " failed.", exception.InnerException);
        }
    }

    /// <summary>
    /// Renders a 4×4 table with a header, placed at (80,110) with a virtual size of 600×180 and
    /// scale 1, carrying the specimen fills and styles. Coverage checks run first, so the image
    /// cannot silently miss a fill kind or style.
    /// </summary>
    private static void RenderBoard(string outputDirectory)
    {
        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        viewModel.Board.Clear();
        var item = viewModel.AddTableAtWorld(
            new Point(380, 220),
            4,
            4,
            new[]
            {
                "Task", "Owner", "Status", "Due",
                "Table object", "Ash", "Done", "Today",
                "Excel paste", "Jo", "Ready", "Tomorrow",
                "Board export", "Sam", "In review", "Friday"
            },
            hasHeaderRow: true);
        item.SetVirtualPixelSize(600, 180);
        item.Scale = 1;
        item.X = 80;
        item.Y = 110;
        item.TextFontFamilyName = "Georgia";
        item.TextColorArgb = 0xFFF4F7FB;
        ApplyRenderedFillSpecimen(item);
        ApplyRenderedTextStyleSpecimen(item);
        // Every fill kind except Default must be used by at least one stored fill. A new kind
        // therefore needs a cell in ApplyRenderedFillSpecimen.
        Require(
            Enum.GetValues<TableCellFillKind>()
                .Where(kind => kind != TableCellFillKind.Default)
                .All(kind => item.TableCellFillStyles.Any(entry => entry.FillKind == kind)),
            "The rendered table specimen did not contain every non-default fill kind.");
        Require(
            item.TableCellTextStyles.Any(entry => entry.Bold)
            && item.TableCellTextStyles.Any(entry => entry.Italic)
            && item.TableCellTextStyles.Any(entry => entry.Underline)
            && Enum.GetValues<TableCellTextAlignment>().All(alignment =>
                item.TableCellTextStyles.Any(entry => entry.Alignment == alignment)),
            "The rendered table specimen did not contain representative per-cell text styling.");
        // Clearing the selection renders the table unselected.
        viewModel.Board.ClearSelection();

        // The canvas is laid out at 780×430. A PNG under 5000 bytes counts as a failed render, and
        // the view model is detached afterwards.
        var canvas = new BoardCanvas { Width = 780, Height = 430, ViewModel = viewModel };
        RenderElement(canvas, 780, 430, Path.Combine(outputDirectory, "table-board.png"), minimumBytes: 5000);
        canvas.ViewModel = null;
    }

    /// <summary>
    /// Renders the table and its editor under the light and dark themes and requires the two
    /// default palettes to differ. The finally block restores the starting theme, or "charcoal-arc"
    /// when none was recorded, even if a check fails.
    /// </summary>
    private static void RenderThemeVariants(string outputDirectory)
    {
        ThemeManager.EnsureBuiltInThemes();
        var originalTheme = ThemeManager.CurrentThemeId;
        try
        {
            var light = RenderThemeVariant(outputDirectory, "light-arc", "light");
            var dark = RenderThemeVariant(outputDirectory, "dark-arc", "dark");
            Require(
                light.SurfaceArgb != dark.SurfaceArgb
                && light.HeaderSurfaceArgb != dark.HeaderSurfaceArgb
                && light.TextArgb != dark.TextArgb
                && light.BorderArgb != dark.BorderArgb,
                "Light and Dark produced the same default Table palette.");
        }
        finally
        {
            ThemeManager.ApplyThemeById(string.IsNullOrWhiteSpace(originalTheme) ? "charcoal-arc" : originalTheme);
        }
    }

    /// <summary>
    /// Applies one theme, resolves the table palette from a canvas and requires each palette colour
    /// to equal the matching theme brush. It then draws a blank 3×2 table with a header, samples
    /// its row surfaces, renders the editor chrome under the same theme, and returns the palette
    /// for the light/dark comparison.
    /// </summary>
    private static BoardTableThemePalette RenderThemeVariant(
        string outputDirectory,
        string themeId,
        string suffix)
    {
        ThemeManager.ApplyThemeById(themeId);
        var owner = new BoardCanvas { Width = 400, Height = 160 };
        var palette = BoardTableThemePalette.Resolve(owner);
        RequireThemeResource(owner, "Brush.PanelBg", palette.SurfaceArgb, suffix);
        RequireThemeResource(owner, "Brush.PanelBg2", palette.AlternateSurfaceArgb, suffix);
        RequireThemeResource(owner, "Brush.PanelBg3", palette.HeaderSurfaceArgb, suffix);
        RequireThemeResource(owner, "Brush.BorderSoft", palette.GridArgb, suffix);
        RequireThemeResource(owner, "Brush.Border", palette.BorderArgb, suffix);
        RequireThemeResource(owner, "Brush.Text", palette.TextArgb, suffix);
        RequireThemeResource(owner, "Brush.SelectionBg", palette.SelectionArgb, suffix);
        RequireThemeResource(owner, "Brush.SelectionBorder", palette.SelectionBorderArgb, suffix);

        var item = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 360, 120, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Table,
            Scale = 1
        };
        // Three rows and two columns with six empty cells, so only the surface colours show at the
        // sampled points.
        item.SetTableData(3, 2,
            new[] { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty },
            hasHeaderRow: true);
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            // The table occupies y = 20 to 140. With three equal rows of 40 pixels, the samples
            // below at y = 40, 80 and 120 land in the header row, the second row and the third
            // row, and x = 80 lies inside the first column.
            BoardTableRenderer.Draw(
                context,
                item,
                new Rect(20, 20, 360, 120),
                new ViewportState(new Rect(0, 0, 400, 160), 1),
                new CornerRadius(8),
                palette,
                false,
                -1,
                -1,
                1,
                CreateBrush);
        }
        var bitmap = new RenderTargetBitmap(400, 160, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        // Pbgra32 stores premultiplied colour, so an exact match with the palette value holds when
        // the surface colours are opaque.
        Require(
            ReadPixelArgb(bitmap, 80, 40) == palette.HeaderSurfaceArgb
            && ReadPixelArgb(bitmap, 80, 80) == palette.AlternateSurfaceArgb
            && ReadPixelArgb(bitmap, 80, 120) == palette.SurfaceArgb,
            "The " + suffix + " Table renderer did not use its Header, alternate-row, and default theme surfaces.");
        SaveBitmap(bitmap, Path.Combine(outputDirectory, "table-theme-" + suffix + ".png"));

        var canvas = new BoardCanvas { Width = 900, Height = 260 };
        // Builds the editor visual for the blank table, lays it out at 820×188, and finds its
        // parts by automation id in the visual tree.
        var editor = canvas.PrepareTableEditorVisualSmoke(item);
        editor.Measure(new Size(820, 188));
        editor.Arrange(new Rect(0, 0, 820, 188));
        editor.UpdateLayout();
        var actionBar = FindByAutomationId(editor, "Board.TableEditor.Toolbar") as Border
            ?? throw new InvalidOperationException("The themed Table action-bar editor is missing.");
        var actionBarHost = FindByAutomationId(editor, "TableEditorSmoke.ActionBarChrome") as Border
            ?? throw new InvalidOperationException("The Table editor is missing its bottom action-bar host chrome.");
        var activeCell = FindByAutomationId(editor, "Board.TableEditor.Cell") as TextBox
            ?? throw new InvalidOperationException("The themed Table cell editor is missing.");
        // Structure: the host border must contain the toolbar, and the toolbar must not contain
        // the cell text box. Colours: the host and toolbar use the surface and border palette
        // colours, and the cell uses the alternate surface and text colours.
        Require(
            actionBarHost.IsAncestorOf(actionBar)
            && !actionBar.IsAncestorOf(activeCell)
            && BrushArgb(actionBarHost.Background) == palette.SurfaceArgb
            && BrushArgb(actionBarHost.BorderBrush) == palette.BorderArgb
            && BrushArgb(actionBar.Background) == palette.SurfaceArgb
            && BrushArgb(activeCell.Background) == palette.AlternateSurfaceArgb
            && BrushArgb(activeCell.Foreground) == palette.TextArgb,
            "The " + suffix + " Table editor was not split between action-bar chrome and the inline cell overlay, or retained hard-coded colours.");
        RenderElement(editor, 820, 188,
            Path.Combine(outputDirectory, "table-editor-theme-" + suffix + ".png"), 2500);
        return palette;
    }

    /// <summary>
    /// Throws a "missing" error when the key does not resolve to a SolidColorBrush, and fails when
    /// the brush colour differs from the given palette value.
    /// </summary>
    private static void RequireThemeResource(
        FrameworkElement owner,
        string resourceKey,
        uint actualArgb,
        string suffix)
    {
        Require(
            BrushArgb(owner.TryFindResource(resourceKey) as SolidColorBrush
                ?? throw new InvalidOperationException($"The {suffix} theme is missing '{resourceKey}'.")) == actualArgb,
            $"The {suffix} Table palette did not resolve '{resourceKey}'.");
    }

    /// <summary>
    /// Unpacks a packed ARGB value byte by byte; for example, 0xFF315A88 gives A 255, R 0x31, G
    /// 0x5A and B 0x88. The brush is frozen before the renderer receives it.
    /// </summary>
    private static Brush CreateBrush(uint argb)
    {
        var brush = new SolidColorBrush(Color.FromArgb(
            (byte)(argb >> 24),
            (byte)(argb >> 16),
            (byte)(argb >> 8),
            (byte)argb));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Packs a solid brush colour back into ARGB, the inverse of CreateBrush. Null or non-solid
    /// brushes return 0.
    /// </summary>
    private static uint BrushArgb(Brush? brush) =>
        brush is not SolidColorBrush solid
            ? 0
            : (uint)solid.Color.A << 24
              | (uint)solid.Color.R << 16
              | (uint)solid.Color.G << 8
              | solid.Color.B;

    /// <summary>
    /// Copies one pixel with a 4-byte stride. Pbgra32 stores bytes as B, G, R, A, so they are
    /// reassembled with pixel[3] as alpha down to pixel[0] as blue.
    /// </summary>
    private static uint ReadPixelArgb(BitmapSource bitmap, int x, int y)
    {
        var pixel = new byte[4];
        bitmap.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
        return (uint)pixel[3] << 24
               | (uint)pixel[2] << 16
               | (uint)pixel[1] << 8
               | pixel[0];
    }

    /// <summary>
    /// Encodes the bitmap as PNG and fails if the file is under 1500 bytes. The length is read
    /// while the stream is still open.
    /// </summary>
    private static void SaveBitmap(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
        Require(stream.Length >= 1500, $"Rendered artifact {Path.GetFileName(path)} was unexpectedly small ({stream.Length} bytes).");
    }

    /// <summary>
    /// Depth-first pre-order search of the visual tree that returns the first element whose
    /// automation id matches exactly, or null. Elements only appear once they have been templated
    /// and laid out.
    /// </summary>
    private static DependencyObject? FindByAutomationId(DependencyObject node, string automationId)
    {
        if (string.Equals(AutomationProperties.GetAutomationId(node), automationId, StringComparison.Ordinal))
        {
            return node;
        }

        var children = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < children; index++)
        {
            if (FindByAutomationId(VisualTreeHelper.GetChild(node, index), automationId) is { } match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the editor for the full specimen and requires every action-bar control, from fill
    /// kind and colours to text font, style, colour, alignment and clear, to be present before it
    /// writes the image.
    /// </summary>
    private static void RenderCellEditor(string outputDirectory, ImageItemViewModel specimen)
    {
        var canvas = new BoardCanvas { Width = 900, Height = 260 };
        var editor = canvas.PrepareTableEditorVisualSmoke(specimen);
        RequireAutomationIds(
            editor,
            "TableEditorSmoke.ActionBarChrome",
            "Board.TableEditor.ActiveCell",
            "Board.TableEditor.FillKind",
            "Board.TableEditor.FillPrimary",
            "Board.TableEditor.FillSecondary",
            "Board.TableEditor.FillClear",
            "Board.TableEditor.TextFont",
            "Board.TableEditor.TextSize",
            "Board.TableEditor.TextBold",
            "Board.TableEditor.TextItalic",
            "Board.TableEditor.TextUnderline",
            "Board.TableEditor.TextColor",
            "Board.TableEditor.TextColorAuto",
            "Board.TableEditor.TextAlignment",
            "Board.TableEditor.TextClear");
        RenderElement(editor, 820, 188,
            Path.Combine(outputDirectory, "table-cell-editor.png"), minimumBytes: 4000);
    }

    /// <summary>
    /// Binds the table details view to the specimen and requires the font-family and connect-arrow
    /// controls before rendering it at 280×320.
    /// </summary>
    private static void RenderInspector(string outputDirectory, ImageItemViewModel specimen)
    {
        var inspector = new TableDetailsView
        {
            DataContext = specimen,
            Width = 280,
            Height = 320
        };
        RequireAutomationIds(inspector, "Table.FontFamily", "Table.ConnectArrow");
        RenderElement(inspector, 280, 320, Path.Combine(outputDirectory, "table-inspector.png"), minimumBytes: 3500);
    }

    /// <summary>
    /// Applies the template and runs layout before the walk, because template parts only appear in
    /// the visual tree afterwards. Sizes below 1 are raised to 1.
    /// </summary>
    private static void RequireAutomationIds(FrameworkElement root, params string[] expectedIds)
    {
        root.ApplyTemplate();
        root.Measure(new Size(Math.Max(1, root.Width), Math.Max(1, root.Height)));
        root.Arrange(new Rect(0, 0, Math.Max(1, root.Width), Math.Max(1, root.Height)));
        root.UpdateLayout();
        var found = new HashSet<string>(StringComparer.Ordinal);
        CollectAutomationIds(root, found);
        foreach (var expectedId in expectedIds)
        {
            Require(found.Contains(expectedId), $"The table UI did not expose automation control '{expectedId}'.");
        }
    }

    /// <summary>
    /// Gathers every non-blank automation id in the subtree into the set. Duplicate ids are stored
    /// once.
    /// </summary>
    private static void CollectAutomationIds(DependencyObject node, ISet<string> found)
    {
        var value = AutomationProperties.GetAutomationId(node);
        if (!string.IsNullOrWhiteSpace(value))
        {
            found.Add(value);
        }

        var children = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < children; index++)
        {
            CollectAutomationIds(VisualTreeHelper.GetChild(node, index), found);
        }
    }

    /// <summary>
    /// Lays the element out at exactly the bitmap size, renders it at 96 dpi and saves it as PNG.
    /// The byte floor treats a very small file, such as a nearly uniform image compresses to, as a
    /// failed render.
    /// </summary>
    private static void RenderElement(FrameworkElement element, int width, int height, string path, long minimumBytes)
    {
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
        Require(stream.Length >= minimumBytes, $"Rendered artifact {Path.GetFileName(path)} was unexpectedly small ({stream.Length} bytes).");
    }

    /// <summary>
    /// The single failure path for every check. The InvalidOperationException message reaches the
    /// report through TryRunFromArgs.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
