/*
 * Names the gesture kinds the mouse performance harness can refer to, as a private nested enum.
 */
namespace InRef.Services;

public static partial class RealMousePerformanceHarness
{
    private enum RealMouseGesture
    {
        /// <summary>
        /// Members take implicit values from zero, so inserting or reordering them renumbers the
        /// later ones.
        /// </summary>
        Drag,
        Pan,
        PenHover,
        PenDraw,
        BoardBrushDraw,
        ImageBrushDraw,
        ArrowDraw,
        ShapeDraw,
        Zoom,
        ZoomAlternate
    }
}
