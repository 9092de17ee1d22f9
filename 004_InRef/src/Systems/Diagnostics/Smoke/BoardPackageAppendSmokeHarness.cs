/*
 * Runs an end-to-end check of appending a saved board package into an open board, started by a
 * command-line switch. TryRunFromArgs finds the switch and picks an output directory. It then
 * calls Run and writes a JSON report whether the run passes or fails. Run builds a destination
 * board inside a MainViewModel and writes a source package plus conflicting, cyclic and checkpoint
 * packages. It appends through the FileDrop paste route and then checks placement, styles,
 * hierarchy, links, id uniqueness, atomic rejection, undo/redo, save, and reopening from a moved
 * package. Helper scenarios, each on fresh view models, cover first-board appends,
 * external-reference decisions, linked-folder rollback and moving the source before the first
 * save. Async work is awaited by pumping the WPF dispatcher on the calling thread, and any failed
 * check throws InvalidDataException through Require.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Keeps no state between calls apart from its constants; each scenario that needs a board creates
/// its own MainViewModel, and the view models here are disposed through using declarations when
/// their method returns.
/// </summary>
public static class BoardPackageAppendSmokeHarness
{
    /// <summary>
    /// TryRunFromArgs matches this switch case-insensitively anywhere in the argument list; the
    /// argument right after it is used as the output directory unless it also starts with "--".
    /// </summary>
    public const string CommandLineSwitch = "--board-package-append-smoke";

    /// <summary>
    /// Imported items get new ids, so the checks find them by these names instead.
    /// FindImportedItems uses Single for each name, so a board may hold each of these names only
    /// once when it is called.
    /// </summary>
    private const string GroupName = "Append smoke group";
    private const string TextName = "Append smoke text";
    private const string ImageName = "Append smoke image";
    private const string ShapeName = "Append smoke shape";
    private const string FolderName = "Append smoke folder";
    private const string NoteName = "Append smoke note";
    private const string TableName = "Append smoke table";
    private const string StrokeName = "Append smoke gradient stroke";
    private const string LinkedFolderName = "Append smoke linked folder";
    private const string LinkedMemberName = "Append smoke linked member";
    /// <summary>
    /// The two link colours are the only way AssertLinks tells the imported links apart after their
    /// ids change. They must differ from each other and from the destination link's colour,
    /// 0xFF789ABC, or its Single lookups throw.
    /// </summary>
    private const uint AttachedLinkColor = 0xFF44AAEEu;
    private const uint FreeLinkColor = 0xFFCC7733u;
    private const string RetirementAudioName = "Append smoke retirement audio";
    /// <summary>
    /// Plain asset id of the packed audio added by AssertPreSaveSourceRetirementPortability; it is
    /// compared case-insensitively against the saved package.
    /// </summary>
    private const string RetirementAudioAssetId = "board-append-retirement-audio";
    private const string RetirementModelName = "Append smoke retirement model";
    /// <summary>
    /// These model and preview ids contain "..\..\" segments.
    /// AssertPreSaveSourceRetirementPortability checks that the materialized model and preview
    /// files still stay under the managed cache roots, and that no file appears at the path a plain
    /// join of root and id would give.
    /// </summary>
    private const string RetirementModelAssetId = @"..\..\board-append-retirement-model-escape-sentinel";
    private const string RetirementModelPreviewAssetId = @"..\..\board-append-retirement-model-preview";
    /// <summary>
    /// Bounds every WaitForTask and WaitForCondition call; once it runs out they throw
    /// TimeoutException, which TryRunFromArgs reports as a failure.
    /// </summary>
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Returns false and leaves exitCode at 0 when the switch is absent; otherwise it returns true,
    /// with exitCode 0 on a pass and 1 when any exception escapes Run or the report write.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null argument array is handled as an empty one, so FindIndex returns -1 and the method
        // returns false.
        var values = args ?? [];
        var index = Array.FindIndex(values, value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        // For ["--board-package-append-smoke", "out"] the directory is the full path of "out". For
        // ["--board-package-append-smoke", "--x"], or the switch as the last argument, it is
        // GeneratedArtifactPaths.Diagnostics("board-package-append-smoke"), because TrimStart
        // removes both leading dashes.
        var outputDirectory = index + 1 < values.Length && !values[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(values[index + 1])
            : GeneratedArtifactPaths.Diagnostics(CommandLineSwitch.TrimStart('-'));
        var reportPath = Path.Combine(outputDirectory, "board-package-append-smoke-report.json");

        try
        {
            // The directory must exist before Run, because Run writes its PNG and package files
            // straight into it.
            Directory.CreateDirectory(outputDirectory);
            var report = Run(outputDirectory);
            WriteReport(reportPath, report);
            Console.WriteLine($"BOARD PACKAGE APPEND SMOKE PASSED: {outputDirectory}");
        }
        catch (Exception exception)
        {
            // Writing the failure report is best effort. An error while writing it is swallowed,
            // so the original exception still reaches stderr and the exit code is still set to 1.
            try
            {
                Directory.CreateDirectory(outputDirectory);
                WriteReport(reportPath, new { success = false, exception = exception.ToString() });
            }
            catch
            {
            }

            Console.Error.WriteLine($"BOARD PACKAGE APPEND SMOKE FAILED: {exception}");
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// The order of steps matters. The fixtures and the destination must exist before the source
    /// document is built from destination ids. The rejections run after the FileDrop append so
    /// their baseline includes it, and the single Undo assumes they added no history. The move and
    /// reopen come last, after the first save.
    /// </summary>
    private static object Run(string outputDirectory)
    {
        // Both PNGs are 64x48 but have different solid colours, so their bytes and SHA-256 hashes
        // differ; CreateConflictDocument later pairs the second one's bytes with the first one's
        // asset id.
        var imagePath = WritePng(outputDirectory, "shared.png", 64, 48, 0xFF316EA8u);
        var conflictingImagePath = WritePng(outputDirectory, "conflicting.png", 64, 48, 0xFFA83B31u);
        var linkedFolderPath = Path.Combine(outputDirectory, "linked-root");
        var linkedMemberDirectory = Path.Combine(linkedFolderPath, "nested");
        Directory.CreateDirectory(linkedMemberDirectory);
        var linkedMemberPath = WritePng(linkedMemberDirectory, "linked.png", 32, 24, 0xFF4F8D5Au);
        var sourcePackagePath = Path.Combine(outputDirectory, "source-board.inref");
        // The checkpoint is a byte-for-byte copy of the validated source package, so its rejection
        // can only depend on its ".inref.autosave" path and not on its contents.
        var recoveryCheckpointPath = Path.Combine(outputDirectory, "source-board.inref.autosave");
        var conflictingPackagePath = Path.Combine(outputDirectory, "conflicting-board.inref");
        var cyclicPackagePath = Path.Combine(outputDirectory, "cyclic-hierarchy-board.inref");
        var destinationPath = Path.Combine(outputDirectory, "destination-board.inref");

        // This directory is meant to hold nothing but the moved destination package; the check
        // after File.Move requires exactly one file in it.
        var portableDirectory = Path.Combine(outputDirectory, "portable");
        Directory.CreateDirectory(portableDirectory);
        var movedDestinationPath = Path.Combine(portableDirectory, "moved-board.inref");

        // Startup recovery is suppressed and the board cleared, so the destination holds only the
        // objects added below and the later counts are exact.
        using var viewModel = new MainViewModel(suppressStartupRecovery: true);
        viewModel.Board.Clear();
        var originalTab = viewModel.ActiveBoardTab;
        var originalTabCount = viewModel.BoardTabs.Count;
        // FilePath, palette and settings are set before the append so the checks after it can show
        // that the append kept them.
        viewModel.Board.FilePath = destinationPath;

        // Each destination value differs from the source document's: two palette colours, GridStep
        // 91, SnapStep 29, SnapEnabled false, UseRelativePaths true and AutoParentOnDrop true. A
        // source setting that leaked into the destination would therefore fail the preference
        // checks.
        var paletteBeforeImport = new uint[] { 0xFF102030u, 0xFF405060u, 0xFF708090u };
        viewModel.Board.LoadColorPalette(paletteBeforeImport);
        viewModel.Board.Settings.UseRelativePaths = false;
        viewModel.Board.Settings.ShowGrid = true;
        viewModel.Board.Settings.GridStep = 37;
        viewModel.Board.Settings.SnapEnabled = true;
        viewModel.Board.Settings.SnapStep = 13;
        viewModel.Board.Settings.AutoParentOnDrop = false;

        // A top-level sentinel and a valid attached link make preservation observable even though these
        // objects are outside the appended package.
        var destinationSentinel = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 180, 90, false, false, false, null)
        {
            Name = "Destination sentinel",
            Kind = ImageItemViewModel.BoardObjectKind.Text,
            TextContent = "Keep me exactly where I am",
            TextSize = 31,
            X = -420,
            Y = -180,
            Z = viewModel.Board.NextZ(),
            TintArgb = 0xFF243447u,
            OutlinerSortIndex = 4
        };
        // The sentinel's id is later reused as the source group's id, so the append must give that
        // source item a new id rather than overwrite this object.
        viewModel.Board.Add(destinationSentinel, markDirty: true, autoAssignName: false);

        // This image points at the same PNG bytes the source package packs, so the source image
        // and this one can end up sharing one packed asset.
        var destinationImage = new ImageItemViewModel(imagePath, FileStamp.FromPath(imagePath), 64, 48, false, false, false, null)
        {
            Name = "Destination shared image",
            Kind = ImageItemViewModel.BoardObjectKind.Image,
            X = -120,
            Y = 40,
            Z = viewModel.Board.NextZ(),
            ImageFrameArgb = 0xFF11CC88u,
            ImageFrameThicknessPx = 3.5,
            OutlinerSortIndex = 8
        };

        // A valid package encoder initialises the pixel bytes and preview that must be reused.
        const string sharedAssetId = "board-append-shared-primary";
        var importFormat = new InRefImageImportService();
        importFormat.InitializePackedImage(destinationImage, imagePath, previewDecodeWidth: 128);
        // The asset id and content hash are set to exactly what CreateSourceDocument writes for
        // the source's primary asset. Same id plus same hash is the compatible case the append
        // must reuse, which the check after the append and the single-emission checks after save
        // confirm.
        destinationImage.PackedAssetId = sharedAssetId;
        var imageBytes = File.ReadAllBytes(imagePath);
        var imageHash = Hash(imageBytes);
        destinationImage.PackedContentHash = imageHash;
        viewModel.Board.Add(destinationImage, markDirty: true, autoAssignName: false);

        // A deterministic raster document lets the complete destination-mutation state include its
        // layer/document fingerprints, not merely object positions and paths.
        var rasterPixels = Enumerable.Range(0, 16)
            .SelectMany(index => new[] { (byte)(20 + index), (byte)(80 + index), (byte)(140 + index), (byte)255u })
            .ToArray();
        // Sixteen pixels of four bytes each give 64 bytes, which is exactly the 4x4 layer; for
        // example pixel 3 holds 23, 83, 143, 255. The asset ids are arbitrary text that
        // PackedStateFingerprint folds into the mutation snapshot.
        var rasterLayer = new RasterLayerViewModel(Guid.NewGuid(), "Fingerprint layer", 4, 4, rasterPixels)
        {
            PixelAssetId = "raster-layer-before-preflight"
        };
        var rasterDocument = new RasterDocumentViewModel(4, 4, [rasterLayer], "fingerprint.psd")
        {
            OriginalSourceAssetId = "raster-source-before-preflight"
        };
        // This item has no file path and exists only so the raster document, packed ids and
        // preview and poster bytes are part of every MutationState taken from the board.
        var destinationRasterItem = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 4, 4, false, false, false, null)
        {
            Name = "Destination raster fingerprint",
            Kind = ImageItemViewModel.BoardObjectKind.Image,
            X = -40,
            Y = -240,
            Z = viewModel.Board.NextZ(),
            RasterDocument = rasterDocument,
            PackedAssetId = "raster-primary-before-preflight",
            PackedPreviewAssetId = "raster-preview-before-preflight",
            PackedPosterAssetId = "poster-id-before-preflight",
            PackedContentHash = "raster-hash-before-preflight"
        };
        // Set so ByteFingerprint gives "5:<hash>" rather than "null" for both buffers, so any
        // change to them during a rejected append changes the snapshot.
        destinationRasterItem.SetPackedPreviewBytes([1, 3, 5, 7, 9]);
        destinationRasterItem.SetPackedPosterBytes([2, 4, 6, 8, 10]);
        viewModel.Board.Add(destinationRasterItem, markDirty: true, autoAssignName: false);

        // The destination link joins the sentinel and the image; its id is later reused for a
        // source link, and its colour is checked after the append to show it kept its ends.
        var destinationLink = new BoardLinkViewModel
        {
            FromId = destinationSentinel.Id,
            FromPort = BoardLinkViewModel.Port.Right,
            ToId = destinationImage.Id,
            ToPort = BoardLinkViewModel.Port.Left,
            ColorArgb = 0xFF789ABCu
        };
        viewModel.Board.AddLink(destinationLink, markDirty: true, updateSelection: true);

        // Selection is part of MutationState, so a rejected append that changed the selection
        // would fail the atomicity checks.
        viewModel.Board.ReplaceSelectionWithSingleItem(destinationImage);
        // InitializePackedImage produced these preview bytes; they and the preview id are copied
        // into the source document, so the source's preview asset is identical to the
        // destination's and can be reused under the same id.
        var destinationTransientPreview = destinationImage.GetPackedPreviewBytes()
            ?? throw new InvalidDataException("The destination fixture did not generate packed preview bytes.");
        // The first three arguments make source ids collide with destination ids: the group takes
        // the sentinel's id, the packed image takes the destination image's id, and the attached
        // link takes the destination link's id.
        var sourceDocument = CreateSourceDocument(
            destinationSentinel.Id,
            destinationImage.Id,
            destinationLink.Id,
            sharedAssetId,
            imageHash,
            imageBytes,
            destinationImage.PackedPreviewAssetId!,
            destinationTransientPreview,
            linkedFolderPath,
            linkedMemberPath);
        // Save writes the two TransientEncodedBytes buffers as the package's asset blobs, which
        // the hash-checked validation below then reads back.
        InRefProjectFormat.Save(sourcePackagePath, sourceDocument);

        File.Copy(sourcePackagePath, recoveryCheckpointPath, overwrite: true);

        // verifyBlobHashes makes the validator hash the stored blobs as well, so a wrong hash
        // written by CreateSourceDocument would stop the run here.
        var sourceValidation = InRefPackageValidator.Validate(sourcePackagePath, verifyBlobHashes: true);
        Require(!sourceValidation.HasErrors, "The authored source fixture package failed validation: " + IssueSummary(sourceValidation));

        // Same asset id as the shared asset but the bytes of the other PNG, so the hash differs
        // and an append of this package must be rejected as a collision.
        var conflictingDocument = CreateConflictDocument(sharedAssetId, File.ReadAllBytes(conflictingImagePath));
        InRefProjectFormat.Save(conflictingPackagePath, conflictingDocument);
        // The cyclic document is written as a raw zip rather than through InRefProjectFormat.Save,
        // so the cycle reaches the append's own gate unchanged.
        WriteLegacyBoardPackage(cyclicPackagePath, CreateCyclicHierarchyDocument());
        // The first-board checks reuse the conflicting package as the valid one, since it holds
        // exactly one item, and the cyclic package as the invalid one.
        AssertZeroBoardAppendLifecycle(outputDirectory, conflictingPackagePath, cyclicPackagePath);
        var cyclicLayout = InRefProjectFormat.Load(cyclicPackagePath);
        // Runs the hierarchy validator directly on the loaded items, so the later parent_cycle
        // message from the append can be matched to a known issue code.
        var cyclicValidation = BoardDocumentHierarchyValidator.Validate(cyclicLayout.Items);
        Require(
            cyclicValidation.Issues.Any(issue => string.Equals(issue.Code, "parent_cycle", StringComparison.Ordinal)),
            "Package validation did not identify the authored canvas-parent cycle.");

        // Snapshots taken before the append; they are used for the preservation checks just after
        // it and again after Undo.
        var paletteBeforeAppend = viewModel.Board.ColorPaletteArgb.ToArray();
        var destinationItemIdsBefore = viewModel.Board.Items.Select(item => item.Id).OrderBy(id => id).ToArray();
        var destinationLinkIdsBefore = viewModel.Board.Links.Select(link => link.Id).OrderBy(id => id).ToArray();
        var destinationCountBefore = viewModel.Board.Items.Count;
        var destinationLinkCountBefore = viewModel.Board.Links.Count;

        // A FileDrop DataObject sent through PasteFromDataObjectAsync exercises the paste and drop
        // route rather than calling AppendBoardFromPackageAsync directly.
        var data = new DataObject();
        data.SetData(DataFormats.FileDrop, new[] { sourcePackagePath });
        // The source layout's bounds centre is moved onto this point;
        // CalculateRotationAwareTranslation predicts the move from the same anchor.
        var anchor = new Point(1200, 800);
        WaitForTask(viewModel.PasteFromDataObjectAsync(data, anchor), OperationTimeout, "the real FileDrop board append route");
        Require(viewModel.StatusText.StartsWith("Appended ", StringComparison.Ordinal), "The FileDrop route did not report a successful package append.");
        // The stamp is read before waiting, so the wait only passes once the imported member
        // carries the stamp of the file as it is on disk now.
        var expectedLinkedMemberStamp = FileStamp.FromPath(linkedMemberPath);
        // The append retains its explicit user placement. The materialized destination's authoritative
        // linked-folder stamp/state then still converges exactly like ordinary destination loading.
        WaitForCondition(
            () => viewModel.Board.Items.Any(item =>
                      string.Equals(item.Name, LinkedMemberName, StringComparison.Ordinal) &&
                      item.IsLinkedFolderItem &&
                      item.SourceStamp == expectedLinkedMemberStamp) &&
                  viewModel.StatusText.StartsWith("Linked folders are current:", StringComparison.Ordinal),
            OperationTimeout,
            "the FileDrop append's initial linked-folder reconcile");
        // The active tab must be the same object and the tab count unchanged, so the append cannot
        // have opened the package as a new document.
        Require(ReferenceEquals(viewModel.ActiveBoardTab, originalTab) && viewModel.BoardTabs.Count == originalTabCount,
            "Appending a board changed the active document tab.");
        Require(string.Equals(viewModel.Board.FilePath, destinationPath, StringComparison.OrdinalIgnoreCase),
            "Appending a board replaced the destination file path.");
        Require(viewModel.Board.ColorPaletteArgb.SequenceEqual(paletteBeforeAppend),
            "Appending a board replaced the destination colour palette.");
        Require(viewModel.Board.Settings.ShowGrid && Nearly(viewModel.Board.Settings.GridStep, 37) &&
                viewModel.Board.Settings.SnapEnabled && Nearly(viewModel.Board.Settings.SnapStep, 13) &&
                !viewModel.Board.Settings.UseRelativePaths && !viewModel.Board.Settings.AutoParentOnDrop,
            "Appending a board replaced destination canvas preferences.");
        // The source holds ten items and two links, so the board must grow by exactly those counts
        // with nothing merged or dropped.
        Require(viewModel.Board.Items.Count == destinationCountBefore + sourceDocument.Items.Count,
            "The FileDrop append did not add the complete source item set.");
        Require(viewModel.Board.Links.Count == destinationLinkCountBefore + sourceDocument.Links.Count,
            "The FileDrop append did not add the complete source link set.");

        // Found by its original id, which the source group also carried; this shows the colliding
        // source item did not replace the destination object.
        var sentinel = viewModel.Board.FindItem(destinationSentinel.Id) ?? throw new InvalidDataException("The destination sentinel disappeared during append.");
        Require(sentinel.Name == destinationSentinel.Name && Nearly(sentinel.X, -420) && Nearly(sentinel.Y, -180),
            "The destination sentinel was changed by append.");
        var preservedDestinationImage = viewModel.Board.FindItem(destinationImage.Id) ?? throw new InvalidDataException("The destination image disappeared during append.");
        Require(preservedDestinationImage.Name == destinationImage.Name && Nearly(preservedDestinationImage.X, -120) && Nearly(preservedDestinationImage.Y, 40),
            "The destination image was changed by append.");
        Require(viewModel.Board.Links.Any(link =>
                    link.Id == destinationLink.Id &&
                    link.FromId == destinationSentinel.Id &&
                    link.ToId == destinationImage.Id &&
                    link.ColorArgb == 0xFF789ABCu),
            "The destination link was changed by append.");

        // The dictionary is keyed by name, because every imported id is new.
        var imported = FindImportedItems(viewModel.Board);
        // Both offsets are measured on the group, whose source position is (100, 100); despite its
        // name, frameTranslation holds the Y offset.
        var groupTranslation = imported[GroupName].X - SourceItem(sourceDocument, GroupName).X;
        var frameTranslation = imported[GroupName].Y - SourceItem(sourceDocument, GroupName).Y;
        // The append's placement must match this independent bounds calculation within the 1e-6
        // tolerance of Nearly.
        var expectedTranslation = CalculateRotationAwareTranslation(sourceDocument, anchor);
        Require(Nearly(groupTranslation, expectedTranslation.X) && Nearly(frameTranslation, expectedTranslation.Y),
            $"The source layout was not centered at the drop anchor. Translation was ({groupTranslation}, {frameTranslation}).");

        // Every authored source item, including an invisible Note rectangle, is assigned a fresh unique id
        // and receives exactly the selection-fit layout translation.
        foreach (var source in sourceDocument.Items)
        {
            var item = imported[source.Name];
            // A linked member imported from an unloaded folder is deliberately rebound to its current
            // authoritative reconcile position rather than retaining the authored envelope offset. The
            // preceding content-readiness wait proves the destination state is already stable here.
            if (!string.Equals(source.Name, LinkedMemberName, StringComparison.Ordinal))
            {
                Require(Nearly(item.X - source.X, groupTranslation) && Nearly(item.Y - source.Y, frameTranslation),
                    $"'{source.Name}' did not receive the uniform board translation.");
            }

            // For the group and image this shows the colliding ids were replaced; for the other
            // items it shows ids were not kept merely because they were free.
            Require(item.Id != source.Id, $"'{source.Name}' retained its source object id instead of receiving a new id.");
        }

        // The relative Z-order of the source items is retained.
        var sourceZOrderedNames = sourceDocument.Items.OrderBy(item => item.Z).Select(item => item.Name).ToArray();
        // Source Z values run Table 0, Text 10, Linked folder 15, Note 20, Linked member 25, Shape
        // 30, Stroke 35, Image 40, Group 50 and Folder 60. The imported items sorted by their new
        // Z must give the same name order, though the Z values themselves may change.
        var importedZOrderedNames = imported.Values.OrderBy(item => item.Z).Select(item => item.Name).ToArray();
        Require(sourceZOrderedNames.SequenceEqual(importedZOrderedNames), "The source Z-order was not retained.");

        // The Outliner rows are ordered independently of Z.
        var sourceRows = sourceDocument.Items
            .Where(item => !string.Equals(item.Name, LinkedMemberName, StringComparison.Ordinal))
            .OrderBy(item => item.OutlinerSortIndex ?? int.MaxValue)
            .Select(item => item.Name)
            .ToArray();
        // Source outliner indexes give Folder 0, Text 10, Linked folder 15, Note 20, Shape 30,
        // Stroke 35, Image 40, Table 60 and Group 70, which differs from the Z order. The linked
        // member is left out of both sequences, as it is from the translation check.
        var importedRows = imported.Values
            .Where(item => !string.Equals(item.Name, LinkedMemberName, StringComparison.Ordinal))
            .OrderBy(item => item.OutlinerSortIndex ?? int.MaxValue)
            .Select(item => item.Name)
            .ToArray();
        Require(sourceRows.SequenceEqual(importedRows), "The source outliner order was not retained.");

        // These three checks run again after Redo; the style check also runs after the reopen from
        // the moved package.
        AssertStylesAndHierarchy(imported);
        AssertLinks(viewModel.Board, imported, groupTranslation, frameTranslation, destinationLink.Id, sourceDocument);
        AssertUniqueIds(viewModel.Board);

        // Both the imported image and the destination image must carry the shared id, so the
        // compatible asset was reused rather than given a new id.
        Require(imported[ImageName].PackedAssetId == sharedAssetId && preservedDestinationImage.PackedAssetId == sharedAssetId,
            "The compatible packed image identity was not reused.");

        // Capture the complete destination state so that each rejection below can be proven atomic.
        var rejectionBaseline = CaptureMutationState(viewModel.Board);

        // The anchor differs from the first append, but the collision must be found before any
        // placement, so the board snapshot stays equal.
        var conflicting = WaitForTask(
            viewModel.AppendBoardFromPackageAsync(conflictingPackagePath, new Point(1800, 900)),
            OperationTimeout,
            "the conflicting-asset append rejection");
        Require(!conflicting.Success
                && conflicting.FailureKind == BoardPackageAppendFailureKind.PackedAssetCollision,
            "A conflicting packed asset id was not rejected during preflight.");
        // MutationState is a record, so Equals compares every captured string, id and flag,
        // including dirty state and file path.
        Require(rejectionBaseline.Equals(CaptureMutationState(viewModel.Board)),
            "The conflicting packed asset rejection was not atomic.");

        // The package gate rejects the malformed graph before staging, so the whole board remains unchanged.
        var destinationBeforeHierarchyRejection = CaptureMutationState(viewModel.Board);
        // The cyclic package must fail as InvalidDocument, and its message must name the same
        // parent_cycle code the validator reported earlier.
        var invalidHierarchy = WaitForTask(
            viewModel.AppendBoardFromPackageAsync(cyclicPackagePath, new Point(1850, 950)),
            OperationTimeout,
            "the cyclic-hierarchy append rejection");
        Require(!invalidHierarchy.Success &&
                invalidHierarchy.FailureKind == BoardPackageAppendFailureKind.InvalidDocument &&
                invalidHierarchy.Message.Contains("parent_cycle", StringComparison.Ordinal),
            "A source package with a canvas-parent cycle was not rejected during preflight.");
        Require(destinationBeforeHierarchyRejection.Equals(CaptureMutationState(viewModel.Board)),
            "The cyclic-hierarchy rejection was not atomic.");

        // A checkpoint is deliberately a valid, self-contained board package. The import collection offers
        // no file filter, but an explicit append to it is a forgery/automation input to reject before read.
        var destinationBeforeRecoveryRejection = CaptureMutationState(viewModel.Board);
        // The checkpoint's content already passed validation as the source package, so this
        // rejection must be an InvalidRequest based on the request itself, with "Recovery" in its
        // message.
        var recoveryRejected = WaitForTask(
            viewModel.AppendBoardFromPackageAsync(recoveryCheckpointPath, new Point(1900, 1000)),
            OperationTimeout,
            "the recovery-checkpoint append rejection");
        Require(!recoveryRejected.Success
                && recoveryRejected.FailureKind == BoardPackageAppendFailureKind.InvalidRequest
                && recoveryRejected.Message.Contains("Recovery", StringComparison.OrdinalIgnoreCase),
            "A .inref.autosave recovery checkpoint was not explicitly rejected.");
        Require(destinationBeforeRecoveryRejection.Equals(CaptureMutationState(viewModel.Board)),
            "Rejecting a .inref.autosave recovery checkpoint mutated the destination board.");

        // One Undo restores exactly the complete destination item/link object-identity set.
        viewModel.Undo();
        // None of the three rejections may leave an undo step, so this single Undo must reverse
        // the whole FileDrop append: counts and the sorted id sets must match the snapshots taken
        // before it.
        Require(viewModel.Board.Items.Count == destinationCountBefore && viewModel.Board.Links.Count == destinationLinkCountBefore,
            "One Undo did not remove the complete board append.");
        Require(viewModel.Board.Items.Select(item => item.Id).OrderBy(id => id).SequenceEqual(destinationItemIdsBefore),
            "Undo did not restore the exact destination object/link identity set.");
        Require(viewModel.Board.Links.Select(link => link.Id).OrderBy(id => id).SequenceEqual(destinationLinkIdsBefore),
            "Undo did not restore the exact destination object/link identity set.");

        // Redo must bring back the full append in one step; the item and link counts are checked
        // again against source plus destination.
        viewModel.Redo();
        Require(viewModel.Board.Items.Count == destinationCountBefore + sourceDocument.Items.Count &&
                viewModel.Board.Links.Count == destinationLinkCountBefore + sourceDocument.Links.Count,
            "One Redo did not restore the complete board append.");
        // The lookup is rebuilt so the style, hierarchy and id checks run on the instances the
        // board holds after Redo.
        imported = FindImportedItems(viewModel.Board);
        AssertStylesAndHierarchy(imported);
        AssertUniqueIds(viewModel.Board);

        // Runs on its own view models and a disposable copy of the source package, before this
        // board's first save, and returns a report that is embedded in the result.
        var sourcePreSaveRetirement = AssertPreSaveSourceRetirementPortability(
            outputDirectory,
            sourcePackagePath,
            sourceDocument.Items.Count,
            sharedAssetId);
        // Uses separate packages and view models; nothing it does touches the destination board.
        var externalReferenceReport = AssertExternalReferenceAppendSecurity(outputDirectory);

        // FilePath is set again right before SaveBoard so the save targets the destination path
        // checked after it.
        viewModel.Board.FilePath = destinationPath;
        viewModel.SaveBoard();
        // A successful save must both create the file and clear IsDirty; the status-text check
        // then surfaces any failure message as the thrown text.
        Require(File.Exists(destinationPath) && !viewModel.Board.IsDirty, "The appended destination board did not save successfully.");
        Require(!viewModel.StatusText.StartsWith("Save failed", StringComparison.OrdinalIgnoreCase), viewModel.StatusText);

        var savedDocument = InRefProjectFormat.Load(destinationPath);
        var savedValidation = InRefPackageValidator.Validate(destinationPath, verifyBlobHashes: true);
        Require(!savedValidation.HasErrors, "The saved appended package failed validation: " + IssueSummary(savedValidation));
        Require(savedValidation.DuplicateAssetIdGroups == 0, "The saved appended package contains duplicate packed asset ids.");
        // The shared asset and its preview must each appear once in the saved asset list, while
        // exactly two items point at the shared id: the destination image and the imported one.
        Require(savedDocument.PackedAssets.Count(asset => asset.PackedAssetId == sharedAssetId) == 1,
            "The same primary packed asset was emitted more than once.");
        Require(savedDocument.PackedAssets.Count(asset => asset.PackedAssetId == destinationImage.PackedPreviewAssetId) == 1,
            "The same packed preview asset was emitted more than once.");
        Require(savedDocument.Items.Count(item => item.PackedMedia?.PackedAssetId == sharedAssetId) == 2,
            "Both destination/imported image references did not converge on the one packed asset.");
        // Appends the original source package into another view model, so it must run before the
        // source package is renamed below.
        var linkedFolderSave = AssertLinkedFolderLiveTreeActivation(sourcePackagePath, linkedMemberPath, linkedMemberDirectory);

        // Move every original package location only after the destination's first save. Its next open
        // must come solely from the saved .inref package, never from the source/recovery package paths.
        InRefPackageMediaSource.InvalidatePackage(destinationPath);
        // Each package path involved is invalidated before the moves, and the new path after, so
        // later reads of the moved package are not tied to the old paths.
        InRefPackageMediaSource.InvalidatePackage(sourcePackagePath);
        File.Move(destinationPath, movedDestinationPath, overwrite: true);
        var retiredSourcePath = sourcePackagePath + ".retired";
        // The source is renamed to ".retired" rather than deleted; its path appears in the report.
        File.Move(sourcePackagePath, retiredSourcePath, overwrite: true);
        InRefPackageMediaSource.InvalidatePackage(movedDestinationPath);
        Require(!File.Exists(destinationPath) && !File.Exists(sourcePackagePath), "The portability fixture did not remove both original package locations.");
        // Exactly one file may be left in the portable directory, and it must be the moved
        // package, so nothing else could feed the reopen.
        var portableFiles = Directory.GetFiles(portableDirectory);
        Require(portableFiles.Length == 1 &&
                Directory.GetFiles(portableDirectory, "*.inref").Single() == movedDestinationPath,
            "The portable reopen directory contains more than the moved .inref package.");

        var movedDocument = InRefProjectFormat.Load(movedDestinationPath);
        var movedValidation = InRefPackageValidator.Validate(movedDestinationPath, verifyBlobHashes: true);
        Require(!movedValidation.HasErrors && movedValidation.DuplicateAssetIdGroups == 0, "The moved package failed validation: " + IssueSummary(movedValidation));
        // A fresh view model receives the loaded document; ApplyHistoryDocument is given the moved
        // path twice.
        using var reopened = new MainViewModel(suppressStartupRecovery: true);
        reopened.ApplyHistoryDocument(movedDocument, movedDestinationPath, movedDestinationPath);
        var reopenedImported = FindImportedItems(reopened.Board);
        AssertStylesAndHierarchy(reopenedImported);

        var imageAfterMove = reopenedImported[ImageName];
        Require(!imageAfterMove.IsMissing, "The imported image became missing after the destination package moved.");
        // TryParse must read this source as a reference into a package; the package path must
        // resolve to the moved file and the asset id must still be the shared id.
        var preferredSource = imageAfterMove.GetPreferredImageSource();
        Require(InRefPackageMediaSource.TryParse(preferredSource, out var resolvedPackagePath, out var resolvedAssetId, out _) &&
                string.Equals(Path.GetFullPath(resolvedPackagePath!), Path.GetFullPath(movedDestinationPath), StringComparison.OrdinalIgnoreCase) &&
                resolvedAssetId == sharedAssetId,
            "The reopened imported image still points at its original source package.");

        // Decode the actual packed image from the moved package only.
        var decoded = WaitForTask(
            WicDecode.DecodeToWidthAsync(preferredSource, 64, CancellationToken.None),
            OperationTimeout,
            "the imported image from the moved package");
        Require(decoded.PixelWidth > 0 && decoded.PixelHeight > 0 && !WicDecode.IsFailurePlaceholder(decoded),
            "The imported image did not decode from the moved package alone.");

        // The flags are constants because every check above throws on failure; reaching this point
        // means each of them held. The counts and nested reports carry the measured values.
        return new
        {
            success = true,
            fileDropAppendVerified = true,
            sourceItemCount = sourceDocument.Items.Count,
            sourceLinkCount = sourceDocument.Links.Count,
            groupTranslation = new { x = groupTranslation, y = frameTranslation },
            hierarchyRemapped = true,
            styleParityVerified = true,
            colorsAndLinksUnchanged = true,
            zIndexesAndOutlinerOrderPreserved = true,
            assetRemapped = true,
            compatibleAssetReused = true,
            conflictRejected = true,
            hierarchyRejectedBeforeStaging = true,
            recoveryCheckpointRejected = true,
            undoRedoVerified = true,
            portableReopenFromMovedPackageOnly = true,
            decodedFromMovedPackage = true,
            sourcePackagesRetiredAfterFirstDestinationSave = true,
            linkedFolderLiveTree = linkedFolderSave,
            preSaveSourceRetirement = sourcePreSaveRetirement,
            externalReferenceSecurity = externalReferenceReport,
            savedValidationErrors = savedValidation.Issues.Count(issue => issue.Severity == InRefPackageValidationSeverity.Error),
            movedValidationErrors = movedValidation.Issues.Count(issue => issue.Severity == InRefPackageValidationSeverity.Error),
            packageMoveVerified = true,
            packagePaths = new[] { conflictingPackagePath, cyclicPackagePath, movedDestinationPath, retiredSourcePath }
        };
    }

    /// <summary>
    /// Builds the ten-item, two-link source board with two packed assets. Its settings differ from
    /// the destination's, its group is stored as a Frame, and three ids come from the destination
    /// so they collide. Children use ParentId, folder members use FolderId, and the linked member
    /// uses both ParentId and LinkedFolderGroupId.
    /// </summary>
    private static BoardDocument CreateSourceDocument(
        Guid collidingGroupId,
        Guid collidingImageId,
        Guid collidingLinkId,
        string assetId,
        string assetHash,
        byte[] assetBytes,
        string previewId,
        byte[] previewBytes,
        string linkedFolderRoot,
        string linkedMemberPath)
    {
        // Items with no destination counterpart get fresh ids here so links and parent references
        // inside the document can point at them.
        var textId = Guid.NewGuid();
        var shapeId = Guid.NewGuid();
        var folderId = Guid.NewGuid();
        var noteId = Guid.NewGuid();
        var tableId = Guid.NewGuid();
        var linkedFolderId = Guid.NewGuid();
        var linkedMemberId = Guid.NewGuid();
        // The title, palette and canvas settings here must not reach the destination, which keeps
        // its own values after append.
        return new()
        {
            Version = 57,
            Title = "Source authored board",
            ColorPaletteArgb = [0xFFFF0000u, 0xFF00FF00u],
            UseRelativePaths = true,
            HugeImageThreshold = 1234,
            PreviewDecodeWidth = 222,
            MaxLodDecodeWidth = 3333,
            GridStep = 91,
            SnapEnabled = false,
            SnapStep = 29,
            AutoParentOnDrop = true,
            PackedAssets =
            [
                new()
                {
                    // The primary asset names the preview asset by id; TransientEncodedBytes hold
                    // the bytes that Save writes into the package.
                    PackedAssetId = assetId,
                    ContentHash = assetHash,
                    Kind = PackedAssetKind.Image,
                    OriginalName = "shared.png",
                    MimeType = "image/png",
                    Extension = ".png",
                    Width = 64,
                    Height = 48,
                    PreviewAssetId = previewId,
                    TransientEncodedBytes = assetBytes
                },
                new()
                {
                    PackedAssetId = previewId,
                    ContentHash = Hash(previewBytes),
                    Kind = PackedAssetKind.Preview,
                    OriginalName = "shared.preview.png",
                    MimeType = "image/png",
                    Extension = ".png",
                    Width = 64,
                    Height = 48,
                    TransientEncodedBytes = previewBytes
                }
            ],
            Items =
            [
                new()
                {
                    // Stored as a Frame with the destination sentinel's id;
                    // AssertStylesAndHierarchy expects a Group with these presentation values and
                    // a new id.
                    Id = collidingGroupId,
                    Name = GroupName,
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Frame,
                    X = 100,
                    Y = 100,
                    W = 400,
                    H = 300,
                    Scale = 1.0,
                    Rotation = 7.5,
                    Z = 50,
                    Locked = true,
                    Opacity = 0.82,
                    TintArgb = 0xFF5632A8u,
                    GroupShape = (byte)ImageItemViewModel.GroupShapeKind.Circle,
                    GroupTitleVisible = false,
                    GroupAutoArrange = false,
                    GroupArrangementPattern = (byte)BoardArrangementPattern.Radial,
                    GroupArrangementSpacing = (byte)BoardArrangementSpacing.Airy,
                    OutlinerSortIndex = 70,
                    OutlinerPinned = true,
                    OutlinerExpanded = false,
                    OutlinerRowLabelArgb = 0xFFAA55CCu,
                    OutlinerTagText = "source, group"
                },
                new()
                {
                    Id = textId,
                    ParentId = collidingGroupId,
                    Name = TextName,
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Text,
                    X = 140,
                    Y = 140,
                    W = 180,
                    H = 80,
                    Scale = 1.15,
                    Rotation = -4,
                    Z = 10,
                    Opacity = 0.91,
                    Text = "Preserve styled text",
                    TextSize = 43,
                    TextAlign = (byte)TextAlignment.Right,
                    TextAutoSize = false,
                    TextFontFamilyName = "Segoe UI",
                    TextColorArgb = 0xFFBBDD55u,
                    TextBold = true,
                    TextItalic = true,
                    TextUnderline = true,
                    TextStrikethrough = true,
                    TextEffects = TextEffectSmokeSpecimen.CreateDto(),
                    TextBoxEnabled = true,
                    TextBoxShape = (byte)ImageItemViewModel.ShapePresetKind.Diamond,
                    TextBoxBorderArgb = 0xFF223344u,
                    TextBoxFillKind = TableCellFillKind.DiagonalStripes,
                    TextBoxFillArgb = 0xCC445566u,
                    TextBoxFillSecondaryArgb = 0xDD112233u,
                    TextBoxThicknessPx = 4.25,
                    TextBoxCornerRadiusPx = 13,
                    TextBoxPaddingPx = 17,
                    OutlinerSortIndex = 10,
                    OutlinerVisible = true,
                    OutlinerSelectable = true,
                    OutlinerPinned = true,
                    OutlinerExpanded = false,
                    OutlinerRowLabelArgb = 0xFF336699u,
                    OutlinerTagText = "styled, child"
                },
                new()
                {
                    Id = collidingImageId,
                    ParentId = collidingGroupId,
                    Name = ImageName,
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Image,
                    X = 360,
                    Y = 160,
                    W = 64,
                    H = 48,
                    Scale = 1.25,
                    Rotation = 12,
                    Z = 40,
                    Locked = true,
                    Opacity = 0.73,
                    PackedMedia = new() { PackedAssetId = assetId, PreviewAssetId = previewId },
                    ImageFrameArgb = 0xFFEE7733u,
                    ImageFrameThicknessPx = 6.5,
                    ImageStrikeThrough = true,
                    CropU0 = 0.1,
                    CropV0 = 0.2,
                    CropU1 = 0.8,
                    CropV1 = 0.9,
                    OutlinerSortIndex = 40,
                    OutlinerTagText = "packed, child"
                },
                new()
                {
                    Id = shapeId,
                    Name = ShapeName,
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Shape,
                    X = 600,
                    Y = 180,
                    W = 160,
                    H = 120,
                    Scale = 1.0,
                    Rotation = 18,
                    Z = 30,
                    Opacity = 0.66,
                    Text = "Custom",
                    TextSize = 24,
                    TextAlign = (byte)TextAlignment.Center,
                    TextFontFamilyName = "Segoe UI",
                    TextColorArgb = 0xFFFFE080u,
                    ShapePreset = (byte)ImageItemViewModel.ShapePresetKind.Custom,
                    ShapeFillArgb = 0xCC123456u,
                    ShapeBorderArgb = 0xFFABCDEFu,
                    ShapeBorderWidthPx = 5.75,
                    ShapeGeometryData = "M 0,0 L 100,0 80,60 20,60 Z",
                    OutlinerSortIndex = 30
                },
                new()
                {
                    Id = folderId,
                    Name = FolderName,
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Folder,
                    X = 80,
                    Y = 500,
                    W = 1,
                    H = 1,
                    Z = 60,
                    TintArgb = 0xFFDAA520u,
                    OutlinerSortIndex = 0,
                    OutlinerExpanded = false
                },
                new()
                {
                    Id = noteId,
                    FolderId = folderId,
                    Name = NoteName,
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Note,
                    X = 160,
                    Y = 480,
                    W = 220,
                    H = 160,
                    Scale = 1.0,
                    Rotation = -8,
                    Z = 20,
                    Locked = true,
                    Opacity = 0.88,
                    TintArgb = 0xFFFFC857u,
                    Text = "Legacy note detail",
                    TextSize = 19,
                    TextAlign = (byte)TextAlignment.Center,
                    NoteAutoFitText = true,
                    NoteVerticalAlign = (byte)VerticalAlignment.Bottom,
                    OutlinerSortIndex = 20
                },
                new()
                {
                    Id = tableId,
                    FolderId = folderId,
                    Name = TableName,
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Table,
                    X = 480,
                    Y = 460,
                    W = 300,
                    H = 180,
                    Scale = 1.0,
                    Rotation = 3,
                    Z = 0,
                    Opacity = 0.79,
                    TextFontFamilyName = "Segoe UI",
                    TextColorArgb = 0xFFCCDDEEu,
                    TableRows = 2,
                    TableColumns = 2,
                    TableCells = ["Name", "State", "Alpha", "Ready"],
                    TableHasHeaderRow = true,
                    TableCellFillStyles =
                    [
                        new()
                        {
                            // Cells are stored row by row, so with two columns cell (1, 1) is
                            // index 1 * 2 + 1 = 3, "Ready"; the fill and text styles both target
                            // that same cell, which AssertStylesAndHierarchy reads back.
                            Row = 1,
                            Column = 1,
                            FillKind = TableCellFillKind.DiagonalStripes,
                            PrimaryArgb = 0xFF112233u,
                            SecondaryArgb = 0xFF556677u
                        }
                    ],
                    TableCellTextStyles =
                    [
                        new()
                        {
                            Row = 1,
                            Column = 1,
                            FontFamilyName = "Consolas",
                            FontSize = 21,
                            Bold = true,
                            Italic = true,
                            Underline = true,
                            Alignment = TableCellTextAlignment.Right,
                            TextArgb = 0xFFFFAA44u
                        }
                    ],
                    OutlinerSortIndex = 60
                },
                new()
                {
                    Id = Guid.NewGuid(),
                    Name = StrokeName,
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Stroke,
                    X = 820,
                    Y = 220,
                    W = 180,
                    H = 60,
                    Scale = 1.0,
                    Rotation = 0,
                    Z = 35,
                    StrokeColorArgb = 0xFF3366CCu,
                    StrokeGradientArgb = [0xFFFF3B30u, 0xFF007AFFu, 0xFF34C759u],
                    StrokeWidthPx = 14,
                    StrokeSmoothing = 0.25,
                    StrokePoints =
                    [
                        new() { X = 0, Y = 30 },
                        new() { X = 90, Y = 0 },
                        new() { X = 180, Y = 30 }
                    ],
                    OutlinerSortIndex = 35
                },
                new()
                {
                    Id = linkedFolderId,
                    Name = LinkedFolderName,
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Group,
                    X = 210,
                    Y = 320,
                    W = 260,
                    H = 110,
                    Scale = 1.0,
                    Rotation = 0,
                    Z = 15,
                    TintArgb = 0xFF2E8B57u,
                    OutlinerSortIndex = 15,
                    LinkedFolderPath = Path.GetFullPath(linkedFolderRoot),
                    LinkedFolderIncludeSubdirectories = true
                },
                new()
                {
                    Id = linkedMemberId,
                    ParentId = linkedFolderId,
                    Name = LinkedMemberName,
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Image,
                    X = 240,
                    Y = 350,
                    W = 32,
                    H = 24,
                    Scale = 1.0,
                    Rotation = 0,
                    Z = 25,
                    Path = Path.GetFullPath(linkedMemberPath),
                    LastWriteTicks = 0,
                    FileSize = 0,
                    LinkedFolderGroupId = linkedFolderId,
                    LinkedFolderRelativePath = Path.Combine("nested", "linked.png"),
                    OutlinerSortIndex = 25
                }
            ],
            Links =
            [
                new()
                {
                    // This id equals the destination link's id; the link joins Text to Shape and
                    // has AttachedLinkColor. The second link has a free start at (820, 620) and
                    // attaches its end to the image.
                    Id = collidingLinkId,
                    FromId = textId,
                    FromPort = (byte)BoardLinkViewModel.Port.Right,
                    ToId = shapeId,
                    ToPort = (byte)BoardLinkViewModel.Port.Left,
                    ColorArgb = AttachedLinkColor
                },
                new()
                {
                    Id = Guid.NewGuid(),
                    FromId = Guid.Empty,
                    FromEndpointKind = (byte)BoardLinkViewModel.EndpointKind.Free,
                    FromWorldX = 820,
                    FromWorldY = 620,
                    FromPort = (byte)BoardLinkViewModel.Port.Right,
                    ToId = collidingImageId,
                    ToPort = (byte)BoardLinkViewModel.Port.Top,
                    ColorArgb = FreeLinkColor
                }
            ]
        };
    }

    /// <summary>
    /// Single throws if a name is missing or appears twice, so this only works on a board holding
    /// one copy of the source set; the repeat appends in other scenarios never go through it.
    /// </summary>
    private static Dictionary<string, ImageItemViewModel> FindImportedItems(BoardViewModel board)
        => new[] { GroupName, TextName, ImageName, ShapeName, FolderName, NoteName, TableName, StrokeName, LinkedFolderName, LinkedMemberName }
            .Select(name => board.Items.Single(item => string.Equals(item.Name, name, StringComparison.Ordinal)))
            .ToDictionary(item => item.Name, StringComparer.Ordinal);

    /// <summary>
    /// Reads the authored value from the document, not the board, so translations can be measured
    /// against the source position.
    /// </summary>
    private static BoardDocument.BoardItemDto SourceItem(BoardDocument document, string name)
        => document.Items.Single(item => string.Equals(item.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Runs on the board after the append, after Redo and after reopening the moved package, so
    /// each pass checks that nothing was lost in that step.
    /// </summary>
    private static void AssertStylesAndHierarchy(IReadOnlyDictionary<string, ImageItemViewModel> imported)
    {
        var group = imported[GroupName];
        var text = imported[TextName];
        var image = imported[ImageName];
        var shape = imported[ShapeName];
        var folder = imported[FolderName];
        var note = imported[NoteName];
        var table = imported[TableName];
        var stroke = imported[StrokeName];
        var linkedFolder = imported[LinkedFolderName];
        var linkedMember = imported[LinkedMemberName];

        // The source stored this item as a Frame, so this requires the Group kind plus each
        // authored presentation value.
        Require(group.Kind == ImageItemViewModel.BoardObjectKind.Group &&
                group.TintArgb == 0xFF5632A8u &&
                group.GroupShape == ImageItemViewModel.GroupShapeKind.Circle &&
                !group.GroupTitleVisible && !group.GroupAutoArrange &&
                group.GroupArrangementPattern == BoardArrangementPattern.Radial &&
                group.GroupArrangementSpacing == BoardArrangementSpacing.Airy &&
                group.Locked && Nearly(group.Opacity, 0.82) && Nearly(group.Rotation, 7.5),
            "Legacy Frame migration did not produce a Group with its presentation preserved.");
        Require(group.OutlinerPinned && !group.OutlinerExpanded &&
                group.OutlinerRowLabelArgb == 0xFFAA55CCu &&
                group.OutlinerTagText == "source, group",
            "Group outliner formatting was not preserved.");
        // Both sides of each check use new ids, so they pass only if ParentId and FolderId were
        // rewritten to the imported group and folder rather than kept as source ids.
        Require(text.ParentId == group.Id && image.ParentId == group.Id,
            "Visual parent/child hierarchy was not remapped to the imported group.");
        Require(note.FolderId == folder.Id && table.FolderId == folder.Id,
            "Organisational folder membership was not remapped to the imported folder.");

        // Every authored text field must match the source, including the text effects checked by
        // TextEffectSmokeSpecimen.Matches.
        Require(text.TextContent == "Preserve styled text" &&
                Nearly(text.TextSize, 43) &&
                text.TextAlignment == TextAlignment.Right &&
                !text.TextAutoSize &&
                text.TextFontFamilyName == "Segoe UI" &&
                text.TextColorArgb == 0xFFBBDD55u &&
                text.TextBold && text.TextItalic && text.TextUnderline && text.TextStrikethrough &&
                TextEffectSmokeSpecimen.Matches(text.TextEffects) &&
                text.TextBoxEnabled &&
                text.TextBoxShape == ImageItemViewModel.ShapePresetKind.Diamond &&
                text.TextBoxBorderArgb == 0xFF223344u &&
                text.TextBoxFillKind == TableCellFillKind.DiagonalStripes &&
                text.TextBoxFillArgb == 0xCC445566u &&
                text.TextBoxFillSecondaryArgb == 0xDD112233u &&
                Nearly(text.TextBoxThicknessPx, 4.25) &&
                Nearly(text.TextBoxCornerRadiusPx, 13) &&
                Nearly(text.TextBoxPaddingPx, 17),
            "Text formatting was not preserved.");

        Require(image.ImageFrameArgb == 0xFFEE7733u &&
                Nearly(image.ImageFrameThicknessPx, 6.5) &&
                image.ImageStrikeThrough &&
                image.HasCrop && Nearly(image.CropU0, 0.1) && Nearly(image.CropV0, 0.2) &&
                Nearly(image.CropU1, 0.8) && Nearly(image.CropV1, 0.9) &&
                image.Locked && Nearly(image.Opacity, 0.73),
            "Image framing/crop formatting was not preserved.");

        Require(shape.ShapePreset == ImageItemViewModel.ShapePresetKind.Custom &&
                shape.ShapeFillArgb == 0xCC123456u &&
                shape.ShapeBorderArgb == 0xFFABCDEFu &&
                Nearly(shape.ShapeBorderWidthPx, 5.75) &&
                shape.ShapeGeometryData == "M 0,0 L 100,0 80,60 20,60 Z" &&
                shape.TextContent == "Custom" && shape.TextAlignment == TextAlignment.Center,
            "Shape formatting was not preserved.");

        // The brush must be a LinearGradientBrush built from the three gradient stops, and all
        // three stroke points must survive.
        Require(stroke.Kind == ImageItemViewModel.BoardObjectKind.Stroke &&
                stroke.HasStrokeGradient &&
                stroke.StrokeGradientArgb.SequenceEqual([0xFFFF3B30u, 0xFF007AFFu, 0xFF34C759u]) &&
                stroke.StrokeColorBrush is LinearGradientBrush &&
                Nearly(stroke.StrokeWidthPx, 14) && stroke.StrokeLocalPoints.Count == 3,
            "Pen gradient paint did not survive package append and reopen.");

        Require(folder.Kind == ImageItemViewModel.BoardObjectKind.Folder &&
                folder.TintArgb == 0xFFDAA520u && !folder.OutlinerExpanded,
            "Folder presentation was not preserved.");

        Require(note.TintArgb == 0xFFFFC857u && note.NoteAutoFitText &&
                note.NoteVerticalAlignment == VerticalAlignment.Bottom &&
                note.Locked && Nearly(note.Opacity, 0.88),
            "Note formatting was not preserved.");

        // Reads cell (1, 1), the one cell the source gave explicit fill and text styles.
        var fillStyle = table.GetTableCellFillStyle(1, 1);
        var textStyle = table.GetTableCellTextStyle(1, 1);
        Require(table.TableRowCount == 2 && table.TableColumnCount == 2 &&
                table.TableHasHeaderRow && table.GetTableCell(1, 1) == "Ready" &&
                fillStyle.FillKind == TableCellFillKind.DiagonalStripes &&
                fillStyle.PrimaryArgb == 0xFF112233u && fillStyle.SecondaryArgb == 0xFF556677u &&
                textStyle.FontFamilyName == "Consolas" && Nearly(textStyle.FontSize, 21) &&
                textStyle.Bold && textStyle.Italic && textStyle.Underline &&
                textStyle.Alignment == TableCellTextAlignment.Right &&
                textStyle.TextArgb == 0xFFFFAA44u,
            "Table data or cell formatting was not preserved.");

        // The root path must be fully qualified and include-subdirectories must still be set,
        // which the later watcher checks rely on.
        Require(linkedFolder.Kind == ImageItemViewModel.BoardObjectKind.Group &&
                linkedFolder.IsLinkedFolderGroup &&
                linkedFolder.LinkedFolderIncludeSubdirectories &&
                Path.IsPathFullyQualified(linkedFolder.LinkedFolderPath),
            "The linked-folder group root or include-subdirectories setting was not preserved.");
        Require(linkedMember.Kind == ImageItemViewModel.BoardObjectKind.Image &&
                linkedMember.ParentId == linkedFolder.Id &&
                linkedMember.LinkedFolderGroupId == linkedFolder.Id &&
                linkedMember.IsLinkedFolderItem &&
                string.Equals(linkedMember.LinkedFolderRelativePath.Replace('/', Path.DirectorySeparatorChar),
                    Path.Combine("nested", "linked.png"), StringComparison.OrdinalIgnoreCase),
            "The linked-folder member identity was not remapped to the imported group.");
        // The root joined with the relative path must resolve to the member's own path; for
        // example linked-root joined with nested\linked.png gives the member's full file path.
        Require(string.Equals(Path.GetFullPath(Path.Combine(linkedFolder.LinkedFolderPath, linkedMember.LinkedFolderRelativePath)),
            Path.GetFullPath(linkedMember.Path), StringComparison.OrdinalIgnoreCase),
            "The linked-folder group root no longer resolves the imported member path.");

    }

    private static void AssertLinks(
        BoardViewModel board,
        IReadOnlyDictionary<string, ImageItemViewModel> imported,
        double translationX,
        double translationY,
        Guid collidingDestinationLinkId,
        BoardDocument sourceDocument)
    {
        // The endpoint item is outside the box-selection/envelope/translation transform, but its explicit
        // border ports are semantically attached to both translated endpoints and must not be disconnected.
        var attached = board.Links.Single(link => link.ColorArgb == AttachedLinkColor);
        // The id must differ from the destination link it collided with, and both ends and ports
        // must point at the imported Text and Shape.
        Require(attached.Id != collidingDestinationLinkId &&
                attached.FromId == imported[TextName].Id &&
                attached.ToId == imported[ShapeName].Id &&
                attached.FromPort == BoardLinkViewModel.Port.Right &&
                attached.ToPort == BoardLinkViewModel.Port.Left,
            "The attached source link was not remapped to imported endpoints.");

        // The free end must move by the same layout translation as the items: FromWorldX 820
        // becomes 820 plus the X offset, and FromId stays Guid.Empty.
        var free = board.Links.Single(link => link.ColorArgb == FreeLinkColor);
        var sourceFree = sourceDocument.Links.Single(link => link.ColorArgb == FreeLinkColor);
        Require(free.Id != sourceFree.Id &&
                free.FromEndpointKind == BoardLinkViewModel.EndpointKind.Free &&
                free.ToEndpointKind == BoardLinkViewModel.EndpointKind.Attached &&
                free.FromId == Guid.Empty &&
                free.ToId == imported[ImageName].Id &&
                Nearly(free.FromWorldX, 820 + translationX) &&
                Nearly(free.FromWorldY, 620 + translationY),
            "The free source link endpoint was not translated/remapped.");
    }

    /// <summary>
    /// Distinct over ids must keep every entry; one equal pair, such as an id kept from the
    /// colliding source, would make the counts differ.
    /// </summary>
    private static void AssertUniqueIds(BoardViewModel board)
    {
        Require(board.Items.Select(item => item.Id).Distinct().Count() == board.Items.Count,
            "The append introduced a duplicate board item id.");
        Require(board.Links.Select(link => link.Id).Distinct().Count() == board.Links.Count,
            "The append introduced a duplicate link id.");
    }

    // The complete destination must be unchanged, not just unchanged in length: item identities and
    // positions, links, packed asset fingerprints, selection, file path and dirty state.
    private static MutationState CaptureMutationState(BoardViewModel board)
        => new(
            string.Join("|", board.Items.OrderBy(item => item.Id).Select(item => $"{item.Id:N}:{item.X:R}:{item.Y:R}")),
            string.Join("|", board.Links.OrderBy(link => link.Id).Select(link => link.Id.ToString("N"))),
            string.Join("|", board.Items.OrderBy(item => item.Id).Select(PackedStateFingerprint)),
            string.Join("|", board.SelectedItems.OrderBy(item => item.Id).Select(item => item.Id.ToString("N"))),
            board.SelectedItem?.Id,
            board.SelectedLink?.Id,
            board.FilePath ?? string.Empty,
            board.IsDirty);

    /// <summary>
    /// Joins the item id, every packed id, name, MIME type, hash and path, the font asset id, the
    /// preview and poster byte fingerprints and a raster summary with "~". The snapshot therefore
    /// changes if any packed state of any item is touched.
    /// </summary>
    private static string PackedStateFingerprint(ImageItemViewModel item)
    {
        var raster = item.RasterDocument;
        // An item without a raster document gives "none"; otherwise the source asset id is
        // followed by each layer's id and pixel asset id in layer order.
        var rasterFingerprint = raster is null
            ? "none"
            : raster.OriginalSourceAssetId + ":" +
              string.Join(",", raster.Layers.Select(layer => $"{layer.Id:N}={layer.PixelAssetId}"));
        return string.Join("~",
            item.Id.ToString("N"),
            item.PackedAssetId,
            item.PackedPreviewAssetId,
            item.PackedPosterAssetId,
            item.PackedOriginalName,
            item.PackedMimeType,
            item.PackedExtension,
            item.PackedContentHash,
            item.PackedSourcePathHint,
            item.PackedPackagePath,
            item.PackedPreviewMaterializedPath,
            item.PackedPosterMaterializedPath,
            item.PackedVideoMaterializedPath,
            item.PackedModelMaterializedPath,
            item.PackedAudioMaterializedPath,
            item.TextFontAssetId ?? string.Empty,
            ByteFingerprint(item.GetPackedPreviewBytes()),
            ByteFingerprint(item.GetPackedPosterBytes()),
            rasterFingerprint);
    }

    /// <summary>
    /// Record equality compares all eight fields by value, which is what lets a single Equals call
    /// show that a rejection left the board unchanged.
    /// </summary>
    private sealed record MutationState(
        string Items,
        string Links,
        string PackedState,
        string SelectedItems,
        Guid? SelectedItem,
        Guid? SelectedLink,
        string FilePath,
        bool IsDirty);

    /// <summary>
    /// Records the length as well as the hash, so a null buffer ("null") and any real buffer, such
    /// as five bytes giving "5:&lt;hash&gt;", never compare equal.
    /// </summary>
    private static string ByteFingerprint(byte[]? bytes) => bytes is null ? "null" : $"{bytes.Length}:{Hash(bytes)}";

    /// <summary>
    /// Computes the expected offset from the document alone. The bounds combine each non-folder
    /// item's rotated box with every free link endpoint, and the result moves their centre onto the
    /// anchor. The group (W 400, H 300, rotation 7.5) has cos 0.99144 and sin 0.13053, giving half
    /// sizes 217.87 and 174.82 around centre (300, 250).
    /// </summary>
    private static Vector CalculateRotationAwareTranslation(BoardDocument document, Point anchor)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;

        // Each free endpoint must have both coordinates set and finite, otherwise the fixture is
        // reported invalid rather than distorting the bounds.
        static void Include(double? x, double? y, ref double minimumX, ref double minimumY, ref double maximumX, ref double maximumY)
        {
            Require(x.HasValue && y.HasValue && double.IsFinite(x.Value) && double.IsFinite(y.Value),
                "The rotation-aware fixture contains an invalid free link endpoint.");
            minimumX = Math.Min(minimumX, x.Value);
            minimumY = Math.Min(minimumY, y.Value);
            maximumX = Math.Max(maximumX, x.Value);
            maximumY = Math.Max(maximumY, y.Value);
        }

        foreach (var item in document.Items)
        {
            // A Kind of 0 is read as 1 before the folder check; folders are skipped, so the folder
            // item at (80, 500) with size 1x1 adds nothing.
            if (OutlinerItemKinds.IsFolder((ImageItemViewModel.BoardObjectKind)(item.Kind == 0 ? 1 : item.Kind)))
            {
                // Folders occupy no board bounds, matching BoardViewModel's nominal board envelope.
                continue;
            }

            // Zero or negative sizes would make a box with no area, so the fixture must give every
            // counted item explicit dimensions.
            Require(item.W > 0 && item.H > 0, $"The rotation-aware fixture requires explicit dimensions for '{item.Name}'.");
            // A scale of zero or less is read as 1, and a negative scale counts by its size, so
            // width and height are never negative.
            var scale = Math.Abs(item.Scale <= 0 ? 1 : item.Scale);
            var width = item.W * scale;
            var height = item.H * scale;
            var radians = item.Rotation * Math.PI / 180.0;
            var cos = Math.Abs(Math.Cos(radians));
            var sin = Math.Abs(Math.Sin(radians));
            // The rotated box's half sizes come from projecting the scaled width and height onto
            // both axes; absolute cos and sin keep them positive for any angle.
            var halfWidth = (width * cos + height * sin) * 0.5;
            var halfHeight = (width * sin + height * cos) * 0.5;
            // The centre is taken from the unrotated box at X, Y with the scaled size, so rotation
            // is treated as being about that centre.
            var centerX = item.X + width * 0.5;
            var centerY = item.Y + height * 0.5;
            minX = Math.Min(minX, centerX - halfWidth);
            minY = Math.Min(minY, centerY - halfHeight);
            maxX = Math.Max(maxX, centerX + halfWidth);
            maxY = Math.Max(maxY, centerY + halfHeight);
        }

        // In the source only the second link's start is free, so it adds the single point (820,
        // 620).
        foreach (var link in document.Links)
        {
            if (link.FromEndpointKind == (int)BoardLinkViewModel.EndpointKind.Free)
            {
                Include(link.FromWorldX, link.FromWorldY, ref minX, ref minY, ref maxX, ref maxY);
            }

            if (link.ToEndpointKind == (int)BoardLinkViewModel.EndpointKind.Free)
            {
                Include(link.ToWorldX, link.ToWorldY, ref minX, ref minY, ref maxX, ref maxY);
            }
        }

        // A document with no countable item and no free endpoint leaves infinities here, which
        // stops the run instead of returning a meaningless offset.
        Require(double.IsFinite(minX) && double.IsFinite(minY) && double.IsFinite(maxX) && double.IsFinite(maxY),
            "The rotation-aware fixture did not produce finite bounds.");
        // The offset is the anchor minus the bounds centre; for bounds from 0 to 100 on X and an
        // anchor X of 1200, the X offset is 1150.
        return new Vector(anchor.X - (minX + maxX) * 0.5, anchor.Y - (minY + maxY) * 0.5);
    }

    /// <summary>
    /// Writes a solid-colour 96 dpi PNG. The ARGB value is split into bytes stored in B, G, R, A
    /// order for Bgra32. A 64x48 image has a stride of 256 and 12288 pixel bytes; checked
    /// arithmetic throws on overflow rather than allocating a wrong size.
    /// </summary>
    private static string WritePng(string directory, string fileName, int width, int height, uint argb)
    {
        var path = Path.Combine(directory, fileName);
        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        var alpha = (byte)(argb >> 24);
        var red = (byte)(argb >> 16);
        var green = (byte)(argb >> 8);
        var blue = (byte)argb;
        for (var index = 0; index < pixels.Length; index += 4)
        {
            pixels[index] = blue;
            pixels[index + 1] = green;
            pixels[index + 2] = red;
            pixels[index + 3] = alpha;
        }

        var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        // FileMode.Create overwrites any existing file of the same name, so reruns into the same
        // directory reuse their paths.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        encoder.Save(stream);
        return path;
    }

    /// <summary>
    /// Gives 64 uppercase hex characters; where a hash is compared with another case, the checks
    /// use OrdinalIgnoreCase or lower the hash first.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Waits through the non-generic overload, then reads the result of the already completed task.
    /// </summary>
    private static T WaitForTask<T>(Task<T> task, TimeSpan timeout, string description)
    {
        WaitForTask((Task)task, timeout, description);
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Polls rather than blocking, running the dispatcher for 20 ms between checks, so work the
    /// task queues to this thread's dispatcher can still run. GetResult rethrows a fault as its
    /// original exception rather than an AggregateException.
    /// </summary>
    private static void WaitForTask(Task task, TimeSpan timeout, string description)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!task.IsCompleted)
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException("Timed out waiting for " + description + ".");
            }

            PumpDispatcher(TimeSpan.FromMilliseconds(20));
        }

        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The condition is tested before the first pump, so a condition that already holds returns at
    /// once; otherwise it runs the dispatcher in 20 ms slices until it holds or the deadline
    /// passes.
    /// </summary>
    private static void WaitForCondition(Func<bool> condition, TimeSpan timeout, string description)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException("Timed out waiting for " + description + ".");
            }

            PumpDispatcher(TimeSpan.FromMilliseconds(20));
        }
    }

    /// <summary>
    /// Pushes a nested dispatcher frame that a one-shot Background-priority timer ends after the
    /// interval. Queued work of higher priority runs during that time, and the timer stops itself
    /// so it fires only once.
    /// </summary>
    private static void PumpDispatcher(TimeSpan interval)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher.CurrentDispatcher)
        {
            Interval = interval
        };

        timer.Tick += (_, _) =>
        {
            timer.Stop();
            frame.Continue = false;
        };

        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Joins every issue as "code: message" with " | ", so a failed validation shows all its issues
    /// in one exception message.
    /// </summary>
    private static string IssueSummary(InRefPackageValidationReport report)
        => string.Join(" | ", report.Issues.Select(issue => $"{issue.Code}: {issue.Message}"));

    /// <summary>
    /// Uses a fixed absolute tolerance of 0.000001, enough for the double arithmetic of
    /// translations and stored styles at these magnitudes.
    /// </summary>
    private static bool Nearly(double first, double second)
        => Math.Abs(first - second) <= 0.000001;

    /// <summary>
    /// Each failed check throws InvalidDataException with its message, which ends the run and lands
    /// in the failure report.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidDataException(message);
        }
    }

    /// <summary>
    /// Serialises the anonymous result or failure object with indentation; the file is overwritten
    /// on each call.
    /// </summary>
    private static void WriteReport(string path, object value)
        => File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));

    // A zero-board first import is atomic at every recognised terminal phase: missing/unsafe/unreadable
    // requests, a cancellation before read, and a document that fails hierarchy validation leave the
    // workspace with no board tab/session. A valid append immediately creates exactly one ready board.
    private static void AssertZeroBoardAppendLifecycle(string outputDirectory, string validPackagePath, string invalidPackagePath)
    {
        // createInitialBoard false starts with no tabs, so each rejection must leave BoardTabs
        // empty and HasOpenBoards false.
        using (var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: false))
        {
            // An empty path must be refused as InvalidRequest before any file is touched.
            var invalidRequest = WaitForTask(
                viewModel.AppendBoardFromPackageAsync(string.Empty, new Point(400, 300)),
                OperationTimeout,
                "empty-path zero-board append rejection");
            Require(!invalidRequest.Success &&
                    invalidRequest.FailureKind == BoardPackageAppendFailureKind.InvalidRequest &&
                    viewModel.BoardTabs.Count == 0 &&
                    !viewModel.HasOpenBoards,
                "An invalid board append request left a first board behind.");

            // The path lies inside the output directory but is never written, so it must fail as
            // MissingPackage.
            var missingPackage = WaitForTask(
                viewModel.AppendBoardFromPackageAsync(Path.Combine(outputDirectory, "missing-first-board.inref"), new Point(400, 300)),
                OperationTimeout,
                "missing zero-board append rejection");
            Require(!missingPackage.Success &&
                    missingPackage.FailureKind == BoardPackageAppendFailureKind.MissingPackage &&
                    viewModel.BoardTabs.Count == 0 &&
                    !viewModel.HasOpenBoards,
                "A missing board package left a first board behind.");

            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled before the call, so even the valid package must end as
                // Cancelled with no board created.
                cancellation.Cancel();
                var cancelled = WaitForTask(
                    viewModel.AppendBoardFromPackageAsync(validPackagePath, new Point(400, 300), cancellation.Token),
                    OperationTimeout,
                    "cancelled zero-board append rejection");
                Require(!cancelled.Success &&
                        cancelled.FailureKind == BoardPackageAppendFailureKind.Cancelled &&
                        viewModel.BoardTabs.Count == 0 &&
                        !viewModel.HasOpenBoards,
                    "A cancelled board append left a first board behind.");
            }

            // The cyclic package reaches hierarchy validation and must fail as InvalidDocument,
            // still without leaving a board.
            var unsafePackage = WaitForTask(
                viewModel.AppendBoardFromPackageAsync(invalidPackagePath, new Point(400, 300)),
                OperationTimeout,
                "unsafe zero-board append rejection");
            Require(!unsafePackage.Success &&
                    unsafePackage.FailureKind == BoardPackageAppendFailureKind.InvalidDocument &&
                    viewModel.BoardTabs.Count == 0 &&
                    !viewModel.HasOpenBoards,
                "An unsafe board package left a first board behind.");

            // The conflicting document holds one item, so a first-board append of it must report
            // one added item and produce one tab with that item.
            var appended = WaitForTask(
                viewModel.AppendBoardFromPackageAsync(validPackagePath, new Point(400, 300)),
                OperationTimeout,
                "valid zero-board append");
            Require(appended.Success &&
                    appended.AddedItemCount == 1 &&
                    viewModel.BoardTabs.Count == 1 &&
                    viewModel.HasOpenBoards &&
                    viewModel.Board.Items.Count == 1,
                "A valid board append did not create exactly one populated first board: " + appended.Message);
        }

        // A package with only an already-canonical feedback note is still an explicit board append
        // and therefore deliberately creates the first board empty of ordinary board items.
        var feedbackOnlyPath = Path.Combine(outputDirectory, "feedback-only-board.inref");
        // Saved through InRefProjectFormat.Save with a single feedback note and no items, so the
        // append must report zero items and one feedback note.
        InRefProjectFormat.Save(feedbackOnlyPath, new BoardDocument
        {
            Version = 57,
            FeedbackNotes =
            [
                new()
                {
                    Id = Guid.NewGuid(),
                    X = 120,
                    Y = 80,
                    Body = "Feedback-only first-board append",
                    AuthorDisplayName = "Smoke author",
                    CreatedUtc = new DateTime(2026, 8, 24, 12, 0, 0, DateTimeKind.Utc)
                }
            ]
        });
        // A separate view model, so the feedback-only append also starts from zero boards.
        using var feedbackViewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: false);
        var feedbackAppend = WaitForTask(
            feedbackViewModel.AppendBoardFromPackageAsync(feedbackOnlyPath, new Point(500, 320)),
            OperationTimeout,
            "feedback-only zero-board append");
        Require(feedbackAppend.Success &&
                feedbackAppend.AddedItemCount == 0 &&
                feedbackAppend.AddedFeedbackNoteCount == 1 &&
                feedbackViewModel.BoardTabs.Count == 1 &&
                feedbackViewModel.HasOpenBoards &&
                feedbackViewModel.Board.Items.Count == 0 &&
                feedbackViewModel.Board.FeedbackNotes.Count == 1,
            "A feedback-only append did not create exactly one first board: " + feedbackAppend.Message);
    }

    /// <summary>
    /// One image item and one asset whose id equals the destination's shared asset but whose bytes
    /// and hash come from conflicting.png, with no preview asset.
    /// </summary>
    private static BoardDocument CreateConflictDocument(string assetId, byte[] bytes)
        => new()
        {
            Version = 57,
            PackedAssets =
            [
                new()
                {
                    PackedAssetId = assetId,
                    ContentHash = Hash(bytes),
                    Kind = PackedAssetKind.Image,
                    OriginalName = "conflicting.png",
                    MimeType = "image/png",
                    Extension = ".png",
                    Width = 64,
                    Height = 48,
                    TransientEncodedBytes = bytes
                }
            ],
            Items =
            [
                new()
                {
                    Id = Guid.NewGuid(),
                    Name = "Rejected conflicting image",
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Image,
                    X = 0,
                    Y = 0,
                    W = 64,
                    H = 48,
                    Scale = 1,
                    Opacity = 1,
                    PackedMedia = new() { PackedAssetId = assetId }
                }
            ]
        };

    /// <summary>
    /// Each item names the other as its ParentId, forming a two-item parent cycle; nothing else in
    /// the document is invalid.
    /// </summary>
    private static BoardDocument CreateCyclicHierarchyDocument()
    {
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();
        return new()
        {
            Version = 57,
            Items =
            [
                new()
                {
                    Id = first,
                    ParentId = second,
                    Name = "Cyclic first",
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Image,
                    W = 32,
                    H = 32,
                    Scale = 1,
                    Opacity = 1
                },
                new()
                {
                    Id = second,
                    ParentId = first,
                    Name = "Cyclic second",
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Shape,
                    X = 40,
                    W = 32,
                    H = 32,
                    Scale = 1,
                    Opacity = 1
                }
            ]
        };
    }

    /// <summary>
    /// Each flag is set to true when the method returns, since every check throws first; the two
    /// millisecond values record the measured denied append and save times.
    /// </summary>
    private sealed record ExternalReferenceAppendReport(
        bool ExactSourceSetClassified,
        long DeniedAppendMilliseconds,
        long DeniedSaveMilliseconds,
        bool LocalRelativeAllowed,
        bool UncDeviceAndOutsideDisconnected,
        bool WatcherPathsFiltered,
        bool AuthoredReferencesPreservedOnSave,
        bool DeclinedDestinationNotTrustedOnSave,
        bool ExactFingerprintTrustPersisted,
        bool ChangedFingerprintInvalidated);

    // Prompt decline imports the source board's structure but activates no source-authored media,
    // font, linked-folder or filesystem/UNC/device reference. Approval activates the exact inspected set;
    // an unchanged package then reuses its fingerprint-bound trust, while any changed source authority
    // invalidates that promotion. All denied references fail before a UNC/device path can be probed.
    private static ExternalReferenceAppendReport AssertExternalReferenceAppendSecurity(string outputDirectory)
    {
        // A fresh Guid in the folder name keeps each run's packages and files apart, so reruns
        // start empty.
        var root = Path.Combine(outputDirectory, "external-reference-security-" + Guid.NewGuid().ToString("N"));
        var sourceRoot = Path.Combine(root, "source");
        var outsideRoot = Path.Combine(root, "outside");
        Directory.CreateDirectory(sourceRoot);
        Directory.CreateDirectory(outsideRoot);
        // local.png lies inside the source folder and is referenced by the relative path
        // "local.png"; it must stay connected even when external references are declined.
        var localFile = WritePng(sourceRoot, "local.png", 12, 12, 0xFF2266AAu);
        var outsideFile = WritePng(outsideRoot, "outside.png", 12, 12, 0xFFAA6622u);
        // The UNC host ends in ".invalid", a reserved name that does not resolve, and the device
        // path targets a volume path; both are only classified, never meant to be opened.
        var uncPath = $@"\\inref-append-{Guid.NewGuid():N}.invalid\share\denied.png";
        var devicePath = @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy999\inref-append-denied.png";
        var declinedSource = Path.Combine(sourceRoot, "declined-" + Guid.NewGuid().ToString("N") + ".inref");
        var declinedDocument = CreateDeclinedExternalReferenceDocument(outsideFile, uncPath, devicePath);
        // The document is written as a raw zip, so its paths reach the append unchanged.
        WriteLegacyBoardPackage(declinedSource, declinedDocument);

        var declinedAssessment = BoardExternalReferencePolicy.Assess(declinedSource, declinedDocument);
        // The document uses the outside file three times (image, model preview, font), the UNC
        // path twice and the device path twice. The expected list has three entries, so Assess
        // must report each distinct external reference once, sorted case-insensitively.
        var expectedDeclinedReferences = new[] { outsideFile, uncPath, devicePath }
            .Select(value => ResolveLexically(value, sourceRoot))
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        Require(
            declinedAssessment.ExternalReferences.SequenceEqual(expectedDeclinedReferences, StringComparer.OrdinalIgnoreCase) &&
                !declinedAssessment.ExternalReferences.Contains(localFile, StringComparer.OrdinalIgnoreCase) &&
                !BoardExternalReferencePolicy.IsTrusted(declinedAssessment),
            "The append security fixture did not classify the exact source-authored external reference set.");

        var declinedDestinationPath = Path.Combine(root, "declined-destination.inref");
        using var viewModel = new MainViewModel(suppressStartupRecovery: true);
        viewModel.Board.Clear();
        viewModel.Board.FilePath = declinedDestinationPath;
        // The decision is preset to false so the append takes the decline branch, and it is reset
        // to null right after the call.
        viewModel.BoardPackageAppendExternalReferenceDecisionForDiagnostics = false;

        var deniedAppendTimer = Stopwatch.StartNew();
        var declined = WaitForTask(
            viewModel.AppendBoardFromPackageAsync(declinedSource, new Point(600, 400)),
            OperationTimeout,
            "the declined hostile-reference append");
        deniedAppendTimer.Stop();
        viewModel.BoardPackageAppendExternalReferenceDecisionForDiagnostics = null;
        // Declining must still append all six items; only their references are disconnected.
        Require(declined.Success && declined.AddedItemCount == declinedDocument.Items.Count,
            "Declining external references should append disconnected authored content: " + declined.Message);
        // Five seconds is generous for the append, yet proves that no denied network/device path was
        // probed by an indefinite pre-import preflight.
        Require(deniedAppendTimer.Elapsed < TimeSpan.FromSeconds(5),
            "The declined append stalled, indicating that a denied network/device path may have been probed.");

        var quarantinedLocal = viewModel.Board.Items.Single(item => item.Name == "Declined local relative");
        var quarantinedOutside = viewModel.Board.Items.Single(item => item.Name == "Declined outside image");
        var quarantinedUnc = viewModel.Board.Items.Single(item => item.Name == "Declined UNC linked folder");
        var quarantinedDevice = viewModel.Board.Items.Single(item => item.Name == "Declined device model");
        var quarantinedFont = viewModel.Board.Items.Single(item => item.Name == "Declined outside font");
        var quarantinedVideo = viewModel.Board.Items.Single(item => item.Name == "Declined hostile video");
        // The relative reference must resolve to the real file in the source folder, showing a
        // declined decision does not clear references inside it.
        Require(string.Equals(Path.GetFullPath(quarantinedLocal.Path), localFile, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(quarantinedLocal.Path),
            "A source-local relative reference was incorrectly quarantined.");
        // Every reference outside the source folder must be blank on the live items, and no item
        // may be a linked-folder group or member.
        Require(string.IsNullOrWhiteSpace(quarantinedOutside.Path) &&
                string.IsNullOrWhiteSpace(quarantinedUnc.LinkedFolderPath) &&
                !quarantinedUnc.IsLinkedFolderGroup &&
                string.IsNullOrWhiteSpace(quarantinedDevice.Path) &&
                string.IsNullOrWhiteSpace(quarantinedDevice.ModelPreviewPath) &&
                string.IsNullOrWhiteSpace(quarantinedFont.TextFontSourcePath) &&
                string.IsNullOrWhiteSpace(quarantinedVideo.VideoUrl) &&
                string.IsNullOrWhiteSpace(quarantinedVideo.VideoPosterPath) &&
                viewModel.Board.Items.All(item => !item.IsLinkedFolderItem),
            "A denied external reference reached the live board or linked-folder watcher pipeline.");

        // Undo and Redo must bring back the items with their references still cleared.
        viewModel.Undo();
        viewModel.Redo();
        Require(viewModel.Board.Items.Single(item => item.Name == "Declined outside image").Path.Length == 0 &&
                !viewModel.Board.Items.Single(item => item.Name == "Declined UNC linked folder").IsLinkedFolderGroup,
            "Undo/Redo reactivated a quarantined append reference.");

        // Saving must finish within five seconds as well, so writing the denied values does not
        // probe them either.
        var saveTimer = Stopwatch.StartNew();
        viewModel.SaveBoard();
        saveTimer.Stop();
        Require(File.Exists(declinedDestinationPath) && saveTimer.Elapsed < TimeSpan.FromSeconds(5),
            "Saving quarantined authored references stalled or failed.");

        // The saved file must still hold the authored values; the clearing above applies only to
        // the live board.
        var savedDeclined = InRefProjectFormat.Load(declinedDestinationPath);
        var preservedAuthoredReferences =
            savedDeclined.Items.Single(item => item.Name == "Declined outside image").Path == outsideFile &&
            savedDeclined.Items.Single(item => item.Name == "Declined UNC linked folder").LinkedFolderPath == uncPath &&
            savedDeclined.Items.Single(item => item.Name == "Declined device model").Path == devicePath &&
            savedDeclined.Items.Single(item => item.Name == "Declined hostile video").VideoUrl == uncPath;
        // Assessing the saved destination must give an untrusted result, so saving a declined
        // append does not grant it trust.
        var declinedSaveIsDistrusted = !BoardExternalReferencePolicy.IsTrusted(
            BoardExternalReferencePolicy.Assess(declinedDestinationPath, savedDeclined));
        Require(preservedAuthoredReferences && declinedSaveIsDistrusted,
            "Save did not preserve quarantined authored values, or silently trusted the declined destination.");

        // A second source with one outside image and one outside empty folder, written next to the
        // declined one but under a new name.
        var approvedFile = WritePng(outsideRoot, "approved.png", 10, 10, 0xFF33AA66u);
        var approvedLinkedFolder = Path.Combine(outsideRoot, "approved-empty-folder");
        Directory.CreateDirectory(approvedLinkedFolder);
        var approvedSource = Path.Combine(sourceRoot, "approved-" + Guid.NewGuid().ToString("N") + ".inref");
        var approvedDocument = CreateApprovedExternalReferenceDocument(approvedFile, approvedLinkedFolder);
        WriteLegacyBoardPackage(approvedSource, approvedDocument);
        var approvedAssessment = BoardExternalReferencePolicy.Assess(approvedSource, approvedDocument);
        // Checked before the append, so the later IsTrusted result can only come from this
        // approval.
        Require(!BoardExternalReferencePolicy.IsTrusted(approvedAssessment),
            "The approval fixture unexpectedly inherited a prior trust decision.");

        using var approvedViewModel = new MainViewModel(suppressStartupRecovery: true);
        approvedViewModel.Board.Clear();
        // The decision is preset to true so the append takes the approval branch.
        approvedViewModel.BoardPackageAppendExternalReferenceDecisionForDiagnostics = true;
        var approved = WaitForTask(
            approvedViewModel.AppendBoardFromPackageAsync(approvedSource, new Point(800, 500)),
            OperationTimeout,
            "the approved external-reference append");
        // The same assessment object checked before now reports trusted, so the approval was
        // stored against the package; the live items must hold the outside path and an active
        // linked folder.
        Require(approved.Success &&
                BoardExternalReferencePolicy.IsTrusted(approvedAssessment) &&
                approvedViewModel.Board.Items.Single(item => item.Name == "Approved outside image").Path == approvedFile &&
                approvedViewModel.Board.Items.Single(item => item.Name == "Approved linked folder").IsLinkedFolderGroup,
            "Explicit source-package approval did not activate and persist the exact external reference set.");

        // The decision is set to false, yet the unchanged package must still activate its
        // references, giving two imported copies with the approved path.
        approvedViewModel.BoardPackageAppendExternalReferenceDecisionForDiagnostics = false;
        var repeatedTrustedAppend = WaitForTask(
            approvedViewModel.AppendBoardFromPackageAsync(approvedSource, new Point(1100, 700)),
            OperationTimeout,
            "the fingerprint-trusted repeat append");
        Require(repeatedTrustedAppend.Success &&
                approvedViewModel.Board.Items.Count(item => item.Name == "Approved outside image" && item.Path == approvedFile) == 2,
            "An unchanged source package did not reuse its persisted exact-fingerprint trust.");

        // Changing one item's path and rewriting the same source file changes its content, so the
        // earlier trust must no longer apply.
        var changedApprovedFile = WritePng(outsideRoot, "approved-changed.png", 10, 10, 0xFF6633AAu);
        approvedDocument.Items.Single(item => item.Name == "Approved outside image").Path = changedApprovedFile;
        WriteLegacyBoardPackage(approvedSource, approvedDocument);
        var changedAssessment = BoardExternalReferencePolicy.Assess(approvedSource, approvedDocument);
        Require(!BoardExternalReferencePolicy.IsTrusted(changedAssessment),
            "Changing one source-authored reference did not invalidate exact-fingerprint trust.");

        // A fresh view model with the decision false: the changed package must append with its
        // image path blank and its folder group inactive.
        using var distrustedViewModel = new MainViewModel(suppressStartupRecovery: true);
        distrustedViewModel.Board.Clear();
        distrustedViewModel.BoardPackageAppendExternalReferenceDecisionForDiagnostics = false;
        var changedAppend = WaitForTask(
            distrustedViewModel.AppendBoardFromPackageAsync(approvedSource, new Point(500, 300)),
            OperationTimeout,
            "the changed-fingerprint declined append");
        Require(changedAppend.Success &&
                string.IsNullOrWhiteSpace(distrustedViewModel.Board.Items.Single(item => item.Name == "Approved outside image").Path) &&
                !distrustedViewModel.Board.Items.Single(item => item.Name == "Approved linked folder").IsLinkedFolderGroup,
            "A changed source fingerprint inherited the earlier approval.");

        return new ExternalReferenceAppendReport(
            ExactSourceSetClassified: true,
            DeniedAppendMilliseconds: deniedAppendTimer.ElapsedMilliseconds,
            DeniedSaveMilliseconds: saveTimer.ElapsedMilliseconds,
            LocalRelativeAllowed: true,
            UncDeviceAndOutsideDisconnected: true,
            WatcherPathsFiltered: true,
            AuthoredReferencesPreservedOnSave: true,
            DeclinedDestinationNotTrustedOnSave: true,
            ExactFingerprintTrustPersisted: true,
            ChangedFingerprintInvalidated: true);
    }

    /// <summary>
    /// Six items, one per reference kind, each built by Item with fixed geometry.
    /// </summary>
    private static BoardDocument CreateDeclinedExternalReferenceDocument(string outsidePath, string uncPath, string devicePath)
        => new()
        {
            Version = 57,
            Items =
            [
                Item("Declined local relative", ImageItemViewModel.BoardObjectKind.Image, path: "local.png"),
                Item("Declined outside image", ImageItemViewModel.BoardObjectKind.Image, path: outsidePath),
                Item("Declined UNC linked folder", ImageItemViewModel.BoardObjectKind.Group, linkedFolderPath: uncPath),
                Item("Declined device model", ImageItemViewModel.BoardObjectKind.Model, path: devicePath, modelPreviewPath: outsidePath),
                Item("Declined outside font", ImageItemViewModel.BoardObjectKind.Text, textFontSourcePath: outsidePath),
                Item("Declined hostile video", ImageItemViewModel.BoardObjectKind.Video, videoUrl: uncPath, videoPosterPath: devicePath)
            ]
        };

    private static BoardDocument CreateApprovedExternalReferenceDocument(string outsidePath, string linkedFolderPath)
        => new()
        {
            Version = 57,
            Items =
            [
                Item("Approved outside image", ImageItemViewModel.BoardObjectKind.Image, path: outsidePath),
                Item("Approved linked folder", ImageItemViewModel.BoardObjectKind.Group, linkedFolderPath: linkedFolderPath)
            ]
        };

    /// <summary>
    /// Every item gets a new id, the same geometry (20, 20, 64x48), scale and opacity 1, and an
    /// empty path when none is given. VideoSourceKind is set only for Video items.
    /// </summary>
    private static BoardDocument.BoardItemDto Item(
        string name,
        ImageItemViewModel.BoardObjectKind kind,
        string? path = null,
        string? linkedFolderPath = null,
        string? modelPreviewPath = null,
        string? textFontSourcePath = null,
        string? videoUrl = null,
        string? videoPosterPath = null)
    {
        return new()
        {
            Id = Guid.NewGuid(),
            Name = name,
            Kind = (byte)kind,
            X = 20,
            Y = 20,
            W = 64,
            H = 48,
            Scale = 1,
            Opacity = 1,
            Path = path ?? string.Empty,
            LinkedFolderPath = linkedFolderPath,
            ModelPreviewPath = modelPreviewPath,
            TextFontSourcePath = textFontSourcePath,
            VideoSourceKind = kind == ImageItemViewModel.BoardObjectKind.Video ? (byte)VideoSourceKind.DirectUrl : null,
            VideoUrl = videoUrl,
            VideoPosterPath = videoPosterPath
        };
    }

    /// <summary>
    /// Requires TryResolveFileReference to succeed, to set its flag to true and to return a
    /// non-empty path, and then returns that path for the expected list.
    /// </summary>
    private static string ResolveLexically(string value, string sourceRoot)
    {
        Require(BoardExternalReferencePolicy.TryResolveFileReference(value, sourceRoot, out var path, out var isDeviceOrNetwork) &&
                isDeviceOrNetwork &&
                !string.IsNullOrWhiteSpace(path),
            "A hostile fixture path was not classified lexically as external.");
        return path!;
    }

    /// <summary>
    /// Writes a zip holding only board.json and meta.json; the documents written here carry no
    /// packed assets, so no blob entries are needed. FileShare.None keeps other readers out until
    /// the archive is disposed.
    /// </summary>
    private static void WriteLegacyBoardPackage(string path, BoardDocument document)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false);

        // Each entry is written as UTF-8 without a byte-order mark; disposing the writer and entry
        // stream completes the entry before the next one is created.
        void WriteEntry(string name, string content)
        {
            var entry = archive.CreateEntry(name, CompressionLevel.Fastest);
            using var entryStream = entry.Open();
            using var writer = new StreamWriter(entryStream, new UTF8Encoding(false));
            writer.Write(content);
        }

        // The board is serialised with default JsonSerializer options.
        WriteEntry("board.json", JsonSerializer.Serialize(document));
        WriteEntry("meta.json", "{\"PackageVersion\":1}");
    }

    private sealed record LinkedFolderLiveTreeActivationReport(
        bool InitialAuthoritativeReconcile,
        bool CancelledAppendRolledBackAtomically,
        bool WatcherObservedCreateAndDeleteAfterRollback,
        Guid LinkedGroupId,
        string LinkedRoot);

    /// <summary>
    /// Appends the source package into a fresh board and waits for the linked folder's first
    /// reconcile. It then starts a second append that is cancelled once its linked group is
    /// inserted and checks the rollback. Finally it checks that the first group's watcher still
    /// sees a file appear and disappear.
    /// </summary>
    private static LinkedFolderLiveTreeActivationReport AssertLinkedFolderLiveTreeActivation(
        string sourcePackagePath,
        string linkedMemberPath,
        string linkedMemberDirectory)
    {
        using var viewModel = new MainViewModel(suppressStartupRecovery: true);
        viewModel.Board.Clear();
        var appended = WaitForTask(
            viewModel.AppendBoardFromPackageAsync(sourcePackagePath, new Point(900, 640)),
            OperationTimeout,
            "the focused linked-folder package append");
        Require(appended.Success, appended.Message);

        var group = viewModel.Board.Items.Single(item => string.Equals(item.Name, LinkedFolderName, StringComparison.Ordinal));
        var expectedStamp = FileStamp.FromPath(linkedMemberPath);
        // The wait needs both the member with the current file stamp under this group and the
        // status text reporting linked folders as current.
        WaitForCondition(
            () => viewModel.Board.Items.Any(item =>
                      item.LinkedFolderGroupId == group.Id &&
                      string.Equals(item.Name, LinkedMemberName, StringComparison.Ordinal) &&
                      item.SourceStamp == expectedStamp) &&
                  viewModel.StatusText.StartsWith("Linked folders are current:", StringComparison.Ordinal),
            OperationTimeout,
            "the appended linked folder's initial authoritative reconcile");
        var imported = viewModel.Board.Items.Single(item => item.LinkedFolderGroupId == group.Id && string.Equals(item.Name, LinkedMemberName, StringComparison.Ordinal));
        Require(imported.IsLinkedFolderItem &&
                string.Equals(Path.GetFullPath(imported.Path), Path.GetFullPath(linkedMemberPath), StringComparison.OrdinalIgnoreCase),
            "The initial appended-folder reconcile did not retain the live member identity/path.");

        // Cancel after the append has truly committed its re-homed live tree. The shared rollback must remove
        // every appended object and destination selection projection atomically while keeping unrelated work valid.
        var beforeRollback = CaptureMutationState(viewModel.Board);
        // The handler runs on every change to the board's items. A second item named
        // LinkedFolderName can only come from the second append, so the cancel fires once that
        // append has inserted its group.
        using var rollbackCancellation = new CancellationTokenSource();
        void CancelAfterLinkedGroupInsert(object? _, System.Collections.Specialized.NotifyCollectionChangedEventArgs __)
        {
            if (viewModel.Board.Items.Count(item => string.Equals(item.Name, LinkedFolderName, StringComparison.Ordinal)) > 1)
            {
                rollbackCancellation.Cancel();
            }
        }

        // The handler is removed in finally, so a timeout or exception cannot leave it attached to
        // the board.
        viewModel.Board.Items.CollectionChanged += CancelAfterLinkedGroupInsert;
        BoardPackageAppendResult rollback;
        try
        {
            rollback = WaitForTask(
                viewModel.AppendBoardFromPackageAsync(sourcePackagePath, new Point(1700, 960), rollbackCancellation.Token),
                OperationTimeout,
                "the linked-folder append rollback probe");
        }
        finally
        {
            viewModel.Board.Items.CollectionChanged -= CancelAfterLinkedGroupInsert;
        }

        // The probe must end as Cancelled rather than succeed, showing the cancel happened after
        // the group was inserted.
        Require(!rollback.Success && rollback.FailureKind == BoardPackageAppendFailureKind.Cancelled,
            "The linked-folder append rollback probe did not cancel after live-tree mutation.");
        // The whole board snapshot, including selection, packed state and dirty flag, must equal
        // the one taken before the probe.
        Require(beforeRollback.Equals(CaptureMutationState(viewModel.Board)),
            "Cancelling a linked-folder append did not restore the exact prior board tree.");
        Require(viewModel.Board.Items.Count(item => item.IsLinkedFolderGroup) == 1 &&
                viewModel.Board.Items.Single(item => item.IsLinkedFolderGroup).Id == group.Id,
            "Cancelling a linked-folder append left an appended group in the live tree.");

        // The retained group/watcher must still be valid after rollback. The probe image is removed again
        // so that the watcher reports both its creation and its deletion.
        var watchedMemberFileName = "post-rollback-watcher.png";
        // The relative path is compared after turning "/" into the platform separator, so either
        // separator form stored on the item matches.
        var watchedRelativePath = Path.Combine("nested", watchedMemberFileName);
        var watchedMemberPath = WritePng(linkedMemberDirectory, watchedMemberFileName, 28, 20, 0xFF9A6CC1u);
        try
        {
            // The file is deleted in finally even if the wait times out, so a failed run leaves no
            // extra file in the linked folder.
            WaitForCondition(
                () => viewModel.Board.Items.Any(item =>
                    item.LinkedFolderGroupId == group.Id &&
                    string.Equals(item.LinkedFolderRelativePath.Replace('/', Path.DirectorySeparatorChar), watchedRelativePath, StringComparison.OrdinalIgnoreCase)),
                OperationTimeout,
                "the surviving linked-folder watcher after append rollback");
        }
        finally
        {
            File.Delete(watchedMemberPath);
        }

        // The member must leave the board after the delete, so the watcher reports removals as
        // well as creations.
        WaitForCondition(
            () => !viewModel.Board.Items.Any(item =>
                item.LinkedFolderGroupId == group.Id &&
                string.Equals(item.LinkedFolderRelativePath.Replace('/', Path.DirectorySeparatorChar), watchedRelativePath, StringComparison.OrdinalIgnoreCase)),
            OperationTimeout,
            "the surviving linked-folder watcher deletion after append rollback");
        return new(true, true, true, group.Id, group.LinkedFolderPath);
    }

    private sealed record PreSaveSourceRetirementReport(
        bool SourceMovedBeforeFirstSave,
        bool UndoRedoAfterSourceMove,
        bool PackedAudioRetained,
        string PackedAudioAssetId,
        string PackedAudioHash,
        bool PackedModelRetained,
        string PackedModelAssetId,
        string PackedModelHash,
        string PackedModelPreviewAssetId,
        string PackedModelPreviewHash,
        bool ManagedModelCachePaths,
        bool EscapedModelSentinelAbsent,
        bool TransientMaterializerContained,
        string TransientMaterializedPath,
        int ValidationErrors,
        bool ReloadedFromDestinationPackage,
        bool DecodePassed,
        string DestinationPath,
        string RetiredSourcePath);

    // Append an audio item and a traversal-id model item while the disposable source package still
    // exists. Undo/Redo, the first save and destination reopen must then depend only on the destination's
    // own packed bytes. The packed audio asset and explicit model/preview pairing are both retained exactly.
    private static PreSaveSourceRetirementReport AssertPreSaveSourceRetirementPortability(
        string outputDirectory,
        string sourcePackagePath,
        int sourceItemCount,
        string sharedAssetId)
    {
        // Works in its own subfolder with a disposable copy of the source package, so renaming
        // that copy cannot affect the main run.
        var root = Path.Combine(outputDirectory, "pre-save-source-retirement");
        Directory.CreateDirectory(root);
        var disposableSource = Path.Combine(root, "disposable-source.inref");
        var retiredSource = disposableSource + ".retired";
        var destination = Path.Combine(root, "destination-after-source-retired.inref");
        var audioBytes = CreatePackedAudioFixtureBytes();
        var audioHash = Hash(audioBytes);
        // Runs the transient materializer probe before the append; its returned path goes into the
        // report.
        var materializedAudioPath = AssertTransientMaterializerContainment(audioBytes, audioHash);

        // A small OBJ text with one triangle; only its bytes and hash matter.
        var modelBytes = "o InRefAppend\nv 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n"u8.ToArray();
        var modelHash = Hash(modelBytes);
        var previewPath = WritePng(root, "retirement-model-preview.png", 8, 8, 0xFF735AC4u);
        var previewBytes = File.ReadAllBytes(previewPath);
        var previewHash = Hash(previewBytes);
        // The preview PNG is deleted once read, so the only copy of its bytes is the one packed
        // below.
        File.Delete(previewPath);
        // Both roots sit two levels below LocalAppData, so joining either with "..\..\" gives
        // LocalAppData\board-append-retirement-model-escape-sentinel.obj. Distinct therefore
        // leaves a single path to watch.
        var traversalCachePaths = new[]
        {
            Path.GetFullPath(Path.Combine(GetManagedCacheRoot("TransientPackedMedia"), "..\\..\\board-append-retirement-model-escape-sentinel.obj")),
            Path.GetFullPath(Path.Combine(GetManagedCacheRoot("PackedMediaCache"), "..\\..\\board-append-retirement-model-escape-sentinel.obj"))
        }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // This makes the regression non-vacuous: the old joined path is outside both managed roots even
        // before a loader/materializer containment check decides whether to honour or reject it.
        Require(traversalCachePaths.All(path =>
                    !IsContainedPath(GetManagedCacheRoot("TransientPackedMedia"), path) &&
                    !IsContainedPath(GetManagedCacheRoot("PackedMediaCache"), path)),
            "The traversal model fixture did not resolve outside its managed cache roots under naive path composition.");
        // The sentinel must be absent before the append, so finding it later can only come from
        // this scenario.
        AssertPathsAbsent(traversalCachePaths, "before the traversal model append");

        var sourceDocument = InRefProjectFormat.Load(sourcePackagePath);
        sourceDocument.PackedAssets.Add(new()
        {
            PackedAssetId = RetirementAudioAssetId,
            ContentHash = audioHash,
            Kind = PackedAssetKind.Audio,
            OriginalName = "retirement-tone.wav",
            MimeType = "audio/wav",
            Extension = ".wav",
            // Two samples at 8 kHz. The clip is never decoded or played; only the destination-bound path,
            // hash and extension are under test.
            Duration = 0.00025,
            TransientEncodedBytes = audioBytes
        });
        // The model names its preview by id, and both ids contain "..\..\"; the saved package must
        // keep this pairing exactly.
        sourceDocument.PackedAssets.Add(new()
        {
            PackedAssetId = RetirementModelAssetId,
            ContentHash = modelHash,
            Kind = PackedAssetKind.Model,
            OriginalName = "retirement-model.obj",
            MimeType = "model/obj",
            Extension = ".obj",
            PreviewAssetId = RetirementModelPreviewAssetId,
            TransientEncodedBytes = modelBytes
        });
        sourceDocument.PackedAssets.Add(new()
        {
            PackedAssetId = RetirementModelPreviewAssetId,
            ContentHash = previewHash,
            Kind = PackedAssetKind.Preview,
            OriginalName = "retirement-model-preview.png",
            MimeType = "image/png",
            Extension = ".png",
            Width = 8,
            Height = 8,
            TransientEncodedBytes = previewBytes
        });
        // Audio item that references the audio asset; its duration matches the asset's 0.00025
        // seconds.
        sourceDocument.Items.Add(new()
        {
            Id = Guid.NewGuid(),
            Name = RetirementAudioName,
            Kind = (byte)ImageItemViewModel.BoardObjectKind.Audio,
            X = 860,
            Y = 260,
            W = 280,
            H = 112,
            Scale = 1,
            Opacity = 1,
            PackedMedia = new() { PackedAssetId = RetirementAudioAssetId },
            AudioRole = (byte)AudioBoardRole.SoundEffect,
            AudioDurationSeconds = 0.00025,
            AudioVolume = 0.65,
            AudioLoop = false
        });
        // Model item naming both the model and preview assets, so the pairing is carried on the
        // item too.
        sourceDocument.Items.Add(new()
        {
            Id = Guid.NewGuid(),
            Name = RetirementModelName,
            Kind = (byte)ImageItemViewModel.BoardObjectKind.Model,
            X = 900,
            Y = 420,
            W = 280,
            H = 184,
            Scale = 1,
            Opacity = 1,
            PackedMedia = new()
            {
                PackedAssetId = RetirementModelAssetId,
                PreviewAssetId = RetirementModelPreviewAssetId
            },
            ModelYawDegrees = 32,
            ModelPitchDegrees = -14,
            ModelZoom = 1.15
        });
        // The original source package stays in place; only this copy is moved later.
        InRefProjectFormat.Save(disposableSource, sourceDocument);

        // The main source holds ten items, so with the audio and model items the board must hold
        // twelve.
        const int importedCount = 2;
        var expectedItemCount = sourceItemCount + importedCount;
        using var viewModel = new MainViewModel(suppressStartupRecovery: true);
        viewModel.Board.Clear();
        // Set to true so the source's authored linked-folder reference stays active, which the
        // linked-folder wait below depends on, and reset to null after the call.
        viewModel.BoardPackageAppendExternalReferenceDecisionForDiagnostics = true;
        var append = WaitForTask(
            viewModel.AppendBoardFromPackageAsync(disposableSource, new Point(1100, 720)),
            OperationTimeout,
            "the pre-save source-retirement append");
        viewModel.BoardPackageAppendExternalReferenceDecisionForDiagnostics = null;
        Require(append.Success && append.AddedItemCount == expectedItemCount, append.Message);
        var preservedImage = viewModel.Board.Items.Single(item => string.Equals(item.Name, ImageName, StringComparison.Ordinal));
        Require(preservedImage.PackedAssetId == sharedAssetId,
            "The source-retirement probe did not append the packed image fixture.");

        var audio = viewModel.Board.Items.Single(item => string.Equals(item.Name, RetirementAudioName, StringComparison.Ordinal));
        Require(audio.Kind == ImageItemViewModel.BoardObjectKind.Audio &&
                audio.PackedAssetId == RetirementAudioAssetId &&
                string.Equals(audio.PackedContentHash, audioHash, StringComparison.OrdinalIgnoreCase),
            "The source-retirement probe did not append the stable packed audio fixture.");

        // Before any save the model's files must be under TransientPackedMedia, and the sentinel
        // must still be absent.
        var model = viewModel.Board.Items.Single(item => string.Equals(item.Name, RetirementModelName, StringComparison.Ordinal));
        AssertPackedModelIdentity(model, modelHash, "the initial append");
        AssertManagedModelRuntimePaths(model, GetManagedCacheRoot("TransientPackedMedia"), "the initial append");
        AssertPathsAbsent(traversalCachePaths, "after the traversal model append");

        var linkedMemberBeforeRetirement = viewModel.Board.Items.Single(item => string.Equals(item.Name, LinkedMemberName, StringComparison.Ordinal));
        var expectedLinkedStamp = FileStamp.FromPath(linkedMemberBeforeRetirement.Path);
        // The wait uses the member object found above and the stamp of its file on disk now.
        WaitForCondition(
            () => linkedMemberBeforeRetirement.SourceStamp == expectedLinkedStamp &&
                  viewModel.StatusText.StartsWith("Linked folders are current:", StringComparison.Ordinal),
            OperationTimeout,
            "the source-retirement append's initial linked-folder reconcile");

        // Everything above used the disposable source package. From this point forward it may disappear;
        // the destination must never return to a path whose bytes were already staged.
        InRefPackageMediaSource.InvalidatePackage(disposableSource);
        // From here the disposable package no longer exists at its path, so every later step must
        // work from bytes already held by the destination.
        File.Move(disposableSource, retiredSource, overwrite: true);
        Require(!File.Exists(disposableSource), "The disposable source package still existed before the destination's first save.");
        AssertPackedModelIdentity(model, modelHash, "the source package move");
        AssertManagedModelRuntimePaths(model, GetManagedCacheRoot("TransientPackedMedia"), "the source package move");
        AssertPathsAbsent(traversalCachePaths, "after the source package move");

        // The board was cleared before the append, so one Undo must leave it empty and one Redo
        // must restore all twelve items.
        viewModel.Undo();
        Require(viewModel.Board.Items.Count == 0, "One Undo did not remove the pre-save source-retirement append.");
        viewModel.Redo();
        Require(viewModel.Board.Items.Count == expectedItemCount, "One Redo did not restore the pre-save source-retirement append.");
        var redonePreservedImage = viewModel.Board.Items.Single(item => string.Equals(item.Name, ImageName, StringComparison.Ordinal));
        Require(redonePreservedImage.PackedAssetId == sharedAssetId,
            "Redo lost the packed image identity after its source package moved.");
        var redoneAudio = viewModel.Board.Items.Single(item => string.Equals(item.Name, RetirementAudioName, StringComparison.Ordinal));
        Require(redoneAudio.PackedAssetId == RetirementAudioAssetId &&
                string.Equals(redoneAudio.PackedContentHash, audioHash, StringComparison.OrdinalIgnoreCase),
            "Redo lost the packed audio identity/hash after its source package moved.");
        var redoneModel = viewModel.Board.Items.Single(item => string.Equals(item.Name, RetirementModelName, StringComparison.Ordinal));
        AssertPackedModelIdentity(redoneModel, modelHash, "Redo after the source package move");
        AssertManagedModelRuntimePaths(redoneModel, GetManagedCacheRoot("TransientPackedMedia"), "Redo after the source package move");
        AssertPathsAbsent(traversalCachePaths, "after Redo");

        // The first save of this destination happens only after the source was moved, so it must
        // write every packed asset from data held since the append.
        viewModel.Board.FilePath = destination;
        viewModel.SaveBoard();
        Require(File.Exists(destination) && !viewModel.Board.IsDirty && !viewModel.StatusText.StartsWith("Save failed", StringComparison.OrdinalIgnoreCase),
            "The first destination save failed after the source package moved: " + viewModel.StatusText);
        var validation = InRefPackageValidator.Validate(destination, verifyBlobHashes: true);
        Require(!validation.HasErrors && validation.DuplicateAssetIdGroups == 0,
            "The source-retirement destination failed validation: " + IssueSummary(validation));
        // After save the model must point at the destination package and its files must move under
        // PackedMediaCache.
        var modelAfterSave = viewModel.Board.Items.Single(item => string.Equals(item.Name, RetirementModelName, StringComparison.Ordinal));
        AssertPackedModelIdentity(modelAfterSave, modelHash, "the first destination save/rebind");
        Require(string.Equals(Path.GetFullPath(modelAfterSave.PackedPackagePath!), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase),
            "The first destination save did not bind the model to the destination package.");
        AssertManagedModelRuntimePaths(modelAfterSave, GetManagedCacheRoot("PackedMediaCache"), "the first destination save/rebind");
        // Joins "..\..\" to the actual materialized folder, covering the path a plain join would
        // give in the cache that is really used.
        var escapedSentinel = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(modelAfterSave.PackedModelMaterializedPath!)!,
            "..\\..\\board-append-retirement-model-escape-sentinel.obj"));
        AssertPathsAbsent([.. traversalCachePaths, escapedSentinel], "after the first destination save/rebind");

        var saved = InRefProjectFormat.Load(destination);
        // The audio asset is found case-insensitively; exactly one asset with that id and one
        // Audio item using it must exist.
        var savedAudio = saved.PackedAssets.Single(asset => string.Equals(asset.PackedAssetId, RetirementAudioAssetId, StringComparison.OrdinalIgnoreCase));
        var audioRetained = savedAudio.Kind == PackedAssetKind.Audio &&
            string.Equals(savedAudio.ContentHash, audioHash, StringComparison.OrdinalIgnoreCase) &&
            saved.PackedAssets.Count(asset => string.Equals(asset.PackedAssetId, RetirementAudioAssetId, StringComparison.OrdinalIgnoreCase)) == 1 &&
            saved.Items.Count(item => item.PackedMedia?.PackedAssetId == RetirementAudioAssetId && item.Kind == (byte)ImageItemViewModel.BoardObjectKind.Audio) == 1;
        Require(audioRetained, "The first destination save did not retain exactly one stable packed audio asset/item.");
        // The model and preview are found by exact id; the model must still name the preview, and
        // each id must occur once.
        var savedModel = saved.PackedAssets.Single(asset => string.Equals(asset.PackedAssetId, RetirementModelAssetId, StringComparison.Ordinal));
        var savedPreview = saved.PackedAssets.Single(asset => string.Equals(asset.PackedAssetId, RetirementModelPreviewAssetId, StringComparison.Ordinal));
        var modelRetained = savedModel.Kind == PackedAssetKind.Model &&
            string.Equals(savedModel.ContentHash, modelHash, StringComparison.OrdinalIgnoreCase) &&
            savedModel.PreviewAssetId == RetirementModelPreviewAssetId &&
            savedPreview.Kind == PackedAssetKind.Preview &&
            string.Equals(savedPreview.ContentHash, previewHash, StringComparison.OrdinalIgnoreCase) &&
            saved.PackedAssets.Count(asset => asset.PackedAssetId == RetirementModelAssetId) == 1 &&
            saved.PackedAssets.Count(asset => asset.PackedAssetId == RetirementModelPreviewAssetId) == 1 &&
            saved.Items.Count(item => item.Kind == (byte)ImageItemViewModel.BoardObjectKind.Model &&
                                      item.PackedMedia?.PackedAssetId == RetirementModelAssetId &&
                                      item.PackedMedia.PreviewAssetId == RetirementModelPreviewAssetId) == 1;
        Require(modelRetained, "The first destination save did not retain one stable traversal-id model/preview asset pair.");

        // A fresh view model reopens the saved document with the destination as its package path.
        using var reopened = new MainViewModel(suppressStartupRecovery: true);
        reopened.ApplyHistoryDocument(saved, destination, destination);
        var reopenedImage = reopened.Board.Items.Single(item => string.Equals(item.Name, ImageName, StringComparison.Ordinal));
        var packedImageSource = reopenedImage.GetPreferredImageSource();
        Require(!reopenedImage.IsMissing && InRefPackageMediaSource.TryParse(packedImageSource, out var imageOwner, out var imageAssetId, out _) &&
                string.Equals(Path.GetFullPath(imageOwner!), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase) &&
                imageAssetId == sharedAssetId,
            "The first saved destination did not become the imported image's package owner.");
        // Decoding must yield real pixels, not WicDecode's failure placeholder, from the
        // destination package alone.
        var decodedImage = WaitForTask(WicDecode.DecodeToWidthAsync(packedImageSource, 64, CancellationToken.None), OperationTimeout,
            "the source-retirement destination image decode");
        Require(decodedImage.PixelWidth > 0 && decodedImage.PixelHeight > 0 && !WicDecode.IsFailurePlaceholder(decodedImage),
            "The source-retirement destination image did not decode after reload.");

        // The audio must keep its id and hash and now name the destination as its package.
        var reopenedAudio = reopened.Board.Items.Single(item => string.Equals(item.Name, RetirementAudioName, StringComparison.Ordinal));
        Require(reopenedAudio.Kind == ImageItemViewModel.BoardObjectKind.Audio &&
                reopenedAudio.PackedAssetId == RetirementAudioAssetId &&
                string.Equals(reopenedAudio.PackedContentHash, audioHash, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetFullPath(reopenedAudio.PackedPackagePath!), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase),
            "Reload did not bind the stable packed audio asset to the destination package.");

        var reopenedModel = reopened.Board.Items.Single(item => string.Equals(item.Name, RetirementModelName, StringComparison.Ordinal));
        AssertPackedModelIdentity(reopenedModel, modelHash, "destination reload");
        Require(string.Equals(Path.GetFullPath(reopenedModel.PackedPackagePath!), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase),
            "Reload did not bind the traversal-id model to the destination package.");
        AssertManagedModelRuntimePaths(reopenedModel, GetManagedCacheRoot("PackedMediaCache"), "destination reload");
        // Adds the sentinel path relative to the reopened model's cache folder to the earlier
        // ones; none may exist.
        AssertPathsAbsent([.. traversalCachePaths, escapedSentinel,
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(reopenedModel.PackedModelMaterializedPath!)!,
                "..\\..\\board-append-retirement-model-escape-sentinel.obj"))], "after destination reload");

        // The flags are constants because each check above throws on failure; hashes, ids, paths
        // and the error count are the measured values.
        return new(
            SourceMovedBeforeFirstSave: true,
            UndoRedoAfterSourceMove: true,
            PackedAudioRetained: audioRetained,
            PackedAudioAssetId: RetirementAudioAssetId,
            PackedAudioHash: audioHash,
            PackedModelRetained: modelRetained,
            PackedModelAssetId: RetirementModelAssetId,
            PackedModelHash: modelHash,
            PackedModelPreviewAssetId: RetirementModelPreviewAssetId,
            PackedModelPreviewHash: previewHash,
            ManagedModelCachePaths: true,
            EscapedModelSentinelAbsent: true,
            TransientMaterializerContained: true,
            TransientMaterializedPath: materializedAudioPath,
            ValidationErrors: validation.Issues.Count(issue => issue.Severity == InRefPackageValidationSeverity.Error),
            ReloadedFromDestinationPackage: true,
            DecodePassed: true,
            DestinationPath: destination,
            RetiredSourcePath: retiredSource);
    }

    /// <summary>
    /// Kind, both ids and the hash must still match; the stage text only names the step in the
    /// failure message.
    /// </summary>
    private static void AssertPackedModelIdentity(ImageItemViewModel model, string expectedHash, string stage)
    {
        Require(model.Kind == ImageItemViewModel.BoardObjectKind.Model &&
                model.PackedAssetId == RetirementModelAssetId &&
                model.PackedPreviewAssetId == RetirementModelPreviewAssetId &&
                string.Equals(model.PackedContentHash, expectedHash, StringComparison.OrdinalIgnoreCase),
            "The traversal-id packed model lost its stable identity/hash during " + stage + ".");
    }

    /// <summary>
    /// All three runtime paths must be non-empty, must exist and must lie under the expected root.
    /// </summary>
    private static void AssertManagedModelRuntimePaths(ImageItemViewModel model, string expectedRuntimeRoot, string stage)
    {
        Require(new[] { model.PackedModelMaterializedPath, model.PackedPreviewMaterializedPath, model.ModelPreviewPath }
            .All(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path!) && IsContainedPath(expectedRuntimeRoot, path!)),
            "A model or preview runtime path escaped its managed cache root during " + stage + ".");

        // Some legacy/migrated board documents may still have an original OBJ path as the primary source.
        // It is acceptable provenance, but must never be a transient/persistent traversal escape.
        if (!string.IsNullOrWhiteSpace(model.Path) && Path.IsPathFullyQualified(model.Path))
        {
            // A fully qualified model path must lie under one of the two managed cache roots; a
            // relative or empty path is not checked.
            Require(IsContainedPath(GetManagedCacheRoot("TransientPackedMedia"), model.Path) ||
                    IsContainedPath(GetManagedCacheRoot("PackedMediaCache"), model.Path),
                "The model source path escaped all managed cache roots during " + stage + ".");
        }
    }

    /// <summary>
    /// Gives LocalAppData\InRef\&lt;leaf&gt; as a full path; the two leaves used are
    /// TransientPackedMedia and PackedMediaCache.
    /// </summary>
    private static string GetManagedCacheRoot(string leaf)
        => Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InRef", leaf));

    /// <summary>
    /// The root is given one trailing separator before the prefix test. A root of C:\A\Cache
    /// therefore accepts C:\A\Cache\x but not C:\A\CacheOther\x, and the root itself is not counted
    /// as contained.
    /// </summary>
    private static bool IsContainedPath(string root, string path)
        => Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks for both a file and a directory at each path, so neither kind may appear there.
    /// </summary>
    private static void AssertPathsAbsent(string[] paths, string stage)
        => Require(paths.All(path => !File.Exists(path) && !Directory.Exists(path)),
            "A traversal-style packed model created its would-be escaped sentinel during " + stage + ".");

    /// <summary>
    /// Calls the private static MaterializeTransientPackedAsset through reflection with "..\..\" in
    /// the id, name and extension. The written file must lie under TransientPackedMedia and be
    /// named by the lower-case content hash plus ".bin", so none of that metadata sets the name.
    /// </summary>
    private static string AssertTransientMaterializerContainment(byte[] bytes, string contentHash)
    {
        var method = typeof(MainViewModel).GetMethod(
            "MaterializeTransientPackedAsset",
            BindingFlags.Static | BindingFlags.NonPublic) ?? throw new MissingMethodException(nameof(MainViewModel), "MaterializeTransientPackedAsset");
        var maliciousMetadata = new PackedAssetRecord
        {
            PackedAssetId = @"..\..\escaped-audio",
            ContentHash = contentHash,
            Kind = PackedAssetKind.Audio,
            OriginalName = @"..\..\escaped.wav",
            Extension = @"..\..\wav",
            TransientEncodedBytes = bytes
        };
        // Reflection wraps any exception from the method in TargetInvocationException, which still
        // fails the run.
        var materializedPath = method.Invoke(null, [maliciousMetadata]) as string;
        Require(!string.IsNullOrWhiteSpace(materializedPath), "The transient packed-media containment probe did not materialize its fixture.");

        var expectedRoot = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "InRef",
            "TransientPackedMedia")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var actualPath = Path.GetFullPath(materializedPath);
        Require(actualPath.StartsWith(expectedRoot, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetFileName(actualPath), contentHash.ToLowerInvariant() + ".bin", StringComparison.Ordinal),
            "Traversal-style packed metadata escaped or controlled the transient cache filename.");
        return actualPath;
    }

    private static byte[] CreatePackedAudioFixtureBytes()
    {
        // A minimal mono 16-bit PCM WAV at 8 kHz whose data chunk holds two zero samples.
        return
        [
            (byte)'R', (byte)'I', (byte)'F', (byte)'F', 40, 0, 0, 0, (byte)'W', (byte)'A', (byte)'V', (byte)'E',
            (byte)'f', (byte)'m', (byte)'t', (byte)' ', 16, 0, 0, 0, 1, 0, 1, 0, 0x40, 0x1F, 0, 0,
            0x80, 0x3E, 0, 0, 2, 0, 16, 0, (byte)'d', (byte)'a', (byte)'t', (byte)'a', 4, 0, 0, 0, 0, 0, 0, 0
        ];
    }
}
