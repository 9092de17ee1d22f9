/*
 * Builds the model for a tool-details panel that describes whichever drawing tool is active on a
 * MainViewModel. ResolveActiveTool turns the owner's tool flags into one ToolDetailsId using a
 * fixed priority, and Create passes that id to a builder that assembles a ToolDetailsDescriptor
 * made of titled sections holding entries. The pen, board-brush and raster builders bind their
 * entries to the owner through getter and setter lambdas, so the panel reads and writes live owner
 * state; the pen also writes user preferences. The eraser, snip, text and arrow builders hold
 * mostly fixed descriptive text. RelevantOwnerProperties is an ordinal set of owner property names
 * that includes every tool flag ResolveActiveTool tests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using InRef.UI;

namespace InRef.ViewModels;

/// <summary>
/// Stateless apart from the name set below; each builder call creates new entry and section objects
/// bound to the owner passed in.
/// </summary>
internal static class ToolDetailsCatalog
{
    /// <summary>
    /// Names come from nameof, so renaming a MainViewModel property updates the string here.
    /// Matching uses the ordinal comparer, so a lookup must use the exact, case-sensitive name. It
    /// includes all seven flags checked by ResolveActiveTool, plus pen, snap and raster-brush
    /// settings.
    /// </summary>
    internal static readonly HashSet<string> RelevantOwnerProperties = new(System.StringComparer.Ordinal)
    {
        nameof(MainViewModel.PenToolEnabled),
        nameof(MainViewModel.PenHighlighter),
        nameof(MainViewModel.PenColorArgb),
        nameof(MainViewModel.PenHighlighterColorArgb),
        nameof(MainViewModel.PenColorHex),
        nameof(MainViewModel.ActivePenColorArgb),
        nameof(MainViewModel.PenGradientArgb),
        nameof(MainViewModel.ActivePenGradientArgb),
        nameof(MainViewModel.PenOpacity),
        nameof(MainViewModel.PenSmartColor),
        nameof(MainViewModel.PenWidthPx),
        nameof(MainViewModel.PenHighlighterWidthPx),
        nameof(MainViewModel.PenHighlighterSmartSizing),
        nameof(MainViewModel.PenSmoothing),
        nameof(MainViewModel.PenJoinTolerancePx),
        nameof(MainViewModel.SnapEnabled),
        nameof(MainViewModel.SnapStep),
        nameof(MainViewModel.EraserToolEnabled),
        nameof(MainViewModel.SnipToolEnabled),
        nameof(MainViewModel.TextToolEnabled),
        nameof(MainViewModel.BoardBrushToolEnabled),
        nameof(MainViewModel.ArrowToolEnabled),
        nameof(MainViewModel.IsRasterImageEditMode),
        nameof(MainViewModel.ActiveRasterDocument),
        nameof(MainViewModel.RasterPaintSubTool),
        nameof(MainViewModel.RasterBrushColorArgb),
        nameof(MainViewModel.RasterBrushGradientArgb),
        nameof(MainViewModel.RasterBrushSizePx),
        nameof(MainViewModel.RasterBrushOpacity),
        nameof(MainViewModel.RasterBrushHardness),
        nameof(MainViewModel.RasterBrushFlow),
        nameof(MainViewModel.RasterBrushSmoothing),
        nameof(MainViewModel.SelectedRasterBrushLibraryEntry),
        nameof(MainViewModel.ActiveRasterBrushName),
    nameof(MainViewModel.RasterBrushLibraryStatus),
        nameof(MainViewModel.IsRasterBrushLibraryLoading),
    };

    /// <summary>
    /// Returns a descriptor whose entries close over owner and its pen brush context. Every value
    /// shown is read through a lambda each time it is asked for, not copied when the descriptor is
    /// built. Mode changes go through the owner's sub-tool properties, while colour, size, opacity
    /// and smoothing go through the brush context.
    /// </summary>
    private static ToolDetailsDescriptor CreatePen(MainViewModel owner)
    {
        // Read once and captured by every brush lambda below, so these entries keep using this
        // context object even if owner.PenBrushDetails later returns a different one.
        PenBrushDetailsContext brush = owner.PenBrushDetails;
        // Opacity is held on the brush as a 0–1 fraction but shown as a percentage: a stored 0.4
        // reads as 40, and entering 55 stores 0.55. The size minimum is a lambda reading
        // brush.MinimumWidthPx, so the lower bound is re-read rather than fixed at 0.1. The
        // smart-colour and smart-size toggles are shown only when their ShowSmartColor or
        // ShowHighlighterSmartSizing flag is true. Opacity and smoothing pass their CanEdit…
        // lambdas as the last argument.
        var brushEntries = new ToolDetailsEntryViewModel[]
        {
            new ToolDetailsChoiceEntryViewModel(
                "pen.mode",
                "Mode",
                () => owner.PenHighlighter ? "marker" : "pen",
                key =>
                {
                    // Only the exact key "marker" selects the highlighter sub-tool; any other key,
                    // including null or an unknown string, arms the freehand pen. The getter
                    // reports mode from PenHighlighter rather than from the flag set here.
                    if (string.Equals(key, "marker", System.StringComparison.Ordinal))
                        owner.IsPenHighlighterSubToolActive = true;
                    else
                        owner.IsPenFreehandSubToolActive = true;
                },
                "Choose the authoring mode used for the next stroke.",
                "Details.Pen.Mode",
                new ToolDetailsChoiceOptionSpec("pen", "Pen", "Freehand ink; hold Shift for a straight stroke.", UI.Icons.ToolPen, "Details.Pen.Mode.Pen"),
                new ToolDetailsChoiceOptionSpec("marker", "Highlighter", "Colour-selectable translucent highlighter.", UI.Icons.ToolHighlighter, "Details.Pen.Mode.Highlighter")),
            new ToolDetailsColorEntryViewModel(
                "pen.colour",
                "Colour",
                owner,
                () => brush.ColorArgb,
                value => brush.ColorArgb = value,
                "Pick Brush Colour",
                "Colour used by new Pen or Highlighter strokes. Highlighter opacity remains fixed at 40%.",
                UI.Icons.ToolbarPalette,
                "Details.Pen.Colour",
                canEdit: () => brush.CanEditColor,
                gradientAccessor: () => brush.GradientArgb,
                gradientMutation: brush.SetGradient,
                pickMore: brush.PickColor),
            new ToolDetailsToggleEntryViewModel(
                "pen.smart-colour",
                "Smart colour",
                () => brush.SmartColor,
                value => brush.SmartColor = value,
                "Automatically substitute a readable theme colour when the chosen Pen colour would disappear into the board. Turn this off to use the exact colour.",
                UI.Icons.ToolbarPalette,
                "Details.Pen.SmartColour",
                isAvailable: () => brush.ShowSmartColor),
            new ToolDetailsNumberEntryViewModel(
                "pen.size",
                "Size",
                () => brush.WidthPx,
                value => brush.WidthPx = value,
                () => brush.MinimumWidthPx,
                512d,
                0.1,
                1,
                0.1,
                "Pen size is stored in board units; Smart highlighter size is targeted in screen pixels.",
                UI.Icons.ToolbarBrushSize,
                "Details.Pen.Size"),
            new ToolDetailsToggleEntryViewModel(
                "pen.smart-size",
                "Smart size",
                () => brush.HighlighterSmartSizing,
                value => brush.HighlighterSmartSizing = value,
                "Apply highlighter width in screen pixels at the zoom where each mark starts.",
                UI.Icons.ToolbarBrushSize,
                "Details.Pen.SmartSizing",
                isAvailable: () => brush.ShowHighlighterSmartSizing),
            new ToolDetailsNumberEntryViewModel(
                "pen.opacity",
                "Opacity %",
                () => brush.Opacity * 100d,
                value => brush.Opacity = value / 100d,
                () => 0d,
                100d,
                1d,
                0,
                1d,
                "Alpha applied to newly authored Pen strokes. Highlighter opacity is fixed at 40%.",
                UI.Icons.ToolbarBrushOpacity,
                "Details.Pen.Opacity",
                null,
                () => brush.CanEditColorAndOpacity),
            new ToolDetailsNumberEntryViewModel(
                "pen.smoothing",
                "Smoothing",
                () => brush.Smoothing,
                value => brush.Smoothing = value,
                () => 0d,
                1d,
                0.01,
                2,
                0.01,
                "Geometric smoothing applied while a new freehand Pen stroke is authored.",
                UI.Icons.ToolbarBrushSmoothing,
                "Details.Pen.Smoothing",
                null,
                () => brush.CanEditSmoothing)
        };

        // Join radius is limited to 4–64 and snap spacing to 1–512. The two join toggles read and
        // write UserPreferencesService.Current rather than the owner. Snap spacing is offered only
        // while owner.SnapEnabled is true. The callout text comes from brush.ModeHint on each
        // read.
        var strokeEntries = new ToolDetailsEntryViewModel[]
        {
            new ToolDetailsNumberEntryViewModel(
                "pen.join-radius",
                "Join radius",
                () => brush.JoinTolerancePx,
                value => brush.JoinTolerancePx = value,
                () => 4d,
                64d,
                1d,
                0,
                0.5,
                "Screen-space distance used to detect a nearby stroke endpoint.",
                UI.Icons.ToolbarLink,
                "Details.Pen.JoinRadius"),
            new ToolDetailsToggleEntryViewModel(
                "pen.auto-join",
                "Auto join",
                () => Services.UserPreferencesService.Current.PenAutoJoinOnEndpointRelease,
                value =>
                {
                    // Writing the preference and then saving makes each toggle persist straight
                    // away, one save per change.
                    Services.UserPreferencesService.Current.PenAutoJoinOnEndpointRelease = value;
                    Services.UserPreferencesService.Save();
                },
                "Join a new Pen stroke automatically when it ends close to an existing stroke endpoint.",
                UI.Icons.ToolbarLink,
                "Details.Pen.AutoJoin"),
            new ToolDetailsToggleEntryViewModel(
                "pen.keep-originals",
                "Keep originals",
                () => Services.UserPreferencesService.Current.PenKeepOriginalsOnJoin,
                value =>
                {
                    // Same write-then-save pattern as the auto-join toggle, applied to the
                    // keep-originals preference.
                    Services.UserPreferencesService.Current.PenKeepOriginalsOnJoin = value;
                    Services.UserPreferencesService.Save();
                },
                "Keep source strokes when the Join command creates a merged stroke object.",
                UI.Icons.ToolbarCopy,
                "Details.Pen.KeepOriginals"),
            new ToolDetailsToggleEntryViewModel(
                "pen.snap",
                "Snap to grid",
                () => owner.SnapEnabled,
                value => owner.SnapEnabled = value,
                "Snap authored points to the active board spacing.",
                UI.Icons.ToolbarSnap,
                "Details.Pen.Snap"),
            new ToolDetailsNumberEntryViewModel(
                "pen.snap-spacing",
                "Snap spacing",
                () => owner.SnapStep,
                value => owner.SnapStep = value,
                () => 1d,
                512d,
                1d,
                0,
                0.5,
                "Board-space interval used when snapping is enabled.",
                UI.Icons.ToolbarGrid,
                "Details.Pen.SnapSpacing",
                isAvailable: () => owner.SnapEnabled),
            new ToolDetailsCalloutEntryViewModel(
                "pen.mode-help",
                () => brush.ModeHint,
                "Details.Pen.Help")
        };

        // Title, description and icon are passed as functions that test PenHighlighter on every
        // call, so one descriptor can report either Pen or Highlighter without being rebuilt. Only
        // the Brush section is passed expanded = true. Its summary is recomputed by PenSummary.
        return Descriptor(
            ToolDetailsId.Pen,
            () => owner.PenHighlighter ? "Highlighter Tool" : "Pen Tool",
            () => owner.PenHighlighter
                ? "Author translucent highlights with a stable, zoom-aware highlighter."
                : "Author freehand or straight strokes with reusable brush defaults.",
            () => owner.PenHighlighter ? UI.Icons.ToolHighlighter : UI.Icons.ToolPen,
            "Details.Pen",
            Section("tool.pen.brush", "Brush", () => PenSummary(owner), true, brushEntries),
            Section("tool.pen.assistance", "Stroke assistance", () => "Join & snap", false, strokeEntries),
            Section("tool.pen.controls", "Controls", () => "Pointer & keyboard", false,
                Shortcut("pen.draw", "Drag", "Draw", "Author a freehand stroke."),
                Shortcut("pen.straight", "Shift + Drag", "Straight stroke", "Temporarily constrain the new stroke to a straight line."),
                Shortcut("pen.size-down", "-", "Smaller brush", "Reduce the active Pen or Highlighter width."),
                Shortcut("pen.size-up", "+", "Larger brush", "Increase the active Pen or Highlighter width."),
                Shortcut("pen.no-join", "Ctrl", "Suppress join", "Temporarily prevent endpoint joining."),
                Shortcut("pen.cancel", "Esc", "Cancel or exit", "Cancel the current stroke; press again while idle to leave the tool.")));
    }

    /// <summary>
    /// Flags are tested in a fixed priority, and the first true flag wins. For example, if
    /// PenToolEnabled and EraserToolEnabled are both true, the result is Pen. Raster image edit
    /// mode outranks every tool flag. None is returned only when all seven flags are false.
    /// </summary>
    internal static ToolDetailsId ResolveActiveTool(MainViewModel owner)
    {
        if (owner.IsRasterImageEditMode) return ToolDetailsId.RasterPaint;
        if (owner.BoardBrushToolEnabled) return ToolDetailsId.Brush;
        if (owner.PenToolEnabled) return ToolDetailsId.Pen;
        if (owner.EraserToolEnabled) return ToolDetailsId.Eraser;
        if (owner.SnipToolEnabled) return ToolDetailsId.Snip;
        if (owner.TextToolEnabled) return ToolDetailsId.Text;
        if (owner.ArrowToolEnabled) return ToolDetailsId.Arrow;
        return ToolDetailsId.None;
    }

    /// <summary>
    /// Builds a new descriptor on each call. None and any value without a case give null, so
    /// callers must handle a missing descriptor. Only the raster, brush and pen builders take the
    /// owner; the other four contain no owner bindings.
    /// </summary>
    internal static ToolDetailsDescriptor? Create(ToolDetailsId id, MainViewModel owner)
        => id switch
        {
            ToolDetailsId.RasterPaint => CreateRasterPaint(owner),
            ToolDetailsId.Brush => CreateBoardBrush(owner),
            ToolDetailsId.Pen => CreatePen(owner),
            ToolDetailsId.Eraser => CreateEraser(),
            ToolDetailsId.Snip => CreateSnip(),
            ToolDetailsId.Text => CreateText(),
            ToolDetailsId.Arrow => CreateArrow(),
            _ => null,
        };

    /// <summary>
    /// Uses the overload with a fixed title and icon. The sizes and behaviours in the value entries
    /// are display text only, and nothing here measures or enforces them.
    /// </summary>
    private static ToolDetailsDescriptor CreateEraser()
        => Descriptor(
            ToolDetailsId.Eraser,
            "Eraser Tool",
            () => "Remove authored marks quickly without affecting images, text, or shapes.",
            UI.Icons.ToolEraser,
            "Details.Eraser",
            Section("tool.eraser.behaviour", "Behaviour", () => "22 px screen cursor", true,
                Value("eraser.size", "Cursor", "22 screen px", "The eraser stays the same visual size at every zoom.", UI.Icons.ToolbarBrushSize),
                Value("eraser.targets", "Affects", "Unlocked strokes", "Locked strokes and non-stroke board items are ignored.", UI.Icons.StrokeLine),
                Value("eraser.result", "Result", "Whole stroke", "Touching a stroke removes that complete stroke rather than cutting a segment.", UI.Icons.ToolbarDelete),
                new ToolDetailsCalloutEntryViewModel("eraser.warning", () => "Eraser is destructive, but each drag participates in the board's normal undo history.", "Details.Eraser.Help")),
            Section("tool.eraser.controls", "Controls", () => "Drag to erase", true,
                Shortcut("eraser.erase", "Drag", "Erase strokes", "Remove every unlocked stroke intersecting the cursor."),
                Shortcut("eraser.cancel", "Esc", "Cancel drag", "Stop the current eraser drag without disarming the tool.")));

    /// <summary>
    /// Fixed descriptive content; the "3 screen px" minimum and the one-shot behaviour are text
    /// shown to the user, not values used by this code.
    /// </summary>
    private static ToolDetailsDescriptor CreateSnip()
        => Descriptor(
            ToolDetailsId.Snip,
            "Snip Tool",
            () => "Capture a rectangular region of the board as a new image item.",
            UI.Icons.ToolSnip,
            "Details.Snip",
            Section("tool.snip.capture", "Capture", () => "One-shot image", true,
                Value("snip.output", "Output", "Image item", "The captured pixels are inserted and selected on the current board.", UI.Icons.Image),
                Value("snip.scope", "Includes", "Board content", "Grid, links, media, and visible board objects are captured.", UI.Icons.ToolbarFrame),
                Value("snip.excludes", "Excludes", "Editor overlays", "Selection handles and temporary tool overlays are not baked into the image.", UI.Icons.ToolbarVisibilityOff),
                Value("snip.minimum", "Minimum", "3 screen px", "Smaller drags are rejected so accidental clicks do not create empty images.", UI.Icons.ToolbarBrushSize),
                new ToolDetailsCalloutEntryViewModel("snip.one-shot", () => "The tool disarms after a successful capture. The new image preserves the selected region's board-space size.", "Details.Snip.Help")),
            Section("tool.snip.controls", "Controls", () => "Select an area", true,
                Shortcut("snip.capture", "Drag", "Capture area", "Drag over the visible board to define the image bounds."),
                Shortcut("snip.pan", "Space + Drag", "Pan", "Temporarily pan while Snip remains armed."),
                Shortcut("snip.cancel", "Esc / RMB", "Cancel", "Cancel the capture and disarm Snip.")));

    /// <summary>
    /// Fixed descriptive content; the text size "28" and box state "Off" are static strings, not
    /// read from any setting.
    /// </summary>
    private static ToolDetailsDescriptor CreateText()
        => Descriptor(
            ToolDetailsId.Text,
            "Text Tool",
            () => "Place new text or open an existing text item directly on the board.",
            UI.Icons.ToolText,
            "Details.Text",
            Section("tool.text.placement", "Placement", () => "Place or edit", true,
                Value("text.blank", "Blank area", "Create text", "Clicking empty board space creates a new text item centred at the pointer.", UI.Icons.ToolText),
                Value("text.existing", "Text item", "Edit in place", "Clicking existing selectable text opens its board-aligned editor.", UI.Icons.ToolPen),
                Value("text.bounds", "Sizing", "Auto / wrapped", "Text auto-sizes until you resize a handle; manual width then wraps and grows downward.", UI.Icons.ToolbarFrame),
                Value("text.size", "Text size", "28", "The initial text size can be refined in the selected item's Text section.", UI.Icons.ToolbarBrushSize),
                Value("text.box", "Text box", "Off", "New text starts without a visible fill or border.", UI.Icons.ToolbarVisibilityOff),
                new ToolDetailsCalloutEntryViewModel(
                    "text.follow-up",
                    () => "Select the text to format it from the bottom action bar. Pasted web addresses are detected automatically.",
                    "Details.Text.Help")),
            Section("tool.text.controls", "Controls", () => "Inline editing", true,
                Shortcut("text.place", "Click", "Place or edit", "Create text on empty space or edit the text beneath the pointer."),
                Shortcut("text.commit", "Esc / Ctrl + Enter", "Finish editing", "Commit the inline editor; Return creates a new line."),
                Shortcut("text.cancel", "Ctrl + Esc", "Cancel changes", "Restore the value and layout from before this edit.")));

    /// <summary>
    /// All content is fixed except the toggle shortcut, whose gesture is a function. It resolves
    /// the current key binding for "board.toggle_arrow_tool" each time it runs and shows "A" when
    /// no binding is set.
    /// </summary>
    private static ToolDetailsDescriptor CreateArrow()
        => Descriptor(
            ToolDetailsId.Arrow,
            "Arrow Tool",
            () => "Create directed, curved arrows between object edges, free board points, or a mix.",
            UI.Icons.ToolConnector,
            "Details.Arrow",
            Section("tool.arrow.connection", "Connection", () => "Attached or free", true,
                Value("arrow.start", "Start", "Object or space", "Begin on an object to attach to its nearest port, or on empty board space for a free endpoint.", UI.Icons.ToolbarLink),
                Value("arrow.target", "Target", "Object or space", "Finish on another object edge, or drop on empty board space for a free endpoint.", UI.Icons.ToolGroup),
                Value("arrow.routing", "Routing", "Curved", "Connections use a smooth cubic curve and point toward the destination.", UI.Icons.StrokeLine),
                Value("arrow.duplicates", "Duplicates", "Prevented", "The same attached source, target, and port combination is not added twice.", UI.Icons.ToolbarUnlink),
                Value("arrow.colour", "New colour", "#DCE6E6E6", "After creating an arrow, leave the tool to edit its colour in the selection inspector.", UI.Icons.ToolbarPalette),
                new ToolDetailsCalloutEntryViewModel("arrow.compatibility", () => "All concrete board objects except strokes can expose semantic ports. Free-space endpoints remain available everywhere.", "Details.Arrow.Help")),
            Section("tool.arrow.controls", "Controls", () => "Drag a connection", true,
                Shortcut("arrow.draw", "Drag", "Create arrow", "Drag between objects, free board points, or one of each."),
                Shortcut("arrow.temporary", "Alt + Drag", "Temporary arrow", "Create a connection without permanently arming the Arrow tool."),
                Shortcut("arrow.cancel", "Esc", "Cancel drag", "Cancel the connection currently being drawn."),
                Shortcut("arrow.toggle", () => EffectiveGesture("board.toggle_arrow_tool", "A"), "Toggle tool", "Arm or disarm the persistent Arrow tool.")));

    /// <summary>
    /// Wraps the fixed title and icon in constant lambdas and forwards to the function-based
    /// overload, so both overloads build the same kind of descriptor.
    /// </summary>
    private static ToolDetailsDescriptor Descriptor(
        ToolDetailsId id,
        string title,
        System.Func<string> description,
        ImageSource icon,
        string automationId,
        params ToolDetailsSectionViewModel[] sections)
        => Descriptor(id, () => title, description, () => icon, automationId, sections);

    /// <summary>
    /// The status text given to every descriptor is the constant "ACTIVE". Sections are passed
    /// through in the order given.
    /// </summary>
    private static ToolDetailsDescriptor Descriptor(
        ToolDetailsId id,
        System.Func<string> title,
        System.Func<string> description,
        System.Func<ImageSource?> icon,
        string automationId,
        params ToolDetailsSectionViewModel[] sections)
        => new(id, title, description, () => "ACTIVE", icon, automationId, sections);

    /// <summary>
    /// Thin wrapper that forwards its arguments unchanged, including the expanded flag and the
    /// entries in the order given.
    /// </summary>
    private static ToolDetailsSectionViewModel Section(
        string id,
        string title,
        System.Func<string> summary,
        bool expanded,
        params ToolDetailsEntryViewModel[] entries)
        => new(id, title, summary, expanded, entries);

    /// <summary>
    /// Wraps the fixed value in a lambda and derives the automation id from the entry id; for
    /// example, "eraser.size" becomes "Details.Field.eraser.size".
    /// </summary>
    private static ToolDetailsValueEntryViewModel Value(
        string id,
        string label,
        string value,
        string description,
        ImageSource? icon = null)
        => new(id, label, () => value, description, icon, "Details.Field." + id);

    /// <summary>
    /// Fixed-gesture form: the gesture string is wrapped in a constant lambda, and the automation
    /// id is "Details.Shortcut." plus the entry id, for example "Details.Shortcut.pen.draw".
    /// </summary>
    private static ToolDetailsShortcutEntryViewModel Shortcut(
        string id,
        string gesture,
        string action,
        string description)
        => new(id, () => gesture, action, description, "Details.Shortcut." + id);

    /// <summary>
    /// Function-gesture form for shortcuts whose displayed key can change, such as the arrow
    /// toggle; it builds the same automation id as the fixed form.
    /// </summary>
    private static ToolDetailsShortcutEntryViewModel Shortcut(
        string id,
        System.Func<string> gesture,
        string action,
        string description)
        => new(id, gesture, action, description, "Details.Shortcut." + id);

    /// <summary>
    /// Builds the Pen section summary from the current owner state each time it is called.
    /// </summary>
    private static string PenSummary(MainViewModel owner)
    {
        string mode = owner.PenHighlighter ? "Highlighter" : "Pen";
        // "px smart" appears only when the highlighter is active and its smart sizing is on; the
        // pen always shows board units even if HighlighterSmartSizing is true. The 0.# format
        // keeps at most one decimal and drops a trailing zero, so 12.34 gives "12.3" and 4.0 gives
        // "4".
        string size = owner.PenHighlighter && owner.PenHighlighterSmartSizing
            ? $"{owner.ActivePenWidthPx:0.#} px smart"
            : $"{owner.ActivePenWidthPx:0.#} units";
        // Example: a highlighter with smart sizing at width 12.34 gives "Highlighter · 12.3 px
        // smart", and a pen at width 4 gives "Pen · 4 units".
        return mode + " · " + size;
    }

    /// <summary>
    /// Returns a display string for an action's current key binding, or the caller's fallback text
    /// when none is bound.
    /// </summary>
    private static string EffectiveGesture(string actionId, string fallback)
    {
        var binding = Services.KeyBindingService.GetEffectiveBinding(actionId);
        // The primary gesture is used unless it is null, empty or whitespace; in that case the
        // secondary is used.
        string gesture = !string.IsNullOrWhiteSpace(binding.Primary)
            ? binding.Primary
            : binding.Secondary;
        // The fallback is returned as written, without GetDisplayString. Only a real bound gesture
        // is converted for display, so fallback text must already be in display form.
        return string.IsNullOrWhiteSpace(gesture)
            ? fallback
            : Services.KeyBindingService.GetDisplayString(gesture);
    }

    /// <summary>
    /// Raster-paint entries read and write the owner's RasterBrush* properties directly, and
    /// CreateBoardBrush binds the same properties. The mode getter and setter are inverse mappings
    /// for the six sub-tools, with "brush" as the default in both directions: an unrecognised
    /// sub-tool reads as "brush", and an unrecognised key sets Brush. Colour is editable only in
    /// Brush or Stamp mode.
    /// </summary>
    private static ToolDetailsDescriptor CreateRasterPaint(MainViewModel owner)
    {
        // The brush-library entry comes first and is built with isBoardBrush: false. Opacity here
        // has a minimum of 1%, not the pen's 0%; a stored 0.25 shows as 25. Flow has a minimum of
        // 0.01, while hardness and smoothing range from 0 to 1. Size runs from 0.5 to 2048.
        var entries = new ToolDetailsEntryViewModel[]
        {
            new ToolDetailsBrushLibraryEntryViewModel(owner, "raster", "Details.Raster", isBoardBrush: false),
            new ToolDetailsChoiceEntryViewModel(
                "raster.mode",
                "Mode",
                () => owner.RasterPaintSubTool switch
                {
                    RasterPaintSubToolKind.Selection => "select",
                    RasterPaintSubToolKind.Eraser => "eraser",
                    RasterPaintSubToolKind.Smudge => "smudge",
                    RasterPaintSubToolKind.Stamp => "stamp",
                    RasterPaintSubToolKind.Clone => "clone",
                    _ => "brush",
                },
                key => owner.RasterPaintSubTool = key switch
                {
                    "select" => RasterPaintSubToolKind.Selection,
                    "eraser" => RasterPaintSubToolKind.Eraser,
                    "smudge" => RasterPaintSubToolKind.Smudge,
                    "stamp" => RasterPaintSubToolKind.Stamp,
                    "clone" => RasterPaintSubToolKind.Clone,
                    _ => RasterPaintSubToolKind.Brush,
                },
                "Choose whether pointer drags select board items, add pixels, or remove pixels.",
                "Details.Raster.Mode",
                new ToolDetailsChoiceOptionSpec("select", "Select", "Select or transform board items without painting.", UI.Icons.ToolSelect, "Details.Raster.Mode.Select"),
                new ToolDetailsChoiceOptionSpec("brush", "Brush", "Paint colour onto the active layer.", UI.Icons.ToolBrush, "Details.Raster.Mode.Brush"),
                new ToolDetailsChoiceOptionSpec("eraser", "Eraser", "Remove alpha from the active layer.", UI.Icons.ToolEraser, "Details.Raster.Mode.Eraser"),
                new ToolDetailsChoiceOptionSpec("smudge", "Smudge", "Drag to blend pixels on the active layer.", UI.Icons.ToolSmudge, "Details.Raster.Mode.Smudge"),
                new ToolDetailsChoiceOptionSpec("stamp", "Stamp", "Place the selected tip once per click.", UI.Icons.ToolStamp, "Details.Raster.Mode.Stamp"),
                new ToolDetailsChoiceOptionSpec("clone", "Clone", "Alt-click a source, then copy pixels by painting.", UI.Icons.ToolClone, "Details.Raster.Mode.Clone")),
            new ToolDetailsColorEntryViewModel(
                "raster.colour",
                "Colour",
                owner,
                () => owner.RasterBrushColorArgb,
                value => owner.RasterBrushColorArgb = value,
                "Pick Image Brush Colour",
                "Colour used by the image brush. The raster eraser ignores colour.",
                UI.Icons.ToolbarPalette,
                "Details.Raster.Colour",
                canEdit: () => owner.RasterPaintSubTool is RasterPaintSubToolKind.Brush or RasterPaintSubToolKind.Stamp,
                gradientAccessor: () => owner.RasterBrushGradientArgb,
                gradientMutation: owner.SetRasterBrushGradient),
            new ToolDetailsNumberEntryViewModel(
                "raster.size",
                "Size",
                () => owner.RasterBrushSizePx,
                value => owner.RasterBrushSizePx = value,
                () => 0.5,
                2048d,
                0.5,
                1,
                0.1,
                "Brush diameter in source-image pixels.",
                UI.Icons.ToolbarBrushSize,
                "Details.Raster.Size"),
            new ToolDetailsNumberEntryViewModel(
                "raster.opacity",
                "Opacity %",
                () => owner.RasterBrushOpacity * 100d,
                value => owner.RasterBrushOpacity = value / 100d,
                () => 1d,
                100d,
                1d,
                0,
                1d,
                "Maximum opacity applied by the brush or eraser.",
                UI.Icons.ToolbarBrushOpacity,
                "Details.Raster.Opacity"),
            new ToolDetailsNumberEntryViewModel(
                "raster.hardness",
                "Hardness",
                () => owner.RasterBrushHardness,
                value => owner.RasterBrushHardness = value,
                () => 0d,
                1d,
                0.01,
                2,
                0.01,
                "Controls the solid centre and feathered edge of each brush dab.",
                UI.Icons.ToolbarBrushSize,
                "Details.Raster.Hardness"),
            new ToolDetailsNumberEntryViewModel(
                "raster.flow",
                "Flow",
                () => owner.RasterBrushFlow,
                value => owner.RasterBrushFlow = value,
                () => 0.01,
                1d,
                0.01,
                2,
                0.01,
                "Amount of paint deposited by each dab along a stroke.",
                UI.Icons.ToolbarBrushOpacity,
                "Details.Raster.Flow"),
            new ToolDetailsNumberEntryViewModel(
                "raster.smoothing",
                "Smoothing",
                () => owner.RasterBrushSmoothing,
                value => owner.RasterBrushSmoothing = value,
                () => 0d,
                1d,
                0.01,
                2,
                0.01,
                "Stabilises incoming pointer movement before pixels are painted.",
                UI.Icons.ToolbarBrushSmoothing,
                "Details.Raster.Smoothing"),
        };

        // The title prefixes "Image " to owner.DrawingModeName, and the icon is
        // owner.DrawingModeIcon; both are read through lambdas, so they follow the current drawing
        // mode.
        return Descriptor(
            ToolDetailsId.RasterPaint,
            () => "Image " + owner.DrawingModeName,
            () => "Paint non-destructively onto the active layer of the selected image.",
            () => owner.DrawingModeIcon,
            "Details.Raster",
            Section("tool.raster.brush", "Brush", () =>
            {
                // The null-conditional chain turns a missing document, or a document with no
                // active layer, into "No layer" instead of throwing.
                string layer = owner.ActiveRasterDocument?.ActiveLayer?.Name ?? "No layer";
                string brush = owner.ActiveRasterBrushName + " / " + layer;
                // Example: a brush named "Round" on layer "Base" at size 12.5 gives "Round / Base
                // | 12.5 px".
                return brush + $" | {owner.RasterBrushSizePx:0.#} px";
            }, true, entries),
            Section("tool.raster.controls", "Controls", () => "Layer-aware pixel editing", false,
                Shortcut("raster.paint", "Drag", "Paint", "Apply the active brush to the current layer."),
                Shortcut("raster.clone-source", "Alt + Click", "Clone source", "Set the Clone source on the active layer."),
                Shortcut("raster.brush", "B", "Brush", "Switch to the image brush."),
                Shortcut("raster.eraser", "E", "Eraser", "Switch to the image eraser."),
                Shortcut("raster.size", "[ / ]", "Resize", "Reduce or increase the brush diameter."),
                Shortcut("raster.undo", "Ctrl + Z", "Undo stroke", "Undo the most recent raster stroke in this edit session."),
                Shortcut("raster.done", "Esc", "Cancel / done", "Cancel an active stroke; press again while idle to leave layer editing.")));
    }

    /// <summary>
    /// Shares the RasterBrush* colour, gradient, size, opacity, hardness, flow and smoothing
    /// properties with CreateRasterPaint, so a change made in either panel appears in the other.
    /// Unlike the raster colour entry, this colour entry has no canEdit condition.
    /// </summary>
    private static ToolDetailsDescriptor CreateBoardBrush(MainViewModel owner)
    {
        // The callout checks IsLaserMode first, so laser text wins even if smudge or clone mode is
        // also set. Smudge or clone gives the image-editing hint, and every other mode gives the
        // default persistence text.
        var entries = new ToolDetailsEntryViewModel[]
        {
            new ToolDetailsBrushLibraryEntryViewModel(owner, "brush", "Details.Brush", isBoardBrush: true),
            new ToolDetailsColorEntryViewModel(
                "brush.colour",
                "Colour",
                owner,
                () => owner.RasterBrushColorArgb,
                value => owner.RasterBrushColorArgb = value,
                "Pick Brush Colour",
                "Colour deposited by new Brush strokes.",
                UI.Icons.ToolbarPalette,
                "Details.Brush.Colour",
                gradientAccessor: () => owner.RasterBrushGradientArgb,
                gradientMutation: owner.SetRasterBrushGradient),
            new ToolDetailsNumberEntryViewModel(
                "brush.size",
                "Size",
                () => owner.RasterBrushSizePx,
                value => owner.RasterBrushSizePx = value,
                () => 0.5,
                2048d,
                0.5,
                1,
                0.1,
                "Brush diameter in screen pixels when a stroke begins.",
                UI.Icons.ToolbarBrushSize,
                "Details.Brush.Size"),
            new ToolDetailsNumberEntryViewModel(
                "brush.opacity",
                "Opacity %",
                () => owner.RasterBrushOpacity * 100d,
                value => owner.RasterBrushOpacity = value / 100d,
                () => 1d,
                100d,
                1d,
                0,
                1d,
                "Maximum opacity deposited by the Brush.",
                UI.Icons.ToolbarBrushOpacity,
                "Details.Brush.Opacity"),
            new ToolDetailsNumberEntryViewModel(
                "brush.hardness",
                "Hardness",
                () => owner.RasterBrushHardness,
                value => owner.RasterBrushHardness = value,
                () => 0d,
                1d,
                0.01,
                2,
                0.01,
                "Controls the solid centre and feathered edge of each dab.",
                UI.Icons.ToolbarBrushSize,
                "Details.Brush.Hardness"),
            new ToolDetailsNumberEntryViewModel(
                "brush.flow",
                "Flow",
                () => owner.RasterBrushFlow,
                value => owner.RasterBrushFlow = value,
                () => 0.01,
                1d,
                0.01,
                2,
                0.01,
                "Amount of paint deposited by each dab along a stroke.",
                UI.Icons.ToolbarBrushOpacity,
                "Details.Brush.Flow"),
            new ToolDetailsNumberEntryViewModel(
                "brush.smoothing",
                "Smoothing",
                () => owner.RasterBrushSmoothing,
                value => owner.RasterBrushSmoothing = value,
                () => 0d,
                1d,
                0.01,
                2,
                0.01,
                "Stabilises incoming pointer movement before the stroke is rasterised.",
                UI.Icons.ToolbarBrushSmoothing,
                "Details.Brush.Smoothing"),
            new ToolDetailsCalloutEntryViewModel(
                "brush.persistence",
                () => owner.IsLaserMode
                    ? "Laser marks fade after 0.9 seconds and are never saved."
                    : owner.IsSmudgeMode || owner.IsCloneMode
                        ? "Click an unlocked image to edit its active layer. Clone uses Alt-click to choose a source."
                        : "Each gesture becomes one compact transparent image that stays on the board and uses normal board undo.",
                "Details.Brush.Persistence")
        };

        // The Brush summary shows the active brush name and size, for example "Round | 12.5 px".
        // The Brush section is passed expanded = true and Controls is passed false.
        return Descriptor(
            ToolDetailsId.Brush,
            () => owner.DrawingModeName + " Tool",
            () => "Paint persistent raster strokes directly onto the board without entering image editing.",
            () => owner.DrawingModeIcon,
            "Details.Brush",
            Section("tool.brush.paint", "Brush", () => owner.ActiveRasterBrushName + $" | {owner.RasterBrushSizePx:0.#} px", true, entries),
            Section("tool.brush.controls", "Controls", () => "Persistent board painting", false,
                Shortcut("brush.paint", "Drag", "Paint", "Create a raster stroke on the board."),
                Shortcut("brush.size-shortcut", "[ / ]", "Resize", "Reduce or increase the Brush diameter."),
                Shortcut("brush.undo", "Ctrl + Z", "Undo stroke", "Use the board's normal undo history to remove the latest stroke."),
                Shortcut("brush.done", "Esc", "Cancel / close", "Cancel an active stroke; press again while idle to close Brush.")));
    }
}
