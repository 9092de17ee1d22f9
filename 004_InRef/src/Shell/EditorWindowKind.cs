/*
 * Window kinds: main shell, tool window or dialog; MainShell is zero.
 */
namespace InRef.Shell;

public enum EditorWindowKind
{
    MainShell,
    ToolWindow,
    DialogWindow
}
