/*
 * Keeps one process-wide table of workspace extension contributors, keyed case-insensitively by
 * trimmed id, and merges what they supply into sorted lists of workspace items, panel extensions
 * and command extensions. Every query method first calls EnsureDefaultsRegistered, so the built-in
 * contributor is added lazily on first use and again after any Reset. Duplicate ids across
 * contributors are resolved per list: item descriptors are merged field by field, while panels and
 * commands keep the entry with the highest SortOrder. Each query rebuilds its result from the
 * current contributors, so a registration shows up in the next call.
 */
namespace InRef.Workspace;

/// <summary>
/// Describes one command. SortOrder both picks the winner among duplicate Ids and orders commands
/// within a GroupId; in the built-in data TargetItemId names a panel's ItemId.
/// </summary>
public sealed record WorkspaceCommandExtensionDescriptor(
    string Id,
    string Title,
    string GroupId,
    string ToolTip,
    string TargetItemId,
    string MenuPath,
    string IconKey,
    int SortOrder,
    bool IsPromoted,
    bool IsToggle,
    bool DefaultEnabled);

public static class WorkspaceExtensionRegistry
{
    /// <summary>
    /// Holds one contributor per id; because the comparer ignores case and RegisterContributor
    /// trims, "Foo" and " foo " share a slot.
    /// </summary>
    private static readonly Dictionary<string, IWorkspaceExtensionContributor> _contributors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only after the built-in contributor has been stored; cleared by Reset so the next query
    /// adds it again.
    /// </summary>
    private static bool _defaultsRegistered;

    public static void EnsureDefaultsRegistered()
    {
        if (_defaultsRegistered)
        {
            return;
        }

        // Goes through RegisterContributor, so any contributor registered earlier under
        // "builtin.shell" is replaced by the built-in one here.
        RegisterContributor(new BuiltInWorkspaceExtensionContributor());
        _defaultsRegistered = true;
    }

    /// <summary>
    /// With includeDefaults false the table is left empty, but the flag is still false, so the next
    /// query or EnsureDefaultsRegistered call adds the built-in contributor back.
    /// </summary>
    public static void Reset(bool includeDefaults = true)
    {
        _contributors.Clear();
        _defaultsRegistered = false;
        if (includeDefaults)
        {
            EnsureDefaultsRegistered();
        }
    }

    public static void RegisterContributor(IWorkspaceExtensionContributor contributor)
    {
        // A null contributor or a blank id is ignored without an error.
        if (contributor == null || string.IsNullOrWhiteSpace(contributor.ContributorId))
        {
            return;
        }

        // Last registration wins: registering a second contributor with the same id replaces the
        // first.
        _contributors[contributor.ContributorId.Trim()] = contributor;
    }

    public static IReadOnlyList<IWorkspaceExtensionContributor> GetContributors()
    {
        EnsureDefaultsRegistered();
        // Returns an array copy sorted by id, so callers cannot change the table through it.
        return _contributors.Values.OrderBy(x => x.ContributorId, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static IReadOnlyList<WorkspaceItemDescriptor> GetWorkspaceItemDescriptors()
    {
        EnsureDefaultsRegistered();
        // A contributor returning null is treated as supplying nothing rather than failing the
        // whole query.
        return _contributors.Values
            .SelectMany(x => x.GetWorkspaceItemDescriptors() ?? Array.Empty<WorkspaceItemDescriptor>())
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Aggregate(MergeDescriptors))
            .OrderBy(x => x.Kind)
            .ThenBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static IReadOnlyList<WorkspacePanelExtensionDescriptor> GetPanelExtensions()
    {
        EnsureDefaultsRegistered();
        return _contributors.Values
            .SelectMany(x => x.GetPanelExtensions() ?? Array.Empty<WorkspacePanelExtensionDescriptor>())
            .GroupBy(x => x.ItemId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.SortOrder).First())
            .OrderBy(x => x.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static IReadOnlyList<WorkspaceCommandExtensionDescriptor> GetCommandExtensions()
    {
        EnsureDefaultsRegistered();
        return _contributors.Values
            .SelectMany(x => x.GetCommandExtensions() ?? Array.Empty<WorkspaceCommandExtensionDescriptor>())
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.SortOrder).First())
            .OrderBy(x => x.GroupId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Trims and compares case-insensitively against the deduplicated, sorted list; blank or null
    /// input returns null without touching the registry.
    /// </summary>
    public static WorkspacePanelExtensionDescriptor? FindPanelExtension(string? itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return null;
        }

        // Rebuilds the whole panel list on every call, so lookups see contributors registered
        // since the last call.
        return GetPanelExtensions().FirstOrDefault(x => string.Equals(x.ItemId, itemId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Looks up the winning command for an Id after deduplication, so a lower-SortOrder duplicate
    /// is never returned.
    /// </summary>
    public static WorkspaceCommandExtensionDescriptor? FindCommandExtension(string? commandId)
    {
        if (string.IsNullOrWhiteSpace(commandId))
        {
            return null;
        }

        return GetCommandExtensions().FirstOrDefault(x => string.Equals(x.Id, commandId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Non-blank or non-Unknown incoming values override existing ones; flags are combined.
    /// Example: existing Title "A", Kind Panel, incoming Title "" and Kind Unknown gives Title "A",
    /// Kind Panel, and IsDiscovered true if either side was.
    /// </summary>
    private static WorkspaceItemDescriptor MergeDescriptors(WorkspaceItemDescriptor existing, WorkspaceItemDescriptor incoming)
    {
        var title = !string.IsNullOrWhiteSpace(incoming.Title) ? incoming.Title : existing.Title;
        var kind = incoming.Kind != WorkspaceItemKind.Unknown ? incoming.Kind : existing.Kind;
        var capabilities = existing.Capabilities | incoming.Capabilities;
        var surfaceId = !string.IsNullOrWhiteSpace(incoming.SurfaceId) ? incoming.SurfaceId : existing.SurfaceId;
        var factoryKey = !string.IsNullOrWhiteSpace(incoming.FactoryKey) ? incoming.FactoryKey : existing.FactoryKey;
        var isDiscovered = existing.IsDiscovered || incoming.IsDiscovered;
        // Any field not listed here keeps the value from the first descriptor in the group.
        return existing with
        {
            Title = title,
            Kind = kind,
            Capabilities = capabilities,
            SurfaceId = surfaceId,
            FactoryKey = factoryKey,
            IsDiscovered = isDiscovered
        };
    }

    /// <summary>
    /// Supplies the default shell items, panels and commands under the fixed id "builtin.shell".
    /// </summary>
    private sealed class BuiltInWorkspaceExtensionContributor : IWorkspaceExtensionContributor
    {
        public string ContributorId => "builtin.shell";

        public IEnumerable<WorkspaceItemDescriptor> GetWorkspaceItemDescriptors()
        {
            // Item descriptors come from WorkspaceDescriptorCatalog; panels and commands are built
            // inline below.
            return WorkspaceDescriptorCatalog.CreateBuiltInDescriptors();
        }

        /// <summary>
        /// Yields panel descriptors with SortOrder 10 to 70; the iterator creates new instances
        /// each time it is enumerated.
        /// </summary>
        public IEnumerable<WorkspacePanelExtensionDescriptor> GetPanelExtensions()
        {
            yield return new WorkspacePanelExtensionDescriptor(
                "Shell.CommandBar",
                "Command Bar",
                "Core",
                "panel.command_bar",
                "ic_panels",
                "Window/Panels/Command Bar",
                10,
                IsPromoted: true,
                IsPartOfDefaultWorkspace: true);

            yield return new WorkspacePanelExtensionDescriptor(
                "Shell.DocumentTabs",
                "Document Tabs",
                "Core",
                "host.document_tabs",
                "ic_panels",
                "Window/Panels/Document Tabs",
                20,
                IsPromoted: true);

            yield return new WorkspacePanelExtensionDescriptor(
                "Shell.StatusBar",
                "Status Bar",
                "Core",
                "panel.status_bar",
                "ic_console",
                "Window/Panels/Status Bar",
                30,
                IsPromoted: true,
                IsPartOfDefaultWorkspace: true);

            yield return new WorkspacePanelExtensionDescriptor(
                "Panel.Sidebar",
                "Sidebar",
                "Panels",
                "host.sidebar",
                "ic_panels",
                "Window/Panels/Sidebar",
                40,
                IsPromoted: true);

            yield return new WorkspacePanelExtensionDescriptor(
                "Panel.Outliner",
                "Outliner",
                "Panels",
                "panel.outliner",
                "ic_info",
                "Window/Panels/Outliner",
                50,
                IsPromoted: true);

            // The console panel carries the default-workspace flag but no IsPromoted argument,
            // unlike the panels above it.
            yield return new WorkspacePanelExtensionDescriptor(
                "Panel.Console",
                "Console",
                "Tools",
                "panel.console",
                "ic_console",
                "Window/Tools/Console",
                70,
                IsPartOfDefaultWorkspace: true);
        }

        /// <summary>
        /// Each command Id is "panel.activate." or "panel.toggle." followed by the ItemId of the
        /// panel it targets, and its SortOrder matches that panel's.
        /// </summary>
        public IEnumerable<WorkspaceCommandExtensionDescriptor> GetCommandExtensions()
        {
            // The three shell surfaces get non-toggle, non-promoted activate commands.
            yield return new WorkspaceCommandExtensionDescriptor(
                "panel.activate.Shell.CommandBar",
                "Command Bar",
                "Panels",
                "Activate the command bar surface.",
                "Shell.CommandBar",
                "Window/Panels/Command Bar",
                "ic_panels",
                10,
                IsPromoted: false,
                IsToggle: false,
                DefaultEnabled: true);

            yield return new WorkspaceCommandExtensionDescriptor(
                "panel.activate.Shell.DocumentTabs",
                "Document Tabs",
                "Panels",
                "Activate the document tabs host.",
                "Shell.DocumentTabs",
                "Window/Panels/Document Tabs",
                "ic_panels",
                20,
                IsPromoted: false,
                IsToggle: false,
                DefaultEnabled: true);

            yield return new WorkspaceCommandExtensionDescriptor(
                "panel.activate.Shell.StatusBar",
                "Status Bar",
                "Panels",
                "Activate the status bar surface.",
                "Shell.StatusBar",
                "Window/Panels/Status Bar",
                "ic_console",
                30,
                IsPromoted: false,
                IsToggle: false,
                DefaultEnabled: true);

            // Sidebar, outliner and console get promoted toggle commands instead.
            yield return new WorkspaceCommandExtensionDescriptor(
                "panel.toggle.Panel.Sidebar",
                "Sidebar",
                "Panels",
                "Show or hide the sidebar host.",
                "Panel.Sidebar",
                "Window/Panels/Sidebar",
                "ic_panels",
                40,
                IsPromoted: true,
                IsToggle: true,
                DefaultEnabled: true);

            yield return new WorkspaceCommandExtensionDescriptor(
                "panel.toggle.Panel.Outliner",
                "Outliner",
                "Panels",
                "Show or hide the outliner panel.",
                "Panel.Outliner",
                "Window/Panels/Outliner",
                "ic_info",
                50,
                IsPromoted: true,
                IsToggle: true,
                DefaultEnabled: true);

            // GroupId is "Panels" although MenuPath sits under Window/Tools, so this command sorts
            // last among the panel commands by its SortOrder of 70.
            yield return new WorkspaceCommandExtensionDescriptor(
                "panel.toggle.Panel.Console",
                "Console",
                "Panels",
                "Show or hide the console tool panel.",
                "Panel.Console",
                "Window/Tools/Console",
                "ic_console",
                70,
                IsPromoted: true,
                IsToggle: true,
                DefaultEnabled: true);
        }
    }
}
