/*
 * Tracks popup surfaces through weak references, so a registered surface can still be garbage
 * collected, and closes sibling popups in the same window when one opens. Every read or change of
 * the list happens under one lock. The lazy live-surface enumeration is turned into an array
 * before that lock is released, and surfaces are closed only afterwards, working from that array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InRef.Controls;

namespace InRef.Overlays;

public static class EditorOverlayCoordinator
{
    private static readonly object Sync = new();
    /// <summary>
    /// Entries whose target has been collected stay here until Register or Unregister removes them
    /// in a backward pass.
    /// </summary>
    private static readonly List<WeakReference<EditorPopupSurface>> LiveSurfaces = [];

    public static IReadOnlyList<EditorPopupSurface> GetOpenSurfaces(System.Windows.Window? window = null)
    {
        lock (Sync)
        {
            // A null window returns open surfaces from every window.
            return GetLiveSurfaces_NoLock()
                .Where(surface => surface.IsOpen && (window is null || System.Windows.Window.GetWindow(surface) == window))
                .ToArray();
        }
    }

    public static void Register(EditorPopupSurface? surface)
    {
        if (surface is null)
            return;

        lock (Sync)
        {
            Prune_NoLock();
            // Duplicates are found by comparing live targets, so registering the same surface
            // twice keeps one entry.
            if (GetLiveSurfaces_NoLock().Any(existing => existing == surface))
                return;

            LiveSurfaces.Add(new WeakReference<EditorPopupSurface>(surface));
        }
    }

    public static void Unregister(EditorPopupSurface? surface)
    {
        if (surface is null)
            return;

        lock (Sync)
        {
            for (var index = LiveSurfaces.Count - 1; index >= 0; index--)
            {
                // Dead references are dropped in the same pass, and walking backwards keeps the
                // remaining indices valid while removing.
                if (!LiveSurfaces[index].TryGetTarget(out var candidate) || candidate == surface)
                    LiveSurfaces.RemoveAt(index);
            }
        }
    }

    public static void NotifyOpening(EditorPopupSurface? openingSurface)
    {
        if (openingSurface is null)
            return;

        // Windows are compared with ==, so two surfaces that have no window count as sharing one.
        var ownerWindow = System.Windows.Window.GetWindow(openingSurface);
        EditorPopupSurface[] surfaces;
        lock (Sync)
        {
            surfaces = GetLiveSurfaces_NoLock()
                .Where(surface => surface != openingSurface)
                .Where(surface => System.Windows.Window.GetWindow(surface) == ownerWindow)
                .Where(surface => surface.IsOpen)
                // A surface holding the opening one (a menu and its submenu) stays open.
                .Where(surface => !surface.ContainsElement(openingSurface))
                .ToArray();
        }

        // The array is a snapshot, so a Close that unregisters its surface does not change a list
        // still being enumerated.
        foreach (var surface in surfaces)
        {
            if (!surface.StaysOpen)
                surface.Close();
        }
    }

    public static void CloseAll(System.Windows.Window? window = null)
    {
        foreach (var surface in GetOpenSurfaces(window))
            surface.Close();
    }

    private static void Prune_NoLock()
    {
        for (var index = LiveSurfaces.Count - 1; index >= 0; index--)
        {
            if (!LiveSurfaces[index].TryGetTarget(out var _))
                LiveSurfaces.RemoveAt(index);
        }
    }

    private static IEnumerable<EditorPopupSurface> GetLiveSurfaces_NoLock()
    {
        // Lazy: callers must finish enumerating while holding Sync.
        foreach (var reference in LiveSurfaces)
        {
            if (reference.TryGetTarget(out var surface))
                yield return surface;
        }
    }
}
