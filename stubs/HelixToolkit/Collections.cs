// Stand-in for HelixToolkit: the vertex and index lists the app fills for its meshes.
using System.Numerics;

namespace HelixToolkit;

public sealed class Vector3Collection : List<Vector3>
{
    public Vector3Collection() { }
    public Vector3Collection(int capacity) : base(capacity) { }
    public Vector3Collection(IEnumerable<Vector3> items) : base(items) { }
}

public sealed class Vector2Collection : List<Vector2>
{
    public Vector2Collection() { }
    public Vector2Collection(int capacity) : base(capacity) { }
    public Vector2Collection(IEnumerable<Vector2> items) : base(items) { }
}

public sealed class IntCollection : List<int>
{
    public IntCollection() { }
    public IntCollection(int capacity) : base(capacity) { }
    public IntCollection(IEnumerable<int> items) : base(items) { }
}
