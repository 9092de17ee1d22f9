/*
 * Both builders clear the shared static WorkspaceRegistry and reload it from
 * WorkspaceExtensionRegistry, so each call replaces whatever an earlier call registered.
 * ComposeFromVisualTree then adds the surfaces discovered under a WPF root. LogSnapshot writes
 * summary counts plus one trace line per item.
 */
using System.Windows;

namespace InRef.Workspace;

/// <summary>
/// Assembles workspace descriptors from catalogue items, runtime extensions, and
/// discovered WPF surfaces.
/// </summary>
public static class WorkspaceCompositionService
{
    public static WorkspaceRegistrySnapshot CreateBootstrapSnapshot()
    {
        WorkspaceExtensionRegistry.EnsureDefaultsRegistered();
        // Defaults are ensured before Clear so the reload below has the extension descriptors to
        // draw from.
        WorkspaceRegistry.Clear();
        WorkspaceRegistry.RegisterRange(WorkspaceExtensionRegistry.GetWorkspaceItemDescriptors());
        return WorkspaceRegistry.CreateSnapshot();
    }

    public static WorkspaceRegistrySnapshot ComposeFromVisualTree(DependencyObject root)
    {
        WorkspaceExtensionRegistry.EnsureDefaultsRegistered();
        WorkspaceRegistry.Clear();
        WorkspaceRegistry.RegisterRange(WorkspaceExtensionRegistry.GetWorkspaceItemDescriptors());

        // Discovered surfaces go in after the catalogue items through RegisterOrUpdate, so they
        // are applied on top of what is already registered.
        foreach (Services.WorkspaceSurfaceDescriptor surface in
                 Services.WorkspaceBootstrapService.Discover(root))
        {
            WorkspaceRegistry.RegisterOrUpdate(WorkspaceDescriptorCatalog.CreateFromSurface(surface));
        }

        return WorkspaceRegistry.CreateSnapshot();
    }

    public static void LogSnapshot(WorkspaceRegistrySnapshot snapshot)
    {
        // A null snapshot is ignored rather than logged.
        if (snapshot is null)
        {
            return;
        }

        IReadOnlyList<WorkspacePanelExtensionDescriptor> panels =
            WorkspaceExtensionRegistry.GetPanelExtensions();
        IReadOnlyList<WorkspaceCommandExtensionDescriptor> commands =
            WorkspaceExtensionRegistry.GetCommandExtensions();
        Services.AppLog.Info(
            "Workspace",
            $"Workspace registry ready. Items={snapshot.Count}, Panels={snapshot.Panels.Count}, " +
            $"Documents={snapshot.Documents.Count}, Shell={snapshot.ShellSurfaces.Count}, " +
            $"RegisteredPanels={panels.Count}, RegisteredCommands={commands.Count}.");

        foreach (WorkspaceItemDescriptor descriptor in snapshot.Items)
        {
            string provenance = descriptor.IsDiscovered ? "discovered" : "catalog";
            Services.AppLog.Trace(
                "Workspace",
                $"Registry: {descriptor.Kind} {descriptor.Id} [{descriptor.Capabilities}] '{descriptor.Title}' {provenance}");
        }
    }
}
