/*
 * Holds one node of a dock layout tree as JSON-mapped data, nesting further nodes through Children
 * and keeping the enum-backed kind and orientation as their name strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace InRef.Workspace;

/// <summary>Serializable dock layout tree.</summary>
public sealed class WorkspaceDockNodeLayoutState
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "dock_root";

    /// <summary>
    /// Defaults to the Stack member's name, so a node built without a kind is a stack.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = WorkspaceDockNodeKind.Stack.ToString();

    [JsonPropertyName("orientation")]
    public string Orientation { get; set; } = WorkspaceDockSplitOrientation.Horizontal.ToString();

    /// <summary>
    /// Starts at 1 for every new node.
    /// </summary>
    [JsonPropertyName("sizeWeight")]
    public double SizeWeight { get; set; } = 1d;

    [JsonPropertyName("items")]
    public List<string> Items { get; set; } = [];

    [JsonPropertyName("surfaceHint")]
    public string? SurfaceHint { get; set; }

    [JsonPropertyName("selectedItemId")]
    public string? SelectedItemId { get; set; }

    /// <summary>
    /// Holds nodes of this same type, so the tree nests to any depth.
    /// </summary>
    [JsonPropertyName("children")]
    public List<WorkspaceDockNodeLayoutState> Children { get; set; } = [];
}
