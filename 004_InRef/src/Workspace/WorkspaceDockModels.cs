/*
 * Mutable data classes for docking: a transient drag preview, and a JSON-mapped layout tree. The
 * layout tree has one main root node and a list of floating windows, each holding its own root.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace InRef.Workspace;

/// <summary>
/// Temporary preview context shown while a tab is being dragged or floated.
/// </summary>
public sealed class WorkspaceDockPreviewState
{
    public bool IsActive { get; set; }
    public string? SourceItemId { get; set; }
    public string? TargetNodeId { get; set; }
    public string? TargetItemId { get; set; }
    public WorkspaceDockPlacement Placement { get; set; }
    /// <summary>
    /// Starts as "Idle" until the drag code assigns other text, and IsActive defaults to false.
    /// </summary>
    public string Description { get; set; } = "Idle";
}

public sealed class WorkspaceDockLayoutState
{
    /// <summary>
    /// The attributes fix the JSON names, so renaming these properties does not change the stored
    /// format.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("root")]
    public WorkspaceDockNodeLayoutState Root { get; set; } = new();

    [JsonPropertyName("floating")]
    public List<WorkspaceFloatingDockWindowLayoutState> FloatingWindows { get; set; } = new();
}

public sealed class WorkspaceFloatingDockWindowLayoutState
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("title")]
    public string Title { get; set; } = "Floating Window";

    /// <summary>
    /// Position and size default to NaN, which never compares equal to anything, including itself.
    /// Use double.IsNaN to detect values that were never set.
    /// </summary>
    [JsonPropertyName("left")]
    public double Left { get; set; } = double.NaN;

    [JsonPropertyName("top")]
    public double Top { get; set; } = double.NaN;

    [JsonPropertyName("width")]
    public double Width { get; set; } = double.NaN;

    [JsonPropertyName("height")]
    public double Height { get; set; } = double.NaN;

    [JsonPropertyName("root")]
    public WorkspaceDockNodeLayoutState Root { get; set; } = new();
}
