/*
 * A contributor with an id that yields workspace item, panel and command descriptors as
 * enumerables.
 */
using System.Collections.Generic;
using System.Windows;

namespace InRef.Workspace;

public interface IWorkspaceExtensionContributor
{
    string ContributorId { get; }
    IEnumerable<WorkspaceItemDescriptor> GetWorkspaceItemDescriptors();
    IEnumerable<WorkspacePanelExtensionDescriptor> GetPanelExtensions();
    IEnumerable<WorkspaceCommandExtensionDescriptor> GetCommandExtensions();
}
