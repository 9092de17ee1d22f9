/*
 * Image warp handles. The eight handles run clockwise from TopLeft and alternate corners and
 * edges. None is zero, for no handle.
 */
using System.Windows;
using System.Windows.Media;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;
using MediaPoint = System.Windows.Point;
using MediaVector = System.Windows.Vector;
using SharpDXPlane = SharpDX.Plane;
using SharpDXVector3 = SharpDX.Vector3;

namespace InRef.Tools.Transform;

internal enum ImageWarpHandle : byte
{
    None,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left
}
