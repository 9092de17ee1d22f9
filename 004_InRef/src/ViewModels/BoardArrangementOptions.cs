/*
 * Byte-sized layout patterns and spacing for arranging items, plus the edges, centres and axes
 * used to align or distribute a selection.
 */
namespace InRef.ViewModels;

public enum BoardArrangementPattern : byte
{
    CompactGrid,
    UniformGrid,
    HorizontalRow,
    VerticalColumn,
    Masonry,
    Radial
}

public enum BoardArrangementSpacing : byte
{
    Tight,
    Balanced,
    Airy
}

public enum BoardSelectionAlignment
{
    Left,
    HorizontalCenter,
    Right,
    Top,
    VerticalCenter,
    Bottom
}

public enum BoardSelectionDistribution
{
    Horizontal,
    Vertical
}
