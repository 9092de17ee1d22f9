/*
 * Gets and sets a flat palette of ARGB colours as uint values, plus a list of gradient palettes.
 */
using System.Collections.Generic;

namespace InRef.Services;

public interface IColorPaletteHost
{
    IEnumerable<uint> ColorPaletteArgb { get; }
    IEnumerable<IEnumerable<uint>> ColorGradientPaletteArgb { get; }
    void SetColorPalette(IEnumerable<uint> values);
    void SetColorGradientPalette(IEnumerable<IEnumerable<uint>> values);
}
