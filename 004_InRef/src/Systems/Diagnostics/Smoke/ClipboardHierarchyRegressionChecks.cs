/*
 * Round-trips board items through the native clipboard and duplicate paths, and throws on the
 * first broken expectation. Run builds a folder, an image parent, an icon child, an unselected
 * outside item and three links on one source view model. It then copies whole and partial
 * selections into fresh, cleared view models, duplicates in place, pastes a model with a full
 * material, and pastes hand-built older-format JSON. The source board and its selection are shared
 * across these steps, so each step reselects before copying, and later steps see items that
 * earlier steps added. A JSON report is written only after every check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Text.Json;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Every check goes through Require or a LINQ Single call, so a failure surfaces as an exception
/// rather than as a return value.
/// </summary>
internal static class ClipboardHierarchyRegressionChecks
{
    /// <summary>
    /// Older clipboard format name. Only the hand-built JSON payload near the end is stored under
    /// it, to exercise the paste path that reads a plain item list.
    /// </summary>
    private const string NativeClipboardFormat = "InRef.BoardItems.v1";
    /// <summary>
    /// Newer format. Its presence after a copy is required before any paste is tried.
    /// </summary>
    private const string NativeSelectionFormat = "InRef.BoardSelection.v2";
    /// <summary>
    /// The two colors act as tags: after paste or duplicate, RequireRemappedLinks finds each link
    /// by color, because link ids are expected to change.
    /// </summary>
    private const uint AttachedLinkColor = 0xFF4F9CF9;
    private const uint FreeLinkColor = 0xFFE879F9;

    /// <summary>
    /// Steps run in a fixed order on one source view model: full hierarchy copy, child-only copy,
    /// duplicate, model copy and paste, then legacy paste. Order matters, because duplicates and
    /// the pasted model stay on the source board and later Single lookups rely on what is there.
    /// </summary>
    public static void Run(string outputDirectory)
    {
        // Disposed at the end of Run by the using declaration. Clear starts the board empty, so
        // the item counts below are exact.
        using var viewModel = new MainViewModel(suppressStartupRecovery: true);
        viewModel.Board.Clear();
        var folder = CreateItem(ImageItemViewModel.BoardObjectKind.Folder, "Clipboard folder", 40, 40);
        var parent = CreateItem(ImageItemViewModel.BoardObjectKind.Image, "Clipboard parent", 120, 120);
        // Enabled here so that copy/paste and duplicate can each be checked for keeping the
        // image-title flag.
        parent.ImageTitleVisible = true;
        var child = CreateItem(ImageItemViewModel.BoardObjectKind.Icon, "Clipboard child", 160, 150);
        // Stays unselected throughout, so the outside link always has one endpoint outside any
        // payload.
        var foreign = CreateItem(ImageItemViewModel.BoardObjectKind.Image, "Outside selection", 620, 180);
        viewModel.Board.Add(folder, markDirty: true, autoAssignName: false);
        viewModel.Board.Add(parent, markDirty: true, autoAssignName: false);
        viewModel.Board.Add(child, markDirty: true, autoAssignName: false);
        viewModel.Board.Add(foreign, markDirty: true, autoAssignName: false);
        // The folder and parent assignments are made inside one batch scope that ends at the
        // closing brace, before any link or selection work begins.
        using (viewModel.Board.BeginHierarchyMutationBatch(deferOutlinerRebuild: false))
        {
            viewModel.Board.SetFolder(parent, folder);
            viewModel.Board.SetFolder(child, folder);
            viewModel.Board.SetParent(child, parent);
        }
        // Both endpoints attach to items inside the selection, so this link is expected to survive
        // a full copy and a duplicate.
        var attachedLink = new BoardLinkViewModel
        {
            FromId = parent.Id,
            FromPort = BoardLinkViewModel.Port.Right,
            ToId = child.Id,
            ToPort = BoardLinkViewModel.Port.Left,
            Style = BoardLinkViewModel.ArrowStyle.Straight,
            LinePattern = BoardLinkViewModel.ArrowLinePattern.Checker,
            StrokeWidthPx = 6.0,
            TipStyle = BoardLinkViewModel.ArrowTipStyle.None,
            ColorArgb = AttachedLinkColor
        };
        // The source end is a free world point and the target is the parent, so this link counts
        // as self-contained whenever the parent is copied.
        var freeLink = new BoardLinkViewModel
        {
            FromEndpointKind = BoardLinkViewModel.EndpointKind.Free,
            FromWorldX = 72.0,
            FromWorldY = 92.0,
            ToId = parent.Id,
            ToPort = BoardLinkViewModel.Port.Top,
            Style = BoardLinkViewModel.ArrowStyle.Elbow,
            LinePattern = BoardLinkViewModel.ArrowLinePattern.DashDot,
            StrokeWidthPx = 3.25,
            TipStyle = BoardLinkViewModel.ArrowTipStyle.Arrow,
            ColorArgb = FreeLinkColor
        };
        // Runs from the child to the unselected item, so it must be dropped from every payload.
        // The expected link count of 2 depends on that.
        var outsideLink = new BoardLinkViewModel
        {
            FromId = child.Id,
            ToId = foreign.Id,
            ColorArgb = 0xFFFFAA00
        };
        viewModel.Board.AddLink(attachedLink, markDirty: false, updateSelection: true);
        viewModel.Board.AddLink(freeLink, markDirty: false, updateSelection: true);
        viewModel.Board.AddLink(outsideLink, markDirty: false, updateSelection: true);

        // The foreign item is left out, which makes the payload three items.
        Select(viewModel.Board, folder, parent, child);
        viewModel.CopySelectionToClipboard();
        // Reads the payload that the view model kept, rather than the system clipboard.
        var nativeData = GetInternalClipboardData(viewModel);
        Require(nativeData.GetDataPresent(NativeSelectionFormat),
            "Native copy did not publish the relationship-preserving V2 payload.");

        using (var target = new MainViewModel(suppressStartupRecovery: true))
        {
            target.Board.Clear();
            // Blocks on the async paste so the checks below see the finished board. The point is
            // only a drop position; no check compares coordinates.
            target.PasteFromDataObjectAsync(nativeData, new Point(500, 400)).GetAwaiter().GetResult();
            // Source ids are passed as forbidden, so pasted items must carry fresh ids while
            // keeping the folder and parent structure.
            RequireRemappedHierarchy(target.Board, new HashSet<Guid> { folder.Id, parent.Id, child.Id }, "copy/paste");
            Require(target.Board.Items.Single(item => item.Kind == ImageItemViewModel.BoardObjectKind.Image).ImageTitleVisible,
                "Copy/paste lost the enabled image-title state.");
            // Expected ids are the target's own items, and forbidden ids include the outside item.
            // Of the three source links, one leaves the selection, so exactly two must appear.
            RequireRemappedLinks(
                target.Board.Links,
                target.Board.Items.Select(item => item.Id).ToHashSet(),
                new HashSet<Guid> { folder.Id, parent.Id, child.Id, foreign.Id },
                new HashSet<Guid> { attachedLink.Id, freeLink.Id, outsideLink.Id },
                "copy/paste");
        }

        // Copying only the child replaces the kept payload. The child's parent, its folder and all
        // three links now point outside that payload.
        Select(viewModel.Board, child);
        viewModel.CopySelectionToClipboard();
        using (var target = new MainViewModel(suppressStartupRecovery: true))
        {
            target.Board.Clear();
            target.PasteFromDataObjectAsync(GetInternalClipboardData(viewModel), new Point(300, 260)).GetAwaiter().GetResult();
            // Single throws unless exactly one item was pasted.
            var partial = target.Board.Items.Single();
            Require(!partial.ParentId.HasValue && !partial.FolderId.HasValue,
                "A partial clipboard selection retained a foreign parent or folder id.");
            Require(target.Board.Links.Count == 0,
                "A partial clipboard selection retained a link to an item outside the payload.");
        }

        // The selection is reset because the previous step left only the child selected.
        Select(viewModel.Board, folder, parent, child);
        var linkCountBeforeDuplicate = viewModel.Board.Links.Count;
        // Duplicates onto the source board itself, so originals and copies coexist and the checks
        // must tell them apart by id.
        viewModel.DuplicateSelectionWithOffset(28, 28);
        // The copies, not the originals, are expected to be selected afterwards; the count check
        // guards that.
        var copies = viewModel.Board.SelectedItems.ToList();
        Require(copies.Count == 3, "Duplicate did not select the complete duplicated hierarchy.");
        Require(copies.Single(item => item.Kind == ImageItemViewModel.BoardObjectKind.Image).ImageTitleVisible,
            "Duplicate lost the enabled image-title state.");
        RequireRemappedHierarchy(copies, new HashSet<Guid> { folder.Id, parent.Id, child.Id }, "duplicate");
        // Only the attached and free links are self-contained. The outside link must not be
        // copied, so the board gains exactly two links.
        Require(viewModel.Board.Links.Count == linkCountBeforeDuplicate + 2,
            "Duplicate did not recreate exactly the two self-contained links.");
        var duplicateIds = copies.Select(item => item.Id).ToHashSet();
        // Picks links whose every attached end lies among the copies, with at least one attached
        // end doing so. Original links fail because original ids are not in duplicateIds. The copy
        // of the free link passes through its attached target.
        RequireRemappedLinks(
            viewModel.Board.Links.Where(link =>
                (link.FromEndpointKind == BoardLinkViewModel.EndpointKind.Free || duplicateIds.Contains(link.FromId)) &&
                (link.ToEndpointKind == BoardLinkViewModel.EndpointKind.Free || duplicateIds.Contains(link.ToId)) &&
                ((link.FromEndpointKind == BoardLinkViewModel.EndpointKind.Attached && duplicateIds.Contains(link.FromId)) ||
                 (link.ToEndpointKind == BoardLinkViewModel.EndpointKind.Attached && duplicateIds.Contains(link.ToId)))),
            duplicateIds,
            new HashSet<Guid> { folder.Id, parent.Id, child.Id, foreign.Id },
            new HashSet<Guid> { attachedLink.Id, freeLink.Id, outsideLink.Id },
            "duplicate");

        // Added after the duplicate step, so the only Model items on the source board are this one
        // and its pasted copy.
        var model = CreateItem(ImageItemViewModel.BoardObjectKind.Model, "Textured model", 720, 320);
        model.ModelThreePointLightingEnabled = false;
        model.ModelOrbitLightEnabled = true;
        model.ModelKeepInFrameEnabled = false;
        // Every path and asset id has a distinct value, so a dropped or swapped field fails the
        // comparison after paste.
        model.ModelMaterial = new ModelMaterialSettings
        {
            Name = "Clipboard material",
            BaseColorPath = @"D:\Materials\clipboard-base.png",
            NormalPath = @"D:\Materials\clipboard-normal.png",
            HeightPath = @"D:\Materials\clipboard-height.png",
            RoughnessPath = @"D:\Materials\clipboard-roughness.png",
            MetallicPath = @"D:\Materials\clipboard-metallic.png",
            EmissivePath = @"D:\Materials\clipboard-emissive.png",
            OpacityPath = @"D:\Materials\clipboard-opacity.png",
            AmbientOcclusionPath = @"D:\Materials\clipboard-ao.png",
            BaseColorAssetId = "clipboard-base-asset",
            NormalAssetId = "clipboard-normal-asset",
            HeightAssetId = "clipboard-height-asset",
            RoughnessAssetId = "clipboard-roughness-asset",
            MetallicAssetId = "clipboard-metallic-asset",
            EmissiveAssetId = "clipboard-emissive-asset",
            OpacityAssetId = "clipboard-opacity-asset",
            AmbientOcclusionAssetId = "clipboard-ao-asset",
            ParallaxOcclusionEnabled = false,
            ParallaxDepth = 0.19,
            ParallaxSteps = 52
        };
        viewModel.Board.Add(model, markDirty: true, autoAssignName: false);
        Select(viewModel.Board, model);
        viewModel.CopySelectionToClipboard();
        // Pastes into the same view model, so the copy is found by its different id rather than by
        // clearing the board.
        viewModel.PasteFromDataObjectAsync(GetInternalClipboardData(viewModel), new Point(760, 360)).GetAwaiter().GetResult();
        var pastedModel = viewModel.Board.Items.Single(item =>
            item.Kind == ImageItemViewModel.BoardObjectKind.Model && item.Id != model.Id);
        var pastedMaterial = pastedModel.ModelMaterial;
        // Compares field by field. ParallaxDepth uses a 0.0001 tolerance because it is a double;
        // the other fields compare exactly.
        Require(pastedMaterial.Name == model.ModelMaterial.Name &&
            pastedMaterial.BaseColorPath == model.ModelMaterial.BaseColorPath &&
            pastedMaterial.NormalPath == model.ModelMaterial.NormalPath &&
            pastedMaterial.HeightPath == model.ModelMaterial.HeightPath &&
            pastedMaterial.RoughnessPath == model.ModelMaterial.RoughnessPath &&
            pastedMaterial.MetallicPath == model.ModelMaterial.MetallicPath &&
            pastedMaterial.EmissivePath == model.ModelMaterial.EmissivePath &&
            pastedMaterial.OpacityPath == model.ModelMaterial.OpacityPath &&
            pastedMaterial.AmbientOcclusionPath == model.ModelMaterial.AmbientOcclusionPath &&
            pastedMaterial.BaseColorAssetId == model.ModelMaterial.BaseColorAssetId &&
            pastedMaterial.NormalAssetId == model.ModelMaterial.NormalAssetId &&
            pastedMaterial.HeightAssetId == model.ModelMaterial.HeightAssetId &&
            pastedMaterial.RoughnessAssetId == model.ModelMaterial.RoughnessAssetId &&
            pastedMaterial.MetallicAssetId == model.ModelMaterial.MetallicAssetId &&
            pastedMaterial.EmissiveAssetId == model.ModelMaterial.EmissiveAssetId &&
            pastedMaterial.OpacityAssetId == model.ModelMaterial.OpacityAssetId &&
            pastedMaterial.AmbientOcclusionAssetId == model.ModelMaterial.AmbientOcclusionAssetId &&
            pastedMaterial.ParallaxOcclusionEnabled == model.ModelMaterial.ParallaxOcclusionEnabled &&
            Math.Abs(pastedMaterial.ParallaxDepth - model.ModelMaterial.ParallaxDepth) < 0.0001 &&
            pastedMaterial.ParallaxSteps == model.ModelMaterial.ParallaxSteps &&
            pastedModel.ModelThreePointLightingEnabled == model.ModelThreePointLightingEnabled &&
            pastedModel.ModelOrbitLightEnabled == model.ModelOrbitLightEnabled &&
            pastedModel.ModelKeepInFrameEnabled == model.ModelKeepInFrameEnabled,
            "Trusted native model copy/paste lost material or viewport settings.");
        // Equal values alone would also pass if one object were shared, so this demands a separate
        // instance.
        Require(!ReferenceEquals(pastedMaterial, model.ModelMaterial),
            "Trusted native model copy/paste reused the source material object instead of cloning it.");
        // Changes to the pasted side must leave the source untouched. For example, the source
        // ParallaxDepth must stay within 0.0001 of 0.19 after the copy is set to 0.04.
        pastedMaterial.BaseColorPath = @"D:\Materials\changed-after-paste.png";
        pastedMaterial.BaseColorAssetId = "changed-after-paste";
        pastedMaterial.ParallaxDepth = 0.04;
        pastedModel.ModelOrbitLightEnabled = false;
        Require(model.ModelMaterial.BaseColorPath == @"D:\Materials\clipboard-base.png",
            "Mutating the pasted model material changed the source model material.");
        Require(model.ModelMaterial.BaseColorAssetId == "clipboard-base-asset",
            "Mutating the pasted model material asset ID changed the source model material.");
        Require(Math.Abs(model.ModelMaterial.ParallaxDepth - 0.19) < 0.0001 &&
            model.ModelOrbitLightEnabled,
            "Mutating pasted POM/view settings changed the source model.");

        // Builds older-format JSON by hand. The first entry has no id, parent or folder keys. The
        // second has an id plus parent and folder ids that match nothing on the target board.
        var legacyItemId = Guid.NewGuid();
        var legacyJson = JsonSerializer.Serialize(new object[]
        {
            new
            {
                // The kind is serialized as its byte value under the short key that the older
                // format reads.
                t = (byte)ImageItemViewModel.BoardObjectKind.Image,
                name = "Legacy standalone",
                w = 72,
                h = 72,
                x = 0.0,
                y = 0.0,
                scx = 1.0,
                scy = 1.0
            },
            new
            {
                id = legacyItemId,
                parent = Guid.NewGuid(),
                folder = Guid.NewGuid(),
                t = (byte)ImageItemViewModel.BoardObjectKind.Image,
                name = "Foreign references",
                w = 72,
                h = 72,
                x = 90.0,
                y = 0.0,
                scx = 1.0,
                scy = 1.0
            }
        });
        // Only the older format is set, so paste cannot use a V2 payload.
        var legacyData = new DataObject();
        legacyData.SetData(NativeClipboardFormat, legacyJson);
        using var legacyTarget = new MainViewModel(suppressStartupRecovery: true);
        legacyTarget.Board.Clear();
        legacyTarget.PasteFromDataObjectAsync(legacyData, new Point(240, 180)).GetAwaiter().GetResult();
        // Both entries must paste, including the one without an id.
        Require(legacyTarget.Board.Items.Count == 2,
            "Legacy native clipboard JSON did not paste.");
        // The random parent and folder ids refer to nothing that was pasted, so they must be
        // cleared rather than kept.
        Require(legacyTarget.Board.Items.All(item => !item.ParentId.HasValue && !item.FolderId.HasValue),
            "Legacy or malformed clipboard JSON retained a dangling relationship id.");

        // Reached only if no check threw, which is why passed is written as a constant.
        // File.WriteAllText throws if outputDirectory does not exist.
        File.WriteAllText(
            Path.Combine(outputDirectory, "clipboard-hierarchy-report.json"),
            JsonSerializer.Serialize(new
            {
                passed = true,
                checkedBehaviors = new[]
                {
                    "complete copy/paste remaps parent and folder ids",
                    "complete copy/paste remaps self-contained attached and free links",
                    "partial copy removes foreign parent and folder ids",
                    "partial copy removes links to unselected items",
                    "duplicate remaps hierarchy and links to duplicate items",
                    "image-title visibility survives copy/paste and duplicate",
                    "trusted model material maps survive copy/paste as an independent clone",
                    "legacy clipboard JSON remains standalone",
                    "malformed foreign references never become dangling ids"
                }
            }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Builds an item with an empty path, a FileStamp of (0, 0) and a fixed 96 by 72 size, flagged
    /// neither missing nor unsupported. Only kind, name and position vary between callers.
    /// </summary>
    private static ImageItemViewModel CreateItem(
        ImageItemViewModel.BoardObjectKind kind,
        string name,
        double x,
        double y)
    {
        return new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, 0),
            96,
            72,
            useTiles: false,
            isMissing: false,
            isUnsupported: false,
            unsupportedReason: null)
        {
            Kind = kind,
            Name = name,
            X = x,
            Y = y
        };
    }

    /// <summary>
    /// Clears the selection, marks each item selected inside one batch scope, then makes the first
    /// argument primary. With no arguments, FirstOrDefault passes null.
    /// </summary>
    private static void Select(BoardViewModel board, params ImageItemViewModel[] items)
    {
        board.ClearSelection();
        using (board.BeginSelectionUpdateBatch())
        {
            foreach (var item in items)
                item.IsSelected = true;
        }

        board.SetPrimarySelectionOnly(items.FirstOrDefault());
    }

    /// <summary>
    /// Reads the non-public instance field _internalClipboardData by reflection. If that field is
    /// renamed, this throws MissingFieldException instead of testing nothing. A null or
    /// non-IDataObject value throws InvalidDataException.
    /// </summary>
    private static IDataObject GetInternalClipboardData(MainViewModel viewModel)
    {
        var field = typeof(MainViewModel).GetField(
            "_internalClipboardData",
            BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(typeof(MainViewModel).FullName, "_internalClipboardData");
        return field.GetValue(viewModel) as IDataObject
            ?? throw new InvalidDataException("Native copy did not retain its internal clipboard payload.");
    }

    /// <summary>
    /// Passes all board items to the overload below, so it only holds on a board that contains
    /// nothing but the three pasted items.
    /// </summary>
    private static void RequireRemappedHierarchy(
        BoardViewModel board,
        ISet<Guid> forbiddenIds,
        string operation)
    {
        RequireRemappedHierarchy(board.Items, forbiddenIds, operation);
    }

    /// <summary>
    /// Expects exactly three items: one Folder, one Image and one Icon. Single throws if a kind is
    /// missing or repeated.
    /// </summary>
    private static void RequireRemappedHierarchy(
        IEnumerable<ImageItemViewModel> items,
        ISet<Guid> forbiddenIds,
        string operation)
    {
        var pasted = items.ToList();
        Require(pasted.Count == 3, $"{operation} produced {pasted.Count} items instead of 3.");
        var folder = pasted.Single(item => item.Kind == ImageItemViewModel.BoardObjectKind.Folder);
        var parent = pasted.Single(item => item.Kind == ImageItemViewModel.BoardObjectKind.Image);
        var child = pasted.Single(item => item.Kind == ImageItemViewModel.BoardObjectKind.Icon);

        // No pasted item may carry a source id.
        Require(pasted.All(item => !forbiddenIds.Contains(item.Id)),
            operation + " reused a source item id.");
        Require(parent.FolderId == folder.Id && child.FolderId == folder.Id,
            operation + " did not remap folder relationships to the pasted folder.");
        Require(child.ParentId == parent.Id,
            operation + " did not remap the child relationship to the pasted parent.");
        // The folder was top-level in the source, so it must have no parent or folder after the
        // operation.
        Require(!folder.ParentId.HasValue && !folder.FolderId.HasValue,
            operation + " assigned an unexpected relationship to the root folder.");
        // Every remaining parent or folder id must resolve to an item in the same set, so no
        // relationship is left dangling.
        Require(pasted.All(item => !item.ParentId.HasValue || pasted.Any(candidate => candidate.Id == item.ParentId.Value)) &&
            pasted.All(item => !item.FolderId.HasValue || pasted.Any(candidate => candidate.Id == item.FolderId.Value)),
            operation + " retained a dangling hierarchy id.");
    }

    /// <summary>
    /// Expects exactly two links: one attached at both ends and one with a free source. Free
    /// endpoints skip the id checks; attached ends must point into expectedItemIds and never into
    /// forbiddenItemIds.
    /// </summary>
    private static void RequireRemappedLinks(
        IEnumerable<BoardLinkViewModel> links,
        ISet<Guid> expectedItemIds,
        ISet<Guid> forbiddenItemIds,
        ISet<Guid> forbiddenLinkIds,
        string operation)
    {
        var pasted = links.ToList();
        Require(pasted.Count == 2, $"{operation} produced {pasted.Count} links instead of 2.");
        Require(pasted.All(link => !forbiddenLinkIds.Contains(link.Id)),
            operation + " reused a source link id.");
        Require(pasted.All(link => link.FromEndpointKind == BoardLinkViewModel.EndpointKind.Free || expectedItemIds.Contains(link.FromId)),
            operation + " retained an invalid attached source endpoint.");
        Require(pasted.All(link => link.ToEndpointKind == BoardLinkViewModel.EndpointKind.Free || expectedItemIds.Contains(link.ToId)),
            operation + " retained an invalid attached target endpoint.");
        Require(pasted.All(link => link.FromEndpointKind == BoardLinkViewModel.EndpointKind.Free || !forbiddenItemIds.Contains(link.FromId)) &&
            pasted.All(link => link.ToEndpointKind == BoardLinkViewModel.EndpointKind.Free || !forbiddenItemIds.Contains(link.ToId)),
            operation + " retained a source item id on a pasted link.");
        // SingleOrDefault throws if two links share the tag color and returns null if none does.
        // The null case fails through Require with a message.
        var attached = pasted.SingleOrDefault(link => link.ColorArgb == AttachedLinkColor);
        Require(attached is not null &&
            attached.FromEndpointKind == BoardLinkViewModel.EndpointKind.Attached &&
            attached.ToEndpointKind == BoardLinkViewModel.EndpointKind.Attached &&
            attached.FromPort == BoardLinkViewModel.Port.Right &&
            attached.ToPort == BoardLinkViewModel.Port.Left &&
            attached.Style == BoardLinkViewModel.ArrowStyle.Straight &&
            attached.LinePattern == BoardLinkViewModel.ArrowLinePattern.Checker &&
            Math.Abs(attached.StrokeWidthPx - 6.0) < 0.0001 &&
            attached.TipStyle == BoardLinkViewModel.ArrowTipStyle.None,
            operation + " did not preserve the attached link endpoint or style contract.");
        var free = pasted.SingleOrDefault(link => link.ColorArgb == FreeLinkColor);
        // For the free endpoint only finiteness is checked, not the original 72 and 92
        // coordinates, so a paste that offsets free points still passes.
        Require(free is not null &&
            free.FromEndpointKind == BoardLinkViewModel.EndpointKind.Free &&
            free.ToEndpointKind == BoardLinkViewModel.EndpointKind.Attached &&
            double.IsFinite(free.FromWorldX) &&
            double.IsFinite(free.FromWorldY) &&
            free.Style == BoardLinkViewModel.ArrowStyle.Elbow &&
            free.LinePattern == BoardLinkViewModel.ArrowLinePattern.DashDot &&
            Math.Abs(free.StrokeWidthPx - 3.25) < 0.0001 &&
            free.TipStyle == BoardLinkViewModel.ArrowTipStyle.Arrow,
            operation + " did not preserve the free-endpoint link or style contract.");
    }

    /// <summary>
    /// Throws InvalidOperationException, the same type LINQ Single throws, so callers see one
    /// exception type for either kind of failure.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
