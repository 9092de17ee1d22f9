/*
 * Checks the OBJ and STL readers and the portable payload for 3D models, using files written into
 * a per-instance temp folder. The OBJ test covers polygon fanning, negative indices, per-vertex
 * attributes and MTL materials. The STL test builds a binary file and checks that identical
 * corners are merged into one vertex. Malformed input of either kind must throw
 * InvalidDataException. The last test packs an OBJ and its material files into one payload and
 * unpacks it somewhere else.
 */
using System.Numerics;
using System.Text;
using InRef.Services;
using Xunit;

namespace InRef.Tests.Media;

public sealed class Model3DFileReaderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("inref-model-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ObjQuadIsFannedAndTakesItsMaterial()
    {
        // Kd 1 0 0 sets the diffuse colour and d 0.5 sets the opacity; both are asserted below.
        File.WriteAllText(Path.Combine(_dir, "m.mtl"), "newmtl red\nKd 1 0 0\nd 0.5\n");
        // The face's last corner uses -1/-1/-1, which OBJ resolves to the most recently declared
        // element of each kind: vertex 4 (0 1 0), texture coordinate 4 and the only normal.
        var obj = Path.Combine(_dir, "quad.obj");
        File.WriteAllText(obj, "mtllib m.mtl\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n"
            + "vn 0 0 1\nusemtl red\nf 1/1/1 2/2/1 3/3/1 -1/-1/-1\n");

        var data = ObjModelReader.Read(obj);

        var mesh = Assert.Single(data.Meshes);
        // A quad a b c d is fanned from its first corner into (a, b, c) and (a, c, d), giving
        // indices 0 1 2 0 2 3.
        Assert.Equal([0, 1, 2, 0, 2, 3], mesh.Indices);
        Assert.Equal(new Vector3(0, 1, 0), mesh.Positions[3]);
        Assert.Equal(4, mesh.TextureCoordinates!.Count);
        Assert.All(mesh.Normals!, n => Assert.Equal(Vector3.UnitZ, n));
        Assert.Equal(new Vector3(1, 0, 0), data.Materials[mesh.MaterialName!].DiffuseColor);
        Assert.Equal(0.5f, data.Materials["red"].Opacity);
    }

    [Fact]
    public void BinaryStlWeldsSharedCorners()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
        {
            // Binary STL layout: an 80-byte header, a uint32 triangle count, then for each
            // triangle a 12-byte normal, nine floats for the three corners and a 2-byte attribute.
            writer.Write(new byte[80]);
            writer.Write(2u);
            // The two triangles share the corners (0,0,0) and (1,1,0), so six corners weld into
            // four positions.
            float[][] triangles = [[0, 0, 0, 1, 0, 0, 1, 1, 0], [0, 0, 0, 1, 1, 0, 0, 1, 0]];
            foreach (var triangle in triangles)
            {
                writer.Write(new byte[12]);
                foreach (var value in triangle) writer.Write(value);
                writer.Write((ushort)0);
            }
        }
        stream.Position = 0;

        var mesh = Assert.Single(StlModelReader.Read(stream, "two").Meshes);

        Assert.Equal(4, mesh.Positions.Count);
        Assert.Equal([0, 1, 2, 0, 2, 3], mesh.Indices);
    }

    [Fact]
    public void MalformedFilesAreRefused()
    {
        // The face refers to vertex 3 when only two vertices exist.
        Assert.Throws<InvalidDataException>(() => ObjModelReader.Read(new StringReader("v 0 0 0\nv 1 0 0\nf 1 2 3\n"), null));
        // A coordinate that is not a number.
        Assert.Throws<InvalidDataException>(() => ObjModelReader.Read(new StringReader("v 0 zero 0\n"), null));
        // 84-byte header promising one triangle, with the triangle missing.
        var truncated = new byte[84];
        truncated[80] = 1;
        Assert.Throws<InvalidDataException>(() => StlModelReader.Read(new MemoryStream(truncated), "cut"));
        // An ASCII STL facet with only two vertices that stops before endfacet and endsolid.
        Assert.Throws<InvalidDataException>(() => StlModelReader.Read(
            new MemoryStream(Encoding.ASCII.GetBytes("solid s\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 1 0 0\nendloop\n")), "s"));
    }

    [Fact]
    public void ObjWithMaterialFilesTravelsAsOnePayload()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "tex"));
        File.WriteAllBytes(Path.Combine(_dir, "tex", "a.png"), [1, 2, 3]);
        // map_Kd has an option (-s 1 1 1) before its path, and map_Ks points outside the model
        // folder. The test only checks that tex/a.png is carried along.
        File.WriteAllText(Path.Combine(_dir, "m.mtl"), "newmtl a\nmap_Kd -s 1 1 1 tex/a.png\nmap_Ks ../outside.png\n");
        var obj = Path.Combine(_dir, "m.obj");
        File.WriteAllText(obj, "mtllib m.mtl\nv 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
        var stl = Path.Combine(_dir, "s.stl");
        File.WriteAllText(stl, "solid s\nendsolid s\n");

        var payload = Model3DIngressPolicy.CreatePortableModelPayload(obj);
        // Unpacking for out/x.obj writes the files into a sibling folder, out/x.model, and returns
        // the path of the original OBJ name inside it.
        var primary = Model3DIngressPolicy.MaterializePortableModelPayload(payload, Path.Combine(_dir, "out", "x.obj"));

        Assert.True(Model3DIngressPolicy.IsPortableModelPayload(payload));
        Assert.Equal(Path.Combine(_dir, "out", "x.model", "m.obj"), primary);
        Assert.Equal(File.ReadAllBytes(obj), File.ReadAllBytes(primary));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(_dir, "out", "x.model", "tex", "a.png")));
        // An STL path does not yield a portable payload.
        Assert.False(Model3DIngressPolicy.IsPortableModelPayload(Model3DIngressPolicy.CreatePortableModelPayload(stl)));
    }
}
