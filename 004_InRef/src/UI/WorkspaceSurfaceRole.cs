/*
 * Names mirror WorkspaceItemKind in another order, so numbers differ.
 */
using System.Windows;
using System.Windows.Controls;

namespace InRef.UI;

public enum WorkspaceSurfaceRole
{
    None,
    Shell,
    CommandBar,
    DocumentTabs,
    Document,
    Panel,
    ToolPanel,
    Overlay,
    Popup,
    Dialog
}
