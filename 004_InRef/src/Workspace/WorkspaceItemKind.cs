/*
 * Workspace item kinds; Unknown, value zero, is the default.
 */
namespace InRef.Workspace;

public enum WorkspaceItemKind
{
    Unknown,
    Shell,
    CommandBar,
    Panel,
    ToolPanel,
    Document,
    DocumentTabs,
    Overlay,
    Popup,
    Dialog
}
