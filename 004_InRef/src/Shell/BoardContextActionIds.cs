/*
 * String ids for board context menu actions. They are grouped as paste, add item, arrange, align
 * and distribute, edit and media, hierarchy and stacking, copy and rename, lock and delete, and
 * view. Most take the form board.context.<kebab-name>. No two constants share a value, so an id
 * identifies exactly one action. Being const strings, they can serve as switch case labels.
 */
namespace InRef.Shell;

internal static class BoardContextActionIds
{
    public const string Paste = "board.context.paste";

    /// <summary>
    /// Insert actions; each suffix names the kind of item added, from text and code blocks to icons
    /// and meshes.
    /// </summary>
    public const string AddText = "board.context.add-text";
    public const string AddCodeBlock = "board.context.add-code-block";
    public const string AddNote = "board.context.add-note";
    public const string AddFeedback = "board.context.add-feedback";
    public const string AddTable = "board.context.add-table";
    public const string AddShape = "board.context.add-shape";
    public const string AddIcon = "board.context.add-icon";
    public const string AddMesh = "board.context.add-mesh";

    /// <summary>
    /// Arrange is followed by six layout ids and three spacing ids. Their names line up with the
    /// BoardArrangementPattern and BoardArrangementSpacing members.
    /// </summary>
    public const string Arrange = "board.context.arrange";
    public const string ArrangeCompact = "board.context.arrange-compact";
    public const string ArrangeGrid = "board.context.arrange-grid";
    public const string ArrangeRow = "board.context.arrange-row";
    public const string ArrangeColumn = "board.context.arrange-column";
    public const string ArrangeMasonry = "board.context.arrange-masonry";
    public const string ArrangeRadial = "board.context.arrange-radial";
    public const string ArrangeTight = "board.context.arrange-tight";
    public const string ArrangeBalanced = "board.context.arrange-balanced";
    public const string ArrangeAiry = "board.context.arrange-airy";

    /// <summary>
    /// Six align ids, with suffixes lining up with BoardSelectionAlignment, and two distribute ids
    /// lining up with BoardSelectionDistribution.
    /// </summary>
    public const string Normalize = "board.context.normalize";
    public const string AlignLeft = "board.context.align-left";
    public const string AlignCenter = "board.context.align-center";
    public const string AlignRight = "board.context.align-right";
    public const string AlignTop = "board.context.align-top";
    public const string AlignMiddle = "board.context.align-middle";
    public const string AlignBottom = "board.context.align-bottom";
    public const string DistributeHorizontal = "board.context.distribute-horizontal";
    public const string DistributeVertical = "board.context.distribute-vertical";

    public const string EditText = "board.context.edit-text";
    public const string EditTable = "board.context.edit-table";
    public const string EditLayers = "board.context.edit-layers";
    public const string AdjustImage = "board.context.adjust-image";
    public const string GenerateAiImage = "board.context.generate-ai-image";
    public const string Rename = "board.context.rename";
    /// <summary>
    /// Crop, both mirror ids and ResetCrop use the board. prefix without context. and use
    /// underscores, so a test for the board.context. prefix misses these four.
    /// </summary>
    public const string Crop = "board.crop_selection";
    public const string MirrorHorizontal = "board.mirror_horizontal";
    public const string MirrorVertical = "board.mirror_vertical";
    public const string ResetCrop = "board.reset_crop_selection";
    /// <summary>
    /// Show and hide title, and add and remove border, are separate paired ids rather than toggles.
    /// </summary>
    public const string ShowImageTitle = "board.context.show-image-title";
    public const string HideImageTitle = "board.context.hide-image-title";
    public const string AddBorder = "board.context.add-border";
    public const string RemoveBorder = "board.context.remove-border";
    public const string SendToBlender = "board.context.send-to-blender";
    public const string Rasterize = "board.context.rasterize";
    public const string Join = "board.context.join";
    /// <summary>
    /// Video, model and audio actions, each id naming its media kind.
    /// </summary>
    public const string ToggleVideo = "board.context.toggle-video";
    public const string OpenVideo = "board.context.open-video";
    public const string CopyVideoLink = "board.context.copy-video-link";
    public const string RefreshVideo = "board.context.refresh-video";
    public const string ToggleModel = "board.context.toggle-model";
    public const string RefreshModel = "board.context.refresh-model";
    public const string ToggleAudio = "board.context.toggle-audio";
    public const string StopAudio = "board.context.stop-audio";

    /// <summary>
    /// Hierarchy ids for children, groups and parenting, then four stacking-order ids.
    /// </summary>
    public const string SelectChildren = "board.context.select-children";
    public const string CreateGroup = "board.context.create-group";
    public const string Parent = "board.context.parent";
    public const string ClearParent = "board.context.clear-parent";
    public const string SendToBack = "board.context.send-to-back";
    public const string SendBackward = "board.context.send-backward";
    public const string BringForward = "board.context.bring-forward";
    public const string BringToFront = "board.context.bring-to-front";

    public const string Copy = "board.context.copy";
    public const string CopyStyle = "board.context.copy-style";
    public const string PasteStyle = "board.context.paste-style";
    public const string Duplicate = "board.context.duplicate";
    public const string BatchRename = "board.context.batch-rename";

    /// <summary>
    /// Lock and Unlock are two ids, not one toggle.
    /// </summary>
    public const string Lock = "board.context.lock";
    public const string Unlock = "board.context.unlock";
    public const string Delete = "board.context.delete";

    public const string FrameView = "board.context.frame-view";
    public const string ZoomActual = "board.context.zoom-actual";
    public const string PopOut = "board.context.pop-out";
}
