/*
 * Registers a selection tool id with the tool framework but handles no input itself: it returns
 * false from every mouse handler and draws nothing.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace InRef.Tools.Selection;

/// <summary>
/// Placeholder selection tool; it handles no input itself.
/// </summary>
public sealed class SelectionTool : BoardToolBase
{
    public SelectionTool()
        : base(BoardToolId.Selection, "Selection")
    {
    }

    /// <summary>
    /// Returning false reports the event as unhandled.
    /// </summary>
    public override bool OnMouseDown(BoardToolContext context, MouseButtonEventArgs e)
    {
        return false;
    }

    public override bool OnMouseMove(BoardToolContext context, MouseEventArgs e)
    {
        return false;
    }

    public override bool OnMouseUp(BoardToolContext context, MouseButtonEventArgs e)
    {
        return false;
    }

    public override void OnRender(BoardToolContext context, DrawingContext drawingContext)
    {
    }
}
