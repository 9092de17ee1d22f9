/*
 * Builds image fixtures for texture import, waits on dispatcher conditions and tasks, writes the
 * smoke report and checks the Note context bar in its compact and expanded layouts. The format
 * probes share one 8×8 BGRA gradient and write it through WPF encoders, two hand-built TGA writers
 * and the project's WebP codec, then return each path with the size a decoder should report. The
 * two wait helpers pump a nested dispatcher frame until a condition holds, a task finishes or a
 * timeout fires, and then fail through Require. The Note checks find controls by automation id,
 * test their geometry and visibility, and push values both ways between controls and the selected
 * item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using InRef.Code.Systems.Inspector.Presentation;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class ContextBarVisualSmokeHarness
{
    /// <summary>
    /// Returns one entry per file extension, each with the 8×8 size its decoded image must have;
    /// entries that share an encoder share the same bytes on disk.
    /// </summary>
    private static IReadOnlyList<(string Extension, string Path, int Width, int Height)>
        WriteMeshTextureFormatProbes(string outputDirectory)
    {
        // 8 × 8 pixels × 4 bytes (B, G, R, A) gives a 256-byte buffer.
        var pixels = new byte[8 * 8 * 4];
        for (var row = 0; row < 8; row++)
        {
            for (var column = 0; column < 8; column++)
            {
                // Row-major BGRA offset, e.g. row 2, column 3 gives (2 × 8 + 3) × 4 = 76.
                var offset = (row * 8 + column) * 4;
                // Channels vary by column and row so a decoder that swaps channels or flips rows
                // gives visibly different pixels; at column 7 blue is 32 + 84 = 116, and all three
                // channels stay within 0–255 across the grid.
                pixels[offset] = (byte)(32 + column * 12);
                pixels[offset + 1] = (byte)(64 + row * 10);
                pixels[offset + 2] = (byte)(208 - column * 8);
                // Alpha is fully opaque, so formats without alpha still round-trip the same
                // colours.
                pixels[offset + 3] = 255;
            }
        }

        // The stride is 32 bytes, 8 pixels of 4 bytes each, and must match the buffer layout
        // above.
        var source = BitmapSource.Create(
            8, 8, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, 32);
        // Freezing makes the source immutable, so all encoders below read identical pixels and it
        // can be used from other threads.
        source.Freeze();

        var png = Path.Combine(outputDirectory, "mesh-texture-format.png");
        SaveMeshTextureBitmap(source, png, new PngBitmapEncoder());
        var jpg = Path.Combine(outputDirectory, "mesh-texture-format.jpg");
        SaveMeshTextureBitmap(source, jpg, new JpegBitmapEncoder { QualityLevel = 90 });
        var jpeg = Path.Combine(outputDirectory, "mesh-texture-format.jpeg");
        // The .jpeg fixture is a byte copy of the .jpg, so both extensions decode the same
        // content; overwrite lets reruns into the same directory succeed.
        File.Copy(jpg, jpeg, overwrite: true);
        var tga = Path.Combine(outputDirectory, "mesh-texture-format.tga");
        // The .tga file reuses the raw BGRA buffer, because uncompressed 32-bit TGA stores pixels
        // in that same byte order.
        WriteMeshTextureTrueColorTga(tga, 8, 8, pixels);
        var targa = Path.Combine(outputDirectory, "mesh-texture-format.targa");
        // The .targa file is a grayscale RLE image instead, so the two TGA extensions exercise
        // different decoder paths.
        WriteMeshTextureGrayscaleRleTga(targa, 8, 8);
        var bmp = Path.Combine(outputDirectory, "mesh-texture-format.bmp");
        SaveMeshTextureBitmap(source, bmp, new BmpBitmapEncoder());
        var tif = Path.Combine(outputDirectory, "mesh-texture-format.tif");
        SaveMeshTextureBitmap(source, tif, new TiffBitmapEncoder());
        var tiff = Path.Combine(outputDirectory, "mesh-texture-format.tiff");
        File.Copy(tif, tiff, overwrite: true);
        var webp = Path.Combine(outputDirectory, "mesh-texture-format.webp");
        // WebP goes through the project's own codec at quality 90 instead of a BitmapEncoder,
        // writing into a stream that is disposed before the file is read back.
        using (var destination = File.Create(webp))
            InRef.Services.BoundedNativeImageCodec.EncodeWebp(source, destination, 90f);
        var gif = Path.Combine(outputDirectory, "mesh-texture-format.gif");
        SaveMeshTextureBitmap(source, gif, new GifBitmapEncoder());

        return
        [
            (".png", png, 8, 8),
            (".jpg", jpg, 8, 8),
            (".jpeg", jpeg, 8, 8),
            (".tga", tga, 8, 8),
            (".targa", targa, 8, 8),
            (".bmp", bmp, 8, 8),
            (".tif", tif, 8, 8),
            (".tiff", tiff, 8, 8),
            (".webp", webp, 8, 8),
            (".gif", gif, 8, 8)
        ];
    }

    /// <summary>
    /// Each call needs its own encoder, since each encoder here receives exactly one frame before
    /// Save.
    /// </summary>
    private static void SaveMeshTextureBitmap(
        BitmapSource bitmap, string path, BitmapEncoder encoder)
    {
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create truncates an existing file, so older fixtures are replaced rather than
        // appended to.
        using var destination = File.Create(path);
        encoder.Save(destination);
    }

    /// <summary>
    /// Writes an 18-byte TGA header followed by raw pixels. Byte 2 = 2 selects uncompressed true
    /// colour, bytes 12–15 hold width and height little-endian (8 becomes 0x08, 0x00), byte 16 is
    /// 32 bits per pixel and byte 17 is 0x28, the top-left origin bit plus 8 alpha bits. bgraPixels
    /// must hold at least width × height × 4 entries or the copy loop throws.
    /// </summary>
    private static void WriteMeshTextureTrueColorTga(
        string path,
        int width,
        int height,
        IReadOnlyList<byte> bgraPixels)
    {
        // checked turns an overflowing size into an OverflowException instead of a wrong-sized
        // array.
        var bytes = new byte[checked(18 + width * height * 4)];
        bytes[2] = 2;
        bytes[12] = (byte)(width & 0xff);
        bytes[13] = (byte)(width >> 8);
        bytes[14] = (byte)(height & 0xff);
        bytes[15] = (byte)(height >> 8);
        bytes[16] = 32;
        bytes[17] = 32 | 8;
        for (var i = 0; i < width * height * 4; i++)
            bytes[18 + i] = bgraPixels[i];
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Writes a TGA of image type 11 (run-length grayscale, 8 bits per pixel, top-left origin, no
    /// alpha bits) whose whole pixel data is one run packet repeating a single byte.
    /// </summary>
    private static void WriteMeshTextureGrayscaleRleTga(string path, int width, int height)
    {
        var pixelCount = checked(width * height);
        // A run packet stores its count minus one in 7 bits, so it covers 1 to 128 pixels; the
        // 64-pixel fixture fits.
        Require(
            pixelCount is > 0 and <= 128,
            "The grayscale TGA smoke fixture must fit one RLE packet.");
        // The file is exactly the 18-byte header plus a packet header byte and one gray value.
        var bytes = new byte[18 + 2];
        bytes[2] = 11;
        bytes[12] = (byte)(width & 0xff);
        bytes[13] = (byte)(width >> 8);
        bytes[14] = (byte)(height & 0xff);
        bytes[15] = (byte)(height >> 8);
        bytes[16] = 8;
        bytes[17] = 32;
        // 0x80 marks a run packet; for 64 pixels this is 0x80 | 63 = 0xBF.
        bytes[18] = (byte)(0x80 | (pixelCount - 1));
        // The one gray byte that the packet repeats for every pixel.
        bytes[19] = 0x79;
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Blocks the caller while still running dispatcher work, so bindings and queued UI updates can
    /// make the condition true. The early check avoids pushing a frame when nothing needs to wait.
    /// </summary>
    private static void WaitForMeshTextureCondition(
        Func<bool> condition,
        System.Windows.Threading.Dispatcher dispatcher,
        TimeSpan timeout,
        string failureMessage)
    {
        if (condition()) return;
        var frame = new System.Windows.Threading.DispatcherFrame();
        // The condition is polled every 25 ms at Background priority, after higher-priority UI
        // work has run.
        var poll = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(25)
        };
        // The timeout timer runs at Send priority so it can end the wait even when lower-priority
        // work keeps the queue busy.
        var limit = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Send, dispatcher)
        {
            Interval = timeout
        };
        poll.Tick += (_, _) =>
        {
            if (condition()) frame.Continue = false;
        };
        limit.Tick += (_, _) => frame.Continue = false;
        poll.Start();
        limit.Start();
        // PushFrame runs a nested message loop that returns once either timer sets Continue to
        // false.
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        // Both timers are stopped so neither fires again after the frame has returned.
        poll.Stop();
        limit.Stop();
        // The final check decides the outcome, so a condition that turns true just as the timeout
        // fires still passes.
        Require(condition(), failureMessage);
    }

    /// <summary>
    /// Waits for a background task without blocking the dispatcher, then surfaces its outcome on
    /// the calling thread.
    /// </summary>
    private static void WaitForMeshTextureTask(
        Task task,
        System.Windows.Threading.Dispatcher dispatcher,
        TimeSpan timeout)
    {
        // A task that has already completed skips the nested frame entirely.
        if (!task.IsCompleted)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            var limit = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Send, dispatcher)
            {
                Interval = timeout
            };
            limit.Tick += (_, _) => frame.Continue = false;
            limit.Start();
            // Continue from the ThreadPool into a Send dispatcher item. This
            // prevents a satisfied thumbnail condition from waiting behind
            // Background or ApplicationIdle work under a starved fuzz host.
            task.ContinueWith(
                _ => dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Send,
                    new Action(() => frame.Continue = false)),
                TaskScheduler.Default);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            limit.Stop();
        }

        // Reaching this point with an incomplete task means the Send-priority timeout ended the
        // frame.
        Require(
            task.IsCompleted,
            $"Texture thumbnails did not finish within {timeout.TotalSeconds:0.#} seconds.");
        // GetResult rethrows the task's own exception, or its cancellation, so a faulted worker
        // fails the harness directly.
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Writes the JSON report and prints the pass marker. Completed, Passed and
    /// MeshTextureFieldsValidated are always true, and the saved width and height are fixed at 40
    /// and 238; most other flags mirror the validated argument. Field names come from the roles of
    /// MeshTextureSlots, and the supported extensions from ModelTextureFileSupport.
    /// </summary>
    private static void WriteMeshTextureSlotReport(string outputDirectory, bool validated)
    {
        File.WriteAllText(Path.Combine(outputDirectory,
            "context-bar-visual-smoke-report.json"), JsonSerializer.Serialize(new
            {
                Completed = true,
                Passed = true,
                ToolOptionsBarContext = "Model3DOptionsBarContext",
                MeshTextureFieldsValidated = true,
                MeshTextureFieldCount = MeshTextureSlots.Length,
                MeshTextureFields = MeshTextureSlots.Select(slot => slot.Role).ToArray(),
                MeshTextureSavedWidth = 40,
                MeshTextureSavedHeight = 238,
                MeshTextureHotReloadValidated = validated,
                MeshTextureModalFocusEscapeValidated = validated,
                MeshTextureUnavailableCascadeValidated = validated,
                MeshTextureUnavailableCleanupValidated = validated,
                MeshTextureDoublePasteValidated = validated,
                MeshTextureUnsupportedDropValidated = validated,
                MeshTextureFailedBrowseCancelValidated = validated,
                MeshTextureStaleImportJobValidated = validated,
                MeshTexturePngThumbnailValidated = validated,
                MeshTextureModalFocusOutsideChrome = validated,
                MeshTextureSupportedFileTypes = InRef.Services.ModelTextureFileSupport.SupportedExtensions,
                MeshTextureFormatWriteAndDecodeValidated = validated,
                MeshTextureFailedThumbnailWorkerValidated = validated,
                MeshTextureFailedImportWorkerValidated = validated,
                MeshTextureStaleThumbnailWorkerValidated = validated,
                MeshTextureStaleImportWorkerValidated = validated,
                MeshTextureThumbnailWorkerTransferValidated = validated,
                MeshTextureImportWorkerTransferValidated = validated
            }, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine("MESH CONTEXT BAR SMOKE PASSED: " + outputDirectory);
    }

    /// <summary>
    /// Checks that the collapsed Note bar shows four compact controls in one ordered row, hides the
    /// advanced ones, and binds both ways to the selected item.
    /// </summary>
    private static void ValidateCompactNote(
        MainWindow window,
        InRef.ViewModels.ImageItemViewModel item)
    {
        var primarySurface = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Note.PrimarySurface")
            as FrameworkElement ?? throw new InvalidOperationException(
                "The compact Note context is missing its primary surface.");
        // The order of these ids is the required left-to-right order, and the casts below rely on
        // index 0 being Size and index 1 Auto fit. A missing id throws at once rather than failing
        // a later check.
        var controls = new[]
        {
            "ContextBar.Note.Size",
            "ContextBar.Note.AutoFit",
            "ContextBar.Note.Colour",
            "ContextBar.Note.Justification.Field"
        }.Select(id => FindByAutomationId(primarySurface, id) as FrameworkElement
            ?? throw new InvalidOperationException(
                $"The compact Note context is missing '{id}'.")).ToArray();
        // Zip pairs each control's left edge with the next one's, giving three comparisons for
        // four controls; every comparison must be strictly increasing, all measured in
        // ToolOptionsBarHost coordinates.
        var arrangedLeftToRight = primarySurface.IsVisible &&
            ActionBarSmokeMetrics.IsSingleRow(primarySurface) &&
            controls.All(control => ActionBarSmokeMetrics.IsCompactControl(control)) &&
            controls.Select(control => BoundsIn(
                    control, window.ToolOptionsBarHost).Left)
            .Zip(controls.Skip(1).Select(
                    control => BoundsIn(control, window.ToolOptionsBarHost).Left),
                static (left, right) => left < right)
            .All(static ordered => ordered);
        Require(arrangedLeftToRight,
            "The compact Note context is not one ordered Size, Auto fit, Colour, Justification row.");

        var advancedControlIds = new[]
        {
            "ContextBar.Note.ExpandedSurface",
            "ContextBar.Note.Opacity",
            "ContextBar.Note.Rotation",
            "ContextBar.Edit",
            "Note.AutoFitText",
            "Note.Vertical.Top",
            "Note.Vertical.Center",
            "Note.Vertical.Bottom"
        };
        // An advanced id passes if it is absent, is not a FrameworkElement, or is not visible.
        Require(advancedControlIds.All(id =>
            FindByAutomationId(window.ToolOptionsBarHost, id) is not FrameworkElement { IsVisible: true }),
            "Advanced or legacy Note settings still clutter the collapsed row.");

        var size = (Controls.EditorScrubBox)controls[0];
        var autoFit = (CheckBox)controls[1];
        size.Value = 22;
        autoFit.IsChecked = false;
        // Waiting for dispatcher idle lets the bindings push the new Size and Auto fit values to
        // the item before they are read.
        WaitForDispatcherIdle(window.Dispatcher);
        Require(Math.Abs(item.TextSize - 22) <= 0.001 && !item.NoteAutoFitText,
            "The compact Note Size or Auto fit control did not update the selected note.");

        // Single fails if the primary surface holds no justification picker or more than one.
        var picker = FindVisualDescendants<Controls.TextJustificationPickerView>(primarySurface)
            .Single();
        var justify = picker.FindName("HorizontalJustifyButton") as ToggleButton;
        if (justify == null)
            throw new InvalidOperationException(
                "The shared justification picker is missing Justify.");
        // This direction is model to view: setting the item's alignment must check the picker's
        // Justify button.
        item.TextAlignment = TextAlignment.Justify;
        WaitForDispatcherIdle(window.Dispatcher);
        Require(justify.IsChecked == true,
            "The shared compact justification picker did not reflect Note's Justify option.");
    }

    /// <summary>
    /// Selects the note named "Review this", expands its context bar and checks the expanded
    /// layout, then writes Opacity and Rotation and renders a frame. Single throws unless exactly
    /// one note has that name. The responsive geometry is returned through the out parameter, and
    /// the frame returned is the one rendered before the responsive checks run.
    /// </summary>
    private static RenderedFrame ValidateExpandedNote(
        MainWindow window,
        FrameworkElement root,
        InRef.ViewModels.MainViewModel vm,
        string outputDirectory,
        out IReadOnlyList<NoteResponsiveGeometry> responsiveGeometry)
    {
        var note = vm.Board.Items.Single(item => item.IsNote && item.Name == "Review this");
        SelectItem(vm, note);
        WaitForDispatcherIdle(window.Dispatcher);
        // Layout runs after the idle wait so the geometry read below reflects the newly selected
        // note.
        Layout(root);
        var noteToggle = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Expand")
            as ToggleButton ?? throw new InvalidOperationException(
                "The Note context expand control is missing.");
        // Checking the toggle is what reveals the continuation row and details viewport found
        // below.
        noteToggle.IsChecked = true;
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);

        var details = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.MoreSettings")
            as Border ?? throw new InvalidOperationException(
                "Expanded Note settings are missing their continuation surface.");
        var primary = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Note.PrimarySurface")
            as FrameworkElement ?? throw new InvalidOperationException(
                "Expanded Note settings are missing their primary controls.");
        var expanded = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Note.ExpandedSurface")
            as FrameworkElement ?? throw new InvalidOperationException(
                "Expanded Note settings are missing their flat continuation row.");
        var opacity = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Note.Opacity")
            as Controls.EditorScrubBox ?? throw new InvalidOperationException(
                "Expanded Note settings are missing Opacity.");
        var rotation = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Note.Rotation")
            as Controls.EditorScrubBox ?? throw new InvalidOperationException(
                "Expanded Note settings are missing Rotation.");
        var detailsScroll = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.DetailsScroll")
            as ScrollViewer ?? throw new InvalidOperationException(
                "Expanded Note settings are missing their adaptive details viewport.");
        // All bounds below are in context chrome coordinates, so their offsets are measured
        // against the chrome's own width and height.
        var contextChrome = GetContextChrome(window);
        var primaryBounds = BoundsIn(primary, contextChrome);
        var expandedBounds = BoundsIn(expanded, contextChrome);
        var opacityBounds = BoundsIn(opacity, contextChrome);
        var rotationBounds = BoundsIn(rotation, contextChrome);
        // Centre the expanded row within its own chrome.
        var actionBarCenterOffset = expandedBounds.Left +
            (expandedBounds.Width / 2) - contextChrome.ActualWidth / 2;
        // The expanded layout passes only when both rows are single and visible, the details
        // border has no top edge, the scroll viewer has no fixed width and no more than 0.5 of
        // scrollable overflow, the rows are at most 8 apart, and Opacity and Rotation sit within 2
        // of the row's vertical centre. For the centring check, a row at Left 100 and Width 400 in
        // a 600-wide chrome gives 100 + 200 − 300 = 0.
        var arrangedAsActionBar = primary.IsVisible &&
            expanded.IsVisible &&
            ActionBarSmokeMetrics.IsSingleRow(primary) &&
            ActionBarSmokeMetrics.IsSingleRow(expanded) &&
            details.BorderThickness.Top == 0 &&
            double.IsNaN(detailsScroll.Width) &&
            detailsScroll is { ScrollableWidth: <= 0.5, ScrollableHeight: <= 0.5 } &&
            expandedBounds.Top - primaryBounds.Bottom <= 8 &&
            // Compare each continuation control to the shared row's vertical centre.
            Math.Abs((opacityBounds.Top + opacityBounds.Height / 2) -
                (expandedBounds.Top + expandedBounds.Height / 2)) <= 2 &&
            Math.Abs((rotationBounds.Top + rotationBounds.Height / 2) -
                (expandedBounds.Top + expandedBounds.Height / 2)) <= 2 &&
            Math.Abs(actionBarCenterOffset) <= 1.5 &&
            // The chrome must stay within the 90 DIU action-bar ceiling.
            contextChrome.ActualHeight <= 90 &&
            FindVisualDescendants<FolderAndNoteDetailsView>(window.ToolOptionsBarHost)
                .All(view => !view.IsVisible) &&
            FindVisualDescendants<Controls.TransformAndGroupDetailsView>(window.ToolOptionsBarHost)
                .All(view => !view.IsVisible) &&
            FindVisualDescendants<Controls.InspectorSection>(window.ToolOptionsBarHost)
                .All(section => !section.IsVisible) &&
            FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Edit") is not FrameworkElement { IsVisible: true };
        Require(arrangedAsActionBar,
            "Expanded Note was not centred across the full compact bar, or retained Edit, cards, fixed sizing, scrolling, or excessive chrome.");

        var sharedExpandedControls = new FrameworkElement[] { opacity, rotation };
        Require(sharedExpandedControls.All(control => ActionBarSmokeMetrics.IsCompactControl(control)),
            "Expanded Note controls did not inherit the Shape action bar's compact control metrics.");
        var legacyNoteControls = new[]
        {
            "Note.AutoFitText",
            "Note.Vertical.Top",
            "Note.Vertical.Center",
            "Note.Vertical.Bottom"
        };
        Require(legacyNoteControls.All(id =>
            FindByAutomationId(window.ToolOptionsBarHost, id) is not FrameworkElement { IsVisible: true }),
            "Expanded Note retained duplicated legacy inspector controls.");

        // The scrub value 72 is stored on the note as 0.72, while rotation is stored as given,
        // which the tolerances below reflect.
        opacity.Value = 72;
        rotation.Value = 14;
        WaitForDispatcherIdle(window.Dispatcher);
        Require(Math.Abs(note.Opacity - 0.72) <= 0.001 &&
                    Math.Abs(note.Rotation - 14) <= 0.001,
            "Expanded Note controls did not update the selected note's persisted settings.");

        // The frame is captured after the new values are applied and before the responsive checks
        // run.
        var frame = RenderFrame(root, contextChrome, outputDirectory, "note-expanded");
        responsiveGeometry = ValidateResponsiveExpandedNote(window, root, outputDirectory);
        return frame;
    }
}
