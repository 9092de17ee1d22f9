/*
 * Byte-backed cell fill and alignment enums; zero is Default and Inherit.
 */
using System.Text.Json.Serialization;

namespace InRef.Models;

public enum TableCellFillKind : byte
{
    Default,
    Solid,
    LinearGradient,
    DiagonalStripes,
    Dots,
    Crosshatch
}

public enum TableCellTextAlignment : byte
{
    Inherit,
    Left,
    Center,
    Right
}
