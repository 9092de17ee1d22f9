namespace InRef.Workspace;

/// <summary>
/// Describes a dockable panel, document, or shell surface contributed by a runtime module.
/// </summary>
/// <param name="ItemId">Stable unique identifier.</param>
/// <param name="Title">Display title.</param>
/// <param name="Category">Grouping used by menus and panel selectors.</param>
/// <param name="FactoryKey">Key passed to the registered panel or document factory.</param>
/// <param name="IconKey">Optional icon key.</param>
/// <param name="MenuPath">Optional slash-delimited menu path.</param>
/// <param name="SortOrder">Relative ordering within a category.</param>
/// <param name="IsPromoted">Whether menus show this item at the top level.</param>
/// <param name="IsPartOfDefaultWorkspace">Whether a fresh layout may show this item.</param>
/// <param name="IsToolPanel">True for dockable tools; false for central documents.</param>
/// <param name="SupportsMultipleInstances">True when more than one instance may be open.</param>
public sealed record WorkspacePanelExtensionDescriptor(
    string ItemId,
    string Title,
    string Category,
    string FactoryKey,
    string? IconKey,
    string? MenuPath,
    int SortOrder,
    bool IsPromoted = false,
    bool IsPartOfDefaultWorkspace = false,
    bool IsToolPanel = false,
    bool SupportsMultipleInstances = false);
