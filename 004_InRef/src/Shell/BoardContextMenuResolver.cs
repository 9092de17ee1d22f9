/*
 * Builds the board's context menu model from the current selection and application state, and
 * returns a title, subtitle, icon key, the selection snapshot and an ordered list of action
 * sections. The public entry captures a selection snapshot and a runtime snapshot from the main
 * view model. The internal overload then narrows the runtime capability flags by lock state before
 * it builds any section. It branches three ways: an empty selection gets board-level actions, a
 * connector gets only delete and view actions, and items get a sequence of section builders that
 * each append to one shared list, so their call order is the menu's order. Every path ends with
 * the view section, and the code only describes actions by string id without running any of them.
 */
using System.Linq;
using InRef.Controls;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Shell;

/// <summary>
/// Converts runtime state into a semantic, target-aware context menu model.
/// </summary>
internal static class BoardContextMenuResolver
{
    /// <summary>
    /// Entry point for the live UI. The selection is captured first because the runtime snapshot is
    /// computed from it as well as from the view model.
    /// </summary>
    public static BoardContextMenuModel Resolve(
        MainViewModel vm,
        BoardContextTargetKind targetKind)
    {
        var selection = BoardContextSelectionSnapshot.Capture(vm.Board, targetKind);
        return Resolve(selection, BoardContextRuntime.Capture(vm, selection));
    }

    /// <summary>
    /// Builds the model purely from two snapshots, so the same menu can be produced without a live
    /// view model. The runtime passed in is only read; the narrowed copy below replaces the local
    /// parameter.
    /// </summary>
    internal static BoardContextMenuModel Resolve(
        BoardContextSelectionSnapshot selection,
        BoardContextRuntime runtime)
    {
        // A with-expression copies the runtime record and tightens six flags using the selection's
        // lock state; the other flags pass through unchanged. Join, rasterize, parent and
        // clear-parent are withdrawn as soon as one item is effectively locked. Lock needs at
        // least one effectively unlocked item, while unlock checks each item's own Locked flag, so
        // a two-item selection with one locked item can offer both. Every later builder reads
        // these narrowed flags, not the originals.
        runtime = runtime with
        {
            CanJoin = runtime.CanJoin && selection.EffectivelyLockedCount == 0,
            CanRasterize = runtime.CanRasterize && selection.EffectivelyLockedCount == 0,
            CanLock = runtime.CanLock && selection.EffectivelyUnlockedItems.Count > 0,
            CanUnlock = runtime.CanUnlock && selection.Items.Any(item => item.Locked),
            CanParent = runtime.CanParent && selection.EffectivelyLockedCount == 0,
            CanClearParent = runtime.CanClearParent && selection.EffectivelyLockedCount == 0,
        };
        // Shared accumulator that each builder appends to in turn; the list order is the order the
        // sections appear in.
        var sections = new System.Collections.Generic.List<ContextActionSection>();

        // With nothing selected the menu targets the board itself: paste and create appear only
        // when allowed, feedback always appears, and view comes last. The early return keeps the
        // item sections out.
        if (selection.IsEmpty)
        {
            if (runtime.CanPaste)
                sections.Add(Rows("clipboard", "Clipboard",
                    Action("board.context.paste", "Paste", "Paste clipboard content into this board.", "paste", "Ctrl+V", promoted: true)));

            if (runtime.CanCreateItems)
                sections.Add(Toolbar("create", "Create",
                    Action("board.context.add-text", "Text", "Add a text object.", "text"),
                    Action("board.context.add-code-block", "Code block", "Add an editable code block.", "code_block"),
                    Action("board.context.add-note", "Note", "Add a note.", "note"),
                    Action("board.context.add-table", "Table", "Add an editable table.", "table"),
                    Action("board.context.add-shape", "Shape", "Add a shape.", "shape"),
                    Action("board.context.add-icon", "Icon", "Add an icon or emoji.", "favorite_on"),
                    Action("board.context.add-mesh", "Mesh…", "Import a 3D mesh as an inspectable board item.", "mesh")));

            // Unlike paste and create, the feedback row has no capability check and is always
            // present on the empty board.
            sections.Add(Rows("feedback", "Review",
                Action("board.context.add-feedback", "Add feedback here", "Pin assignable feedback at this board position.", "note")));

            sections.Add(BuildViewSection(selection, runtime));
            return new BoardContextMenuModel("Board canvas", "No object selected", "grid", selection, sections);
        }

        // A connector offers only deletion and view actions, and its subtitle names the two ports
        // it joins.
        if (selection.IsLink)
        {
            sections.Add(Rows("connector", "Connector",
                Action("board.context.delete", "Delete connector", "Remove the selected connector.", "delete", "Delete", promoted: true, destructive: true)));
            sections.Add(BuildViewSection(selection, runtime));
            return new BoardContextMenuModel("Connector selected", BuildLinkSubtitle(selection.Link), "link", selection, sections);
        }

        // From here the call order fixes the section order: suggested action, layout, mirror,
        // selection, object, structure, layer, view. Moving a call moves its section in the menu.
        AddPromotedSelectionAction(sections, selection, runtime);
        AddLayoutSection(sections, selection, runtime);
        // Mirroring needs at least one unlocked item that participates in the canvas. Both actions
        // reuse the justify icon, and the vertical one is rotated 90 degrees.
        if (selection.EffectivelyUnlockedItems.Any(item => item.ParticipatesInCanvas))
            sections.Add(Rows("mirror", "Mirror",
                Action("board.mirror_horizontal", "Mirror horizontally", "Reflect selected objects horizontally in place.", "align_justify", MirrorGesture("board.mirror_horizontal")),
                Action("board.mirror_vertical", "Mirror vertically", "Reflect selected objects vertically in place.", "align_justify", MirrorGesture("board.mirror_vertical"), rotation: 90)));
        AddCommonSelectionSection(sections, selection, runtime);
        AddObjectSection(sections, selection, runtime);
        AddStructureSection(sections, selection, runtime);
        AddLayerSection(sections, selection);
        sections.Add(BuildViewSection(selection, runtime));

        return new BoardContextMenuModel(
            BuildSelectionTitle(selection),
            BuildSelectionSubtitle(selection),
            GetSelectionIconKey(selection),
            selection,
            sections);
    }

    /// <summary>
    /// The other actions use hard-coded gesture strings, but the mirror shortcuts come from the key
    /// binding service. It takes the primary gesture of the effective binding for the same action
    /// id and formats it for display.
    /// </summary>
    private static string MirrorGesture(string actionId)
        => KeyBindingService.GetDisplayString(
            KeyBindingService.GetEffectiveBinding(actionId).Primary);

    /// <summary>
    /// Adds at most one promoted action in a "Suggested" section. The branches are checked in
    /// priority order and the first match wins: arrange, join, text editing, table editing, image
    /// layers, video, 3D model, audio. For example, a selection that can be both arranged and
    /// joined gets Quick arrange here, and join then appears in the structure section instead.
    /// </summary>
    private static void AddPromotedSelectionAction(
        System.Collections.Generic.List<ContextActionSection> sections,
        BoardContextSelectionSnapshot selection,
        BoardContextRuntime runtime)
    {
        // Stays at its default when no branch matches, and then no Suggested section is added.
        var promoted = default(ContextActionDescriptor);
        if (runtime.CanArrangeItems)
        {
            promoted = Action("board.context.arrange", "Quick arrange",
                "Pack the selected canvas items into a compact layout.", "grid", "Ctrl+Shift+A", promoted: true);
        }
        else if (runtime.CanJoin)
        {
            promoted = Action("board.context.join", "Join selection",
                "Combine compatible selected objects.", "link", "Ctrl+J", promoted: true);
        }
        else if (selection.IsSingleItem && selection.PrimaryItem?.Kind is
                 ImageItemViewModel.BoardObjectKind.Text or
                 ImageItemViewModel.BoardObjectKind.FlowBox or
                 ImageItemViewModel.BoardObjectKind.Note or
                 ImageItemViewModel.BoardObjectKind.Shape &&
                 selection.EffectivelyLockedCount == 0)
        {
            // The pattern above groups the four text-bearing kinds, and the lock check applies
            // after it, so a single Text, FlowBox, Note or Shape with no effective lock qualifies.
            // A null primary item makes the null-conditional Kind null, which matches no kind in
            // this branch or the later ones.
            promoted = Action("board.context.edit-text", "Edit text",
                "Edit this object's text directly on the board.", "text", promoted: true);
        }
        else if (selection.IsSingleItem && selection.PrimaryItem?.Kind ==
                 ImageItemViewModel.BoardObjectKind.Table &&
                 selection.EffectivelyLockedCount == 0)
        {
            promoted = Action("board.context.edit-table", "Edit table",
                "Edit cells and change the table structure.", "table", promoted: true);
        }
        else if (selection.IsSingleItem && selection.PrimaryItem?.Kind ==
                 ImageItemViewModel.BoardObjectKind.Image &&
                 selection.EffectivelyLockedCount == 0)
        {
            promoted = Action("board.context.edit-layers", "Edit image layers",
                "Open this image in the layer-aware raster paint mode.", "pen",
                promoted: true);
        }
        else if (selection.IsSingleItem &&
                 selection.PrimaryItem?.Kind == ImageItemViewModel.BoardObjectKind.Video &&
                 runtime.CanPlayVideo)
        {
            // The video, model and audio branches depend on runtime capability flags rather than
            // lock state. The label and description flip on whether the player is open, but the
            // action id stays the same, so one id serves both directions.
            promoted = Action("board.context.toggle-video",
                runtime.IsVideoOpen ? "Close video player" : "Play video",
                runtime.IsVideoOpen
                    ? "Return this card to its static poster."
                    : "Open the live video player.",
                "visibility_on", promoted: true);
        }
        else if (selection.IsSingleItem &&
                 selection.PrimaryItem?.Kind == ImageItemViewModel.BoardObjectKind.Model &&
                 runtime.CanInspectModel)
        {
            promoted = Action("board.context.toggle-model",
                runtime.IsModelOpen ? "Close 3D inspection" : "Inspect 3D model",
                runtime.IsModelOpen
                    ? "Return this card to its cached preview."
                    : "Open the interactive 3D inspection view.",
                "visibility_on", promoted: true);
        }
        else if (selection.IsSingleItem &&
                 selection.PrimaryItem?.Kind == ImageItemViewModel.BoardObjectKind.Audio &&
                 runtime.CanPlayAudio)
        {
            // Three states come from two flags: playing gives "Pause audio", active but not
            // playing gives "Resume audio", and neither gives "Play audio".
            var label = runtime.IsAudioPlaying
                ? "Pause audio"
                : runtime.IsAudioActive ? "Resume audio" : "Play audio";
            promoted = Action("board.context.toggle-audio", label,
                "Play or pause this board audio card.", "audio", promoted: true);
        }

        if (promoted is not null)
            sections.Add(Rows("suggested", "Suggested", promoted));
    }

    /// <summary>
    /// Appends up to five sections: image layout, arrange patterns, spacing styles, alignment and
    /// distribution. Each is added only when its runtime flag allows, and normalization also needs
    /// every selected item to be an image.
    /// </summary>
    private static void AddLayoutSection(
        System.Collections.Generic.List<ContextActionSection> sections,
        BoardContextSelectionSnapshot selection,
        BoardContextRuntime runtime)
    {
        // Normalization is the only action this list can hold, so the image layout section appears
        // only when that action does.
        var layoutActions = new System.Collections.Generic.List<ContextActionDescriptor>();
        if (runtime.CanNormalizeImages && selection.AllImages)
            layoutActions.Add(Action("board.context.normalize", "Normalize image size",
                "Match images to a balanced median size.", "image"));

        if (layoutActions.Count > 0)
            sections.Add(new ContextActionSection(
                "image-layout", "Image layout", ContextActionLayout.Rows, layoutActions));

        // Arrange patterns and spacing styles come as a pair, and the spacing actions reapply
        // whichever pattern is current.
        if (runtime.CanArrangeItems)
        {
            sections.Add(Toolbar("arrange", "Arrange",
                Action("board.context.arrange-compact", "Compact", "Flow items into a space-efficient adaptive grid.", "grid"),
                Action("board.context.arrange-grid", "Grid", "Place items in even rows and columns.", "grid"),
                Action("board.context.arrange-row", "Row", "Lay items out in one centred horizontal row.", "align_justify"),
                Action("board.context.arrange-column", "Column", "Lay items out in one centred vertical column.", "align_justify", rotation: 90),
                Action("board.context.arrange-masonry", "Masonry", "Balance varied item heights across columns.", "panels"),
                Action("board.context.arrange-radial", "Radial", "Arrange items evenly around a circle.", "group")));
            sections.Add(Toolbar("arrange-spacing", "Spacing style",
                Action("board.context.arrange-tight", "Tight", "Reapply the current pattern with compact spacing.", "align_justify"),
                Action("board.context.arrange-balanced", "Balanced", "Reapply the current pattern with balanced spacing.", "align_justify"),
                Action("board.context.arrange-airy", "Airy", "Reapply the current pattern with generous spacing.", "align_justify")));
        }

        // Top, middle and bottom reuse the left, centre and right icons rotated 90 degrees, as
        // distribute-vertical does below.
        if (runtime.CanAlign)
            sections.Add(Toolbar("align", "Align",
                Action("board.context.align-left", "Left", "Align left edges.", "align_left"),
                Action("board.context.align-center", "Centre", "Align horizontal centres.", "align_center"),
                Action("board.context.align-right", "Right", "Align right edges.", "align_right"),
                Action("board.context.align-top", "Top", "Align top edges.", "align_left", rotation: 90),
                Action("board.context.align-middle", "Middle", "Align vertical centres.", "align_center", rotation: 90),
                Action("board.context.align-bottom", "Bottom", "Align bottom edges.", "align_right", rotation: 90)));

        if (runtime.CanDistribute)
            sections.Add(Toolbar("distribute", "Distribute",
                Action("board.context.distribute-horizontal", "Horizontal", "Distribute objects evenly from left to right.", "align_justify"),
                Action("board.context.distribute-vertical", "Vertical", "Distribute objects evenly from top to bottom.", "align_justify", rotation: 90)));
    }

    /// <summary>
    /// Collects kind-specific actions into one "Object" section. It shows as a toolbar for multiple
    /// items, as rows otherwise, and is skipped when nothing qualifies.
    /// </summary>
    private static void AddObjectSection(
        System.Collections.Generic.List<ContextActionSection> sections,
        BoardContextSelectionSnapshot selection,
        BoardContextRuntime runtime)
    {
        var objectActions = new System.Collections.Generic.List<ContextActionDescriptor>();

        // Rename is offered only for a single item that exists and has no effective lock.
        if (selection.IsSingleItem &&
            selection.PrimaryItem is not null &&
            selection.EffectivelyLockedCount == 0)
        {
            objectActions.Add(Action("board.context.rename", "Rename",
                "Rename this object directly on the board.", "rename", "F2"));
        }

        // The property pattern matches only a present image that is neither missing nor
        // unsupported, and binds it so its crop state can be read.
        if (selection.IsSingleItem &&
            selection.EffectivelyLockedCount == 0 &&
            selection.PrimaryItem is
            {
                Kind: ImageItemViewModel.BoardObjectKind.Image,
                IsMissing: false,
                IsUnsupported: false
            } primaryImage)
        {
            // The AI variation places its result as a new item, so it also needs the create-items
            // permission.
            if (runtime.CanCreateItems)
                objectActions.Add(Action("board.context.generate-ai-image", "Create AI variation...",
                    "Edit this image with a prompt and place the result beside it.", "image"));
            objectActions.Add(Action("board.context.adjust-image", "Filters & colour",
                "Open non-destructive image filters and HSL colour controls.", "filter"));
            objectActions.Add(Action("board.crop_selection", "Crop",
                "Crop this image directly on the board.", "image", "C"));
            // Reset crop appears only when a crop is already applied.
            if (primaryImage.HasCrop)
                objectActions.Add(Action("board.reset_crop_selection", "Reset crop",
                    "Restore the full source image without stretching it.", "image"));
        }

        // These actions apply to all-image selections and check only effectively unlocked items.
        // Show and hide title are tested independently, so a selection where one image shows its
        // title and another does not gets both. The same holds for add and remove border.
        if (selection.AllImages)
        {
            // Shown only while the Blender bridge reports itself enabled.
            if (InRef.Services.Bridges.BlenderBridgeService.IsEnabled)
                objectActions.Add(Action("board.context.send-to-blender", "Send to Blender",
                    "Send the selected images as packed Blender reference images.", "export"));

            // The singular or plural label uses the total selection count, not the number of
            // eligible images. So two selected images with one locked still read "Show titles".
            if (selection.EffectivelyUnlockedItems.Any(item =>
                    !item.IsMissing && !item.IsUnsupported && !item.ImageTitleVisible))
                objectActions.Add(Action("board.context.show-image-title",
                    selection.Count == 1 ? "Show title" : "Show titles",
                    "Show the editable title bar on eligible images.", "visibility_on"));

            if (selection.EffectivelyUnlockedItems.Any(item =>
                    !item.IsMissing && !item.IsUnsupported && item.ImageTitleVisible))
                objectActions.Add(Action("board.context.hide-image-title",
                    selection.Count == 1 ? "Hide title" : "Hide titles",
                    "Hide the title bar on eligible images.", "visibility_off"));

            // A frame colour value of 0 offers Add border, and any other value offers Remove
            // border.
            if (selection.EffectivelyUnlockedItems.Any(item => item.ImageFrameArgb == 0))
                objectActions.Add(Action("board.context.add-border",
                    selection.Count == 1 ? "Add border" : "Add borders",
                    "Add the default border to eligible images.", "frame"));

            if (selection.EffectivelyUnlockedItems.Any(item => item.ImageFrameArgb != 0))
                objectActions.Add(Action("board.context.remove-border",
                    selection.Count == 1 ? "Remove border" : "Remove borders",
                    "Remove borders from eligible images.", "frame"));
        }

        // Each video action is gated by its own runtime flag, so any subset of the three can
        // appear.
        if (selection.IsSingleItem && selection.PrimaryItem?.Kind == ImageItemViewModel.BoardObjectKind.Video)
        {
            if (runtime.CanOpenVideo)
                objectActions.Add(Action("board.context.open-video", "Open in browser",
                    "Open the original video source.", "open"));
            if (runtime.CanCopyVideoLink)
                objectActions.Add(Action("board.context.copy-video-link", "Copy video link",
                    "Copy the original video URL.", "copy"));
            if (runtime.CanRefreshVideo)
                objectActions.Add(Action("board.context.refresh-video", "Refresh poster",
                    "Regenerate this video's static poster.", "image"));
        }

        if (selection.IsSingleItem &&
            selection.PrimaryItem?.Kind == ImageItemViewModel.BoardObjectKind.Model &&
            runtime.CanInspectModel)
            objectActions.Add(Action("board.context.refresh-model", "Refresh 3D preview",
                "Regenerate this model's cached board preview.", "image"));

        // Stop is offered whenever audio is active, whether playing or resumable, next to the
        // promoted play/pause toggle.
        if (selection.IsSingleItem &&
            selection.PrimaryItem?.Kind == ImageItemViewModel.BoardObjectKind.Audio &&
            runtime.IsAudioActive)
            objectActions.Add(Action("board.context.stop-audio", "Stop audio",
                "Stop playback and return this card to the beginning.", "audio"));

        // CanRasterize was already cleared by the lock narrowing in Resolve when any item is
        // effectively locked.
        if (runtime.CanRasterize)
            objectActions.Add(Action("board.context.rasterize", "Rasterize",
                "Bake this object into a static image.", "image"));

        // Select children is limited to one item that has children.
        if (selection.IsSingleItem && selection.HasChildren)
            objectActions.Add(Action("board.context.select-children", "Select children",
                "Select the objects contained by this item.", "selectable_on"));

        if (objectActions.Count > 0)
            sections.Add(new ContextActionSection(
                "object",
                "Object",
                selection.IsMultipleItems
                    ? ContextActionLayout.Toolbar
                    : ContextActionLayout.Rows,
                objectActions));
    }

    /// <summary>
    /// Runs only for two or more items that all participate in the canvas, with none effectively
    /// locked; otherwise no structure section is added.
    /// </summary>
    private static void AddStructureSection(
        System.Collections.Generic.List<ContextActionSection> sections,
        BoardContextSelectionSnapshot selection,
        BoardContextRuntime runtime)
    {
        if (!selection.IsMultipleItems ||
            !selection.AllCanvasItems ||
            selection.EffectivelyLockedCount > 0)
            return;

        var structureActions = new System.Collections.Generic.List<ContextActionDescriptor>();
        // Join is listed here only when arrange is also possible, because the promoted slot then
        // holds Quick arrange. When join is possible and arrange is not, join is already the
        // promoted action, so the join id appears at most once in the menu.
        if (runtime.CanJoin && runtime.CanArrangeItems)
            structureActions.Add(Action("board.context.join", "Join selection",
                "Combine compatible selected objects.", "link", "Ctrl+J"));
        if (runtime.CanCreateItems)
            structureActions.Add(Action("board.context.create-group", "Group selection",
                "Create a grouped container around these objects.", "group"));
        // Parent and clear-parent were already narrowed by lock state, so here only their runtime
        // permission is checked.
        if (runtime.CanParent)
            structureActions.Add(Action("board.context.parent", "Parent to active",
                "Parent the other selected objects to the active object.", "link"));
        if (runtime.CanClearParent)
            structureActions.Add(Action("board.context.clear-parent", "Clear parent",
                "Remove parent links from selected objects.", "unlink"));

        if (structureActions.Count > 0)
            sections.Add(Toolbar("structure", "Structure", structureActions.ToArray()));
    }

    /// <summary>
    /// Z-order actions act on the whole selection and are shown only if an unlocked item
    /// participates in the canvas.
    /// </summary>
    private static void AddLayerSection(
        System.Collections.Generic.List<ContextActionSection> sections,
        BoardContextSelectionSnapshot selection)
    {
        if (!selection.EffectivelyUnlockedItems.Any(item => item.ParticipatesInCanvas)) return;

        sections.Add(Toolbar("layer", "Layer",
            Action("board.context.send-to-back", "To back", "Send selection behind all other objects.", "chevron_left"),
            Action("board.context.send-backward", "Backward", "Move selection back one layer.", "chevron_down"),
            Action("board.context.bring-forward", "Forward", "Move selection forward one layer.", "chevron_up"),
            Action("board.context.bring-to-front", "To front", "Bring selection above all other objects.", "chevron_right")));
    }

    /// <summary>
    /// Builds the "Selection" toolbar, which every item selection gets. Copy is always first and
    /// Delete always last. The actions between them depend on the style flags, on unlocked items
    /// and on the lock flags.
    /// </summary>
    private static void AddCommonSelectionSection(
        System.Collections.Generic.List<ContextActionSection> sections,
        BoardContextSelectionSnapshot selection,
        BoardContextRuntime runtime)
    {
        var commonActions = new System.Collections.Generic.List<ContextActionDescriptor>
        {
            Action("board.context.copy", "Copy", "Copy the current selection.", "copy", "Ctrl+C")
        };

        if (runtime.CanCopyStyle)
            commonActions.Add(Action(
                "board.context.copy-style", "Copy Style",
                "Copy formatting from the active object without copying its content.", "copy"));
        if (runtime.CanPasteStyle)
            commonActions.Add(Action(
                "board.context.paste-style", "Paste Style",
                "Apply compatible copied formatting to the unlocked selection.", "paste"));

        // Duplicate has no condition, so it always follows copy and any style actions.
        commonActions.AddRange([
            Action("board.context.duplicate", "Duplicate", "Duplicate the current selection with an offset.", "duplicate"),
        ]);
        // Batch rename needs at least one effectively unlocked item.
        if (selection.EffectivelyUnlockedItems.Count > 0)
            commonActions.Add(Action("board.context.batch-rename", "Batch Rename…",
                "Preview and rename the selected objects together.", "rename"));
        // Lock and unlock are checked separately, so both can be shown for a mixed selection.
        if (runtime.CanLock)
            commonActions.Add(Action("board.context.lock", "Lock", "Lock eligible selected objects.", "lock_closed"));
        if (runtime.CanUnlock)
            commonActions.Add(Action("board.context.unlock", "Unlock", "Unlock selected objects.", "lock_open"));

        // Delete is always present and marked destructive. Any count other than one gives the
        // label "Delete all".
        commonActions.Add(Action("board.context.delete",
            selection.Count == 1 ? "Delete" : "Delete all",
            "Delete the current selection.", "delete", "Delete", destructive: true));

        sections.Add(new ContextActionSection(
            "selection", "Selection", ContextActionLayout.Toolbar, commonActions));
    }

    /// <summary>
    /// Builds the final section of every menu. For an empty selection or a connector the frame
    /// action covers all board content; for items it frames the selection.
    /// </summary>
    private static ContextActionSection BuildViewSection(
        BoardContextSelectionSnapshot selection,
        BoardContextRuntime runtime)
    {
        var isBoardScoped = selection.IsEmpty || selection.IsLink;
        var frameLabel = isBoardScoped ? "Frame all" : "Frame";
        var frameDescription = isBoardScoped
            ? "Frame all board content."
            : "Frame the current selection.";
        var actions = new System.Collections.Generic.List<ContextActionDescriptor>
        {
            Action("board.context.frame-view", frameLabel, frameDescription, "frame"),
            Action("board.context.zoom-actual", "1:1", "Zoom the board to actual size.", "search")
        };

        // Pop out is added only when the runtime allows it.
        if (runtime.CanPopOut)
        {
            actions.Add(Action("board.context.pop-out", "Pop out",
                "Open the selected images in a separate window.", "panels"));
        }

        return new ContextActionSection("view", "View", ContextActionLayout.Toolbar, actions);
    }

    /// <summary>
    /// Rows and Toolbar differ only in the layout value they pass to the section.
    /// </summary>
    private static ContextActionSection Rows(
        string id,
        string label,
        params ContextActionDescriptor[] actions)
        => new(id, label, ContextActionLayout.Rows, actions);

    private static ContextActionSection Toolbar(
        string id,
        string label,
        params ContextActionDescriptor[] actions)
        => new(id, label, ContextActionLayout.Toolbar, actions);

    /// <summary>
    /// Central factory that lets call sites name only the options they set. The gesture defaults to
    /// empty, the rotation to 0 and both flags to false.
    /// </summary>
    private static ContextActionDescriptor Action(
        string id,
        string label,
        string description,
        string iconKey,
        string gesture = "",
        bool promoted = false,
        bool destructive = false,
        double rotation = 0)
        => new(id, label, description, iconKey, gesture, promoted, destructive, rotation);

    /// <summary>
    /// Reports whether any section holds an action whose id matches exactly, using ordinal
    /// comparison.
    /// </summary>
    private static bool HasAction(
        System.Collections.Generic.IEnumerable<ContextActionSection> sections,
        string actionId)
        => sections.SelectMany(section => section.Actions)
            .Any(action => string.Equals(action.Id, actionId, System.StringComparison.Ordinal));

    /// <summary>
    /// For a single item the title is its display name, or its kind label when the name is blank. A
    /// selection of one kind gives, for example, "3 notes selected" for three notes. Mixed kinds
    /// give "N objects selected".
    /// </summary>
    private static string BuildSelectionTitle(BoardContextSelectionSnapshot selection)
    {
        if (selection.IsSingleItem)
        {
            var item = selection.PrimaryItem;
            if (!string.IsNullOrWhiteSpace(item?.DisplayName)) return item.DisplayName!;
            // A missing primary item falls back to the Image label.
            return GetKindLabel(item?.Kind ?? ImageItemViewModel.BoardObjectKind.Image);
        }

        if (selection.IsHomogeneous)
        {
            // For a single-kind selection the first key is taken as the shared kind.
            var kind = selection.KindCounts.Keys.First();
            return $"{selection.Count} " + GetKindLabel(kind, plural: true).ToLowerInvariant() + " selected";
        }

        return $"{selection.Count} objects selected";
    }

    /// <summary>
    /// For several items of one kind the subtitle reports the lock split or names the kind's tools.
    /// Any other selection, single items included, lists kind counts joined by " | ".
    /// </summary>
    private static string BuildSelectionSubtitle(BoardContextSelectionSnapshot selection)
    {
        if (selection.IsMultipleItems && selection.IsHomogeneous)
        {
            // Example: five notes with two effectively locked give "3 unlocked | 2 locked".
            if (selection.EffectivelyLockedCount > 0)
                return $"{selection.EffectivelyUnlockedItems.Count} unlocked | {selection.EffectivelyLockedCount} locked";
            var kind = selection.KindCounts.Keys.First();
            return GetKindLabel(kind) + " tools and shared actions";
        }

        // Kinds are sorted by count with the largest first, ties are broken by enum order, and
        // only the first three are kept. Each is pluralized unless its count is 1, so two images
        // and one note give "2 images | 1 note".
        var kindSummary = selection.KindCounts
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key)
            .Select(pair => $"{pair.Value} {GetKindLabel(pair.Key, plural: pair.Value != 1).ToLowerInvariant()}")
            .Take(3)
            .ToList();

        // The locked count is appended after the trimmed list, so the subtitle can have up to four
        // parts.
        if (selection.EffectivelyLockedCount > 0)
            kindSummary.Add($"{selection.EffectivelyLockedCount} locked");

        return string.Join(" | ", kindSummary);
    }

    /// <summary>
    /// A null link falls back to a generic label.
    /// </summary>
    private static string BuildLinkSubtitle(BoardLinkViewModel? link)
        => link is null ? "Board connector" : $"{link.FromPort} to {link.ToPort}";

    /// <summary>
    /// Mixed selections get the generic panels icon, and a single kind uses that kind's own icon.
    /// </summary>
    private static string GetSelectionIconKey(BoardContextSelectionSnapshot selection)
    {
        if (!selection.IsHomogeneous)
            return "panels";

        return GetKindIconKey(selection.KindCounts.Keys.First());
    }

    /// <summary>
    /// Frame shares the group icon and FlowBox shares the shape icon. Image and any kind not listed
    /// fall back to "image".
    /// </summary>
    private static string GetKindIconKey(ImageItemViewModel.BoardObjectKind kind)
        => kind switch
        {
            ImageItemViewModel.BoardObjectKind.Text => "text",
            ImageItemViewModel.BoardObjectKind.Empty => "empty",
            ImageItemViewModel.BoardObjectKind.Frame => "group",
            ImageItemViewModel.BoardObjectKind.FlowBox => "shape",
            ImageItemViewModel.BoardObjectKind.Group => "group",
            ImageItemViewModel.BoardObjectKind.Note => "note",
            ImageItemViewModel.BoardObjectKind.Stroke => "stroke_line",
            ImageItemViewModel.BoardObjectKind.Icon => "favorite_on",
            ImageItemViewModel.BoardObjectKind.Folder => "folder",
            ImageItemViewModel.BoardObjectKind.Shape => "shape",
            ImageItemViewModel.BoardObjectKind.Video => "visibility_on",
            ImageItemViewModel.BoardObjectKind.Model => "package",
            ImageItemViewModel.BoardObjectKind.Audio => "audio",
            ImageItemViewModel.BoardObjectKind.Table => "table",
            _ => "image"
        };

    /// <summary>
    /// As with icons, Frame reads as Group and FlowBox reads as Shape, and unlisted kinds read as
    /// Image. Callers lower-case the label when it goes into a count phrase.
    /// </summary>
    private static string GetKindLabel(ImageItemViewModel.BoardObjectKind kind, bool plural = false)
        => kind switch
        {
            ImageItemViewModel.BoardObjectKind.Text => plural ? "Text items" : "Text item",
            ImageItemViewModel.BoardObjectKind.Empty => plural ? "Boxes" : "Box",
            ImageItemViewModel.BoardObjectKind.Frame => plural ? "Groups" : "Group",
            ImageItemViewModel.BoardObjectKind.FlowBox => plural ? "Shapes" : "Shape",
            ImageItemViewModel.BoardObjectKind.Group => plural ? "Groups" : "Group",
            ImageItemViewModel.BoardObjectKind.Note => plural ? "Notes" : "Note",
            ImageItemViewModel.BoardObjectKind.Stroke => plural ? "Strokes" : "Stroke",
            ImageItemViewModel.BoardObjectKind.Icon => plural ? "Icons" : "Icon",
            ImageItemViewModel.BoardObjectKind.Folder => plural ? "Folders" : "Folder",
            ImageItemViewModel.BoardObjectKind.Shape => plural ? "Shapes" : "Shape",
            ImageItemViewModel.BoardObjectKind.Video => plural ? "Videos" : "Video",
            ImageItemViewModel.BoardObjectKind.Model => plural ? "3D models" : "3D model",
            ImageItemViewModel.BoardObjectKind.Audio => plural ? "Audio clips" : "Audio clip",
            ImageItemViewModel.BoardObjectKind.Table => plural ? "Tables" : "Table",
            _ => plural ? "Images" : "Image"
        };
}
