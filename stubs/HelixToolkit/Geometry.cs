// Stand-in for HelixToolkit: collects triangles for a mesh before it is converted to a MeshGeometry3D.
using System.Numerics;

namespace HelixToolkit.Geometry;

public sealed class MeshBuilder
{
    public Vector3Collection Positions { get; } = new();
    public Vector3Collection Normals { get; } = new();
    public Vector2Collection TextureCoordinates { get; } = new();
    public IntCollection TriangleIndices { get; } = new();

    /// <summary>Adds the quad p0-p1-p2-p3 as two triangles sharing the p0-p2 diagonal, with its face normal.</summary>
    public void AddQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        var first = Positions.Count;
        var normal = Vector3.Cross(p1 - p0, p2 - p0);
        normal = normal.LengthSquared() > 0 ? Vector3.Normalize(normal) : Vector3.UnitY;
        Positions.AddRange([p0, p1, p2, p3]);
        Normals.AddRange([normal, normal, normal, normal]);
        TextureCoordinates.AddRange([new(0, 1), new(1, 1), new(1, 0), new(0, 0)]);
        TriangleIndices.AddRange([first, first + 1, first + 2, first, first + 2, first + 3]);
    }
}
