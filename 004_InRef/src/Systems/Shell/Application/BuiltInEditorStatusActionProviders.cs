/*
 * Builds the fixed set of status-bar action providers that turn an editor interaction snapshot
 * into key and command hints. Each provider is a resolver delegate wrapped by Provider; it reads
 * an EditorStatusActionContext and returns either null, meaning it has nothing to offer, or a
 * contribution carrying its id, a contribution priority, an exclusive flag and a list of
 * prioritized offers. Tool and rename providers return exclusive contributions with priorities
 * from 920 to 1000, while the selection and idle providers return standard ones from 0 to 550.
 * Tool detection goes through shared predicates that check a tool-enabled flag or a
 * case-insensitive prefix of InteractionMode. The idle provider reuses those predicates, so it
 * stays silent while a selection, a rename or any tool context is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InRef.Services;
using InRef.Systems.Shell.Domain;
using InRef.ViewModels;

namespace InRef.Systems.Shell.Application;

/// <summary>
/// Translates Shell's interaction facts into the small command affordances
/// exposed by the status bar. This remains UI-independent; bindings and
/// localized labels belong to the presentation adapter.
/// </summary>
public static class BuiltInEditorStatusActionProviders
{
    /// <summary>
    /// Each call builds new provider instances. The contributions they return carry their own
    /// priorities, so the order of this list is only the order in which the providers are handed
    /// back.
    /// </summary>
    public static IReadOnlyList<IEditorStatusActionProvider> Create() =>
    [
        CreateRenameProvider(),
        CreateEyedropperProvider(),
        CreateSnipProvider(),
        CreateBrushProvider(),
        CreateEraserProvider(),
        CreatePenProvider(),
        CreateCropProvider(),
        CreateTransformProvider(),
        CreateArrowProvider(),
        CreateSelectionLayoutProvider(),
        CreateJoinSelectionProvider(),
        CreateCommonSelectionProvider(),
        CreateIdleProvider()
    ];

    private static IEditorStatusActionProvider CreateEyedropperProvider() => Provider(
        "interaction.eyedropper",
        context =>
        {
            // True either when the eyedropper tool flag is set or when the interaction mode starts
            // with "eyedropper".
            if (!IsEyedropperContext(context))
                return null;

            // Only the Average label includes the radius; for example, a radius of 5 yields
            // "Average 5 px". Any mode value not matched here, including the default, falls back
            // to "Sample Pixel".
            var samplingMode = context.EyedropperMode switch
            {
                EyedropperSamplingMode.Average => $"Average {context.EyedropperRadiusPx} px",
                EyedropperSamplingMode.Gradient => "Drag Gradient",
                _ => "Sample Pixel"
            };
            // The three bound mode switches are listed in every sampling mode, so the user can
            // change modes from any state.
            var actions = new List<EditorStatusActionOffer>
            {
                EditorStatusActionOffer.Literal("LMB", samplingMode, priority: 120),
                EditorStatusActionOffer.Bound("board.activate_eyedropper", "Pixel / Anywhere", priority: 110),
                EditorStatusActionOffer.Bound("eyedropper.mode_average", "Average / Anywhere", priority: 105),
                EditorStatusActionOffer.Bound("eyedropper.mode_gradient", "Gradient / Anywhere", priority: 100)
            };
            // Radius controls are offered only in Average mode. Their offer priorities of 95 and
            // 94 place them between the mode switches (100 and above) and Exit (80).
            if (context.EyedropperMode == EyedropperSamplingMode.Average)
            {
                actions.Add(EditorStatusActionOffer.Bound("eyedropper.radius_decrease", "Smaller Radius", 95));
                actions.Add(EditorStatusActionOffer.Bound("eyedropper.radius_increase", "Larger Radius", 94));
            }
            // Exit reuses the same transform-cancel command that the eraser and pen providers
            // bind.
            actions.Add(EditorStatusActionOffer.Bound("board.transform_cancel", "Exit", 80));
            // With priority 985, this ranks just below rename (1000) and above snip (975). The
            // list is converted to an array because Exclusive only accepts a params array.
            return Exclusive("interaction.eyedropper", 985, actions.ToArray());
        });

    private static IEditorStatusActionProvider CreateBrushProvider() => Provider(
        "interaction.brush",
        context =>
        {
            // Any mode starting with "brush" matches, including the "brush-painting" modes checked
            // below.
            if (!IsBrushContext(context))
                return null;

            return Exclusive(
                "interaction.brush",
                960,
                EditorStatusActionOffer.Literal("LMB", "Paint", priority: 110),
                EditorStatusActionOffer.Literal("[", "Smaller brush", priority: 100),
                EditorStatusActionOffer.Literal("]", "Larger brush", priority: 99),
                EditorStatusActionOffer.Literal(
                    "Esc",
                    context.InteractionMode.StartsWith("brush-painting", StringComparison.OrdinalIgnoreCase)
                        ? "Cancel stroke"
                        : "Exit",
                    priority: 90));
        });

    private static IEditorStatusActionProvider CreateSnipProvider() => Provider(
        "interaction.snip",
        context =>
        {
            if (!IsSnipContext(context))
                return null;

            return Exclusive(
                "interaction.snip",
                975,
                EditorStatusActionOffer.Literal("LMB", "Select Area", priority: 100),
                EditorStatusActionOffer.Literal("Space+LMB", "Pan", priority: 90),
                EditorStatusActionOffer.Literal("Esc", "Cancel", priority: 80));
        });

    /// <summary>
    /// Rename is the only provider keyed on IsOutlinerRenaming. With priority 1000, it is the
    /// highest-priority contribution in this set.
    /// </summary>
    private static IEditorStatusActionProvider CreateRenameProvider() => Provider(
        "interaction.rename",
        context => context.IsOutlinerRenaming
            ? Exclusive(
                "interaction.rename",
                1000,
                EditorStatusActionOffer.Literal("Enter", "Commit", priority: 100),
                EditorStatusActionOffer.Literal("Esc", "Cancel", priority: 90))
            : null);

    /// <summary>
    /// The eraser offers just two hints, and its Cancel entry is bound to the shared
    /// transform-cancel command, not a literal key.
    /// </summary>
    private static IEditorStatusActionProvider CreateEraserProvider() => Provider(
        "interaction.eraser",
        context =>
        {
            if (!IsEraserContext(context))
                return null;

            return Exclusive(
                "interaction.eraser",
                950,
                EditorStatusActionOffer.Literal("LMB", "Erase", priority: 100),
                EditorStatusActionOffer.Bound("board.transform_cancel", "Cancel", priority: 90));
        });

    private static IEditorStatusActionProvider CreatePenProvider() => Provider(
        "interaction.pen",
        context =>
        {
            if (!IsPenContext(context))
                return null;

            // The LMB label switches between Highlight and Draw depending on PenHighlighter. All
            // other pen hints are the same in every pen mode.
            return Exclusive(
                "interaction.pen",
                940,
                EditorStatusActionOffer.Literal("LMB", context.PenHighlighter ? "Highlight" : "Draw", priority: 110),
                EditorStatusActionOffer.Literal("Shift", "Straight line", priority: 109),
                EditorStatusActionOffer.Literal("Ctrl+LMB", "Connected line", priority: 108),
                EditorStatusActionOffer.Literal("+", "Scale Up", priority: 100),
                EditorStatusActionOffer.Literal("-", "Scale Down", priority: 99),
                EditorStatusActionOffer.Literal("Enter", "Finish", priority: 90),
                EditorStatusActionOffer.Literal("Ctrl", "Join Off", priority: 78),
                EditorStatusActionOffer.Bound("board.toggle_snap", "Snap", priority: 70),
                EditorStatusActionOffer.Bound("board.transform_cancel", "Exit", priority: 60),
                EditorStatusActionOffer.Literal("RMB", "Cancel / Exit", priority: 50));
        });

    private static IEditorStatusActionProvider CreateTransformProvider() => Provider(
        "interaction.transform",
        context =>
        {
            // Unlike the other tools, transform has no enabled flag and is recognized only by the
            // "transform-" mode prefix.
            if (!IsTransformContext(context))
                return null;

            var actions = new List<EditorStatusActionOffer>
            {
                EditorStatusActionOffer.Bound("board.transform_move_mode", "Move", priority: 110),
                EditorStatusActionOffer.Bound("board.transform_scale_mode", "Scale", priority: 100),
                EditorStatusActionOffer.Bound("board.transform_rotate_mode", "Rotate", priority: 90)
            };
            // Skew and perspective are offered only when the primary item is an image that is
            // neither missing nor unsupported. A null primary item fails the property pattern.
            var primary = context.PrimaryItem;
            if (primary is { IsImage: true, IsMissing: false, IsUnsupported: false })
            {
                actions.Add(EditorStatusActionOffer.Bound("board.transform_skew_mode", "Skew", priority: 99));
                actions.Add(EditorStatusActionOffer.Bound("board.transform_perspective_mode", "Perspective", priority: 98));
            }
            // The Shift hint depends on the sub-mode and always uses priority 89. In a mode such
            // as "transform-move", none of these prefixes match, so no Shift hint is added.
            if (context.InteractionMode.StartsWith("transform-scale", StringComparison.OrdinalIgnoreCase))
            {
                actions.Add(EditorStatusActionOffer.Literal("Shift", "Keep aspect", priority: 89));
            }
            else if (context.InteractionMode.StartsWith("transform-rotate", StringComparison.OrdinalIgnoreCase))
            {
                actions.Add(EditorStatusActionOffer.Literal("Shift", "Snap 15°", priority: 89));
                // Reset Rotation is added only while rotating, just below the Shift snap hint.
                actions.Add(EditorStatusActionOffer.Bound("board.reset_rotation", "Reset Rotation", priority: 88));
            }
            else if (context.InteractionMode.StartsWith("transform-skew", StringComparison.OrdinalIgnoreCase)
                     || context.InteractionMode.StartsWith("transform-perspective", StringComparison.OrdinalIgnoreCase))
            {
                actions.Add(EditorStatusActionOffer.Literal("Shift", "Precision", priority: 89));
            }
            // The skew and perspective prefix test is repeated here. In those warp modes LMB drags
            // a handle; in all other transform modes it applies.
            var isWarpMode = context.InteractionMode.StartsWith("transform-skew", StringComparison.OrdinalIgnoreCase)
                || context.InteractionMode.StartsWith("transform-perspective", StringComparison.OrdinalIgnoreCase);
            actions.Add(EditorStatusActionOffer.Literal("LMB", isWarpMode ? "Drag handle" : "Apply", priority: 80));
            actions.Add(EditorStatusActionOffer.Bound("board.transform_cancel", "Cancel", priority: 70));

            // Priority 930 places transform just below crop (935) and above arrow (920).
            return Exclusive("interaction.transform", 930, actions.ToArray());
        });

    private static IEditorStatusActionProvider CreateCropProvider() => Provider(
        "interaction.crop",
        context =>
        {
            // Crop is recognized only by the "crop-" mode prefix, hyphen included, and has no
            // enabled flag.
            if (!IsCropContext(context))
                return null;

            return Exclusive(
                "interaction.crop",
                935,
                EditorStatusActionOffer.Literal("LMB", "Adjust crop", priority: 110),
                EditorStatusActionOffer.Literal("Shift", "Keep aspect", priority: 100),
                EditorStatusActionOffer.Literal("Enter", "Apply", priority: 90),
                EditorStatusActionOffer.Literal("Esc", "Cancel", priority: 80),
                EditorStatusActionOffer.Literal("R", "Reset", priority: 70));
        });

    private static IEditorStatusActionProvider CreateArrowProvider() => Provider(
        "interaction.arrow",
        context =>
        {
            // Arrow matches either the arrow tool flag or a mode starting with "arrow". Its exit
            // is bound to the arrow-tool toggle command.
            if (!IsArrowContext(context))
                return null;

            return Exclusive(
                "interaction.arrow",
                920,
                EditorStatusActionOffer.Literal("LMB", "Connect Ports", priority: 100),
                EditorStatusActionOffer.Literal("Alt", "Temporary Arrow", priority: 90),
                EditorStatusActionOffer.Bound("board.toggle_arrow_tool", "Exit Arrow", priority: 80));
        });

    private static IEditorStatusActionProvider CreateCommonSelectionProvider() => Provider(
        "selection.common",
        context =>
        {
            // Without any selection this provider offers nothing, which leaves room for the idle
            // provider.
            if (!context.HasAnySelection)
                return null;

            var actions = new List<EditorStatusActionOffer>();
            // An item selection takes precedence; the link branch below is reached only when no
            // items are selected.
            if (context.HasItemSelection)
            {
                actions.Add(EditorStatusActionOffer.Bound("edit.copy_selection", "Copy", priority: 65));
                var primary = context.PrimaryItem;
                // Transform commands need a primary item that is selected, unlocked and
                // participating in the canvas. A null primary item fails this pattern, so only
                // Copy, Frame and Delete can remain.
                if (primary is { IsSelected: true, Locked: false, ParticipatesInCanvas: true })
                {
                    actions.Add(EditorStatusActionOffer.Bound("board.transform_move_mode", "Move", priority: 120));
                    // Crop, skew and perspective require exactly one selected item, and that item
                    // must be a usable image (not missing and not unsupported).
                    if (context.SelectedItems.Count == 1 && primary is
                        {
                            Kind: ImageItemViewModel.BoardObjectKind.Image,
                            IsMissing: false,
                            IsUnsupported: false
                        })
                    {
                        actions.Add(EditorStatusActionOffer.Bound("board.crop_selection", "Crop", priority: 118));
                        actions.Add(EditorStatusActionOffer.Bound("board.transform_skew_mode", "Skew", priority: 114));
                        actions.Add(EditorStatusActionOffer.Bound("board.transform_perspective_mode", "Perspective", priority: 113));
                    }
                    // Frames and groups get Move but no scale, rotate or rotation-reset hints.
                    if (primary.Kind is not ImageItemViewModel.BoardObjectKind.Frame
                        and not ImageItemViewModel.BoardObjectKind.Group)
                    {
                        actions.Add(EditorStatusActionOffer.Bound("board.transform_scale_mode", "Scale", priority: 115));
                        actions.Add(EditorStatusActionOffer.Bound("board.transform_rotate_mode", "Rotate", priority: 110));
                        actions.Add(EditorStatusActionOffer.Bound("board.reset_rotation", "Reset Rotation", priority: 105));
                    }
                }
                // Frame depends on any selected item participating in the canvas, not only the
                // primary item.
                if (context.SelectedItems.Any(item => item.ParticipatesInCanvas))
                    actions.Add(EditorStatusActionOffer.Bound("board.frame_selection", "Frame", priority: 70));
            }
            else if (context.SelectedLink is not null)
            {
                // A selected link with no selected items still gets Frame, and Delete below.
                actions.Add(EditorStatusActionOffer.Bound("board.frame_selection", "Frame", priority: 70));
            }
            // Delete is added on every path past the selection check, so this contribution is
            // never empty.
            actions.Add(EditorStatusActionOffer.Bound("board.delete_selected", "Delete", priority: 60));

            // The list overload of Standard accepts the List directly, without copying it to an
            // array.
            return Standard(
                "selection.common",
                500,
                actions);
        });

    private static IEditorStatusActionProvider CreateSelectionLayoutProvider() => Provider(
        "selection.layout",
        context =>
        {
            // Layout actions need at least two selected items; with zero or one item, this
            // provider returns nothing.
            if (context.SelectedItems.Count < 2)
                return null;

            var actions = new List<EditorStatusActionOffer>(2);
            // Normalize requires the context flag and also requires every selected item to be an
            // image; a single non-image item suppresses it.
            if (context.CanNormalizeSelection &&
                context.SelectedItems.All(item => item.Kind == ImageItemViewModel.BoardObjectKind.Image))
                actions.Add(EditorStatusActionOffer.Bound("board.normalize_size", "Normalize", priority: 100));
            if (context.CanArrangeSelection)
                actions.Add(EditorStatusActionOffer.Bound("board.arrange_selection", "Arrange", priority: 90));

            // Returns null instead of an empty contribution when neither layout action applies.
            return actions.Count == 0
                ? null
                : Standard("selection.layout", 540, actions);
        });

    /// <summary>
    /// The join flag is computed by the context; at 550, this is the highest-priority standard
    /// contribution.
    /// </summary>
    private static IEditorStatusActionProvider CreateJoinSelectionProvider() => Provider(
        "selection.join",
        context => context.CanJoinSelection
            ? Standard(
                "selection.join",
                550,
                EditorStatusActionOffer.Bound("board.join_selected_strokes", "Join", priority: 100))
            : null);

    private static IEditorStatusActionProvider CreateIdleProvider() => Provider(
        "global.idle",
        context =>
        {
            // The idle provider returns null for any selection, a rename or any tool context,
            // using the same predicates as the tool providers. As a result, general commands
            // appear only when nothing more specific is active.
            if (context.HasAnySelection || context.IsOutlinerRenaming || IsSnipContext(context) || IsEyedropperContext(context)
                || IsBrushContext(context)
                || IsPenContext(context) || IsEraserContext(context) || IsArrowContext(context)
                || IsCropContext(context) || IsTransformContext(context))
                return null;

            // Priority 0 places idle below every other contribution in this set.
            return Standard(
                "global.idle",
                0,
                EditorStatusActionOffer.Bound("app.command_search", "Search", priority: 100),
                EditorStatusActionOffer.Bound("file.save", "Save", priority: 90),
                EditorStatusActionOffer.Bound("file.open", "Open", priority: 80));
        });

    /// <summary>
    /// Each tool predicate below is true when its flag is set or its mode prefix matches
    /// case-insensitively. For example, a mode of "Snip-drag" matches "snip".
    /// </summary>
    private static bool IsSnipContext(EditorStatusActionContext context) =>
        context.SnipToolEnabled || context.InteractionMode.StartsWith("snip", StringComparison.OrdinalIgnoreCase);

    private static bool IsEyedropperContext(EditorStatusActionContext context) =>
        context.EyedropperToolEnabled || context.InteractionMode.StartsWith("eyedropper", StringComparison.OrdinalIgnoreCase);

    private static bool IsBrushContext(EditorStatusActionContext context) =>
        context.BoardBrushToolEnabled || context.InteractionMode.StartsWith("brush", StringComparison.OrdinalIgnoreCase);

    private static bool IsPenContext(EditorStatusActionContext context) =>
        context.PenToolEnabled || context.InteractionMode.StartsWith("pen", StringComparison.OrdinalIgnoreCase);

    private static bool IsEraserContext(EditorStatusActionContext context) =>
        context.EraserToolEnabled || context.InteractionMode.StartsWith("eraser", StringComparison.OrdinalIgnoreCase);

    private static bool IsArrowContext(EditorStatusActionContext context) =>
        context.ArrowToolEnabled || context.InteractionMode.StartsWith("arrow", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Transform and crop rely only on a hyphenated mode prefix and have no enabled flag.
    /// </summary>
    private static bool IsTransformContext(EditorStatusActionContext context) =>
        context.InteractionMode.StartsWith("transform-", StringComparison.OrdinalIgnoreCase);

    private static bool IsCropContext(EditorStatusActionContext context) =>
        context.InteractionMode.StartsWith("crop-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Wraps a resolver delegate and its provider id in a provider object; the resolver returns
    /// null when the provider has nothing to contribute.
    /// </summary>
    private static DelegateEditorStatusActionProvider Provider(
        string providerId,
        Func<EditorStatusActionContext, EditorStatusActionContribution?> resolver) =>
        new(providerId, resolver);

    /// <summary>
    /// Creates an exclusive contribution. Its params array lets callers pass offers inline or pass
    /// an array built from a list.
    /// </summary>
    private static EditorStatusActionContribution Exclusive(
        string providerId,
        int priority,
        params EditorStatusActionOffer[] actions) =>
        new(providerId, priority, IsExclusive: true, actions);

    /// <summary>
    /// Creates a standard (non-exclusive) contribution from offers passed inline.
    /// </summary>
    private static EditorStatusActionContribution Standard(
        string providerId,
        int priority,
        params EditorStatusActionOffer[] actions) =>
        new(providerId, priority, IsExclusive: false, actions);

    /// <summary>
    /// Overload that accepts an existing offer list, so providers that build a List can pass it
    /// without calling ToArray.
    /// </summary>
    private static EditorStatusActionContribution Standard(
        string providerId,
        int priority,
        IReadOnlyList<EditorStatusActionOffer> actions) =>
        new(providerId, priority, IsExclusive: false, actions);
}
