using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace InRef.UI;

/// <summary>
/// Collects the entries of one context menu and builds its immutable definition. Build tidies the
/// structure: separators at either end or next to each other are dropped, and so are submenus left
/// without entries. Callers name some arguments differently (icon or iconGlyph, gesture or
/// shortcut, description or tooltip, isDestructive or destructive, isCheckable or selectionMarker,
/// isChecked or isSelected); each pair sets the same value.
/// </summary>
internal sealed class EditorContextMenuBuilder
{
    private readonly string _id;
    private readonly List<EditorContextMenuItem> _items = new();

    public EditorContextMenuBuilder(string id)
    {
        _id = id;
    }

    public EditorContextMenuBuilder AddAction(
        string id,
        string label,
        Action? invoke,
        bool isEnabled = true,
        ImageSource? iconGlyph = null,
        string gesture = "",
        string description = "",
        bool isCheckable = false,
        bool isChecked = false,
        bool isDestructive = false,
        double iconRotation = 0,
        ImageSource? icon = null,
        string? shortcut = null,
        string? tooltip = null,
        bool destructive = false,
        bool selectionMarker = false,
        bool isSelected = false)
    {
        _items.Add(new EditorContextMenuItem(
            EditorContextMenuItemKind.Action,
            id,
            label,
            tooltip ?? description ?? string.Empty,
            shortcut ?? gesture ?? string.Empty,
            icon ?? iconGlyph,
            iconRotation,
            isEnabled && invoke is not null,
            isCheckable || selectionMarker,
            isChecked || isSelected,
            isDestructive || destructive,
            invoke,
            Array.Empty<EditorContextMenuItem>()));
        return this;
    }

    public EditorContextMenuBuilder AddSubmenu(
        string id,
        string label,
        Action<EditorContextMenuBuilder> build,
        ImageSource? icon = null,
        string description = "",
        bool isEnabled = true)
    {
        EditorContextMenuBuilder submenu = new(id);
        build(submenu);
        IReadOnlyList<EditorContextMenuItem> children = submenu.Build().Items;
        if (children.Count == 0)
        {
            return this;
        }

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

    public EditorContextMenuBuilder AddSeparator()
    {
        _items.Add(new EditorContextMenuItem(
            EditorContextMenuItemKind.Separator,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            null,
            0,
            false,
            false,
            false,
            false,
            null,
            Array.Empty<EditorContextMenuItem>()));
        return this;
    }

    public EditorContextMenuDefinition Build()
    {
        List<EditorContextMenuItem> items = new();
        foreach (EditorContextMenuItem item in _items)
        {
            bool isSeparator = item.Kind == EditorContextMenuItemKind.Separator;
            if (isSeparator && (items.Count == 0 || items[^1].Kind == EditorContextMenuItemKind.Separator))
            {
                continue;
            }

            items.Add(item);
        }

        if (items.Count > 0 && items[^1].Kind == EditorContextMenuItemKind.Separator)
        {
            items.RemoveAt(items.Count - 1);
        }

        return new EditorContextMenuDefinition(_id, items);
    }
}
