/*
 * Walks a WPF visual tree depth-first and collects a descriptor for every element whose
 * WorkspaceSurface attached values give a role other than None and a non-blank Id.
 * LogDiscoveredSurfaces sorts the result by role and then case-insensitively by Id before writing
 * it to AppLog. It reports any exception as a warning rather than rethrowing it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using InRef.UI;

namespace InRef.Services;

/// <summary>
/// Inventories tagged workspace surfaces.
/// </summary>
public static class WorkspaceBootstrapService
{
    public static IReadOnlyList<WorkspaceSurfaceDescriptor> Discover(DependencyObject root)
    {
        List<WorkspaceSurfaceDescriptor> result = new();
        Walk(root, result);
        return result;
    }

    public static void LogDiscoveredSurfaces(DependencyObject root)
    {
        try
        {
            var surfaces = Discover(root)
                .OrderBy(x => x.Role)
                .ThenBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (surfaces.Count == 0)
            {
                AppLog.Warn("Workspace", "No workspace surfaces were tagged in the current shell.");
                return;
            }

            AppLog.Info("Workspace", $"Discovered {surfaces.Count} tagged workspace surface(s).");
            foreach (var surface in surfaces)
                AppLog.Trace(
                    "Workspace",
                    $"{surface.Role}: {surface.Id} [{surface.ElementType.Name}] '{surface.Title}'" +
                    (surface.IsPrimary ? " primary" : string.Empty));
        }
        catch (Exception ex)
        {
            AppLog.Warn("Workspace", "Workspace surface discovery failed.", ex);
        }
    }

    /// <summary>
    /// Tags are read on any node, including a non-visual root, but descent continues only through
    /// Visual or Visual3D. VisualTreeHelper accepts only those types. Parents are added before
    /// their children.
    /// </summary>
    private static void Walk(DependencyObject node, List<WorkspaceSurfaceDescriptor> result)
    {
        if (node is null)
            return;

        var role = WorkspaceSurface.GetRole(node);
        var id = WorkspaceSurface.GetId(node);
        if (role != WorkspaceSurfaceRole.None && !string.IsNullOrWhiteSpace(id))
        {
            // Id and Title are trimmed, and a missing title becomes empty so logging never prints
            // null.
            result.Add(new WorkspaceSurfaceDescriptor(
                id.Trim(),
                WorkspaceSurface.GetTitle(node)?.Trim() ?? string.Empty,
                role,
                WorkspaceSurface.GetIsPrimary(node),
                node.GetType()));
        }

        if (node is not Visual && node is not Visual3D)
            return;
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < count; index++)
            Walk(VisualTreeHelper.GetChild(node, index), result);
    }
}

/// <summary>
/// A record, so two descriptors with the same values compare equal.
/// </summary>
public sealed record WorkspaceSurfaceDescriptor(
    string Id,
    string Title,
    WorkspaceSurfaceRole Role,
    bool IsPrimary,
    Type ElementType);
