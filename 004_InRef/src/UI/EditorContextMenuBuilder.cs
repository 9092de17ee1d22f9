using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace InRef.UI;

/// <summary>
/// Collects context-menu entries in order and builds an immutable definition. Build tidies the
/// structure: separators never lead, trail or repeat, and a submenu left without entries is
/// dropped together with the separators around it.
/// </summary>
internal sealed class EditorContextMenuBuilder
{
    private readonly string _id;
    private readonly List<EditorContextMenuItem> _items = [];

    public EditorContextMenuBuilder(string id)
    {
        _id = id ?? string.Empty;
    }

    public EditorContextMenuBuilder AddAction(
        string id,
        string label,
        Action? invoke,
        bool isEnabled = true,
        ImageSource? icon = null,
        string gesture = "",
        string description = "",
        bool isCheckable = false,
        bool isChecked = false,
        bool isDestructive = false,
        double iconRotation = 0)
    {
        _items.Add(new EditorContextMenuItem(
            EditorContextMenuItemKind.Action,
            id,
            label,
            description ?? string.Empty,
            gesture ?? string.Empty,
            icon,
            iconRotation,
            isEnabled,
            isCheckable,
            isChecked,
            isDestructive,
            invoke,
            []));
        return this;
    }

    public EditorContextMenuBuilder AddSeparator()
    {
        _items.Add(new EditorContextMenuItem(
            EditorContextMenuItemKind.Separator,
            string.Empty, string.Empty, string.Empty, string.Empty,
            null, 0, false, false, false, false, null, []));
        return this;
    }

    /// <summary>
    /// The children are collected by <paramref name="build"/> into a nested builder with the
    /// submenu's id; an empty result leaves no submenu behind.
    /// </summary>
    public EditorContextMenuBuilder AddSubmenu(
        string id,
        string label,
        Action<EditorContextMenuBuilder> build,
        ImageSource? icon = null,
        string description = "",
        bool isEnabled = true)
    {
        var nested = new EditorContextMenuBuilder(id);
        build?.Invoke(nested);
        var children = nested.BuildItems();
        if (children.Count == 0)
            return this;

        _items.Add(new EditorContextMenuItem(
            EditorContextMenuItemKind.Submenu,
            id,
            label,
            description ?? string.Empty,
            string.Empty,
            icon,
            0,
            isEnabled,
            false,
            false,
            false,
            null,
            children));
        return this;
    }

    public EditorContextMenuDefinition Build() => new(_id, BuildItems());

    private IReadOnlyList<EditorContextMenuItem> BuildItems()
    {
        var result = new List<EditorContextMenuItem>(_items.Count);
        foreach (var item in _items)
        {
            if (item.Kind == EditorContextMenuItemKind.Separator &&
                (result.Count == 0 || result[^1].Kind == EditorContextMenuItemKind.Separator))
                continue;
            result.Add(item);
        }

        if (result.Count > 0 && result[^1].Kind == EditorContextMenuItemKind.Separator)
            result.RemoveAt(result.Count - 1);
        return result.ToArray();
    }
}
