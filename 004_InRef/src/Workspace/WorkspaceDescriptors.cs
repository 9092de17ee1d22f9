/*
 * Defines the immutable descriptor record and a process-wide registry that stores descriptors by
 * id, ignoring case. Registering an id that is already present merges the two descriptors instead
 * of replacing the first, so values accumulate across calls until Clear. CreateSnapshot copies the
 * current contents into sorted arrays, plus three filtered views for the kinds the shell handles
 * separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InRef.Workspace;

/// <summary>
/// Immutable workspace descriptor. It captures the contract of a surface or panel
/// independently from the current view/host state.
/// </summary>
public sealed record WorkspaceItemDescriptor(
    string Id,
    string Title,
    WorkspaceItemKind Kind,
    WorkspaceItemCapabilities Capabilities,
    string? SurfaceId = null,
    string? FactoryKey = null,
    bool IsDiscovered = false);

/// <summary>
/// Immutable snapshot of registered workspace items.
/// </summary>
public sealed record WorkspaceRegistrySnapshot(
    IReadOnlyList<WorkspaceItemDescriptor> Items,
    IReadOnlyList<WorkspaceItemDescriptor> Panels,
    IReadOnlyList<WorkspaceItemDescriptor> Documents,
    IReadOnlyList<WorkspaceItemDescriptor> ShellSurfaces)
{
    /// <summary>
    /// Counts all items, including Overlay, Popup, Dialog and Unknown kinds that appear in none of
    /// the three grouped lists.
    /// </summary>
    public int Count => Items.Count;
}

/// <summary>
/// Registry of workspace item descriptors, keyed case-insensitively by id.
/// </summary>
public static class WorkspaceRegistry
{
    /// <summary>
    /// Shared static state whose keys compare with OrdinalIgnoreCase, so "panel.console" and
    /// "Panel.Console" address the same entry.
    /// </summary>
    private static readonly Dictionary<string, WorkspaceItemDescriptor> _items =
        new(StringComparer.OrdinalIgnoreCase);

    public static void Clear()
    {
        _items.Clear();
    }

    /// <summary>
    /// A null sequence is ignored. Entries are applied in order, so a later duplicate merges over
    /// an earlier one.
    /// </summary>
    public static void RegisterRange(IEnumerable<WorkspaceItemDescriptor> descriptors)
    {
        if (descriptors is null)
        {
            return;
        }

        foreach (var descriptor in descriptors)
        {
            RegisterOrUpdate(descriptor);
        }
    }

    public static void RegisterOrUpdate(WorkspaceItemDescriptor descriptor)
    {
        // Null descriptors and blank ids are dropped without an exception.
        if (descriptor is null || string.IsNullOrWhiteSpace(descriptor.Id))
        {
            return;
        }

        // On a match the stored descriptor is merged with the incoming one.
        if (_items.TryGetValue(descriptor.Id, out var existing))
        {
            _items[descriptor.Id] = Merge(existing, descriptor);
            return;
        }

        _items[descriptor.Id] = descriptor;
    }

    public static WorkspaceRegistrySnapshot CreateSnapshot()
    {
        // Sorts by the numeric order of the Kind enum, then by title ignoring case. The grouped
        // arrays below are filtered from this array and keep the same order.
        var items = _items.Values
            .OrderBy(x => x.Kind)
            .ThenBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // ToolPanel items count as panels, so the built-in status bar lands here too.
        var panels = items
            .Where(x => x.Kind is WorkspaceItemKind.Panel or WorkspaceItemKind.ToolPanel)
            .ToArray();

        var documents = items
            .Where(x => x.Kind == WorkspaceItemKind.Document)
            .ToArray();

        var shellSurfaces = items
            .Where(x => x.Kind is WorkspaceItemKind.Shell or WorkspaceItemKind.CommandBar or WorkspaceItemKind.DocumentTabs)
            .ToArray();

        return new WorkspaceRegistrySnapshot(items, panels, documents, shellSurfaces);
    }

    /// <summary>
    /// Merges descriptors by id. Non-empty incoming values replace existing ones,
    /// capabilities are combined and the discovered flag is kept once set.
    /// </summary>
    private static WorkspaceItemDescriptor Merge(WorkspaceItemDescriptor existing, WorkspaceItemDescriptor incoming)
    {
        var title = !string.IsNullOrWhiteSpace(incoming.Title)
            ? incoming.Title
            : existing.Title;

        // An Unknown incoming kind counts as empty and leaves the existing kind in place.
        var kind = incoming.Kind != WorkspaceItemKind.Unknown
            ? incoming.Kind
            : existing.Kind;

        // Capabilities are OR-ed, so no later descriptor can clear a flag once it is registered.
        // For example, a discovered ToolPanel merged over built-in Panel.Console adds no new bits
        // and removes none.
        var capabilities = existing.Capabilities | incoming.Capabilities;

        var surfaceId = !string.IsNullOrWhiteSpace(incoming.SurfaceId)
            ? incoming.SurfaceId
            : existing.SurfaceId;

        var factoryKey = !string.IsNullOrWhiteSpace(incoming.FactoryKey)
            ? incoming.FactoryKey
            : existing.FactoryKey;

        var isDiscovered = existing.IsDiscovered || incoming.IsDiscovered;

        // Id is not reassigned, so the stored record keeps the id string and casing from the first
        // registration.
        return existing with
        {
            Title = title,
            Kind = kind,
            Capabilities = capabilities,
            SurfaceId = surfaceId,
            FactoryKey = factoryKey,
            IsDiscovered = isDiscovered,
        };
    }
}
