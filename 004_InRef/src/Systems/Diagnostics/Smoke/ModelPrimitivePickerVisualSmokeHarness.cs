/*
 * Runs a one-shot visual check of the add-model primitive picker when the app is started with a
 * dedicated switch, then reports pass or fail through an exit code, console output and files.
 * TryRunFromArgs hosts the picker in an off-screen window and pumps layout. It then asserts button
 * and glyph counts, sizes, order and the hidden import action, and measures each glyph's bitmap
 * mask for stroke weight. After that it raises clicks, saves a PNG capture, turns the import
 * action on and re-checks before writing a JSON report. Every check goes through Require, whose
 * exception is caught and turned into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Services;
using InRef.UI;

namespace InRef.Systems.Diagnostics.Smoke;

public static class ModelPrimitivePickerVisualSmokeHarness
{
    public const string CommandLineSwitch = "--model-primitive-picker-smoke";

    const double ExpectedPickerWidth = 128;
    const double ExpectedButtonWidth = 40;
    const double ExpectedButtonHeight = 36;
    /// <summary>
    /// Size of the Viewbox each glyph must be shown in; the mask stroke measured at the bitmap's
    /// own resolution is rescaled to this size.
    /// </summary>
    const double ExpectedGlyphSize = 27.5;
    /// <summary>
    /// Common scale that all glyph stroke widths are converted to so they can be compared with each
    /// other; while it equals ExpectedGlyphSize, both metric columns hold the same value.
    /// </summary>
    const double ReferenceGlyphSize = 27.5;
    /// <summary>
    /// The per-glyph bounds apply to the equivalent stroke width in pixels at the reference size,
    /// as computed by MeasureMask.
    /// </summary>
    const double MinimumEquivalentStrongStrokePixels = 0.95;
    const double MaximumEquivalentStrongStrokePixels = 2.05;
    /// <summary>
    /// The family bounds apply to the median and to the 10th–90th percentile spread of the sorted
    /// per-glyph widths.
    /// </summary>
    const double MinimumFamilyMedianStrongStrokePixels = 1.2;
    const double MaximumFamilyMedianStrongStrokePixels = 1.65;
    const double MaximumFamilyStrongStrokeSpreadPixels = 0.48;
    const string ImportAutomationId = "ToolOptions.Model3D.Import";

    /// <summary>
    /// Returns false when the switch is absent, so the caller can start normally; otherwise it
    /// returns true, with exitCode set to 0 on success or 1 on any failed check or exception.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        var commandArguments = args ?? Array.Empty<string>();
        var switchIndex = Array.FindIndex(commandArguments, static arg =>
            string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
            return false;

        Window? host = null;
        var application = Application.Current;
        var previousShutdownMode = application?.ShutdownMode;
        try
        {
            // The argument right after the switch is taken as the output directory unless it looks
            // like another switch; otherwise a generated diagnostics path is used.
            var outputDirectory = switchIndex + 1 < commandArguments.Length &&
                                  !commandArguments[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(commandArguments[switchIndex + 1])
                : GeneratedArtifactPaths.Diagnostics("model-primitive-picker-smoke");
            Directory.CreateDirectory(outputDirectory);

            if (application is null)
                throw new InvalidOperationException("The picker smoke requires an active WPF application.");
            // With the default shutdown modes, closing the temporary host window could end the
            // application, so shutdown is made explicit here and restored in the finally block.
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var picker = new ModelPrimitivePickerView();
            // An opaque background, with white as the fallback, keeps the later capture from
            // containing transparent pixels around the glyphs.
            var presented = new Border
            {
                Background = application.TryFindResource("Brush.PanelBg") as Brush ?? Brushes.White,
                Child = picker,
            };
            // The window sizes to its content and sits far off-screen, not activated and not in
            // the taskbar, so the picker gets real layout and rendering without showing to the
            // user.
            host = new Window
            {
                Content = presented,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowActivated = false,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Left = -32000,
                Top = -32000,
                Title = "InRef Model Primitive Picker Smoke",
            };
            host.Show();
            PumpLayout(picker);

            Require(!picker.ShowImportAction, "The add-model picker enables the import action by default.");
            Require(Nearly(picker.Width, ExpectedPickerWidth) &&
                    Nearly(picker.ActualWidth, ExpectedPickerWidth),
                $"The add-model picker is {picker.ActualWidth:0.##} px wide instead of {ExpectedPickerWidth:0} px.");

            // The enum's declared order is the expected visual order of the primitive buttons and
            // of the PrimitiveChosen events.
            var primitiveOrder = Enum.GetValues<BuiltInModelPrimitive>();
            var visibleButtons = FindVisualDescendants<Button>(picker)
                .Where(IsVisiblyRendered)
                .ToArray();
            Require(visibleButtons.Length == primitiveOrder.Length,
                $"The default picker shows {visibleButtons.Length} buttons instead of exactly {primitiveOrder.Length} primitives.");
            var primitiveButtons = ValidatePrimitiveButtons(visibleButtons, primitiveOrder);

            var visibleGlyphs = FindVisualDescendants<TintedIcon>(picker)
                .Where(IsVisiblyRendered)
                .ToArray();
            Require(visibleGlyphs.Length == primitiveOrder.Length,
                $"The default picker shows {visibleGlyphs.Length} glyphs instead of exactly {primitiveOrder.Length}.");
            // Compact means icon-only: every TextBlock in the visual tree, including any inside
            // templates, must be collapsed, hidden or inside a hidden ancestor.
            Require(FindVisualDescendants<TextBlock>(picker).All(static text => !IsVisiblyRendered(text)),
                "The compact add-model picker contains visible text labels.");

            // SingleOrDefault throws if two buttons share the import automation ID, which the
            // catch block reports as a failure.
            var importButton = FindVisualDescendants<Button>(picker)
                .SingleOrDefault(button => string.Equals(
                    AutomationProperties.GetAutomationId(button),
                    ImportAutomationId,
                    StringComparison.Ordinal));
            Require(importButton is not null, "The optional model-import action is no longer present in the shared picker.");
            Require(!IsVisiblyRendered(importButton!), "The model-import action is visible in the default add-model picker.");

            var metrics = new List<PrimitiveIconMetric>(primitiveOrder.Length);
            for (var index = 0; index < primitiveButtons.Length; index++)
            {
                var glyphs = FindVisualDescendants<TintedIcon>(primitiveButtons[index])
                    .Where(IsVisiblyRendered)
                    .ToArray();
                Require(glyphs.Length == 1,
                    $"The {primitiveOrder[index]} button contains {glyphs.Length} visible tintable glyphs instead of one.");
                var bitmap = glyphs[0].Source as BitmapSource;
                Require(bitmap is not null, $"The {primitiveOrder[index]} glyph is not backed by a bitmap mask.");
                // The glyph must sit directly inside a Viewbox whose declared and laid-out sizes
                // both match, so a missing or Auto Width (NaN) fails through Nearly.
                var presenter = glyphs[0].Parent as Viewbox;
                var presentedAtReferenceSize = presenter is not null &&
                    Nearly(presenter.Width, ExpectedGlyphSize) &&
                    Nearly(presenter.Height, ExpectedGlyphSize) &&
                    Nearly(presenter.ActualWidth, ExpectedGlyphSize) &&
                    Nearly(presenter.ActualHeight, ExpectedGlyphSize);
                Require(presentedAtReferenceSize,
                    $"The {primitiveOrder[index]} glyph is not presented in a {ExpectedGlyphSize:0.##} px square " +
                    $"(parent={presenter?.GetType().Name ?? "none"}, declared={presenter?.Width:0.##}x{presenter?.Height:0.##}, " +
                    $"actual={presenter?.ActualWidth:0.##}x{presenter?.ActualHeight:0.##}).");
                metrics.Add(MeasureMask(primitiveOrder[index], bitmap!));
            }

            // Each mask is hashed over its full BGRA pixel buffer, so two primitives that resolve
            // to identical bitmaps produce one hash and fail this count.
            Require(metrics.Select(static metric => metric.MaskSha256).Distinct(StringComparer.Ordinal).Count() ==
                    primitiveOrder.Length,
                "The six model-primitive glyphs do not resolve to six distinct raster masks.");
            // Sorting is required because both the median and Percentile index into the array by
            // rank.
            var widths = metrics.Select(static metric => metric.EquivalentStrongStrokeAt27_5Px).OrderBy(static width => width).ToArray();
            Require(widths.All(static width =>
                        width >= MinimumEquivalentStrongStrokePixels &&
                        width <= MaximumEquivalentStrongStrokePixels),
                "At least one model-primitive glyph falls outside the shared interface line-weight range.");
            // The median averages the two entries around the midpoint; for example, with six
            // widths middle is 3, and entries 2 and 3 are averaged.
            var middle = widths.Length / 2;
            var medianWidth = (widths[middle - 1] + widths[middle]) / 2;
            // With six sorted widths, the 90th percentile falls at position 4.5, halfway between
            // entries 4 and 5, and the 10th at 0.5, halfway between entries 0 and 1.
            var familyWidthSpread = Percentile(widths, .9) - Percentile(widths, .1);
            Require(medianWidth >= MinimumFamilyMedianStrongStrokePixels &&
                    medianWidth <= MaximumFamilyMedianStrongStrokePixels,
                $"The model-primitive family has a {medianWidth:0.00}px median stroke instead of the shared interface range.");
            Require(familyWidthSpread <= MaximumFamilyStrongStrokeSpreadPixels,
                $"The model-primitive family varies by {familyWidthSpread:0.00}px between its 10th and 90th percentile strokes.");

            var primitiveInvocations = new List<BuiltInModelPrimitive>(primitiveOrder.Length);
            // RaiseEvent sends ClickEvent directly to the routed Click handlers without any
            // pointer input, so each button must forward its own primitive for the recorded
            // sequence to match the enum order.
            picker.PrimitiveChosen += (_, e) => primitiveInvocations.Add(e.Primitive);
            foreach (var button in primitiveButtons)
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
            Require(primitiveInvocations.SequenceEqual(primitiveOrder),
                "The six compact buttons did not raise PrimitiveChosen in their visual order.");

            // Size and capture are taken before the import action is enabled, so the report and
            // PNG describe the default compact layout.
            var pickerWidth = picker.ActualWidth;
            var pickerHeight = picker.ActualHeight;
            var capture = Capture(presented);
            // The capture is rendered at 96 DPI, so its pixel width equals the picker's 128
            // device-independent units.
            Require(capture.PixelWidth == (int)Math.Round(ExpectedPickerWidth),
                $"The compact picker capture is {capture.PixelWidth} px wide instead of {(int)Math.Round(ExpectedPickerWidth)} px.");
            var screenshotPath = Path.Combine(outputDirectory, "model-primitive-picker.png");
            SavePng(capture, screenshotPath);

            var importInvocationCount = 0;
            // The handler is attached before import is enabled so the single click raised later is
            // counted.
            picker.ImportRequested += (_, _) => importInvocationCount++;
            picker.ShowImportAction = true;
            PumpLayout(picker);
            // After the flag changes, layout is pumped again so visibility and IsVisible reflect
            // the new state before the buttons are collected.
            var importEnabledButtons = FindVisualDescendants<Button>(picker)
                .Where(IsVisiblyRendered)
                .ToArray();
            Require(importEnabledButtons.Length == primitiveOrder.Length + 1,
                $"The import-enabled picker shows {importEnabledButtons.Length} buttons instead of seven.");
            // The primitive buttons must keep their order and size with import enabled;
            // ValidatePrimitiveButtons counts only buttons with string tags, so the extra visible
            // button must not carry one.
            ValidatePrimitiveButtons(importEnabledButtons, primitiveOrder);
            // Because the descendant search is depth-first in visual order, the last visible
            // button must be the same import instance found earlier.
            Require(ReferenceEquals(importEnabledButtons[^1], importButton) && IsVisiblyRendered(importButton!),
                "Enabling the optional import action did not reveal it after the six primitives.");
            Require(string.Equals(
                    AutomationProperties.GetAutomationId(importButton!),
                    ImportAutomationId,
                    StringComparison.Ordinal),
                "The import-enabled picker did not preserve its import automation action.");
            Require(FindVisualDescendants<TextBlock>(picker).All(static text => !IsVisiblyRendered(text)),
                "Enabling import introduced a visible text label into the compact picker.");

            importButton!.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, importButton));
            Require(importInvocationCount == 1,
                "The visible import button did not preserve the picker's ImportRequested action.");

            var reportPath = Path.Combine(outputDirectory, "model-primitive-picker-smoke-report.json");
            // The report is written only after every Require has held, which is why passed is a
            // constant true.
            File.WriteAllText(reportPath, JsonSerializer.Serialize(new
            {
                passed = true,
                defaultPicker = new
                {
                    pickerWidth,
                    pickerHeight,
                    compactButtonCount = visibleButtons.Length,
                    expectedButtonSize = new { width = ExpectedButtonWidth, height = ExpectedButtonHeight },
                    expectedGlyphSize = ExpectedGlyphSize,
                    expectedPrimitiveOrder = primitiveOrder.Select(static value => value.ToString()).ToArray(),
                    primitiveInvocations = primitiveInvocations.Count,
                    importInvocations = 0,
                    importVisible = false,
                },
                importEnabledPicker = new
                {
                    enabledVisibleButtonCount = importEnabledButtons.Length,
                    importAutomationId = ImportAutomationId,
                    importInvocations = importInvocationCount,
                },
                primitiveMetrics = metrics,
                strokeFamily = new
                {
                    medianEquivalentStrongStrokePixels = medianWidth,
                    twentyNinetyStrongStrokeSpreadPixels = familyWidthSpread,
                },
                screenshot = new
                {
                    path = screenshotPath,
                    pixelWidth = capture.PixelWidth,
                    pixelHeight = capture.PixelHeight,
                },
            }, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine("MODEL PRIMITIVE PICKER SMOKE PASSED: " + reportPath);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("MODEL PRIMITIVE PICKER SMOKE FAILED: " + exception);
            exitCode = 1;
        }
        finally
        {
            // A teardown exception is swallowed so it cannot replace the exit code already decided
            // by the checks.
            try { host?.Close(); }
            catch { /* Keep the actionable smoke result if teardown fails. */ }
            if (application is not null && previousShutdownMode.HasValue)
                application.ShutdownMode = previousShutdownMode.Value;
        }
        return true;
    }

    /// <summary>
    /// Keeps only buttons whose Tag is a string, then requires each tag to parse case-sensitively
    /// to the enum value at the same position and each button to be 40×36 both as declared and as
    /// laid out; it returns the filtered buttons in visual order.
    /// </summary>
    static Button[] ValidatePrimitiveButtons(
        IReadOnlyList<Button> visibleButtons, IReadOnlyList<BuiltInModelPrimitive> expectedOrder)
    {
        var primitiveButtons = visibleButtons.Where(static button => button.Tag is string).ToArray();
        Require(primitiveButtons.Length == expectedOrder.Count,
            $"The picker exposes {primitiveButtons.Length} tagged primitive buttons instead of {expectedOrder.Count}.");
        for (var index = 0; index < primitiveButtons.Length; index++)
        {
            var tag = primitiveButtons[index].Tag as string;
            Require(tag is not null &&
                    Enum.TryParse<BuiltInModelPrimitive>(tag, false, out var value) &&
                    value == expectedOrder[index],
                $"Primitive button {index} is not {expectedOrder[index]} in enum order.");
            Require(Nearly(primitiveButtons[index].Width, ExpectedButtonWidth) &&
                    Nearly(primitiveButtons[index].Height, ExpectedButtonHeight) &&
                    Nearly(primitiveButtons[index].ActualWidth, ExpectedButtonWidth) &&
                    Nearly(primitiveButtons[index].ActualHeight, ExpectedButtonHeight),
                $"The {expectedOrder[index]} button is not {ExpectedButtonWidth:0} by {ExpectedButtonHeight:0} px.");
        }
        return primitiveButtons;
    }

    /// <summary>
    /// One row per primitive, serialized as-is into the JSON report's primitiveMetrics array.
    /// </summary>
    sealed record PrimitiveIconMetric(
        string Primitive,
        int PixelWidth,
        int PixelHeight,
        int VisibleInkPixels,
        int StrongInkPixels,
        string MaskSha256,
        double EquivalentStrongStrokeAt27_5Px,
        double EquivalentStrongStrokeAtDisplayedSize);

    static PrimitiveIconMetric MeasureMask(BuiltInModelPrimitive primitive, BitmapSource source)
    {
        // A square, non-empty mask is required because a single PixelWidth is used to rescale the
        // stroke in both directions.
        Require(source.PixelWidth > 0 && source.PixelWidth == source.PixelHeight,
            $"The {primitive} bitmap mask is not a non-empty square.");
        Require(source.Format == PixelFormats.Bgra32, $"The {primitive} bitmap mask is not normalized to BGRA32.");
        // A tightly packed stride of four bytes per pixel matches Bgra32, so the alpha byte of
        // pixel (x, y) sits at offset 3 of its four-byte group.
        var stride = source.PixelWidth * 4;
        var pixels = new byte[stride * source.PixelHeight];
        source.CopyPixels(pixels, stride, 0);
        byte AlphaAt(int x, int y) => pixels[(y * source.PixelWidth + x) * 4 + 3];

        var visible = 0;
        var strong = 0;
        var exposedEdges = 0;
        for (var y = 0; y < source.PixelHeight; y++)
        {
            for (var x = 0; x < source.PixelWidth; x++)
            {
                var alpha = AlphaAt(x, y);
                // Any non-zero alpha counts as visible ink, but only alpha of 128 or above counts
                // as strong ink for stroke measurement.
                if (alpha > 0)
                    visible++;
                if (alpha < 128)
                    continue;
                strong++;
                // Each side of a strong pixel that touches the image border or a non-strong
                // neighbour adds one exposed edge, giving the perimeter of the strong region in
                // pixel sides.
                if (x == 0 || AlphaAt(x - 1, y) < 128) exposedEdges++;
                if (x == source.PixelWidth - 1 || AlphaAt(x + 1, y) < 128) exposedEdges++;
                if (y == 0 || AlphaAt(x, y - 1) < 128) exposedEdges++;
                if (y == source.PixelHeight - 1 || AlphaAt(x, y + 1) < 128) exposedEdges++;
            }
        }
        Require(visible > 0, $"The {primitive} bitmap mask contains no visible ink.");
        Require(strong > 0 && exposedEdges > 0, $"The {primitive} bitmap mask contains no measurable strong stroke.");

        var rasterMeanChordLength = 2d * strong / exposedEdges;
        return new PrimitiveIconMetric(
            primitive.ToString(),
            source.PixelWidth,
            source.PixelHeight,
            visible,
            strong,
            Convert.ToHexString(SHA256.HashData(pixels)),
            rasterMeanChordLength * ReferenceGlyphSize / source.PixelWidth,
            rasterMeanChordLength * ExpectedGlyphSize / source.PixelWidth);
    }

    /// <summary>
    /// Lays out the element, then renders it into a frozen bitmap at 96 DPI whose size is its
    /// actual size rounded up, never below 1×1.
    /// </summary>
    static BitmapSource Capture(FrameworkElement element)
    {
        element.UpdateLayout();
        var width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth));
        var height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight));
        var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(element);
        rendered.Freeze();
        return rendered;
    }

    /// <summary>Linear percentile interpolation over an already sorted sample.</summary>
    static double Percentile(IReadOnlyList<double> sortedValues, double percentile)
    {
        var position = percentile * (sortedValues.Count - 1);
        var lowerIndex = (int)Math.Floor(position);
        var upperIndex = (int)Math.Ceiling(position);
        if (lowerIndex == upperIndex)
            return sortedValues[lowerIndex];
        var fraction = position - lowerIndex;
        return sortedValues[lowerIndex] + (sortedValues[upperIndex] - sortedValues[lowerIndex]) * fraction;
    }

    static void SavePng(BitmapSource bitmap, string outputPath)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = File.Create(outputPath);
        encoder.Save(output);
    }

    /// <summary>
    /// Returns matches in depth-first pre-order across the whole subtree, excluding the root;
    /// callers rely on this order matching the on-screen order.
    /// </summary>
    static List<T> FindVisualDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        var matches = new List<T>();
        CollectVisualDescendants(root, matches);
        return matches;
    }

    /// <summary>
    /// Pushes a nested dispatcher frame that ends only when an ApplicationIdle callback runs, so
    /// higher-priority queued work such as layout and rendering is processed first; a final
    /// UpdateLayout then settles any remaining measure and arrange.
    /// </summary>
    static void PumpLayout(FrameworkElement element)
    {
        var frame = new DispatcherFrame();
        element.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => frame.Continue = false);
        Dispatcher.PushFrame(frame);
        element.UpdateLayout();
    }

    /// <summary>
    /// Requires both the element's own Visibility and IsVisible, which is false when an ancestor is
    /// collapsed or hidden or when the element is not in a shown window.
    /// </summary>
    static bool IsVisiblyRendered(UIElement element) =>
        element.Visibility == Visibility.Visible && element.IsVisible;

    /// <summary>
    /// A tolerance of 0.1 px absorbs layout rounding, and NaN or infinite values, such as an unset
    /// Width, always fail.
    /// </summary>
    static bool Nearly(double actual, double expected) => double.IsFinite(actual) && Math.Abs(actual - expected) < .1;

    /// <summary>
    /// Throws an InvalidOperationException carrying the message; the catch in TryRunFromArgs prints
    /// it and sets exit code 1.
    /// </summary>
    static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Recurses through every visual child and keeps searching below matches, so nested elements of
    /// the same type are also collected.
    /// </summary>
    static void CollectVisualDescendants<T>(DependencyObject current, List<T> matches) where T : DependencyObject
    {
        var childCount = VisualTreeHelper.GetChildrenCount(current);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(current, index);
            if (child is T typedChild)
                matches.Add(typedChild);
            CollectVisualDescendants(child, matches);
        }
    }
}
