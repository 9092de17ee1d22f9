// Stand-in for HelixToolkit: a line list as a WPF visual. It holds the segment end points (pairs in
// Points), colour and thickness; it draws nothing itself, since screen-space lines need the renderer.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public sealed class LinesVisual3D : ModelVisual3D
{
    public Point3DCollection Points { get; set; } = new();
    public Color Color { get; set; } = Colors.Black;
    public double Thickness { get; set; } = 1;
}
