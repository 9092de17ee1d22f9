/*
 * Builds workspace item descriptors from two sources: a fixed list of first-party shell surfaces
 * and panels, and runtime-discovered surfaces whose role is translated into a kind and a
 * capability set. Both methods only construct new immutable descriptors and keep no state of their
 * own. When the results are passed to WorkspaceRegistry.RegisterOrUpdate, entries sharing an id
 * are merged rather than replaced, so a discovered surface adds to a built-in entry of the same
 * id.
 */
using System;
using System.Collections.Generic;
using InRef.Services;
using InRef.UI;

namespace InRef.Workspace;

/// <summary>
/// Central factory for built-in workspace descriptors and descriptors coming from
/// runtime surface discovery.
/// </summary>
public static class WorkspaceDescriptorCatalog
{
    /// <summary>
    /// Creates the canonical first-party workspace descriptors that should always be
    /// available to the shell.
    /// </summary>
    public static IReadOnlyList<WorkspaceItemDescriptor> CreateBuiltInDescriptors()
    {
        // Each call allocates a fresh array of nine descriptors. The positional arguments are id,
        // title, kind, capabilities, surface id and factory key, and IsDiscovered stays false. The
        // surface id equals the id for every entry except Panel.Vault, which points at
        // Shell.Vault.Right. Only Shell.Root and Document.Board carry Primary. The status bar is a
        // ToolPanel without Dockable, Floatable or Closable, which differs from what
        // CreateFromSurface gives a discovered ToolPanel.
        return new[]
        {
            new WorkspaceItemDescriptor(
                "Shell.Root",
                "Main Shell",
                WorkspaceItemKind.Shell,
                WorkspaceItemCapabilities.Persistent | WorkspaceItemCapabilities.Singleton | WorkspaceItemCapabilities.Primary,
                "Shell.Root",
                "shell.main"),

            new WorkspaceItemDescriptor(
                "Shell.CommandBar",
                "Top Command Bar",
                WorkspaceItemKind.CommandBar,
                WorkspaceItemCapabilities.Persistent | WorkspaceItemCapabilities.Singleton,
                "Shell.CommandBar",
                "panel.command_bar"),

            new WorkspaceItemDescriptor(
                "Shell.DocumentTabs",
                "Board Tabs",
                WorkspaceItemKind.DocumentTabs,
                WorkspaceItemCapabilities.Persistent | WorkspaceItemCapabilities.Singleton,
                "Shell.DocumentTabs",
                "host.document_tabs"),

            new WorkspaceItemDescriptor(
                "Shell.StatusBar",
                "Status Bar",
                WorkspaceItemKind.ToolPanel,
                WorkspaceItemCapabilities.Persistent | WorkspaceItemCapabilities.Singleton,
                "Shell.StatusBar",
                "panel.status_bar"),

            new WorkspaceItemDescriptor(
                "Document.Board",
                "Board Document",
                WorkspaceItemKind.Document,
                WorkspaceItemCapabilities.Dockable | WorkspaceItemCapabilities.Floatable | WorkspaceItemCapabilities.Closable | WorkspaceItemCapabilities.Persistent | WorkspaceItemCapabilities.Primary,
                "Document.Board",
                "document.board"),

            new WorkspaceItemDescriptor(
                "Panel.Sidebar",
                "Sidebar Host",
                WorkspaceItemKind.Panel,
                WorkspaceItemCapabilities.Dockable | WorkspaceItemCapabilities.Closable | WorkspaceItemCapabilities.Persistent | WorkspaceItemCapabilities.Singleton,
                "Panel.Sidebar",
                "host.sidebar"),

            new WorkspaceItemDescriptor(
                "Panel.Console",
                "Console",
                WorkspaceItemKind.ToolPanel,
                WorkspaceItemCapabilities.Dockable | WorkspaceItemCapabilities.Floatable | WorkspaceItemCapabilities.Closable | WorkspaceItemCapabilities.Persistent | WorkspaceItemCapabilities.Singleton | WorkspaceItemCapabilities.Tooling,
                "Panel.Console",
                "panel.console"),

            new WorkspaceItemDescriptor(
                "Panel.Outliner",
                "Outliner",
                WorkspaceItemKind.Panel,
                WorkspaceItemCapabilities.Dockable | WorkspaceItemCapabilities.Floatable | WorkspaceItemCapabilities.Closable | WorkspaceItemCapabilities.Persistent | WorkspaceItemCapabilities.Singleton,
                "Panel.Outliner",
                "panel.outliner"),

            new WorkspaceItemDescriptor(
                "Panel.Vault",
                "Vault",
                WorkspaceItemKind.Panel,
                WorkspaceItemCapabilities.Dockable | WorkspaceItemCapabilities.Floatable | WorkspaceItemCapabilities.Closable | WorkspaceItemCapabilities.Persistent | WorkspaceItemCapabilities.Singleton | WorkspaceItemCapabilities.Tooling,
                "Shell.Vault.Right",
                "panel.vault"),
        };
    }

    /// <summary>
    /// Converts a discovered runtime surface into a workspace descriptor.
    /// </summary>
    public static WorkspaceItemDescriptor CreateFromSurface(WorkspaceSurfaceDescriptor surface)
    {
        // Maps each surface role onto the item kind of the same name. Any role not listed falls to
        // Unknown, which WorkspaceRegistry.Merge treats as keeping the kind already stored.
        var kind = surface.Role switch
        {
            WorkspaceSurfaceRole.Shell => WorkspaceItemKind.Shell,
            WorkspaceSurfaceRole.CommandBar => WorkspaceItemKind.CommandBar,
            WorkspaceSurfaceRole.DocumentTabs => WorkspaceItemKind.DocumentTabs,
            WorkspaceSurfaceRole.Document => WorkspaceItemKind.Document,
            WorkspaceSurfaceRole.ToolPanel => WorkspaceItemKind.ToolPanel,
            WorkspaceSurfaceRole.Panel => WorkspaceItemKind.Panel,
            WorkspaceSurfaceRole.Overlay => WorkspaceItemKind.Overlay,
            WorkspaceSurfaceRole.Popup => WorkspaceItemKind.Popup,
            WorkspaceSurfaceRole.Dialog => WorkspaceItemKind.Dialog,
            _ => WorkspaceItemKind.Unknown
        };

        // Every discovered surface starts as Persistent, and the steps below only add flags.
        var capabilities = WorkspaceItemCapabilities.Persistent;

        if (surface.IsPrimary)
        {
            capabilities |= WorkspaceItemCapabilities.Primary;
        }

        // Panels, tool panels and documents can be docked and floated. For example, a Panel
        // surface that is not primary ends up as Persistent | Dockable | Floatable | Closable.
        if (kind is WorkspaceItemKind.Panel or WorkspaceItemKind.ToolPanel or WorkspaceItemKind.Document)
        {
            capabilities |= WorkspaceItemCapabilities.Dockable | WorkspaceItemCapabilities.Floatable;
        }

        // The same three kinds are also closable. Overlay, Popup, Dialog and Unknown surfaces
        // therefore keep only Persistent, plus Primary when the surface is primary.
        if (kind is WorkspaceItemKind.Panel or WorkspaceItemKind.ToolPanel or WorkspaceItemKind.Document)
        {
            capabilities |= WorkspaceItemCapabilities.Closable;
        }

        // Only shell-level kinds become single-instance here. Discovered descriptors never receive
        // Tooling, and discovered panels never receive Singleton, unlike their built-in
        // counterparts.
        if (kind is WorkspaceItemKind.Shell or WorkspaceItemKind.CommandBar or WorkspaceItemKind.DocumentTabs)
        {
            capabilities |= WorkspaceItemCapabilities.Singleton;
        }

        // The surface id serves as both item id and surface id, and a blank title falls back to
        // the id. FactoryKey is null and IsDiscovered is true, so after a registry merge over a
        // built-in entry with the same id, the built-in factory key survives and the result is
        // marked discovered.
        return new WorkspaceItemDescriptor(
            surface.Id,
            string.IsNullOrWhiteSpace(surface.Title) ? surface.Id : surface.Title,
            kind,
            capabilities,
            surface.Id,
            FactoryKey: null,
            IsDiscovered: true);
    }
}
