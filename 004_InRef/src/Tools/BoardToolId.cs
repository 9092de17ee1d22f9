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
