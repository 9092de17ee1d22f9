/*
 * Helpers for a WPF smoke harness that checks the context bar. They build board items, select
 * them, pump the dispatcher until layout settles, save cropped PNG frames and check geometry rules
 * on checkboxes, dropdowns, popups and deferred sections. RunTableCellActionBarOnly shows the
 * usual order: add and select an item, wait for idle, lay out, check the bar state, validate,
 * render frames, build a matrix image and write a JSON report. Every failed check goes through
 * Require or a direct throw of InvalidOperationException, which ends the run. Visual lookups walk
 * the visual tree depth-first and match automation IDs ordinally, so the first match wins.
 */
using System.Collections;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class ContextBarVisualSmokeHarness
{
    /// <summary>
    /// Runs the table scenario and appends each rendered frame to the caller's frames collection.
    /// The final matrix and report cover everything in that collection, including frames added
    /// before this call.
    /// </summary>
    private static void RunTableCellActionBarOnly(
        MainWindow window,
        FrameworkElement root,
        MainViewModel vm,
        string outputDirectory,
        ICollection<RenderedFrame> frames)
    {
        var table = Item(
            ImageItemViewModel.BoardObjectKind.Table,
            "Schedule");
        vm.Board.Add(table, markDirty: false, autoAssignName: true);
        SelectItem(vm, table);
        // The dispatcher is drained before Layout so the selection and bar refresh queued by
        // SelectItem have run before the bar state is checked.
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        // Passes only when the bar is visible, is on the Selection tool, and has a
        // SelectionOptionsBarContext for a table that is not being edited; any other shape throws
        // with this message.
        Require(vm.ToolOptionsBar is
            {
                IsVisible: true,
                ToolId: ToolDetailsId.Selection,
                Content: SelectionOptionsBarContext
                {
                    IsTable: true,
                    IsTableEditing: false
                }
            },
            "The focused Table smoke did not start from the normal selection action bar.");

        ValidateCompactTable(window, root, table, outputDirectory, frames);

        // Captured after ValidateCompactTable returns, so this frame shows whatever bar state that
        // validation leaves behind.
        frames.Add(RenderFrame(
            root,
            GetContextChrome(window),
            outputDirectory,
            "table-restored"));
        var matrixPath = Path.Combine(outputDirectory, "table-cell-action-bar-matrix.png");
        // ToArray snapshots every accumulated frame, including "table-restored", and lays them out
        // in a two-column grid.
        RenderMatrix(frames.ToArray(), matrixPath);
        // Most report fields are literal constants; only frameCount and matrixPng come from this
        // run.
        File.WriteAllText(
            Path.Combine(outputDirectory, "table-cell-action-bar-smoke-report.json"),
            JsonSerializer.Serialize(
                new
                {
                    uniqueImplementation = true,
                    normalSelectionSurface = true,
                    nonEditingTableRestored = true,
                    anchor = "R1 C1 to R2 C2",
                    deferredSectionsMeasuredBeforeCompactUi = true,
                    popupUsesActionBarChrome = true,
                    sapienAlignedSplitButtons = true,
                    noDuplicateUndoControl = true,
                    layoutChanged = true,
                    frameCount = frames.Count,
                    matrixPng = Path.GetFileName(matrixPath)
                },
                new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Builds a 420 by 240 item at (100, 100) with an empty path and a zeroed FileStamp. configure
    /// runs after the object initializer, so it can override Kind, Name, X or Y.
    /// </summary>
    private static ImageItemViewModel Item(
        ImageItemViewModel.BoardObjectKind kind,
        string name,
        Action<ImageItemViewModel>? configure = null)
    {
        var item = new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, 0),
            420,
            240,
            useTiles: false,
            isMissing: false,
            isUnsupported: false,
            unsupportedReason: null)
        {
            Kind = kind,
            Name = name,
            X = 100,
            Y = 100
        };
        configure?.Invoke(item);
        return item;
    }

    private static ImageItemViewModel CreateStroke()
    {
        // A stroke 8 px wide through three local points, spanning 160 by 30 units from its origin.
        return Item(
            ImageItemViewModel.BoardObjectKind.Stroke,
            "Pen mark",
            item =>
            {
                item.StrokeWidthPx = 8;
                item.SetStrokeLocalPoints(
                [
                    new Point(0, 0),
                    new Point(80, 30),
                    new Point(160, 10)
                ]);
            });
    }

    /// <summary>
    /// The selection tool is activated first, then the selection is replaced, details are
    /// preferred, and the bar is refreshed last so it reads the new selection.
    /// </summary>
    private static void SelectItem(MainViewModel vm, ImageItemViewModel item)
    {
        vm.ActivateSelectionTool();
        vm.Board.ReplaceSelectionWithSingleItem(item);
        vm.PreferSelectionDetails();
        vm.ToolOptionsBar.Refresh();
    }

    /// <summary>
    /// Same order as SelectItem, but it makes a link the primary selection instead of replacing the
    /// item selection.
    /// </summary>
    private static void SelectLink(MainViewModel vm, BoardLinkViewModel link)
    {
        vm.ActivateSelectionTool();
        vm.Board.SetPrimaryLinkSelection(link);
        vm.PreferSelectionDetails();
        vm.ToolOptionsBar.Refresh();
    }

    /// <summary>
    /// Searches only under ToolOptionsBarHost and throws when no element has the chrome automation
    /// ID.
    /// </summary>
    private static FrameworkElement GetContextChrome(MainWindow window)
        => FindByAutomationId(window.ToolOptionsBarHost, "ToolOptions.Chrome") as FrameworkElement
            ?? throw new InvalidOperationException("The context bar chrome is missing.");

    /// <summary>
    /// Renders the whole root at 96 DPI, then crops to the element's bounds plus an 18 DIP margin,
    /// clamped to the bitmap. For example, bounds X = 10.4 and width 200.2 give left = max(0, 10 -
    /// 18) = 0 and width = 201 + 36 = 237, limited to fullWidth - 0.
    /// </summary>
    private static RenderedFrame RenderFrame(
        FrameworkElement root,
        FrameworkElement element,
        string outputDirectory,
        string id)
    {
        // RenderTargetBitmap rejects zero sizes, so an unarranged root (ActualWidth 0) still
        // yields a 1 by 1 bitmap.
        var fullWidth = Math.Max(1, (int)Math.Ceiling(root.ActualWidth));
        var fullHeight = Math.Max(1, (int)Math.Ceiling(root.ActualHeight));
        var bitmap = new RenderTargetBitmap(
            fullWidth,
            fullHeight,
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(root);
        // The element must be a visual descendant of root; otherwise TransformToAncestor throws.
        var bounds = element.TransformToAncestor(root).TransformBounds(
            new Rect(element.RenderSize));
        const double Margin = 18;
        var left = Math.Max(0, (int)Math.Floor(bounds.X) - (int)Margin);
        var top = Math.Max(0, (int)Math.Floor(bounds.Y) - (int)Margin);
        var width = Math.Min(
            fullWidth - left,
            Math.Max(1, (int)Math.Ceiling(bounds.Width) + (int)(Margin * 2)));
        var height = Math.Min(
            fullHeight - top,
            Math.Max(1, (int)Math.Ceiling(bounds.Height) + (int)(Margin * 2)));
        var cropped = new CroppedBitmap(bitmap, new Int32Rect(left, top, width, height));
        // Frozen so the cropped image is immutable when it is later drawn into the matrix.
        cropped.Freeze();
        var path = Path.Combine(
            outputDirectory,
            $"context-bar-{id}.png");
        SavePng(cropped, path);
        return new RenderedFrame(id, cropped, width, height, Path.GetFileName(path));
    }

    /// <summary>
    /// Renders the element at its own actual size rather than cropping a region of a larger root.
    /// UpdateLayout runs first so ActualWidth and ActualHeight are current.
    /// </summary>
    private static RenderedFrame RenderDetachedFrame(
        FrameworkElement element,
        string outputDirectory,
        string id)
    {
        element.UpdateLayout();
        var width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth));
        var height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight));
        var bitmap = new RenderTargetBitmap(
            width,
            height,
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(element);
        bitmap.Freeze();
        var path = Path.Combine(
            outputDirectory,
            $"context-bar-{id}.png");
        SavePng(bitmap, path);
        return new RenderedFrame(id, bitmap, width, height, Path.GetFileName(path));
    }

    /// <summary>
    /// Only visible checkboxes whose automation ID starts with "ContextBar." are checked; every
    /// other checkbox is skipped.
    /// </summary>
    private static void ValidateVisibleBooleanFields(FrameworkElement root)
    {
        foreach (var checkbox in FindVisualDescendants<CheckBox>(root)
            .Where(control => control.IsVisible))
        {
            var automationId = AutomationProperties.GetAutomationId(checkbox);
            if (!automationId.StartsWith("ContextBar.", StringComparison.Ordinal))
                continue;
            ValidateLabeledCheckbox(root, automationId);
        }
    }

    /// <summary>
    /// The label is looked up as the checkbox ID plus ".Label". It must end left of the checkbox,
    /// and the vertical centres must differ by at most 1 DIP; for example, label top 10 and height
    /// 16 (centre 18) against checkbox top 9 and height 18 (centre 18) passes.
    /// </summary>
    private static void ValidateLabeledCheckbox(
        FrameworkElement root,
        string checkboxAutomationId)
    {
        var checkbox = FindByAutomationId(root, checkboxAutomationId) as CheckBox;
        var label = FindByAutomationId(root, checkboxAutomationId + ".Label")
            as TextBlock;
        // The pattern checks come first, so a missing control fails here before BoundsIn is
        // reached.
        Require(
            checkbox is { IsVisible: true }
                && label is { IsVisible: true }
                && BoundsIn(label, root).Right < BoundsIn(checkbox, root).Left
                && Math.Abs(
                    (BoundsIn(label, root).Top + (label.ActualHeight * 0.5))
                    - (BoundsIn(checkbox, root).Top + (checkbox.ActualHeight * 0.5))) <= 1,
            $"Boolean option '{checkboxAutomationId}' is not rendered as a title followed by an aligned checkbox.");
    }

    /// <summary>
    /// Both the field and its dropdown must exist and be visible. The dropdown's bounds, taken in
    /// the field's coordinates, must lie within the field with 0.5 DIP tolerance. The label check
    /// runs only when a label ID is given.
    /// </summary>
    private static void ValidateCompactTextDropdown(
        FrameworkElement root,
        string fieldAutomationId,
        string controlAutomationId,
        string? labelAutomationId = null)
    {
        var field = FindByAutomationId(root, fieldAutomationId) as FrameworkElement;
        var control = FindByAutomationId(root, controlAutomationId) as FrameworkElement;
        if (field == null
            || !field.IsVisible
            || control == null
            || !control.IsVisible)
        {
            throw new InvalidOperationException(
                $"Compact Text dropdown '{controlAutomationId}' or its field is missing.");
        }
        var bounds = BoundsIn(control, field);
        const double Tolerance = 0.5;
        Require(
            bounds.Left >= -Tolerance
                && bounds.Top >= -Tolerance
                && bounds.Right <= field.ActualWidth + Tolerance
                && bounds.Bottom <= field.ActualHeight + Tolerance,
            $"Compact Text dropdown '{controlAutomationId}' is clipped by its field.");
        if (labelAutomationId == null)
            return;
        if (FindByAutomationId(root, labelAutomationId) is not FrameworkElement label
            || !label.IsVisible)
        {
            throw new InvalidOperationException(
                $"Compact Text label '{labelAutomationId}' is missing.");
        }
        // Both centres are measured in the field's coordinates, and the label centre must be
        // within 1 DIP of the dropdown centre.
        Require(
            Math.Abs(BoundsIn(label, field).Top + (label.ActualHeight * 0.5)
                - bounds.Top - (control.ActualHeight * 0.5)) <= 1,
            $"Compact Text label '{labelAutomationId}' is not vertically aligned with its dropdown.");
    }

    /// <summary>
    /// Compares the popup's measured screen offset from its target with the offset predicted from
    /// the surface settings, and returns the measured values for that UI scale.
    /// </summary>
    private static NonActionBarPopupScaleGeometry ValidateNonActionBarPopupGeometry(
        EditorPopupSurface surface,
        FrameworkElement popupVisual,
        FrameworkElement target,
        double uiScale)
    {
        Require(
            surface.IsOpen
                && popupVisual.IsVisible
                && target.IsVisible
                && popupVisual.ActualWidth > 1
                && popupVisual.ActualHeight > 1
                && target.ActualWidth > 1
                && target.ActualHeight > 1,
            $"The non-action-bar popup scale probe was not visibly arranged at {uiScale:0.##}x.");

        // PointToScreen below needs the target connected to a presentation source; without one,
        // this chain throws.
        var composition = (PresentationSource.FromVisual(target)
            ?? throw new InvalidOperationException(
                "The non-action-bar popup scale target has no presentation source.")).CompositionTarget
            ?? throw new InvalidOperationException(
                "The non-action-bar popup scale target has no composition target.");
        var scale = composition.TransformToDevice;
        // Expected offsets in DIPs are scaled by uiScale. For example, HorizontalOffset 4 plus
        // left margin 6 at uiScale 1.5 gives 15 DIP, which TransformToDevice at 144 DPI (factor
        // 1.5) turns into 22.5 px.
        var expectedHorizontalDip = (surface.HorizontalOffset
            + surface.MarginToTarget.Left) * uiScale;
        var expectedTopDip = (surface.VerticalOffset
            + surface.MarginToTarget.Top
            - surface.MarginToTarget.Bottom) * uiScale;
        var expectedHorizontalPixels = scale.Transform(
            new Vector(expectedHorizontalDip, 0)).X;
        var expectedTopPixels = scale.Transform(
            new Vector(0, expectedTopDip)).Y;
        // Horizontal distance runs from the target's right edge to the popup's left edge; vertical
        // distance runs top to top. Both are in screen pixels, checked with a 1.5 px tolerance.
        var horizontalPixels = popupVisual.PointToScreen(new Point(0, 0)).X
            - target.PointToScreen(new Point(target.RenderSize.Width, 0)).X;
        var topPixels = popupVisual.PointToScreen(new Point(0, 0)).Y
            - target.PointToScreen(new Point(0, 0)).Y;
        Require(Math.Abs(horizontalPixels - expectedHorizontalPixels) <= 1.5
            && Math.Abs(topPixels - expectedTopPixels) <= 1.5,
            $"The non-action-bar popup did not preserve its scaled offset/margin contract at {uiScale:0.##}x "
            + $"(horizontal={horizontalPixels:0.##}/{expectedHorizontalPixels:0.##}, "
            + $"top={topPixels:0.##}/{expectedTopPixels:0.##}).");
        return new NonActionBarPopupScaleGeometry(uiScale, horizontalPixels, topPixels);
    }

    /// <summary>
    /// Maps the element's render rectangle into the ancestor's coordinates; TransformToAncestor
    /// throws if the ancestor is not above the element.
    /// </summary>
    private static Rect BoundsIn(FrameworkElement element, FrameworkElement ancestor)
        => element.TransformToAncestor(ancestor).TransformBounds(
            new Rect(element.RenderSize));

    /// <summary>
    /// Returns the element's vertical midpoint in the coordinates of its logical Parent.
    /// </summary>
    private static double CentreY(FrameworkElement element)
        => element.TranslatePoint(
            new Point(0, element.ActualHeight * 0.5),
            element.Parent as UIElement).Y;

    /// <summary>
    /// Lays out frames in two columns, each cell sized from the widest and tallest frame plus
    /// padding and a 28 px label band. Row count is (count + 1) / 2, so 5 frames give 3 rows.
    /// frames must be non-empty, because Max throws on an empty sequence.
    /// </summary>
    private static void RenderMatrix(
        IReadOnlyList<RenderedFrame> frames,
        string outputPath)
    {
        const int Padding = 18;
        const int Label = 28;
        var columnWidth = frames.Max(frame => frame.Width) + (Padding * 2);
        var rowHeight = frames.Max(frame => frame.Height) + Label + (Padding * 2);
        var columns = 2;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(
                new SolidColorBrush(Color.FromRgb(26, 28, 32)),
                null,
                new Rect(0, 0, columnWidth * columns, rowHeight * ((frames.Count + 1) / 2)));
            for (var index = 0; index < frames.Count; index++)
            {
                var frame = frames[index];
                var column = index % columns;
                var row = index / columns;
                var x = column * columnWidth;
                var y = row * rowHeight;
                context.DrawText(
                    new FormattedText(
                        frame.Id,
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Segoe UI Semibold"),
                        14,
                        Brushes.White,
                        1),
                    new Point(x + Padding, y + Padding));
                // Each image is centred horizontally in its cell and drawn below its label.
                context.DrawImage(
                    frame.Bitmap,
                    new Rect(
                        x + ((columnWidth - frame.Width) * 0.5),
                        y + Padding + Label,
                        frame.Width,
                        frame.Height));
            }
        }
        var bitmap = new RenderTargetBitmap(
            columnWidth * columns,
            rowHeight * ((frames.Count + 1) / 2),
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        SavePng(bitmap, outputPath);
    }

    /// <summary>
    /// File.Create truncates any existing file at path, so reruns overwrite earlier PNGs.
    /// </summary>
    private static void SavePng(BitmapSource bitmap, string path)
    {
        using var stream = File.Create(path);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
    }

    /// <summary>
    /// Returns the first pre-order match, or null when no descendant carries the ID; root itself is
    /// never tested.
    /// </summary>
    private static DependencyObject? FindByAutomationId(
        DependencyObject root,
        string automationId)
    {
        return EnumerateVisualDescendants(root)
            .FirstOrDefault(element => string.Equals(
                AutomationProperties.GetAutomationId(element),
                automationId,
                StringComparison.Ordinal));
    }

    private static IReadOnlyList<T> FindVisualDescendants<T>(DependencyObject root)
        where T : DependencyObject
        => EnumerateVisualDescendants(root).OfType<T>().ToArray();

    /// <summary>
    /// Lazy, recursive pre-order walk: each child is yielded before its own subtree, and the root
    /// is excluded.
    /// </summary>
    private static IEnumerable<DependencyObject> EnumerateVisualDescendants(
        DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            yield return child;
            foreach (var descendant in EnumerateVisualDescendants(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// The middle idle wait lets queued dispatcher work run; the second UpdateLayout then lays out
    /// any changes that work made.
    /// </summary>
    private static void Layout(FrameworkElement root)
    {
        root.UpdateLayout();
        WaitForDispatcherIdle(root.Dispatcher);
        root.UpdateLayout();
    }

    /// <summary>
    /// Blocks in a nested frame until a callback at ApplicationIdle priority runs, which happens
    /// only after queued work of higher priority has been processed. It must be called on the
    /// dispatcher's own thread.
    /// </summary>
    private static void WaitForDispatcherIdle(Dispatcher dispatcher)
    {
        var frame = new DispatcherFrame();
        dispatcher.BeginInvoke(
            DispatcherPriority.ApplicationIdle,
            new Action(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Builds a fresh SelectionOptionsBarView on the same context and compares its deferred
    /// sections with those in the live host. The JSON is written before the checks, so the counts
    /// are saved even when a check fails.
    /// </summary>
    private static void ValidateDeferredImageSections(
        FrameworkElement activeHost,
        object context,
        string outputDirectory)
    {
        var probe = new SelectionOptionsBarView { DataContext = context };
        try
        {
            // The probe is not in a window, so it is measured and arranged by hand at 1400 by 200
            // to create its visual tree.
            probe.Measure(new Size(1400, 200));
            probe.Arrange(new Rect(0, 0, 1400, 200));
            probe.UpdateLayout();
            var probeSections = FindVisualDescendants<DeferredSelectionOptionsSection>(probe).ToArray();
            var activeSections = FindVisualDescendants<DeferredSelectionOptionsSection>(activeHost).ToArray();
            var realized = probeSections.Count(section => section.RealizedContent != null);
            var attached = activeSections.Count(section => section.Content != null);
            var fontPickers = FindVisualDescendants<FontFamilyPickerView>(probe).Count();
            var activeFontPickers = FindVisualDescendants<FontFamilyPickerView>(activeHost).Count();
            File.WriteAllText(
                Path.Combine(outputDirectory, "context-bar-deferred-sections.json"),
                JsonSerializer.Serialize(new
                {
                    probeSections = probeSections.Length,
                    probeRealized = realized,
                    probeFontPickers = fontPickers,
                    activeSections = activeSections.Length,
                    activeRealized = activeSections.Count(section => section.RealizedContent != null),
                    activeAttached = attached,
                    activeFontPickers
                }, new JsonSerializerOptions { WriteIndented = true }));
            // The fresh bar must have 18 sections, exactly one of them realized, and no font
            // pickers.
            Require(
                probeSections.Length == 18 && realized == 1 && fontPickers == 0,
                $"Cold Image bar built unexpected controls (sections={probeSections.Length}, realized={realized}, fontPickers={fontPickers}).");
            // The reused bar must also have 18 sections, with exactly one holding attached
            // content, exactly one active, and no font pickers.
            Require(
                activeSections.Length == 18 && attached == 1 && activeSections.Count(section => section.IsActive) == 1
                    && activeFontPickers == 0,
                $"Reused Image bar retained unrelated active controls (sections={activeSections.Length}, attached={attached}, fontPickers={activeFontPickers}).");
        }
        finally
        {
            // Clearing DataContext in finally detaches the probe from the shared context even when
            // a check throws.
            probe.DataContext = null;
        }
    }
}
