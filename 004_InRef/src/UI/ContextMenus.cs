/*
 * Models editor context menus as immutable records in which each item carries a kind, an id,
 * display data, an optional callback and child items, so submenus nest to any depth. A definition
 * walks its item tree to collect action ids. ContextMenus registers an attached string Key
 * property, empty by default, for tagging WPF elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace InRef.UI;

internal enum EditorContextMenuItemKind
{
    Action,
    Submenu,
    Separator,
    Disabled
}

internal sealed record EditorContextMenuItem(
    EditorContextMenuItemKind Kind,
    string Id,
    string Label,
    string Description,
    string GestureText,
    ImageSource? Icon,
    double IconRotation,
    bool IsEnabled,
    bool IsCheckable,
    bool IsChecked,
    bool IsDestructive,
    Action? Invoke,
    IReadOnlyList<EditorContextMenuItem> Children)
{
    /// <summary>
    /// Depth-first pre-order walk: the item itself, then each child's subtree in order. Children
    /// must be non-null.
    /// </summary>
    internal IEnumerable<EditorContextMenuItem> DescendantsAndSelf()
    {
        yield return this;
        foreach (var descendant in Children.SelectMany(child => child.DescendantsAndSelf()))
        {
            yield return descendant;
        }
    }
}

internal sealed record EditorContextMenuDefinition(string Id, IReadOnlyList<EditorContextMenuItem> Items)
{
    /// <summary>
    /// Recomputed on every access. It includes Action items nested inside submenus, excludes
    /// Submenu, Separator and Disabled entries, and keeps duplicate ids.
    /// </summary>
    internal IReadOnlyList<string> ActionIds => Items
        .SelectMany(item => item.DescendantsAndSelf())
        .Where(item => item.Kind == EditorContextMenuItemKind.Action)
        .Select(item => item.Id)
        .ToArray();
}

public static class ContextMenus
{
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(ContextMenus), new FrameworkPropertyMetadata(string.Empty));

    public static void SetKey(DependencyObject element, string value) => element.SetValue(KeyProperty, value);

    public static string GetKey(DependencyObject element) => (string)element.GetValue(KeyProperty);
}
