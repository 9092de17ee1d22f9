/*
 * Maps transform mode names and interaction ids to status text in both directions. Describe turns
 * a mode name plus a drag flag into an id and summary pair, while ContextLabel and ContextSummary
 * read an id such as transform-scale-drag back into a short label or summary. The ten ids Describe
 * can produce are exactly the ten ContextSummary recognizes, so the tables stay in step only if
 * they are edited together.
 */
using System;

namespace InRef.Tools.Transform;

/// <summary>
/// Pairs the machine-readable mode id with the longer status-row sentence; the default value has
/// both strings null.
/// </summary>
internal readonly record struct BoardTransformStatus(string ModeId, string Summary);

internal static class BoardTransformStatusText
{
    /// <summary>Describes the full transform status-row copy for the current mode.</summary>
    public static BoardTransformStatus Describe(string mode, bool dragging)
    {
        // Mode matching here is exact and case-sensitive, and an unknown mode yields default, so
        // callers get null ModeId and Summary. With dragging true, each mode produces its id with
        // a -drag suffix.
        return mode switch
        {
            "Move" when dragging => new BoardTransformStatus("transform-move-drag", "Moving selected item"),
            "Move" => new BoardTransformStatus("transform-move", "Move mode — drag the selected object"),
            "Scale" when dragging => new BoardTransformStatus("transform-scale-drag", "Scaling selected item — Shift keeps its aspect"),
            "Scale" => new BoardTransformStatus("transform-scale", "Scale mode — drag a frame handle; Shift keeps its aspect"),
            "Rotate" when dragging => new BoardTransformStatus("transform-rotate-drag", "Rotating selected item — Shift snaps to 15°"),
            "Rotate" => new BoardTransformStatus("transform-rotate", "Rotate mode — drag the round handle; Shift snaps to 15°"),
            "Skew" when dragging => new BoardTransformStatus("transform-skew-drag", "Skewing selected image — Shift enables precision"),
            "Skew" => new BoardTransformStatus("transform-skew", "Skew mode — drag an edge handle; Shift enables precision"),
            "Perspective" when dragging => new BoardTransformStatus("transform-perspective-drag", "Warping selected image perspective — Shift enables precision"),
            "Perspective" => new BoardTransformStatus("transform-perspective", "Perspective mode — drag a corner handle; Shift enables precision"),
            _ => default
        };
    }

    /// <summary>Short mode label from an interaction id, or null when not transform.</summary>
    public static string? ContextLabel(string interactionMode)
    {
        // Anything without the transform- prefix, compared ignoring case, is rejected before the
        // specific modes are checked.
        if (!interactionMode.StartsWith("transform-", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Prefix checks cover both the plain and the -drag ids, so transform-rotate-drag yields
        // Rotate.
        if (interactionMode.StartsWith("transform-move", StringComparison.OrdinalIgnoreCase)) return "Move";
        if (interactionMode.StartsWith("transform-scale", StringComparison.OrdinalIgnoreCase)) return "Scale";
        if (interactionMode.StartsWith("transform-rotate", StringComparison.OrdinalIgnoreCase)) return "Rotate";
        if (interactionMode.StartsWith("transform-skew", StringComparison.OrdinalIgnoreCase)) return "Skew";
        if (interactionMode.StartsWith("transform-perspective", StringComparison.OrdinalIgnoreCase)) return "Perspective";

        // A transform- id naming an unlisted mode, such as transform-foo, still returns null.
        return null;
    }

    /// <summary>Human summary for board interaction context text fields.</summary>
    public static string? ContextSummary(string interactionMode)
    {
        // Lowercasing with the invariant culture makes this lookup case-insensitive, unlike the
        // exact match in Describe.
        return interactionMode.ToLowerInvariant() switch
        {
            "transform-move-drag" => "Moving selected item",
            "transform-scale-drag" => "Scaling selected item",
            "transform-rotate-drag" => "Rotating selected item",
            "transform-skew-drag" => "Skewing selected image",
            "transform-perspective-drag" => "Warping selected image perspective",
            "transform-move" => "Move mode active",
            "transform-scale" => "Scale mode active",
            "transform-rotate" => "Rotate mode active",
            "transform-skew" => "Skew mode active",
            "transform-perspective" => "Perspective mode active",
            _ => null
        };
    }
}
