/*
 * Smoke-checks the 3D model material texture slots inside a live window. It loads a one-triangle
 * OBJ into an image item, opens the Materials drop-down in the tool options bar, and asserts the
 * popup geometry, slot layout, labels and which controls are absent. It then drives a slot pick
 * through the view's path-picker override, checks the import and thumbnail, clears the slot with a
 * synthetic right-click, and runs a per-extension matrix that imports, thumbnails, packages,
 * validates, materializes and re-decodes each supported texture format. Probe images, the OBJ and
 * a validator JSON summary are written into the output directory. UI steps wait for dispatcher
 * idle before reading layout, and the Colour slot is assigned, cleared, reused by the format
 * matrix and left cleared, so the order of calls matters.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;
using InRef.ViewModels;
using Path = System.IO.Path;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class ContextBarVisualSmokeHarness
{
    /// <summary>
    /// Runs the whole texture-slot scenario for one model item and appends one rendered popup frame
    /// to frames. It ends by closing the picker, dropping the override and stopping model
    /// inspection, so later smoke steps start from a closed bar.
    /// </summary>
    private static void ValidateMeshTextureSlots(
        MainWindow window,
        FrameworkElement root,
        MainViewModel viewModel,
        ImageItemViewModel item,
        string outputDirectory,
        ICollection<RenderedFrame> frames)
    {
        // The validator contract check uses no UI, so it runs before any window state is touched
        // and writes its JSON summary first.
        ValidateModelTexturePackageValidatorContract(outputDirectory);
        // A single triangle with one texture coordinate per vertex gives the item a valid textured
        // mesh with as little geometry as possible.
        var modelPath = Path.Combine(outputDirectory, "mesh-texture-slot-probe.obj");
        File.WriteAllText(
            modelPath,
            "v -0.5 -0.5 0\n" +
            "v 0.5 -0.5 0\n" +
            "v 0 0.5 0\n" +
            "vt 0 0\n" +
            "vt 1 0\n" +
            "vt 0.5 1\n" +
            "f 1/1 2/2 3/3\n");
        // Swapping the item's source to the OBJ is what makes the tool options bar switch to the
        // 3D context read on the next line.
        item.ReplaceModelSource(modelPath);

        var context = viewModel.ToolOptionsBar.Content as Model3DOptionsBarContext
            ?? throw new InvalidOperationException("The mesh texture smoke did not resolve the 3D action-bar context.");
        // Both the count and the ordered (Label, SlotKey) pairs must match MeshTextureSlots, so a
        // reordered or renamed slot fails even when the count is right.
        Require(
            context.TextureSlots.Count == MeshTextureSlots.Length &&
            context.TextureSlots.Select(slot => (slot.Label, slot.SlotKey)).SequenceEqual(MeshTextureSlots),
            "The model material context did not expose the six requested texture slots in canonical order.");

        // Single with the IsVisible filter fails if no 3D action-bar view is showing, or if more
        // than one is.
        var actionBarView = FindVisualDescendants<Model3DOptionsBarView>(window.ToolOptionsBarHost)
            .Single(control => control.IsVisible);

        var materialPicker = FindByAutomationId(window.ToolOptionsBarHost, "ToolOptions.Model3D.Materials") as EditorDropDownButton
            ?? throw new InvalidOperationException("The polished 3D action bar is missing its Materials picker.");
        // Opening the drop-down, draining the dispatcher and running layout must happen before the
        // template lookups below, or the named popup parts may not exist yet or may have no size.
        materialPicker.IsDropDownOpen = true;
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        materialPicker.ApplyTemplate();
        // The picker's PART_Popup is the shared EditorPopupSurface, whose own template holds both
        // the chrome and a second PART_Popup that is the real WPF Popup hosting the visual tree.
        var materialPickerPopupSurface = materialPicker.Template.FindName("PART_Popup", materialPicker) as EditorPopupSurface;
        materialPickerPopupSurface?.ApplyTemplate();
        var materialPickerChrome = materialPickerPopupSurface?.Template.FindName("PopupChrome", materialPickerPopupSurface) as EditorPopupChrome;
        var materialPickerWindowPopup = materialPickerPopupSurface?.Template.FindName("PART_Popup", materialPickerPopupSurface) as Popup;
        var popupVisual = materialPickerWindowPopup?.Child as FrameworkElement;
        // Besides checking that every layer of the popup is open and visible, this requires that
        // opening the picker did not start a model inspection.
        Require(
            materialPicker.IsDropDownOpen &&
                materialPickerPopupSurface is not null &&
                materialPickerPopupSurface.IsOpen &&
                materialPickerWindowPopup is not null &&
                materialPickerWindowPopup.IsOpen &&
                popupVisual is not null &&
                popupVisual.IsVisible &&
                !viewModel.HasActiveModelInspection,
            "The model Materials picker did not open through the shared anchored popup surface.");
        popupVisual.UpdateLayout();
        ValidateActionBarPopupGeometry(
            materialPickerChrome ?? throw new InvalidOperationException("The Materials picker is missing shared action-bar popup chrome."),
            materialPicker,
            "Mesh materials");
        var materialContent = materialPicker.DropDownContent as FrameworkElement;
        var materialSurface = materialPickerChrome.Surface;
        // The content must stay within 238 px and the body within 246 px, and the chrome must be
        // wider than the body by exactly its left plus right shadow margins, within 0.5 px. For
        // example, a 240 px body with 12 px margins on each side needs a 264 px chrome.
        Require(
            materialContent is not null &&
            materialContent.ActualWidth is > 0 and <= 238 &&
            materialSurface is not null &&
            materialSurface.ActualWidth is > 0 and <= 246 &&
            Math.Abs((materialPickerChrome!.ActualWidth - materialSurface.ActualWidth) -
                (materialPickerChrome.ShadowMargin.Left + materialPickerChrome.ShadowMargin.Right)) <= 0.5,
            "The mesh Materials picker lost its compact content or shared shadow clearance " +
            $"(content={materialContent?.ActualWidth:0.##}, body={materialSurface?.ActualWidth:0.##}, " +
            $"popup={materialPickerChrome?.ActualWidth:0.##}).");
        // Each slot is looked up by an automation id built from its label, and a missing button
        // throws at once with the slot name.
        var slotButtons = MeshTextureSlots
            .Select(slot => FindByAutomationId(popupVisual!, $"ToolOptions.Model3D.Texture.{slot.Label}") as Button
                ?? throw new InvalidOperationException($"The {slot.Label} texture slot is missing."))
            .ToArray();
        var labels = MeshTextureSlots
            .Select(slot => FindByAutomationId(popupVisual!, $"ToolOptions.Model3D.Texture.{slot.Label}.Label") as TextBlock
                ?? throw new InvalidOperationException($"The {slot.Label} texture slot label is missing."))
            .ToArray();
        // Every slot button must be visible, square within 0.1 px and between 36 and 40 px wide,
        // and the visible label texts must match the slot labels in order.
        Require(
            slotButtons.All(button => button.IsVisible &&
                Math.Abs(button.ActualWidth - button.ActualHeight) <= 0.1 &&
                button.ActualWidth is >= 36 and <= 40) &&
            labels.Select(label => label.Text).SequenceEqual(MeshTextureSlots.Select(slot => slot.Label)),
            "Texture slots are not compact square targets with the requested visible names.");
        // Bounds are taken relative to the popup visual, so the layout check below does not depend
        // on where the popup sits on screen.
        var slotBounds = slotButtons.Select(button => BoundsIn(button, popupVisual!)).ToArray();
        // Slots 0 to 2 must step left to right, and slot 3 must start a new row: aligned with slot
        // 0 within 1 px and wholly below it.
        Require(
            slotBounds[0].Left < slotBounds[1].Left &&
            slotBounds[1].Left < slotBounds[2].Left &&
            Math.Abs(slotBounds[0].Left - slotBounds[3].Left) <= 1 &&
            slotBounds[3].Top > slotBounds[0].Bottom,
            "Texture slots are not arranged as a compact three-by-two picker.");
        // These automation ids must be absent from the popup, so the picker offers no height,
        // ambient occlusion or parallax controls.
        Require(
            FindByAutomationId(popupVisual!, "ToolOptions.Model3D.Texture.Height") is null &&
            FindByAutomationId(popupVisual!, "ToolOptions.Model3D.Texture.AmbientOcclusion") is null &&
            FindByAutomationId(popupVisual!, "ToolOptions.Model3D.ParallaxOcclusion") is null &&
            FindByAutomationId(popupVisual!, "ToolOptions.Model3D.ParallaxDepth") is null,
            "The minimal texture picker still exposes Height, AO, or height-dependent parallax controls.");

        // The checkerboard probe PNG is what the overridden picker will hand back for the clicked
        // slot.
        var probePath = WriteMeshTextureProbe(outputDirectory);
        var pickedSlot = string.Empty;
        // The override replaces the file dialog: it records the slot key, closes the drop-down as
        // a dialog would, and returns the probe path. The check below needs the drop-down open
        // again, so the pick flow itself must reopen it.
        actionBarView.TexturePathPickerOverride = slotKey =>
        {
            pickedSlot = slotKey;
            materialPicker.IsDropDownOpen = false;
            return probePath;
        };

        // Raising ClickEvent directly on the first slot button runs its click handlers without
        // synthesizing mouse input.
        slotButtons[0].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, slotButtons[0]));
        WaitForDispatcherIdle(window.Dispatcher);
        // The thumbnail loads asynchronously, so the slot's HasThumbnail flag is polled for up to
        // eight seconds instead of being read once.
        WaitForMeshTextureCondition(
            () => context.TextureSlots[0].HasThumbnail,
            window.Dispatcher,
            TimeSpan.FromSeconds(8),
            "The Colour slot did not receive its thumbnail through the view-owned lazy loader.");
        Layout(root);
        popupVisual!.UpdateLayout();

        var thumbnail = FindByAutomationId(popupVisual!, "ToolOptions.Model3D.Texture.Colour.Thumbnail") as Rectangle;
        var brush = thumbnail?.Fill as ImageBrush;
        var source = brush?.ImageSource as BitmapSource;
        // Picking the first slot must report the BaseColor key, set both the material path and the
        // asset id, show a thumbnail decoded to at most 64 px on each side, and keep the same bar
        // context and open drop-down.
        Require(
            string.Equals(pickedSlot, "BaseColor", StringComparison.Ordinal) &&
            item.ModelMaterial.BaseColorPath.Length > 0 &&
            item.ModelMaterial.BaseColorAssetId.Length > 0 &&
            thumbnail is { IsVisible: true } &&
            source is { PixelWidth: > 0 and <= 64, PixelHeight: > 0 and <= 64 } &&
            ReferenceEquals(viewModel.ToolOptionsBar.Content, context) &&
            materialPicker.IsDropDownOpen,
            "Picking the Colour slot did not import and show a thumbnail in place.");
        // Opening with FileShare.None fails if any other handle still holds the imported file, so
        // this empty block asserts that import and thumbnail loading released it.
        using (File.Open(item.ModelMaterial.BaseColorPath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
        }
        // No visible, non-blank text in the popup may contain the probe's full path or file name,
        // or equal "None", case-insensitively.
        Require(
            FindVisualDescendants<TextBlock>(popupVisual!)
                .Where(text => text.IsVisible && !string.IsNullOrWhiteSpace(text.Text))
                .Select(text => text.Text)
                .All(text => !text.Contains(probePath, StringComparison.OrdinalIgnoreCase) &&
                             !text.Contains(Path.GetFileName(probePath), StringComparison.OrdinalIgnoreCase) &&
                             !string.Equals(text, "None", StringComparison.OrdinalIgnoreCase)),
            "The texture picker still presents a texture path, filename, or None placeholder.");
        frames.Add(RenderDetachedFrame(
            popupVisual!,
            outputDirectory,
            "mesh-materials"));

        // A right-button mouse-up routed from the thumbnail rectangle is the gesture that clears a
        // slot; the test later reads Handled to confirm a handler took it.
        var rightPulse = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right)
        {
            RoutedEvent = Mouse.MouseUpEvent,
            Source = thumbnail,
        };
        thumbnail!.RaiseEvent(rightPulse);
        WaitForDispatcherIdle(window.Dispatcher);
        // Clearing must happen in place: path, asset id, slot flags and brush image all empty,
        // while the context instance and open drop-down stay unchanged. The message lists each
        // flag so a failure shows which part did not clear.
        Require(
            rightPulse.Handled &&
            string.IsNullOrWhiteSpace(item.ModelMaterial.BaseColorPath) &&
            string.IsNullOrWhiteSpace(item.ModelMaterial.BaseColorAssetId) &&
            context.TextureSlots[0] is { HasAssignedTexture: false, HasThumbnail: false } &&
            (thumbnail.Fill as ImageBrush)?.ImageSource is null &&
            ReferenceEquals(viewModel.ToolOptionsBar.Content, context) &&
            materialPicker.IsDropDownOpen,
            $"Right-clicking the Colour slot did not clear its texture and thumbnail in place. " +
            $"handled={rightPulse.Handled}, pathEmpty={string.IsNullOrWhiteSpace(item.ModelMaterial.BaseColorPath)}, " +
            $"assetEmpty={string.IsNullOrWhiteSpace(item.ModelMaterial.BaseColorAssetId)}, " +
            $"slotAssigned={context.TextureSlots[0].HasAssignedTexture}, slotThumbnail={context.TextureSlots[0].HasThumbnail}, " +
            $"contextStable={ReferenceEquals(viewModel.ToolOptionsBar.Content, context)}, popupOpen={materialPicker.IsDropDownOpen}.");
        // The format matrix reuses the live context and item, so it must run after the right-click
        // check has left the Colour slot empty.
        ValidateMeshTextureFormats(context, item, outputDirectory, window.Dispatcher);

        var portraitPath = WriteMeshTexturePortraitProbe(outputDirectory);
        // A standalone slot view model tests thumbnail bounding without involving the popup.
        var portraitSlot = new ModelTextureSlotViewModel("PortraitProbe", "Portrait probe");
        portraitSlot.SetSourcePath(portraitPath);
        WaitForMeshTextureTask(
            portraitSlot.LoadThumbnailAsync(CancellationToken.None),
            window.Dispatcher,
            TimeSpan.FromSeconds(8));
        var portraitThumbnail = portraitSlot.Thumbnail;
        // The 1 by 10,000 probe must yield a WriteableBitmap whose longer side is at most 64 px,
        // and the ingress policy must return 1 for the arguments 10,000, 1 and 64.
        Require(
            portraitThumbnail is not null &&
            Math.Max(portraitThumbnail.PixelWidth, portraitThumbnail.PixelHeight) <= 64 &&
            portraitThumbnail is WriteableBitmap &&
            BoundedImageIngressPolicy.GetOrientationSafeDecodeWidth(10_000, 1, 64) == 1,
            "An extreme portrait texture was not bounded to the thumbnail's longest edge.");
        var reusedPortraitThumbnail = portraitSlot.Thumbnail;
        // A second load of an unchanged source must complete synchronously and keep the same
        // bitmap instance, which shows it was not decoded again.
        Require(
            portraitSlot.LoadThumbnailAsync(CancellationToken.None).IsCompletedSuccessfully &&
            ReferenceEquals(reusedPortraitThumbnail, portraitSlot.Thumbnail),
            "Reopening the Materials picker unnecessarily decoded an unchanged thumbnail.");

        // Teardown mirrors setup: drop the override, close the picker, then stop inspection and
        // drain the dispatcher.
        actionBarView.TexturePathPickerOverride = null;
        materialPicker.IsDropDownOpen = false;
        viewModel.StopActiveModelInspection(false);
        WaitForDispatcherIdle(window.Dispatcher);
    }

    /// <summary>
    /// Imports one probe per supported extension into the Colour slot and follows each through
    /// thumbnail, renderer fallback, packaging, validation, cache restore and decode. It then
    /// checks the TGA fixture's first pixel and clears the slot.
    /// </summary>
    private static void ValidateMeshTextureFormats(
        Model3DOptionsBarContext context,
        ImageItemViewModel item,
        string outputDirectory,
        Dispatcher dispatcher)
    {
        var fixtures = WriteMeshTextureFormatProbes(outputDirectory);
        // The fixtures must list exactly the supported extensions in the same order, so adding a
        // format without a fixture fails here.
        Require(
            fixtures.Select(fixture => fixture.Extension).SequenceEqual(ModelTextureFileSupport.SupportedExtensions),
            "The texture format smoke fixtures drifted from the slot picker's supported extension contract.");
        // The open-file filter must name every supported extension, must not include a "*.*"
        // wildcard, and none of the listed formats may count as supported.
        Require(
            ModelTextureFileSupport.SupportedExtensions.All(extension =>
                ModelTextureFileSupport.OpenFileDialogFilter.Contains("*" + extension, StringComparison.OrdinalIgnoreCase)) &&
            !ModelTextureFileSupport.OpenFileDialogFilter.Contains("*.*", StringComparison.Ordinal) &&
            new[] { ".dds", ".exr", ".hdr", ".ktx", ".ktx2" }
                .All(extension => !ModelTextureFileSupport.IsSupportedExtension(extension)),
            "The texture picker filter exposes a format without an application-owned decoder.");

        // A small file at an .inref path serves as the packageRoot argument when packaged textures
        // are materialized into the cache.
        var packageRoot = Path.Combine(outputDirectory, "mesh-texture-format-package-anchor.inref");
        File.WriteAllText(packageRoot, "mesh texture format package cache anchor");
        var importService = new InRefModelImportService();
        // The private static TryCreateTextureBrush is reached by reflection, and a missing or
        // renamed method throws before any fixture runs.
        var fallbackMethod = typeof(Model3DPreviewService).GetMethod(
            "TryCreateTextureBrush",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            ?? throw new InvalidOperationException("The WPF model texture fallback could not be located.");

        foreach (var fixture in fixtures)
        {
            // Each pass overwrites the BaseColor slot, so every fixture is checked alone against
            // the same material fields.
            context.SetTexture("BaseColor", fixture.Path);
            var imported = item.ModelMaterial.BaseColorPath;
            // The imported managed copy must exist, keep the fixture's extension (compared
            // case-insensitively) and come with an asset id.
            Require(
                !string.IsNullOrWhiteSpace(imported) &&
                File.Exists(imported) &&
                string.Equals(Path.GetExtension(imported), fixture.Extension, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(item.ModelMaterial.BaseColorAssetId),
                $"The {fixture.Extension} slot texture was not imported with its real extension intact.");

            // Thumbnails are reloaded through the context each time, and WicDecode must read back
            // the fixture's own pixel size from the imported file.
            WaitForMeshTextureTask(context.LoadTextureThumbnailsAsync(CancellationToken.None), dispatcher, TimeSpan.FromSeconds(8));
            var thumbnail = context.TextureSlots[0].Thumbnail;
            Require(
                thumbnail is { PixelWidth: > 0 and <= 64, PixelHeight: > 0 and <= 64 } &&
                WicDecode.TryReadPixelSize(imported, out var decodedWidth, out var decodedHeight, out _) &&
                decodedWidth == fixture.Width &&
                decodedHeight == fixture.Height,
                $"The {fixture.Extension} slot texture did not produce a bounded thumbnail from managed storage.");

            // The fallback is invoked with the imported path and a null second argument, and it
            // must return an ImageBrush over a non-empty bitmap.
            var fallbackResult = fallbackMethod.Invoke(null, [imported, null]);
            var fallbackImage = (fallbackResult as ImageBrush)?.ImageSource as BitmapSource;
            Require(
                fallbackImage is { PixelWidth: > 0, PixelHeight: > 0 },
                $"The WPF model renderer fallback could not create a brush for {fixture.Extension}.");
            using (File.Open(imported, FileMode.Open, FileAccess.Read, FileShare.None))
            {
            }

            // Single requires exactly one model-texture record whose packed id matches the slot's
            // asset id, case-insensitively.
            var record = importService.BuildAssetRecords(item)
                .Single(record => record.Kind == PackedAssetKind.ModelTexture &&
                    string.Equals(record.PackedAssetId, item.ModelMaterial.BaseColorAssetId, StringComparison.OrdinalIgnoreCase));
            // The packed record must keep the fixture's extension, use the MIME type
            // ModelTextureFileSupport maps it to, and carry non-empty encoded bytes.
            Require(
                string.Equals(record.Extension, fixture.Extension, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(record.MimeType, ModelTextureFileSupport.GetMimeType(fixture.Extension), StringComparison.OrdinalIgnoreCase) &&
                record.TransientEncodedBytes is { Length: > 0 },
                $"The {fixture.Extension} slot texture was not packaged with a truthful extension and MIME type.");
            var validationReport = new InRefPackageValidationReport();
            InRefPackageValidator.ValidateModelTextureAssetMetadata(validationReport, record);
            // Only the extension-invalid code fails here; other issues from the same validation
            // are not checked at this step.
            Require(
                !validationReport.Issues.Any(issue => string.Equals(
                    issue.Code,
                    "model_texture_extension_invalid",
                    StringComparison.Ordinal)),
                $"The package validator rejected canonical model texture extension {fixture.Extension}.");
            // Writing the packed record back out under the anchor must give a file with the same
            // extension and the same decoded pixel size.
            var materializedPath = importService.MaterializeTextureAssetToCache(packageRoot, record);
            Require(
                File.Exists(materializedPath) &&
                string.Equals(Path.GetExtension(materializedPath), fixture.Extension, StringComparison.OrdinalIgnoreCase) &&
                WicDecode.TryReadPixelSize(materializedPath, out var packagedWidth, out var packagedHeight, out _) &&
                packagedWidth == fixture.Width &&
                packagedHeight == fixture.Height,
                $"The packaged {fixture.Extension} slot texture did not restore through the shared decoder.");
            // Decoding at the fixture's own width asks for a full-size decode, and the result must
            // not be the decoder's failure placeholder.
            var renderTask = WicDecode.DecodeToWidthAsync(materializedPath, fixture.Width, CancellationToken.None);
            WaitForMeshTextureTask(renderTask, dispatcher, TimeSpan.FromSeconds(8));
            Require(
                !WicDecode.IsFailurePlaceholder(renderTask.GetAwaiter().GetResult()),
                $"The restored {fixture.Extension} slot texture decoded to a failure placeholder.");
            // A second exclusive open shows that decoding the restored cache file left no handle
            // on it.
            using (File.Open(materializedPath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
            }
        }

        // Single requires exactly one fixture with the .targa extension, which is decoded at full
        // width for the channel check.
        var alpha = fixtures.Single(fixture => fixture.Extension == ".targa");
        var showTask = WicDecode.DecodeToWidthAsync(alpha.Path, alpha.Width, CancellationToken.None);
        WaitForMeshTextureTask(showTask, dispatcher, TimeSpan.FromSeconds(8));
        // Converting to Bgra32 gives a known byte order, so the copied pixel reads as blue, green,
        // red, alpha.
        var normalized = new FormatConvertedBitmap(
            showTask.GetAwaiter().GetResult(),
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            0);
        // Only the pixel at (0,0) is copied into center; its three colour bytes must be equal and
        // its alpha must be 255.
        var center = new byte[4];
        normalized.CopyPixels(new Int32Rect(0, 0, 1, 1), center, stride: 4, offset: 0);
        Require(
            center[0] == center[1] &&
            center[1] == center[2] &&
            center[3] == 255,
            "The 8-bit RLE grayscale TGA mask did not expand to opaque neutral BGRA channels.");

        // Setting an empty path is the same clear the right-click used, and both material fields
        // must end up empty.
        context.SetTexture("BaseColor", string.Empty);
        Require(
            string.IsNullOrWhiteSpace(item.ModelMaterial.BaseColorPath) &&
            string.IsNullOrWhiteSpace(item.ModelMaterial.BaseColorAssetId),
            "The format matrix did not leave the Colour slot cleared.");
    }

    /// <summary>
    /// Runs the package validator against hand-built model-texture records and writes a JSON
    /// summary. Each supported extension must pass with no errors, and a .dds record must raise
    /// model_texture_extension_invalid.
    /// </summary>
    private static void ValidateModelTexturePackageValidatorContract(string outputDirectory)
    {
        foreach (var fileExtension in ModelTextureFileSupport.SupportedExtensions)
        {
            // Apart from the extension and the name built from it, every field is the same for
            // each record, so any error can only come from the extension.
            var canonicalRecord = new PackedAssetRecord
            {
                PackedAssetId = "model-texture-0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF",
                ContentHash = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF",
                Kind = PackedAssetKind.ModelTexture,
                OriginalName = "validator-contract" + fileExtension,
                Extension = fileExtension,
                Width = 1,
                Height = 1,
                BlobLength = 1,
            };
            var report = new InRefPackageValidationReport();
            InRefPackageValidator.ValidateModelTextureAssetMetadata(report, canonicalRecord);
            // On failure the message joins every issue code, so all rejections for that extension
            // are shown together.
            Require(
                !report.HasErrors,
                "The package validator rejected canonical model texture extension " + fileExtension + ": " +
                string.Join("; ", report.Issues.Select(issue => issue.Code)));
        }

        // The rejected record matches the accepted ones except for its .dds extension and name.
        var unsupportedRecord = new PackedAssetRecord
        {
            PackedAssetId = "model-texture-0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF",
            ContentHash = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF",
            Kind = PackedAssetKind.ModelTexture,
            OriginalName = "validator-contract.dds",
            Extension = ".dds",
            Width = 1,
            Height = 1,
            BlobLength = 1,
        };
        var unsupportedReport = new InRefPackageValidationReport();
        InRefPackageValidator.ValidateModelTextureAssetMetadata(unsupportedReport, unsupportedRecord);
        Require(
            unsupportedReport.Issues.Any(issue => string.Equals(
                issue.Code,
                "model_texture_extension_invalid",
                StringComparison.Ordinal)),
            "The package validator accepted an unsupported model texture extension.");
        // The summary records that the accepted extensions passed, lists them, and names the
        // rejected one.
        File.WriteAllText(
            Path.Combine(outputDirectory, "model-texture-package-validator-contract.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                canonicalExtensionsAccepted = true,
                supportedExtensions = ModelTextureFileSupport.SupportedExtensions,
                unsupportedExtensionRejected = unsupportedRecord.Extension,
            }, new JsonSerializerOptions
            {
                WriteIndented = true,
            }));
    }

    /// <summary>
    /// Writes a 32 by 32 opaque BGRA checkerboard PNG for the slot pick and returns its path.
    /// </summary>
    private static string WriteMeshTextureProbe(string outputDirectory)
    {
        const int side = 32;
        var pixels = new byte[side * side * 4];
        for (var y = 0; y < side; y++)
        {
            for (var x = 0; x < side; x++)
            {
                // Each pixel takes 4 bytes in row-major order, so (x=9, y=3) starts at byte
                // (3*32+9)*4 = 420.
                var offset = ((y * side) + x) * 4;
                // Tiles are 8 px squares chosen by parity: at (9,3), 9/8 + 3/8 = 1 is odd, so that
                // pixel gets the second colour set.
                var tile = ((x / 8) + (y / 8)) % 2 == 0;
                pixels[offset] = tile ? (byte)53 : (byte)212;
                pixels[offset + 1] = tile ? (byte)168 : (byte)101;
                pixels[offset + 2] = tile ? (byte)242 : (byte)75;
                pixels[offset + 3] = 255;
            }
        }

        // The stride is side*4 = 128 bytes, one packed BGRA row with no padding.
        var bitmap = BitmapSource.Create(
            side,
            side,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            pixels,
            side * 4);
        // The bitmap is frozen before saving as a PNG.
        bitmap.Freeze();
        var path = Path.Combine(outputDirectory, "mesh-texture-slot-probe.png");
        SavePng(bitmap, path);
        return path;
    }

    /// <summary>
    /// Writes a 1 by 10,000 opaque BGRA PNG, a deliberately extreme portrait, and returns its path.
    /// </summary>
    private static string WriteMeshTexturePortraitProbe(string outputDirectory)
    {
        const int width = 1;
        const int height = 10_000;
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            // With a width of 1, each row holds a single pixel, so the row offset is just y*4.
            var offset = y * 4;
            // Only the blue byte varies, as y modulo 251, so rows differ: y=300 gives 49.
            pixels[offset] = (byte)(y % 251);
            pixels[offset + 1] = 122;
            pixels[offset + 2] = 216;
            pixels[offset + 3] = 255;
        }

        var bitmap = BitmapSource.Create(
            width,
            height,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            pixels,
            width * 4);
        bitmap.Freeze();
        var path = Path.Combine(outputDirectory, "mesh-texture-slot-portrait-probe.png");
        SavePng(bitmap, path);
        return path;
    }
}
