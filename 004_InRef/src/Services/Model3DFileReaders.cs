/*
 * Reads OBJ and STL model files into ModelFileData, which is a list of triangle meshes (positions,
 * optional normals and UVs, indices) plus, for OBJ, the materials of the .mtl libraries the file
 * references. ObjModelReader walks the file line by line and keeps file-wide pools of v, vt and vn
 * entries. MeshBuilder copies the entries each face refers to into that mesh's own vertex lists,
 * and o, g or usemtl ends the current builder so the next face opens a new mesh. StlModelReader
 * buffers the whole stream, decides between binary and ASCII, and welds equal positions into
 * shared vertices. Bad content surfaces as InvalidDataException.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace InRef.Services;

/// <summary>
/// One triangle list read from a model file. Normals and UVs are either given for every position or
/// absent (null); UVs are as the file holds them (OBJ: V grows upwards).
/// </summary>
internal sealed class ModelMeshData
{
    internal string Name { get; init; } = string.Empty;
    internal string? MaterialName { get; init; }
    internal List<Vector3> Positions { get; } = new();
    /// <summary>
    /// Settable because MeshBuilder replaces the list with null once any corner lacks a normal;
    /// TextureCoordinates works the same way.
    /// </summary>
    internal List<Vector3>? Normals { get; set; }
    internal List<Vector2>? TextureCoordinates { get; set; }
    internal List<int> Indices { get; } = new();
}

/// <summary>A material of an OBJ material library (.mtl); map paths are resolved against the library's folder.</summary>
internal sealed class ModelMaterialData
{
    internal ModelMaterialData(string name) => Name = name;

    internal string Name { get; }
    /// <summary>
    /// Mid grey and full opacity are what a material keeps when its library has no Kd, d or Tr
    /// line.
    /// </summary>
    internal Vector3 DiffuseColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    internal float Opacity { get; set; } = 1f;
    internal string? DiffuseMapPath { get; set; }
    internal Vector3? SpecularColor { get; set; }
    internal float SpecularPower { get; set; }
    internal Vector3? EmissiveColor { get; set; }
    internal string? EmissiveMapPath { get; set; }
}

/// <summary>
/// The result of one read; STL files fill only Meshes.
/// </summary>
internal sealed class ModelFileData
{
    internal List<ModelMeshData> Meshes { get; } = new();
    /// <summary>
    /// Keys are compared exactly, so a usemtl name must match its newmtl name case for case; a
    /// later newmtl with the same name replaces the earlier one.
    /// </summary>
    internal Dictionary<string, ModelMaterialData> Materials { get; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Reads Wavefront OBJ: v, vt, vn, f (polygons are fanned into triangles, negative indices count
/// back from the last element), o/g/usemtl (each starts a new mesh) and mtllib. Unknown statements
/// are skipped; a bad number, a face with fewer than three corners or an index out of range throws
/// InvalidDataException naming the line.
/// </summary>
internal static class ObjModelReader
{
    internal static ModelFileData Read(string path)
    {
        // The model's own folder, so relative mtllib names resolve next to the model file rather
        // than against the working directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
        using var reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return Read(reader, directory);
    }

    /// <summary>Reads OBJ text; material libraries are looked up in <paramref name="directory"/> (none when null).</summary>
    internal static ModelFileData Read(TextReader reader, string? directory)
    {
        // These pools span the whole file, so a face in any group can index vertices written
        // before it in any other group.
        var result = new ModelFileData();
        var positions = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        // Null means the next face must open a new mesh; builders are created lazily, so a group
        // or usemtl with no faces leaves no mesh.
        MeshBuilder? current = null;
        var groupName = string.Empty;
        string? materialName = null;
        var lineNumber = 0;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Blank and comment lines are counted too, so error messages match the line numbers
            // shown in an editor.
            lineNumber++;
            var tokens = Tokenize(line);
            if (tokens.Length == 0) continue;
            switch (tokens[0])
            {
                case "v":
                    positions.Add(ReadVector3(tokens, lineNumber));
                    break;
                case "vn":
                    normals.Add(ReadVector3(tokens, lineNumber));
                    break;
                // A vt with only U gets V = 0, and any third coordinate is ignored.
                case "vt":
                    uvs.Add(new Vector2(
                        ReadFloat(tokens, 1, lineNumber),
                        tokens.Length > 2 ? ReadFloat(tokens, 2, lineNumber) : 0f));
                    break;
                case "o":
                case "g":
                    // Multi-word names are rejoined with single spaces, e.g. "g  left   arm"
                    // becomes "left arm".
                    groupName = tokens.Length > 1 ? string.Join(' ', tokens, 1, tokens.Length - 1) : string.Empty;
                    current = null;
                    break;
                case "usemtl":
                    // A bare usemtl clears the material for the faces that follow.
                    materialName = tokens.Length > 1 ? tokens[1] : null;
                    current = null;
                    break;
                case "mtllib":
                    // The TextReader overload may pass a null directory, and then material
                    // libraries are not read.
                    if (directory is null) break;
                    // The raw line is passed rather than the tokens so a library name containing
                    // spaces can survive whole.
                    foreach (var library in ReadReferences(line, "mtllib"))
                    {
                        var libraryPath = Path.Combine(directory, library);
                        // A missing library is skipped without error; every library found adds its
                        // materials to the same dictionary.
                        if (File.Exists(libraryPath))
                            ReadMaterialLibrary(libraryPath, result.Materials);
                    }
                    break;
                case "f":
                    // The keyword plus at least three corner tokens is needed.
                    if (tokens.Length < 4)
                        throw new InvalidDataException($"OBJ line {lineNumber}: a face needs at least three corners.");
                    if (current is null)
                    {
                        current = new MeshBuilder(groupName, materialName);
                        result.Meshes.Add(current.Mesh);
                    }
                    // All corners are resolved before any triangle is added, so an index error
                    // throws before this face adds any indices.
                    var corners = new int[tokens.Length - 1];
                    for (var i = 1; i < tokens.Length; i++)
                        corners[i - 1] = current.AddCorner(tokens[i], positions, uvs, normals, lineNumber);
                    // Fan triangulation from the first corner: a pentagon c0..c4 gives (c0,c1,c2),
                    // (c0,c2,c3) and (c0,c3,c4), which is n - 2 triangles for n corners.
                    for (var i = 1; i + 1 < corners.Length; i++)
                        current.Mesh.Indices.AddRange([corners[0], corners[i], corners[i + 1]]);
                    break;
            }
        }

        result.Meshes.RemoveAll(mesh => mesh.Indices.Count == 0);
        return result;
    }

    /// <summary>The file names a statement such as "mtllib a.mtl b.mtl" lists, in order.</summary>
    internal static IEnumerable<string> ReadReferences(string line, string keyword)
    {
        var rest = line.Trim();
        // Returns nothing when the line does not begin with the keyword.
        if (!rest.StartsWith(keyword, StringComparison.Ordinal)) yield break;
        rest = rest[keyword.Length..].Trim();
        // A name with spaces is written whole when the line names one file ending in .mtl.
        if (rest.EndsWith(".mtl", StringComparison.OrdinalIgnoreCase) && rest.Count(c => c == '.') == 1)
        {
            yield return rest;
            yield break;
        }
        // A null separator array splits on any whitespace.
        foreach (var name in rest.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            yield return name;
    }

    /// <summary>
    /// Reads newmtl blocks: Kd, d / Tr, Ks, Ns, Ke, map_Kd and map_Ke. A map is the last token of its
    /// line (options come first) and is kept only when the file exists.
    /// </summary>
    internal static void ReadMaterialLibrary(string path, IDictionary<string, ModelMaterialData> materials)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
        ModelMaterialData? material = null;
        var lineNumber = 0;
        foreach (var line in File.ReadLines(path))
        {
            lineNumber++;
            var tokens = Tokenize(line);
            if (tokens.Length == 0) continue;
            if (tokens[0] == "newmtl")
            {
                // A newmtl without a name is stored under the empty name.
                material = new ModelMaterialData(tokens.Length > 1 ? tokens[1] : string.Empty);
                materials[material.Name] = material;
                continue;
            }
            // Statements before the first newmtl have no material to apply to and are ignored.
            if (material is null) continue;
            // Property keywords match in any case ("Kd", "KD"), while newmtl is matched exactly
            // above.
            switch (tokens[0].ToLowerInvariant())
            {
                case "kd": material.DiffuseColor = ReadVector3(tokens, lineNumber); break;
                case "ks": material.SpecularColor = ReadVector3(tokens, lineNumber); break;
                case "ke": material.EmissiveColor = ReadVector3(tokens, lineNumber); break;
                case "ns": material.SpecularPower = ReadFloat(tokens, 1, lineNumber); break;
                // d and Tr both write Opacity, so the later line wins. Tr 0.25 gives 0.75, and d
                // 1.5 is clamped to 1.
                case "d": material.Opacity = Math.Clamp(ReadFloat(tokens, 1, lineNumber), 0f, 1f); break;
                case "tr": material.Opacity = Math.Clamp(1f - ReadFloat(tokens, 1, lineNumber), 0f, 1f); break;
                // A map line whose file does not exist sets the path back to null, clearing any
                // earlier map for that material.
                case "map_kd": material.DiffuseMapPath = ResolveMap(directory, tokens); break;
                case "map_ke": material.EmissiveMapPath = ResolveMap(directory, tokens); break;
            }
        }
    }

    private static string? ResolveMap(string directory, string[] tokens)
    {
        if (tokens.Length < 2) return null;
        // Taking the last token skips options, e.g. "map_Kd -s 2 2 1 tex.png" gives tex.png, but
        // it also cuts a spaced file name down to its last word. Backslashes become the platform
        // separator, and a rooted token replaces the directory in Path.Combine.
        var candidate = Path.GetFullPath(Path.Combine(directory, tokens[^1].Replace('\\', Path.DirectorySeparatorChar)));
        return File.Exists(candidate) ? candidate : null;
    }

    private static string[] Tokenize(string line)
    {
        // Everything from the first # is dropped, so a # inside a name truncates that name.
        var comment = line.IndexOf('#');
        if (comment >= 0) line = line[..comment];
        return line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    }

    private static Vector3 ReadVector3(string[] tokens, int lineNumber) =>
        new(ReadFloat(tokens, 1, lineNumber), ReadFloat(tokens, 2, lineNumber), ReadFloat(tokens, 3, lineNumber));

    /// <summary>
    /// Parses with the invariant culture so "1.5" reads the same in every locale. A missing token,
    /// NaN or infinity throws, e.g. "v 1 2" fails at position 3.
    /// </summary>
    private static float ReadFloat(string[] tokens, int index, int lineNumber)
    {
        if (index >= tokens.Length
            || !float.TryParse(tokens[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !float.IsFinite(value))
        {
            throw new InvalidDataException($"OBJ line {lineNumber}: '{tokens[0]}' needs a finite number at position {index}.");
        }
        return value;
    }

    /// <summary>Builds one mesh, reusing an output vertex for each repeated v/vt/vn triple.</summary>
    private sealed class MeshBuilder
    {
        /// <summary>
        /// Maps a (position, uv, normal) index triple to its output vertex, with -1 for an absent
        /// uv or normal.
        /// </summary>
        private readonly Dictionary<(int Position, int Uv, int Normal), int> _vertices = new();
        /// <summary>
        /// These flags only ever go from true to false; after a mesh loses UVs or normals, it never
        /// gets them back.
        /// </summary>
        private bool _allUvs = true;
        private bool _allNormals = true;

        internal MeshBuilder(string name, string? materialName)
        {
            // The lists start empty, not null, so they can grow in step with Positions until some
            // corner lacks the component.
            Mesh = new ModelMeshData { Name = name, MaterialName = materialName, Normals = new(), TextureCoordinates = new() };
        }

        internal ModelMeshData Mesh { get; }

        internal int AddCorner(string corner, List<Vector3> positions, List<Vector2> uvs, List<Vector3> normals, int lineNumber)
        {
            // A corner may be "3", "3/5", "3//7" or "3/5/7"; in "3//7" the empty middle part
            // resolves to no UV.
            var parts = corner.Split('/');
            var position = ResolveIndex(parts[0], positions.Count, lineNumber)
                ?? throw new InvalidDataException($"OBJ line {lineNumber}: a face corner has no position index.");
            var uv = parts.Length > 1 ? ResolveIndex(parts[1], uvs.Count, lineNumber) : null;
            var normal = parts.Length > 2 ? ResolveIndex(parts[2], normals.Count, lineNumber) : null;
            // "3" and "3//" produce the same key, (2, -1, -1), and share a vertex.
            var key = (position, uv ?? -1, normal ?? -1);
            // A repeated triple returns its first vertex before the flags are touched, which is
            // correct because the key is identical.
            if (_vertices.TryGetValue(key, out var existing)) return existing;

            var index = Mesh.Positions.Count;
            _vertices.Add(key, index);
            Mesh.Positions.Add(positions[position]);
            // A mesh keeps UVs (or normals) only if every corner names one.
            _allUvs &= uv is not null;
            _allNormals &= normal is not null;
            // While a flag holds, the list has exactly one entry per position, so the new entry
            // lines up with the new position at index.
            if (_allUvs) Mesh.TextureCoordinates!.Add(uvs[uv!.Value]);
            else Mesh.TextureCoordinates = null;
            if (_allNormals) Mesh.Normals!.Add(normals[normal!.Value]);
            else Mesh.Normals = null;
            return index;
        }

        /// <summary>
        /// Resolves a 1-based index or one counting back from the end. With 10 entries read so far,
        /// 4 gives 3, -1 gives 9, -10 gives 0, and -11 throws. 0 is never valid, and empty text
        /// returns null.
        /// </summary>
        private static int? ResolveIndex(string text, int count, int lineNumber)
        {
            if (text.Length == 0) return null;
            if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) || value == 0)
                throw new InvalidDataException($"OBJ line {lineNumber}: '{text}' is not a valid index.");
            var index = value > 0 ? value - 1 : count + value;
            if (index < 0 || index >= count)
                throw new InvalidDataException($"OBJ line {lineNumber}: index {value} is out of range (1..{count}).");
            return index;
        }
    }
}

/// <summary>
/// Reads STL, binary (80-byte header, triangle count, 50 bytes per triangle) or ASCII ("solid …
/// vertex x y z …"). Equal positions are welded into one vertex; the facet normals are not used.
/// A truncated or malformed file throws InvalidDataException.
/// </summary>
internal static class StlModelReader
{
    internal static ModelFileData Read(string path)
    {
        using var stream = File.OpenRead(path);
        return Read(stream, Path.GetFileNameWithoutExtension(path));
    }

    internal static ModelFileData Read(Stream stream, string name)
    {
        // The whole stream is buffered. GetBuffer avoids a copy, but its array can be longer than
        // the data, so the span is cut to Length.
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
        var mesh = new ModelMeshData { Name = name };
        // Welding keys on exact Vector3 equality, so positions that differ in the last bit stay
        // separate vertices.
        var welded = new Dictionary<Vector3, int>();
        void Add(Vector3 position)
        {
            // Non-finite coordinates throw here, for both the binary and the ASCII paths.
            if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z))
                throw new InvalidDataException("The STL file holds a vertex that is not a finite number.");
            if (!welded.TryGetValue(position, out var index))
            {
                index = mesh.Positions.Count;
                welded.Add(position, index);
                mesh.Positions.Add(position);
            }
            mesh.Indices.Add(index);
        }

        if (IsBinary(bytes))
        {
            var count = BitConverter.ToUInt32(bytes[80..84]);
            for (var triangle = 0; triangle < count; triangle++)
            {
                // Each 50-byte record holds a 12-byte normal (skipped by the + 12), three 12-byte
                // vertices and a 2-byte attribute, so triangle 0's first vertex starts at byte 96.
                // IsBinary has already matched the length to the count, so no read runs past the
                // end.
                var offset = 84 + triangle * 50 + 12;
                for (var corner = 0; corner < 3; corner++, offset += 12)
                    Add(new Vector3(
                        BitConverter.ToSingle(bytes[offset..]),
                        BitConverter.ToSingle(bytes[(offset + 4)..]),
                        BitConverter.ToSingle(bytes[(offset + 8)..])));
            }
        }
        else
        {
            // Bytes outside ASCII decode to '?', which fails number parsing if they occur inside a
            // vertex line.
            ReadAscii(Encoding.ASCII.GetString(bytes), Add);
        }

        var result = new ModelFileData();
        // A file with no triangles yields a result with no meshes.
        if (mesh.Indices.Count > 0) result.Meshes.Add(mesh);
        return result;
    }

    /// <summary>Binary when the length matches the triangle count exactly; otherwise it must be ASCII.</summary>
    private static bool IsBinary(ReadOnlySpan<byte> bytes)
    {
        // The exact-length test runs first because binary headers may also begin with "solid". Two
        // triangles must be exactly 84 + 100 = 184 bytes, and the long arithmetic keeps a huge
        // count from overflowing.
        if (bytes.Length >= 84 && 84L + 50L * BitConverter.ToUInt32(bytes[80..84]) == bytes.Length)
            return true;
        // Only the first 512 bytes, after leading whitespace, are checked for the solid keyword.
        var start = Encoding.ASCII.GetString(bytes[..Math.Min(bytes.Length, 512)]).TrimStart();
        if (start.StartsWith("solid", StringComparison.OrdinalIgnoreCase))
            return false;
        // This also covers files shorter than 84 bytes that do not start with "solid".
        throw new InvalidDataException("The STL file is neither ASCII nor a complete binary STL.");
    }

    private static void ReadAscii(string text, Action<Vector3> add)
    {
        var corners = 0;
        var lineNumber = 0;
        // Splitting on \n leaves \r at line ends, and the whitespace split below removes it.
        foreach (var rawLine in text.Split('\n'))
        {
            lineNumber++;
            var tokens = rawLine.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) continue;
            // Only vertex and endloop lines matter; facet normal, outer loop and endsolid lines
            // fall through.
            switch (tokens[0].ToLowerInvariant())
            {
                case "vertex":
                    if (tokens.Length < 4 || !TryParse(tokens[1], out var x) || !TryParse(tokens[2], out var y) || !TryParse(tokens[3], out var z))
                        throw new InvalidDataException($"STL line {lineNumber}: a vertex needs three numbers.");
                    add(new Vector3(x, y, z));
                    corners++;
                    break;
                case "endloop":
                    // This checks the running vertex total, which must be a multiple of three at
                    // every endloop.
                    if (corners % 3 != 0)
                        throw new InvalidDataException($"STL line {lineNumber}: a facet must have three vertices.");
                    break;
            }
        }
        // Catches a final facet that has no endloop before the text ends.
        if (corners % 3 != 0)
            throw new InvalidDataException("The STL file ends inside a facet.");
    }

    /// <summary>
    /// Finiteness is not checked here; Add rejects NaN and infinity after parsing.
    /// </summary>
    private static bool TryParse(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
