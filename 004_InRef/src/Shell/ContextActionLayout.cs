/*
 * Context actions shown as rows or as a toolbar; Rows is zero.
 */
namespace InRef.Shell;

internal enum ContextActionLayout
{
    Rows,
    Toolbar
}
