using System.Windows.Input;
using System.Windows.Media;

namespace InRef.Tools;

/// <summary>
/// Identifies a board tool instance.
/// </summary>
public enum BoardToolId
{
    None = 0,
    Selection,
    Pen,
    Arrow,
    Text,
    Transform,
    GroupSegmentation,
    Hand,
    RasterPaint,
    Placement,
    Brush,
    Parenting
}

/// <summary>
/// Input handlers return a bool telling the caller whether the tool consumed the event.
/// </summary>
public interface IBoardTool
{
    BoardToolId Id { get; }
    string DisplayName { get; }
    bool IsActive { get; }
    /// <summary>
    /// Activate and Deactivate bracket a tool's use, and each receives the same board context.
    /// </summary>
    void Activate(BoardToolContext context);
    void Deactivate(BoardToolContext context);
    bool OnMouseDown(BoardToolContext context, MouseButtonEventArgs e);
    bool OnMouseMove(BoardToolContext context, MouseEventArgs e);
    bool OnMouseUp(BoardToolContext context, MouseButtonEventArgs e);
    bool OnKeyDown(BoardToolContext context, KeyEventArgs e);
    bool OnKeyUp(BoardToolContext context, KeyEventArgs e);
    /// <summary>
    /// Draws tool overlays into the supplied drawing context.
    /// </summary>
    void OnRender(BoardToolContext context, DrawingContext drawingContext);
}
