/*
 * Byte-sized raster paint choices: blend modes, image filter presets, paint sub-tools, and the
 * before or after side of a stroke patch.
 */
namespace InRef.ViewModels;

public enum RasterBlendMode : byte
{
    Normal,
    Multiply,
    Screen,
    Overlay,
    Darken,
    Lighten
}

public enum RasterImageFilterPreset : byte
{
    Original,
    Vivid,
    Fade,
    Monochrome,
    Sepia,
    Warm,
    Cool,
    Invert
}

public enum RasterPaintSubToolKind : byte
{
    Brush,
    Eraser,
    Selection,
    Smudge,
    Stamp,
    Clone,
    Laser
}

internal enum RasterStrokePatchSide : byte
{
    Before,
    After
}
