using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace InRef.Workspace;

/// <summary>
/// Describes one preset, recovery or user-saved workspace layout in the catalogue.
/// </summary>
public sealed class WorkspaceLayoutDescriptor
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "Default";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "Default";

    [JsonPropertyName("isPreset")]
    public bool IsPreset { get; set; }

    [JsonPropertyName("isRecovery")]
    public bool IsRecovery { get; set; }

    /// <summary>
    /// Nullable here, unlike the snapshot's value, so a catalogue entry can have no saved time at
    /// all.
    /// </summary>
    [JsonPropertyName("savedUtc")]
    public DateTimeOffset? SavedUtc { get; set; }
}

/// <summary>
/// Complete serialisable workspace layout. It captures shell state, window
/// placement, panels, documents and docking state.
/// </summary>
public sealed class WorkspaceLayoutSnapshot
{
    [JsonPropertyName("layoutId")]
    public string LayoutId { get; set; } = "Default";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "Default";

    /// <summary>
    /// Defaults to the construction time, so a snapshot that was never saved still carries a time,
    /// and one read from JSON without this field takes the time of reading.
    /// </summary>
    [JsonPropertyName("savedUtc")]
    public DateTimeOffset SavedUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("window")]
    public WorkspaceWindowPlacement Window { get; set; } = new();

    [JsonPropertyName("shell")]
    public WorkspaceShellLayoutState Shell { get; set; } = new();

    [JsonPropertyName("panels")]
    public List<WorkspacePanelLayoutState> Panels { get; set; } = new();

    [JsonPropertyName("documents")]
    public List<WorkspaceDocumentLayoutState> Documents { get; set; } = new();

    [JsonPropertyName("docking")]
    public WorkspaceDockLayoutState Docking { get; set; } = new();
}

/// <summary>
/// Window placement and mode.
/// </summary>
public sealed class WorkspaceWindowPlacement
{
    /// <summary>
    /// NaN marks a coordinate that was never captured; NaN never compares equal, so a check for an
    /// unset value must use double.IsNaN rather than ==.
    /// </summary>
    [JsonPropertyName("left")]
    public double Left { get; set; } = double.NaN;

    [JsonPropertyName("top")]
    public double Top { get; set; } = double.NaN;

    [JsonPropertyName("width")]
    public double Width { get; set; } = double.NaN;

    [JsonPropertyName("height")]
    public double Height { get; set; } = double.NaN;

    /// <summary>
    /// Kept as the name of a WindowState member rather than the enum, so the JSON holds text such
    /// as "Normal" and reading it back needs a name match.
    /// </summary>
    [JsonPropertyName("state")]
    public string WindowState { get; set; } = "Normal";

    /// <summary>
    /// Stored apart from WindowState, so a fullscreen window keeps the state it returns to.
    /// </summary>
    [JsonPropertyName("isFullscreen")]
    public bool IsFullscreen { get; set; }
}

/// <summary>
/// Shared shell state, including the sidebar, outliner and console visibility
/// and the active item, panel and document.
/// </summary>
public sealed class WorkspaceShellLayoutState
{
    [JsonPropertyName("sidebarOpen")]
    public bool SidebarOpen { get; set; } = true;

    [JsonPropertyName("outlinerExpanded")]
    public bool OutlinerExpanded { get; set; } = true;

    [JsonPropertyName("autoHideUi")]
    public bool AutoHideUi { get; set; }

    [JsonPropertyName("consoleOpen")]
    public bool ConsoleOpen { get; set; }

    /// <summary>
    /// Null means no active selection; the ids are not checked against Panels or Documents.
    /// </summary>
    [JsonPropertyName("activeItemId")]
    public string? ActiveItemId { get; set; }

    [JsonPropertyName("activePanelId")]
    public string? ActivePanelId { get; set; }

    [JsonPropertyName("activeDocumentId")]
    public string? ActiveDocumentId { get; set; }
}

/// <summary>
/// Saved state of one workspace panel: whether it is open and visible, where it is hosted, how it
/// is presented and its order in the layout.
/// </summary>
public sealed class WorkspacePanelLayoutState
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("isOpen")]
    public bool IsOpen { get; set; }

    [JsonPropertyName("isVisible")]
    public bool IsVisible { get; set; }

    [JsonPropertyName("hostSurfaceId")]
    public string? HostSurfaceId { get; set; }

    /// <summary>
    /// The name of a WorkspacePresentationMode member, read back by name.
    /// </summary>
    [JsonPropertyName("presentationMode")]
    public string? PresentationMode { get; set; }

    [JsonPropertyName("order")]
    public int Order { get; set; }
}

/// <summary>
/// Saved state of one workspace document: open, visible and active flags, its tab host, how it is
/// presented, its tab order and whether it had unsaved changes.
/// </summary>
public sealed class WorkspaceDocumentLayoutState
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("isOpen")]
    public bool IsOpen { get; set; }

    [JsonPropertyName("isVisible")]
    public bool IsVisible { get; set; }

    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }

    [JsonPropertyName("tabHostId")]
    public string? TabHostId { get; set; }

    [JsonPropertyName("presentationMode")]
    public string? PresentationMode { get; set; }

    [JsonPropertyName("sortIndex")]
    public int SortIndex { get; set; }

    [JsonPropertyName("isDirty")]
    public bool IsDirty { get; set; }
}

/// <summary>
/// Rules applied to a saved layout before it is restored at startup: the console always starts
/// closed, whatever the layout saved. The layout is changed in place and returned.
/// </summary>
public static class WorkspaceStartupLayoutPolicy
{
    public static WorkspaceLayoutSnapshot PrepareForStartup(WorkspaceLayoutSnapshot layout)
    {
        layout.Shell.ConsoleOpen = false;
        foreach (WorkspacePanelLayoutState panel in layout.Panels)
        {
            if (string.Equals(panel.Id, "Panel.Console", StringComparison.OrdinalIgnoreCase))
            {
                panel.IsOpen = false;
                panel.IsVisible = false;
            }
        }

        return layout;
    }
}
