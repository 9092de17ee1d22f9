/*
 * Moves keyboard focus between the major regions of a WPF window, each tagged through
 * WorkspaceSurface with an id from a fixed list. Discovery walks the visual tree and keeps the
 * first tagged element per known id. It then resolves a focus target for each region, either the
 * element itself or its first focusable descendant. Results are returned in DefaultSurfaceOrder,
 * not tree order. TryFocusNext finds which region holds the current keyboard focus and cycles
 * forward or backward with wraparound. TryFocusSurface jumps straight to a region by id. Both
 * report the region's title on success.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using InRef.UI;

namespace InRef.Services;

public static class WorkspaceFocusNavigator
{
    /// <summary>
    /// Ids not in this list are ignored during discovery, and its order defines the cycle order for
    /// TryFocusNext.
    /// </summary>
    private static readonly string[] DefaultSurfaceOrder =
    [
        "Shell.CommandBar",
        "Shell.DocumentTabs",
        "Document.Board",
        "Shell.ContextBar",
        "Panel.Outliner",
        "Panel.Console",
        "Shell.StatusBar"
    ];

    public static bool TryFocusNext(Window window, bool forward, out string? surfaceId, out string? surfaceTitle)
    {
        surfaceId = null;
        surfaceTitle = null;
        if (window is null)
            return false;

        var surfaces = DiscoverFocusableSurfaces(window).ToList();
        if (surfaces.Count == 0)
            return false;

        var currentIndex = FindCurrentIndex(Keyboard.FocusedElement as DependencyObject, surfaces);
        // With no recognized focus, forward starts at the first surface and backward at the last;
        // otherwise the start is the neighbour, e.g. current 0 of 5 going backward gives Mod(-1,
        // 5) = 4.
        var startIndex = currentIndex < 0
            ? forward ? 0 : surfaces.Count - 1
            : Mod(currentIndex + (forward ? 1 : -1), surfaces.Count);

        // Each surface is tried at most once, so a region that refuses focus is skipped and the
        // loop cannot spin forever.
        for (var step = 0; step < surfaces.Count; step++)
        {
            var candidate = surfaces[Mod(startIndex + (forward ? step : -step), surfaces.Count)];
            if (TryFocusTarget(candidate.Target))
            {
                surfaceId = candidate.Id;
                surfaceTitle = candidate.Title;
                return true;
            }
        }

        return false;
    }

    public static bool TryFocusSurface(Window window, string? targetSurfaceId, out string? surfaceTitle)
    {
        surfaceTitle = null;
        if (window is null || string.IsNullOrWhiteSpace(targetSurfaceId))
            return false;

        var surface = DiscoverFocusableSurfaces(window).FirstOrDefault(x =>
            string.Equals(x.Id, targetSurfaceId.Trim(), StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on the record struct yields a default value with a null Target when no id
        // matches, which is what this test detects.
        if (surface.Target is null)
            return false;
        if (!TryFocusTarget(surface.Target))
            return false;

        surfaceTitle = surface.Title;
        return true;
    }

    private static IEnumerable<FocusableSurfaceCandidate> DiscoverFocusableSurfaces(DependencyObject root)
    {
        var tagged = new Dictionary<string, FocusableSurfaceCandidate>(StringComparer.OrdinalIgnoreCase);
        Traverse(root, element =>
        {
            var id = WorkspaceSurface.GetId(element);
            if (string.IsNullOrWhiteSpace(id))
                return;
            // Membership is tested case-insensitively, but the dictionary key keeps the element's
            // own casing; the ordering loop below still finds it because the dictionary comparer
            // also ignores case.
            if (!DefaultSurfaceOrder.Contains(id, StringComparer.OrdinalIgnoreCase))
                return;
            // Tree traversal is depth-first pre-order, so the first element carrying a given id
            // wins and later duplicates are dropped.
            if (tagged.ContainsKey(id))
                return;

            var target = ResolveFocusTarget(element);
            if (target is null)
                return;

            tagged[id] = new FocusableSurfaceCandidate(id, WorkspaceSurface.GetTitle(element), target);
        });

        foreach (var surfaceId in DefaultSurfaceOrder)
        {
            if (tagged.TryGetValue(surfaceId, out var candidate))
                yield return candidate;
        }
    }

    private static UIElement? ResolveFocusTarget(DependencyObject surfaceRoot)
    {
        if (surfaceRoot is UIElement direct && IsFocusableCandidate(direct))
            return direct;

        UIElement? result = null;
        Traverse(surfaceRoot, element =>
        {
            if (ReferenceEquals(element, surfaceRoot))
                return;
            if (result is not null)
                return;
            // Keeps the first match in depth-first order; the closure cannot stop Traverse early,
            // so later elements are still visited but ignored.
            if (element is UIElement ui && IsFocusableCandidate(ui))
                result = ui;
        });
        return result;
    }

    private static bool IsFocusableCandidate(UIElement element)
    {
        if (element is null || !element.IsVisible || !element.IsEnabled)
            return false;

        // TextBox, ListBox, ComboBox and StatusBar are accepted even when Focusable is false, so
        // these container-like controls can still be selected as targets.
        return element.Focusable ||
               element is TextBox ||
               element is ListBox ||
               element is ComboBox ||
               element is StatusBar;
    }

    private static bool TryFocusTarget(UIElement? target)
    {
        if (target is null || !target.IsVisible || !target.IsEnabled)
            return false;

        if (target.Focus())
            return true;

        // When UIElement.Focus fails, Control.Focus and then Keyboard.Focus are tried, and success
        // is judged only by where keyboard focus actually ends up.
        if (target is Control control)
            control.Focus();

        Keyboard.Focus(target);
        return ReferenceEquals(Keyboard.FocusedElement, target);
    }

    private static int FindCurrentIndex(DependencyObject? focused, IReadOnlyList<FocusableSurfaceCandidate> surfaces)
    {
        if (focused is null)
            return -1;

        // The first pass matches when focus is on a surface's target or anywhere beneath it.
        for (var i = 0; i < surfaces.Count; i++)
        {
            if (IsDescendantOf(focused, surfaces[i].Target))
                return i;
        }

        // Focus may sit elsewhere inside a tagged surface; the nearest tagged ancestor names it.
        for (DependencyObject? current = focused; current is not null; current = GetParent(current))
        {
            // An ancestor tag whose id was not discovered matches no surface, and the walk keeps
            // climbing toward outer tagged ancestors.
            var id = WorkspaceSurface.GetId(current);
            if (string.IsNullOrWhiteSpace(id))
                continue;
            for (var i = 0; i < surfaces.Count; i++)
            {
                if (string.Equals(surfaces[i].Id, id, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }

        return -1;
    }

    private static bool IsDescendantOf(DependencyObject child, DependencyObject ancestor)
    {
        for (DependencyObject? current = child; current is not null; current = GetParent(current))
        {
            if (ReferenceEquals(current, ancestor))
                return true;
        }

        return false;
    }

    private static DependencyObject? GetParent(DependencyObject current)
    {
        // Prefers the visual parent and falls back to the logical parent for non-visual objects or
        // when no visual parent exists.
        if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
        {
            var parent = VisualTreeHelper.GetParent(current);
            if (parent is not null)
                return parent;
        }

        return LogicalTreeHelper.GetParent(current);
    }

    private static void Traverse(DependencyObject? root, Action<DependencyObject> visit)
    {
        if (root is null)
            return;

        visit(root);
        // Only the visual tree is walked; a non-visual root is visited but its children are not.
        if (root is not Visual && root is not System.Windows.Media.Media3D.Visual3D)
            return;

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
            Traverse(VisualTreeHelper.GetChild(root, i), visit);
    }

    /// <summary>
    /// Wraps negative values into range, e.g. Mod(-1, 7) = 6, and returns 0 for an empty or
    /// negative count instead of dividing by zero.
    /// </summary>
    private static int Mod(int value, int count)
    {
        if (count <= 0)
            return 0;
        var result = value % count;
        return result < 0 ? result + count : result;
    }

    private readonly record struct FocusableSurfaceCandidate(string Id, string Title, UIElement Target);
}
