/*
 * Context menu entry kinds: an action, a submenu or a separator.
 */
using System;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.UI;

internal enum EditorContextMenuItemKind
{
    Action,
    Submenu,
    Separator
}
