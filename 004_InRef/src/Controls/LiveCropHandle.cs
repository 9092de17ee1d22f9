/*
 * Identifies the grabbed part of a live crop frame: none, one of eight edge or corner handles, or
 * Move; stored as a byte.
 */
namespace InRef.Controls;

internal enum LiveCropHandle : byte
{
    None,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
    Move
}
