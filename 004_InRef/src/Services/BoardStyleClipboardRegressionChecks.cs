/*
 * Runs a fixed series of style copy-and-paste checks against the board view models and throws
 * InvalidOperationException at the first failed expectation. Each check builds its own
 * MainViewModel, clears its board and adds items through AddItem. It then copies one item's style
 * with CopyBoardItemStyle, pastes it onto a selection with PasteBoardItemStyle, and compares
 * target properties, context-menu action ids, undo/redo results or a serialized document against
 * expected values. The view models are disposed per check, but UserPreferencesService.Current is
 * process-wide and one check raises its undo and redo limits. The final check reaches the
 * non-public BuildHistoryDocument through reflection and round-trips its result through
 * System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Text.Json;
using InRef.Controls;
using InRef.Models;
using InRef.Shell;
using InRef.Systems.Boards.Application;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Holds only static checks and assertion helpers. Any failure surfaces as an exception whose
/// message names the expectation that broke.
/// </summary>
internal static class BoardStyleClipboardRegressionChecks
{
    /// <summary>
    /// Executes the checks in a fixed order. Because Require throws, the first failing check stops
    /// every later one.
    /// </summary>
    internal static void Run()
    {
        VerifyMenuAvailability();
        VerifyImageStyleTransfer();
        VerifyCompatibleCrossKindTransfer();
        VerifyStructuredStyleTransfer();
        VerifyGroupGradientDocumentRoundTrip();
    }

    /// <summary>
    /// Checks which style actions the context menus offer. Copy-style appears for an item target,
    /// while paste-style appears only once a style has been copied. Canvas and link targets get
    /// neither action. Menus built by BoardContextMenuDefinitionFactory must carry the same style
    /// ids as the resolver result.
    /// </summary>
    private static void VerifyMenuAvailability()
    {
        // Startup recovery is suppressed and the initial board is cleared, so the only items on
        // the board are the ones this check adds.
        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        viewModel.Board.Clear();
        var image = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Image, "Source image", width: 160, height: 100);
        // The Item menu is resolved after the selection is set to exactly this image.
        viewModel.Board.ReplaceSelectionWithSingleItem(image);

        var itemMenu = BoardContextMenuResolver.Resolve(
            viewModel,
            BoardContextTargetKind.Item);
        RequireContains(itemMenu.ActionIds, "board.context.copy-style");
        // No style has been copied in this check yet, so paste-style must not be offered.
        RequireAbsent(itemMenu.ActionIds, "board.context.paste-style");
        // The factory is given a no-op action callback because only the action ids it produces are
        // inspected.
        var sharedItemMenu = BoardContextMenuDefinitionFactory.Create(
            itemMenu,
            _ => { });
        RequireContains(sharedItemMenu.ActionIds, "board.context.copy-style");
        RequireAbsent(sharedItemMenu.ActionIds, "board.context.paste-style");

        // CopyBoardItemStyle reports success as a bool, and that value is required to be true
        // here.
        Require(BoardItemStyleClipboardCommands.CopyBoardItemStyle(viewModel, image), "A valid image style was not copied.");
        // A second image is added and selected after the copy, so the resolved menu now has a
        // style available to paste.
        var target = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Image, "Target image", width: 160, height: 100);
        viewModel.Board.ReplaceSelectionWithSingleItem(target);

        var pasteMenu = BoardContextMenuResolver.Resolve(
            viewModel,
            BoardContextTargetKind.Item);
        RequireContains(
            pasteMenu.ActionIds,
            "board.context.copy-style",
            "board.context.paste-style");
        RequireContains(
            BoardContextMenuDefinitionFactory.Create(pasteMenu, _ => { }).ActionIds,
            "board.context.copy-style",
            "board.context.paste-style");

        // Even with a copied style available, a Canvas target must offer neither style action.
        RequireAbsent(
            BoardContextMenuResolver.Resolve(
                viewModel,
                BoardContextTargetKind.Canvas).ActionIds,
            "board.context.copy-style",
            "board.context.paste-style");

        // A link from the right port of the source to the left port of the target is added without
        // dirtying the board and made the primary link selection. A Link target must still offer
        // no style actions.
        var link = new BoardLinkViewModel
        {
            FromId = image.Id,
            ToId = target.Id,
            FromPort = BoardLinkViewModel.Port.Right,
            ToPort = BoardLinkViewModel.Port.Left
        };
        viewModel.Board.AddLink(link, markDirty: false);
        viewModel.Board.SetPrimaryLinkSelection(link);
        RequireAbsent(
            BoardContextMenuResolver.Resolve(
                viewModel,
                BoardContextTargetKind.Link).ActionIds,
            "board.context.copy-style",
            "board.context.paste-style");
    }

    /// <summary>
    /// Verifies image style transfer onto a multi-selection. It checks that locked items are
    /// skipped and that identity, content, transform, hierarchy and crop stay untouched. It also
    /// checks that the paste forms a single undo/redo step and that repeating the paste changes
    /// nothing.
    /// </summary>
    private static void VerifyImageStyleTransfer()
    {
        // Math.Max keeps any larger user setting and guarantees at least 8 undo and redo steps for
        // the Undo and Redo calls below.
        UserPreferencesService.Current.UndoSteps = Math.Max(UserPreferencesService.Current.UndoSteps, 8);
        UserPreferencesService.Current.RedoSteps = Math.Max(UserPreferencesService.Current.RedoSteps, 8);
        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        viewModel.Board.Clear();

        var source = AddItem(
            viewModel.Board,
            ImageItemViewModel.BoardObjectKind.Image,
            "Styled source",
            "source.png",
            width: 900,
            height: 600);
        // The source gets distinctive style values so each transferred property can be recognised
        // on the targets.
        source.Opacity = 0.42;
        source.ImageTitleVisible = true;
        source.ImageFrameArgb = 0xFF123456u;
        source.ImageFrameThicknessPx = 7.5;
        source.ImageStrikeThrough = true;
        // The crop is set on the source, yet the identity check later requires each target crop to
        // stay unchanged, so crop is not treated as style.
        source.SetCropNormalized(0.2, 0.1, 0.8, 0.9);

        var first = AddItem(
            viewModel.Board,
            ImageItemViewModel.BoardObjectKind.Image,
            "First target",
            "first.png",
            width: 640,
            height: 480);
        // Every property on the first target is set to a non-default value, so the identity
        // snapshot can catch any of them being overwritten by the paste.
        first.X = 310;
        first.Y = 170;
        first.Scale = 1.75;
        first.Rotation = 19;
        first.Z = 14;
        first.ParentId = Guid.NewGuid();
        first.TextContent = "target-content";
        first.SetCropNormalized(0.1, 0.2, 0.7, 0.95);
        // The frame is zeroed here because the post-undo check expects exactly 0 colour and 0
        // thickness on this item.
        first.ImageFrameArgb = 0;
        first.ImageFrameThicknessPx = 0;

        var second = AddItem(
            viewModel.Board,
            ImageItemViewModel.BoardObjectKind.Image,
            "Second target",
            "second.png",
            width: 320,
            height: 200);
        // After undo, the second target's opacity must return to this 0.9.
        second.Opacity = 0.9;

        var locked = AddItem(
            viewModel.Board,
            ImageItemViewModel.BoardObjectKind.Image,
            "Locked target",
            "locked.png",
            width: 300,
            height: 180);
        // The locked target carries its own frame and opacity, which the paste must leave as they
        // are.
        locked.Locked = true;
        locked.ImageFrameArgb = 0xFFABCDEFu;
        locked.ImageFrameThicknessPx = 2;
        locked.Opacity = 0.88;

        // Records the values that a style paste must not alter. The named Crop element is compared
        // later with RectNearly.
        var firstIdentity = (
            first.Id,
            first.Name,
            first.Path,
            first.PixelWidth,
            first.PixelHeight,
            first.X,
            first.Y,
            first.Scale,
            first.Rotation,
            first.Z,
            first.ParentId,
            first.TextContent,
            Crop: first.CropRectNormalized);

        Require(
            BoardItemStyleClipboardCommands.CopyBoardItemStyle(viewModel, source),
            "Image Copy Style failed.");
        // The source is restyled after the copy. Targets must still receive the copied values
        // (0.42, 7.5 and so on), which shows that the copy captured a snapshot and not the live
        // item.
        source.Opacity = 0.77;
        source.ImageTitleVisible = false;
        source.ImageFrameArgb = 0xFF998877u;
        source.ImageFrameThicknessPx = 3;
        source.ImageStrikeThrough = false;
        // Commits the setup edits as history and clears the dirty flag. The later Undo then
        // returns to the state just before the paste, and IsDirty reflects only the paste.
        viewModel.CommitBoardGestureHistory();
        viewModel.Board.IsDirty = false;

        var result = BoardItemStyleClipboardCommands.PasteBoardItemStyle(
            viewModel,
            [first, second, locked]);
        // A result of CompatibleCount 2 shows that the locked item is excluded from the compatible
        // count, not just left unchanged.
        Require(
            result.CompatibleCount == 2 && result.ChangedCount == 2,
            "Multi-selection style paste did not update exactly the two unlocked compatible targets.");

        foreach (var target in new[] { first, second })
        {
            // Doubles are compared with the Nearly tolerance instead of exact equality.
            Require(Nearly(target.Opacity, 0.42), "Image opacity was not transferred.");
            Require(target.ImageTitleVisible, "Image title visibility was not transferred.");
            Require(target.ImageFrameArgb == 0xFF123456u, "Image border colour was not transferred.");
            Require(Nearly(target.ImageFrameThicknessPx, 7.5), "Image border thickness was not transferred.");
            Require(target.ImageStrikeThrough, "Image strike-through was not transferred.");
        }

        Require(
            locked.ImageFrameArgb == 0xFFABCDEFu &&
            Nearly(locked.ImageFrameThicknessPx, 2) &&
            Nearly(locked.Opacity, 0.88),
            "Paste Style modified a locked target.");
        Require(
            first.Id == firstIdentity.Id &&
            first.Name == firstIdentity.Name &&
            first.Path == firstIdentity.Path &&
            first.PixelWidth == firstIdentity.PixelWidth &&
            first.PixelHeight == firstIdentity.PixelHeight &&
            Nearly(first.X, firstIdentity.X) &&
            Nearly(first.Y, firstIdentity.Y) &&
            Nearly(first.Scale, firstIdentity.Scale) &&
            Nearly(first.Rotation, firstIdentity.Rotation) &&
            first.Z == firstIdentity.Z &&
            first.ParentId == firstIdentity.ParentId &&
            first.TextContent == firstIdentity.TextContent &&
            RectNearly(first.CropRectNormalized, firstIdentity.Crop),
            "Paste Style replaced image content, identity, transform, hierarchy, or crop data.");
        Require(viewModel.Board.IsDirty, "A changed style paste did not mark the board dirty.");

        // One Undo must revert both targets. The items are looked up again by Id on the board
        // instead of reusing the earlier references.
        viewModel.Undo();
        var undoneFirst = viewModel.Board.Items.Single(item => item.Id == firstIdentity.Id);
        var undoneSecond = viewModel.Board.Items.Single(item => item.Id == second.Id);
        // The first target's opacity was never set before the paste, so it must come back to 1.
        // Its frame, title and strike-through must come back to their cleared values.
        Require(
            Nearly(undoneFirst.Opacity, 1) &&
            !undoneFirst.ImageTitleVisible &&
            undoneFirst.ImageFrameArgb == 0 &&
            Nearly(undoneFirst.ImageFrameThicknessPx, 0) &&
            !undoneFirst.ImageStrikeThrough &&
            Nearly(undoneSecond.Opacity, 0.9) &&
            undoneSecond.ImageFrameArgb == 0,
            "Undo did not restore the complete pre-paste style selection in one step.");

        // One Redo must bring back the pasted style on both targets.
        viewModel.Redo();
        var redoneFirst = viewModel.Board.Items.Single(item => item.Id == firstIdentity.Id);
        var redoneSecond = viewModel.Board.Items.Single(item => item.Id == second.Id);
        Require(
            Nearly(redoneFirst.Opacity, 0.42) &&
            redoneFirst.ImageFrameArgb == 0xFF123456u &&
            Nearly(redoneFirst.ImageFrameThicknessPx, 7.5) &&
            Nearly(redoneSecond.Opacity, 0.42) &&
            redoneSecond.ImageFrameArgb == 0xFF123456u,
            "Redo did not restore the complete pasted style selection in one step.");

        // Pasting the same style onto targets that already match must still count both as
        // compatible but report zero changes.
        var repeated = BoardItemStyleClipboardCommands.PasteBoardItemStyle(
            viewModel,
            [redoneFirst, redoneSecond]);
        Require(
            repeated.CompatibleCount == 2 && repeated.ChangedCount == 0,
            "Pasting an already-matching style was not a no-op.");
    }

    /// <summary>
    /// Verifies a text style pasted onto a mixed text, shape and image selection. The text target
    /// gets full formatting except content and auto-size. The shape gets typography but keeps its
    /// own fill. The image gets only opacity and keeps its frame.
    /// </summary>
    private static void VerifyCompatibleCrossKindTransfer()
    {
        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        viewModel.Board.Clear();

        var source = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Text, "Text source");
        source.TextContent = "Source content";
        source.TextAutoSize = true;
        source.TextSize = 37;
        source.TextAlignment = TextAlignment.Center;
        source.NoteVerticalAlignment = VerticalAlignment.Bottom;
        source.TextFontFamilyName = "Segoe UI";
        source.TextColorArgb = 0xFF4AA3FFu;
        source.TextBold = true;
        source.TextItalic = true;
        source.TextBoxEnabled = true;
        source.TextBoxFillKind = TableCellFillKind.Crosshatch;
        source.TextBoxFillArgb = 0xCC112233u;
        source.TextBoxFillSecondaryArgb = 0xCC445566u;
        source.TextBoxBorderArgb = 0xFF778899u;
        source.TextBoxThicknessPx = 4;
        source.Opacity = 0.66;

        var text = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Text, "Text target");
        text.TextContent = "Keep this content";
        // Auto-size is off here while the source has it on. The check requires it to stay off, so
        // auto-size is not transferred even between two text items.
        text.TextAutoSize = false;

        var shape = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Shape, "Shape target");
        shape.TextContent = "Keep shape label";
        shape.ShapeFillArgb = 0xFF010203u;

        var image = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Image, "Image target");
        image.ImageFrameArgb = 0xFF0A0B0Cu;

        Require(
            BoardItemStyleClipboardCommands.CopyBoardItemStyle(viewModel, source),
            "Text Copy Style failed.");
        var result = BoardItemStyleClipboardCommands.PasteBoardItemStyle(
            viewModel,
            [text, shape, image]);

        // All three targets count as compatible and changed, even though each receives only the
        // subset of style that suits its kind.
        Require(
            result.CompatibleCount == 3 && result.ChangedCount == 3,
            "Compatible cross-kind style paste did not reach the full mixed selection.");
        Require(
            text.TextContent == "Keep this content" &&
            !text.TextAutoSize &&
            text.TextBold &&
            text.TextItalic &&
            text.TextBoxEnabled &&
            text.TextBoxFillKind == TableCellFillKind.Crosshatch &&
            text.TextBoxFillArgb == 0xCC112233u &&
            text.TextBoxFillSecondaryArgb == 0xCC445566u &&
            text.TextBoxBorderArgb == 0xFF778899u &&
            Nearly(text.TextBoxThicknessPx, 4),
            "Same-kind text formatting was incomplete or replaced text content.");
        Require(
            shape.TextContent == "Keep shape label" &&
            Nearly(shape.TextSize, 37) &&
            shape.TextAlignment == TextAlignment.Center &&
            shape.TextFontFamilyName == "Segoe UI" &&
            shape.TextColorArgb == 0xFF4AA3FFu &&
            shape.ShapeFillArgb == 0xFF010203u,
            "Shape did not receive compatible typography or its shape-specific fill was replaced.");
        Require(
            Nearly(image.Opacity, 0.66) &&
            image.ImageFrameArgb == 0xFF0A0B0Cu,
            "Mixed-kind paste did not limit an image target to compatible common style.");
    }

    /// <summary>
    /// Verifies kind-specific paint transfer for groups, notes, icons, tables and strokes. Each
    /// case also covers the solid case, where pasting a solid style must clear any gradient on the
    /// target.
    /// </summary>
    private static void VerifyStructuredStyleTransfer()
    {
        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        viewModel.Board.Clear();

        var group = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Group, "Group source");
        group.TintArgb = 0xFF315A7Du;
        // The tint is set to the first gradient stop before the gradient is applied.
        group.SetGroupFillGradient([0xFF315A7Du, 0xFF4A88B8u, 0xFF8FD3FFu]);
        group.GroupTitleVisible = false;
        group.GroupSegmentation.Enabled = true;
        group.GroupSegmentation.LineArgb = 0xFF89ABC0u;
        group.GroupSegmentation.LineWidthPx = 5;
        group.GroupSegmentation.DashStyle = 2;

        var circleGroup = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Group, "Group target");
        circleGroup.GroupShape = ImageItemViewModel.GroupShapeKind.Circle;
        circleGroup.GroupTitleVisible = true;
        circleGroup.GroupSegmentation.Enabled = false;

        Require(BoardItemStyleClipboardCommands.CopyBoardItemStyle(viewModel, group), "Group Copy Style failed.");
        var groupResult = BoardItemStyleClipboardCommands.PasteBoardItemStyle(viewModel, [circleGroup]);
        // The `as` cast yields null when the fill is not a gradient, and the next check rejects
        // null.
        var pastedGroupBrush = circleGroup.GroupFillBrush as LinearGradientBrush;
        // The segmentation line colour, width and dash are copied, but the segmentation Enabled
        // flag and the circle GroupShape of the target must survive. The fill brush stops must all
        // have alpha 24 even though the source stops are opaque.
        Require(
            groupResult.ChangedCount == 1 &&
            circleGroup.TintArgb == 0xFF315A7Du &&
            circleGroup.GroupFillGradientArgb.SequenceEqual([0xFF315A7Du, 0xFF4A88B8u, 0xFF8FD3FFu]) &&
            circleGroup.TintPreviewBrush is LinearGradientBrush &&
            pastedGroupBrush is not null &&
            pastedGroupBrush.GradientStops is { Count: 3 } &&
            pastedGroupBrush.GradientStops.All(stop => stop.Color.A == 24) &&
            !circleGroup.GroupTitleVisible &&
            circleGroup.GroupSegmentation.LineArgb == 0xFF89ABC0u &&
            Nearly(circleGroup.GroupSegmentation.LineWidthPx, 5) &&
            circleGroup.GroupSegmentation.DashStyle == 2 &&
            !circleGroup.GroupSegmentation.Enabled &&
            circleGroup.GroupShape == ImageItemViewModel.GroupShapeKind.Circle,
            "Group paint was incomplete or replaced segmentation structure or geometry.");
        // The value assigned is the same value, yet the setter must still drop the gradient. This
        // turns the source into a solid style for the next copy.
        group.TintArgb = group.TintArgb;
        Require(
            !group.HasGroupFillGradient,
            "Setting a solid Group tint did not clear its gradient.");
        Require(BoardItemStyleClipboardCommands.CopyBoardItemStyle(viewModel, group), "Solid Group Copy Style failed.");
        var solidGroupResult = BoardItemStyleClipboardCommands.PasteBoardItemStyle(
            viewModel,
            [circleGroup]);
        Require(
            solidGroupResult.ChangedCount == 1 && !circleGroup.HasGroupFillGradient,
            "Pasting a solid Group style did not clear the target gradient.");

        uint[] noteGradient = [0xFFFF6B6Bu, 0xFF9B5DE5u, 0xFF00BBF9u];
        var noteSource = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Note, "Note source");
        // The note tint is set to the first gradient stop, and the test later requires the pasted
        // TintArgb to equal that stop.
        noteSource.TintArgb = noteGradient[0];
        noteSource.SetTintGradient(noteGradient);
        noteSource.NoteAutoFitText = true;

        var noteTarget = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Note, "Note target");

        Require(BoardItemStyleClipboardCommands.CopyBoardItemStyle(viewModel, noteSource), "Note gradient Copy Style failed.");
        // The note paste must keep the three-stop gradient and the NoteAutoFitText formatting
        // flag.
        var noteResult = BoardItemStyleClipboardCommands.PasteBoardItemStyle(viewModel, [noteTarget]);
        Require(
            noteResult.ChangedCount == 1 &&
            noteTarget.TintArgb == noteGradient[0] &&
            noteTarget.TintGradientArgb.SequenceEqual(noteGradient) &&
            noteTarget.TintPreviewBrush is LinearGradientBrush { GradientStops: { Count: 3 } } &&
            noteTarget.NoteAutoFitText,
            "Note style paste flattened its gradient or lost Note formatting.");
        // Same-value assignment clears the note gradient, as with the group above.
        noteSource.TintArgb = noteSource.TintArgb;
        Require(BoardItemStyleClipboardCommands.CopyBoardItemStyle(viewModel, noteSource), "Solid Note Copy Style failed.");
        var solidNoteResult = BoardItemStyleClipboardCommands.PasteBoardItemStyle(
            viewModel,
            [noteTarget]);
        Require(
            solidNoteResult.ChangedCount == 1 && !noteTarget.HasTintGradient,
            "Pasting a solid Note style did not clear the target gradient.");

        // The three icon channels use different stop counts (3, 2 and 2), so the brush checks can
        // tell the channels apart.
        uint[] iconPrimaryGradient = [0xFF123456u, 0xFF654321u, 0xFFABCDEFu];
        uint[] iconSecondaryGradient = [0xFF00C853u, 0xFF009688u];
        uint[] iconTertiaryGradient = [0xFFFFB300u, 0xFFE91E63u];
        var iconSource = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Icon, "Icon source");
        iconSource.TextContent = "⭐";
        iconSource.IconCatalogId = "placeholder.essentials.star";
        iconSource.IconPrimaryColorArgb = iconPrimaryGradient[0];
        iconSource.IconSecondaryColorArgb = iconSecondaryGradient[0];
        iconSource.IconTertiaryColorArgb = iconTertiaryGradient[0];
        iconSource.SetIconPrimaryGradient(iconPrimaryGradient);
        iconSource.SetIconSecondaryGradient(iconSecondaryGradient);
        iconSource.SetIconTertiaryGradient(iconTertiaryGradient);

        var iconTarget = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Icon, "Icon target");
        iconTarget.TextContent = "🔥";
        iconTarget.IconCatalogId = "placeholder.essentials.fire";
        // Monochrome is on for the target; pasting the multicolour source must turn it off.
        iconTarget.IconIsMonochrome = true;
        // The icon content and catalog id are captured so the test can confirm that the paste
        // leaves them unchanged.
        var preservedIconContent = iconTarget.TextContent;
        var preservedIconCatalogId = iconTarget.IconCatalogId;

        Require(BoardItemStyleClipboardCommands.CopyBoardItemStyle(viewModel, iconSource), "Icon gradient Copy Style failed.");
        var gradientResult = BoardItemStyleClipboardCommands.PasteBoardItemStyle(viewModel, [iconTarget]);
        Require(
            gradientResult.ChangedCount == 1 &&
            iconTarget.IconPrimaryGradientArgb.SequenceEqual(iconPrimaryGradient) &&
            iconTarget.IconSecondaryGradientArgb.SequenceEqual(iconSecondaryGradient) &&
            iconTarget.IconTertiaryGradientArgb.SequenceEqual(iconTertiaryGradient) &&
            iconTarget.IconPrimaryColorBrush is LinearGradientBrush { GradientStops: { Count: 3 } } &&
            iconTarget.IconSecondaryColorBrush is LinearGradientBrush { GradientStops: { Count: 2 } } &&
            iconTarget.IconTertiaryColorBrush is LinearGradientBrush { GradientStops: { Count: 2 } } &&
            !iconTarget.IconIsMonochrome &&
            string.Equals(iconTarget.TextContent, preservedIconContent, StringComparison.Ordinal) &&
            string.Equals(iconTarget.IconCatalogId, preservedIconCatalogId, StringComparison.Ordinal),
            "Icon style paste flattened a channel gradient or replaced icon content/identity.");
        // Each channel colour is reassigned to itself to clear that channel's gradient before the
        // solid copy.
        iconSource.IconPrimaryColorArgb = iconSource.IconPrimaryColorArgb;
        iconSource.IconSecondaryColorArgb = iconSource.IconSecondaryColorArgb;
        iconSource.IconTertiaryColorArgb = iconSource.IconTertiaryColorArgb;
        Require(BoardItemStyleClipboardCommands.CopyBoardItemStyle(viewModel, iconSource), "Solid Icon Copy Style failed.");
        var solidIconResult = BoardItemStyleClipboardCommands.PasteBoardItemStyle(
            viewModel,
            [iconTarget]);
        Require(
            solidIconResult.ChangedCount == 1 &&
            !iconTarget.HasIconPrimaryGradient &&
            !iconTarget.HasIconSecondaryGradient &&
            !iconTarget.HasIconTertiaryGradient,
            "Pasting a solid Icon style did not clear all target channel gradients.");

        // The source table is 3×3 with a header row, fills at (0,0) and (2,2), and a text style at
        // (1,1).
        var tableSource = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Table, "Table source");
        tableSource.TextFontFamilyName = "Segoe UI";
        tableSource.SetTableData(
            rowCount: 3,
            columnCount: 3,
            cells:
            [
                "S00", "S01", "S02",
                "S10", "S11", "S12",
                "S20", "S21", "S22",
            ],
            hasHeaderRow: true,
            cellFillStyles:
            [
                new TableCellFillStyleEntry
                {
                    Row = 0,
                    Column = 0,
                    FillKind = TableCellFillKind.Crosshatch,
                    PrimaryArgb = 0xCC112233u,
                    SecondaryArgb = 0xCC445566u,
                },
                new TableCellFillStyleEntry
                {
                    Row = 2,
                    Column = 2,
                    FillKind = TableCellFillKind.Solid,
                    PrimaryArgb = 0xFF778899u,
                },
            ],
            cellTextStyles:
            [
                new TableCellTextStyleEntry
                {
                    Row = 1,
                    Column = 1,
                    FontFamilyName = "Aptos",
                    FontSize = 18,
                    Bold = true,
                    Alignment = TableCellTextAlignment.Center,
                    TextArgb = 0xFFABCDEFu,
                },
            ]);

        // The target table is 2×2 with no header row and a fill at (0,1). After the paste it must
        // keep its size, cells and header setting.
        var tableTarget = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Table, "Table target");
        tableTarget.TextFontFamilyName = "Arial";
        tableTarget.SetTableData(
            rowCount: 2,
            columnCount: 2,
            cells: ["Keep A", "Keep B", "Keep C", "Keep D"],
            hasHeaderRow: false,
            cellFillStyles:
            [
                new TableCellFillStyleEntry
                {
                    Row = 0,
                    Column = 1,
                    FillKind = TableCellFillKind.Solid,
                    PrimaryArgb = 0xFF010203u,
                },
            ],
            cellTextStyles: null);

        Require(BoardItemStyleClipboardCommands.CopyBoardItemStyle(viewModel, tableSource), "Table Copy Style failed.");
        var tableResult = BoardItemStyleClipboardCommands.PasteBoardItemStyle(
            viewModel,
            [tableTarget]);
        var tableFills = tableTarget.CopyTableCellFillStyles();
        var tableText = tableTarget.CopyTableCellTextStyles();
        // Worked result: the fill at (0,0) fits the 2×2 target and is kept. The fill at (2,2)
        // falls outside it and is dropped. The target's own fill at (0,1) is removed, so exactly
        // one fill remains. The text style at (1,1) fits and survives, and the font family
        // switches to the source's Segoe UI.
        Require(
            tableResult.ChangedCount == 1 &&
            tableTarget.TableRowCount == 2 &&
            tableTarget.TableColumnCount == 2 &&
            !tableTarget.TableHasHeaderRow &&
            tableTarget.CopyTableCells().SequenceEqual(
                ["Keep A", "Keep B", "Keep C", "Keep D"]) &&
            tableTarget.TextFontFamilyName == "Segoe UI" &&
            tableFills.Count == 1 &&
            tableFills[0].Row == 0 &&
            tableFills[0].Column == 0 &&
            tableFills[0].FillKind == TableCellFillKind.Crosshatch &&
            tableText.Count == 1 &&
            tableText[0].Row == 1 &&
            tableText[0].Column == 1 &&
            tableText[0].Bold,
            "Table style paste replaced content or dimensions, retained stale styles, or failed to clip source styles.");

        // Stroke gradient, width and opacity must transfer. The target's path points, smoothing
        // and straight-line flag must stay unchanged.
        var strokeSource = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Stroke, "Stroke source");
        strokeSource.SetStrokeLocalPoints(new[]
        {
            new Point(0, 0),
            new Point(12, 8),
        });
        strokeSource.SetStrokeGradient([0xFF123456u, 0xFFABCDEFu]);
        strokeSource.StrokeWidthPx = 11;
        strokeSource.Opacity = 0.55;

        var strokeTarget = AddItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Stroke, "Stroke target");
        strokeTarget.SetStrokeLocalPoints(new[]
        {
            new Point(3, 4),
            new Point(8, 9),
            new Point(15, 12),
        });
        strokeTarget.StrokeColorArgb = 0xFF010203u;
        strokeTarget.StrokeWidthPx = 2;
        strokeTarget.StrokeSmoothing = 0.9;
        strokeTarget.StrokeStraightLine = true;
        // ToArray copies the points so later comparisons use the values as they were before the
        // paste.
        var preservedPoints = strokeTarget.StrokeLocalPoints.ToArray();

        Require(BoardItemStyleClipboardCommands.CopyBoardItemStyle(viewModel, strokeSource), "Stroke Copy Style failed.");
        var strokeResult = BoardItemStyleClipboardCommands.PasteBoardItemStyle(
            viewModel,
            [strokeTarget]);
        Require(
            strokeResult.ChangedCount == 1 &&
            strokeTarget.StrokeGradientArgb.SequenceEqual([0xFF123456u, 0xFFABCDEFu]) &&
            Nearly(strokeTarget.StrokeWidthPx, 11) &&
            Nearly(strokeTarget.Opacity, 0.55) &&
            strokeTarget.StrokeLocalPoints.SequenceEqual(preservedPoints) &&
            Nearly(strokeTarget.StrokeSmoothing, 0.9) &&
            strokeTarget.StrokeStraightLine,
            "Stroke paint was incomplete or replaced path or authoring metadata.");
    }

    /// <summary>
    /// Checks that group and icon gradients survive history-document capture, JSON serialization
    /// and reapplication. It also checks that documents with null gradient lists restore as solid
    /// paint.
    /// </summary>
    private static void VerifyGroupGradientDocumentRoundTrip()
    {
        uint[] groupGradient = [0xFF173F7Au, 0xFF2AA7A1u, 0xFFA6E3B8u];
        uint[] iconPrimaryGradient = [0xFF123456u, 0xFF654321u, 0xFFABCDEFu];
        uint[] iconSecondaryGradient = [0xFF009688u, 0xFF00C853u];
        uint[] iconTertiaryGradient = [0xFFFFB300u, 0xFFE91E63u];

        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        viewModel.Board.Clear();
        var group = AddItem(
            viewModel.Board,
            ImageItemViewModel.BoardObjectKind.Group,
            "Persisted gradient group");
        // As in the paste checks, each solid colour is set to the first stop before its gradient
        // is applied.
        group.TintArgb = groupGradient[0];
        group.SetGroupFillGradient(groupGradient);

        var icon = AddItem(
            viewModel.Board,
            ImageItemViewModel.BoardObjectKind.Icon,
            "Persisted gradient icon");
        icon.TextContent = "⭐";
        icon.IconCatalogId = "placeholder.essentials.star";
        icon.IconPrimaryColorArgb = iconPrimaryGradient[0];
        icon.IconSecondaryColorArgb = iconSecondaryGradient[0];
        icon.IconTertiaryColorArgb = iconTertiaryGradient[0];
        icon.SetIconPrimaryGradient(iconPrimaryGradient);
        icon.SetIconSecondaryGradient(iconSecondaryGradient);
        icon.SetIconTertiaryGradient(iconTertiaryGradient);

        // Builds the same document the history system stores, through the reflection helper below.
        var document = CaptureHistoryDocument(viewModel);
        var serializedGroup = document.Items.Single(item => item.Id == group.Id);
        var serializedIcon = document.Items.Single(item => item.Id == icon.Id);
        // The document version must be 57 and every gradient list must match its source stop for
        // stop. The `?.` comparisons with `== true` fail rather than throw when a list is null.
        Require(
            document.Version == 57 &&
            serializedGroup.GroupFillGradientArgb?.Count == 3 &&
            serializedGroup.GroupFillGradientArgb.SequenceEqual(groupGradient) &&
            serializedIcon.IconPrimaryGradientArgb?.SequenceEqual(iconPrimaryGradient) == true &&
            serializedIcon.IconSecondaryGradientArgb?.SequenceEqual(iconSecondaryGradient) == true &&
            serializedIcon.IconTertiaryGradientArgb?.SequenceEqual(iconTertiaryGradient) == true,
            "History serialization did not retain Group and Icon gradients in document v47.");

        // Uses default JsonSerializer options for both directions. A null result is turned into an
        // explicit failure instead of a later null dereference.
        var serialized = JsonSerializer.Serialize(document);
        var restoredDocument = JsonSerializer.Deserialize<BoardDocument>(serialized)
            ?? throw new InvalidOperationException("The Group gradient BoardDocument JSON deserialized to null.");
        // A separate view model receives the restored document, so nothing is shared with the
        // source board.
        using var restoredViewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        restoredViewModel.ApplyHistoryDocument(restoredDocument, string.Empty);
        var restoredGroup = restoredViewModel.Board.Items.Single(item => item.Id == group.Id);
        var restoredIcon = restoredViewModel.Board.Items.Single(item => item.Id == icon.Id);
        Require(
            restoredGroup.GroupFillGradientArgb.SequenceEqual(groupGradient) &&
            restoredGroup.GroupFillBrush is LinearGradientBrush { GradientStops: { Count: 3 } } &&
            restoredIcon.IconPrimaryGradientArgb.SequenceEqual(iconPrimaryGradient) &&
            restoredIcon.IconSecondaryGradientArgb.SequenceEqual(iconSecondaryGradient) &&
            restoredIcon.IconTertiaryGradientArgb.SequenceEqual(iconTertiaryGradient) &&
            restoredIcon.IconPrimaryColorBrush is LinearGradientBrush { GradientStops: { Count: 3 } },
            "Document/history restore flattened a Group or Icon gradient.");

        // The deserialized document is edited in place to null every gradient list, which
        // reproduces data that lacks those fields.
        restoredDocument.Items.Single(item => item.Id == group.Id).GroupFillGradientArgb = null;
        var legacyIcon = restoredDocument.Items.Single(item => item.Id == icon.Id);
        legacyIcon.IconPrimaryGradientArgb = null;
        legacyIcon.IconSecondaryGradientArgb = null;
        legacyIcon.IconTertiaryGradientArgb = null;
        using var legacyViewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        legacyViewModel.ApplyHistoryDocument(restoredDocument, string.Empty);
        var legacyGroup = legacyViewModel.Board.Items.Single(item => item.Id == group.Id);
        var legacyRestoredIcon = legacyViewModel.Board.Items.Single(item => item.Id == icon.Id);
        // Items restored without gradient data must report no gradient and paint with a
        // SolidColorBrush.
        Require(
            !legacyGroup.HasGroupFillGradient &&
            legacyGroup.GroupFillBrush is SolidColorBrush &&
            !legacyRestoredIcon.HasIconPrimaryGradient &&
            !legacyRestoredIcon.HasIconSecondaryGradient &&
            !legacyRestoredIcon.HasIconTertiaryGradient &&
            legacyRestoredIcon.IconPrimaryColorBrush is SolidColorBrush,
            "Legacy Group/Icon data without gradients did not retain solid paint fallbacks.");
    }

    /// <summary>
    /// Finds the non-public instance BuildHistoryDocument overload that takes exactly one
    /// BoardViewModel and invokes it on the view model's own board. A missing method raises
    /// MissingMethodException. A null or non-BoardDocument result raises InvalidOperationException.
    /// </summary>
    private static BoardDocument CaptureHistoryDocument(MainViewModel viewModel)
    {
        var method = typeof(MainViewModel).GetMethod(
            "BuildHistoryDocument",
            BindingFlags.Instance | BindingFlags.NonPublic,
            binder: null,
            types: [typeof(BoardViewModel)],
            modifiers: null)
            ?? throw new MissingMethodException(typeof(MainViewModel).FullName, "BuildHistoryDocument(BoardViewModel)");
        return method.Invoke(viewModel, [viewModel.Board]) as BoardDocument
            ?? throw new InvalidOperationException("BuildHistoryDocument returned null.");
    }

    /// <summary>
    /// Creates an item of the given kind with a fresh Guid id and the given name, and uses
    /// `default` for the constructor's second argument. It adds the item without marking the board
    /// dirty or auto-assigning a name, so the name passed in is kept and IsDirty stays as it was.
    /// </summary>
    private static ImageItemViewModel AddItem(
        BoardViewModel board,
        ImageItemViewModel.BoardObjectKind kind,
        string name,
        string path = "",
        int width = 160,
        int height = 100)
    {
        var item = new ImageItemViewModel(
            path,
            default,
            width,
            height,
            useTiles: false,
            isMissing: false,
            isUnsupported: false)
        {
            Id = Guid.NewGuid(),
            Kind = kind,
            Name = name,
        };
        board.Add(item, markDirty: false, autoAssignName: false);
        return item;
    }

    /// <summary>
    /// Compares ids ordinally through a set, and the failure message lists only the ids that are
    /// missing. For example, actual {copy-style} against expected {copy-style, paste-style} reports
    /// "Missing style action(s): board.context.paste-style."
    /// </summary>
    private static void RequireContains(
        IEnumerable<string> actual,
        params string[] expected)
    {
        var actualSet = actual.ToHashSet(StringComparer.Ordinal);
        Require(
            expected.All(actualSet.Contains),
            "Missing style action(s): " +
            string.Join(", ", expected.Where(id => !actualSet.Contains(id))) + ".");
    }

    /// <summary>
    /// The mirror of RequireContains: it fails when any unexpected id is present and lists only
    /// those ids.
    /// </summary>
    private static void RequireAbsent(
        IEnumerable<string> actual,
        params string[] unexpected)
    {
        var actualSet = actual.ToHashSet(StringComparer.Ordinal);
        Require(
            unexpected.All(id => !actualSet.Contains(id)),
            "Unexpected style action(s): " +
            string.Join(", ", unexpected.Where(actualSet.Contains)) + ".");
    }

    /// <summary>
    /// Uses an absolute tolerance: 0.42 against 0.42005 passes, while 0.42 against 0.4202 fails.
    /// </summary>
    private static bool Nearly(double left, double right) =>
        Math.Abs(left - right) <= 0.0001;

    /// <summary>
    /// Compares the rectangles component by component, each with the Nearly tolerance.
    /// </summary>
    private static bool RectNearly(Rect left, Rect right) =>
        Nearly(left.X, right.X) &&
        Nearly(left.Y, right.Y) &&
        Nearly(left.Width, right.Width) &&
        Nearly(left.Height, right.Height);

    /// <summary>
    /// The single failure point for every check, throwing with the given message when the condition
    /// is false.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
