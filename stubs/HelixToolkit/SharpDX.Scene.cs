// Stand-in for HelixToolkit: the renderer-side scene data (mesh buffers, textures, render settings).
// No GPU work happens here; the types hold what the app gives them.
using System.IO;
using HelixToolkit.Geometry;
using HelixToolkit.SharpDX.Utilities;
using Format = SharpDX.DXGI.Format;

namespace HelixToolkit.SharpDX;

/// <summary>Triangle mesh data in renderer form: one normal, UV, tangent and bitangent per position.</summary>
public sealed class MeshGeometry3D
{
    public Vector3Collection? Positions { get; set; }
    public IntCollection? Indices { get; set; }
    public Vector3Collection? Normals { get; set; }
    public Vector2Collection? TextureCoordinates { get; set; }
    public Vector3Collection? Tangents { get; set; }
    public Vector3Collection? BiTangents { get; set; }

    /// <summary>Copies every buffer into <paramref name="target"/>, so the two meshes share no list.</summary>
    public void AssignTo(MeshGeometry3D target)
    {
        ArgumentNullException.ThrowIfNull(target);
        target.Positions = Positions is null ? null : new Vector3Collection(Positions);
        target.Indices = Indices is null ? null : new IntCollection(Indices);
        target.Normals = Normals is null ? null : new Vector3Collection(Normals);
        target.TextureCoordinates = TextureCoordinates is null ? null : new Vector2Collection(TextureCoordinates);
        target.Tangents = Tangents is null ? null : new Vector3Collection(Tangents);
        target.BiTangents = BiTangents is null ? null : new Vector3Collection(BiTangents);
    }
}

public static class Converter
{
    public static MeshGeometry3D ToMeshGeometry3D(MeshBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        return new MeshGeometry3D
        {
            Positions = new Vector3Collection(builder.Positions),
            Normals = new Vector3Collection(builder.Normals),
            TextureCoordinates = new Vector2Collection(builder.TextureCoordinates),
            Indices = new IntCollection(builder.TriangleIndices)
        };
    }
}

/// <summary>Texture pixels as loaded for upload: raw bytes, their DXGI format and size.</summary>
public sealed class TextureInfo
{
    public TextureInfo(byte[] textureRaw, Format pixelFormat, int width, int height)
    {
        TextureRaw = textureRaw;
        PixelFormat = pixelFormat;
        Width = width;
        Height = height;
    }

    public byte[] TextureRaw { get; }
    public Format PixelFormat { get; }
    public int Width { get; }
    public int Height { get; }
}

/// <summary>A texture given either as raw pixels or as a file (read when loaded).</summary>
public sealed class TextureModel
{
    private readonly byte[]? _pixels;
    private readonly Format _format;
    private readonly int _width;
    private readonly int _height;
    private readonly string? _path;

    public TextureModel(byte[] pixels, Format format, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        _pixels = pixels;
        _format = format;
        _width = width;
        _height = height;
    }

    private TextureModel(string path) => _path = path;

    /// <summary>A texture read from <paramref name="path"/> when loaded; null when the file is absent.</summary>
    public static TextureModel? Create(string path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? new TextureModel(Path.GetFullPath(path)) : null;

    public TextureInfo Load()
    {
        if (_pixels is not null)
            return new TextureInfo(_pixels, _format, _width, _height);
        var bytes = File.ReadAllBytes(_path!);
        // DDS files carry their size (height at 12, width at 16) and, with a DX10 header, their DXGI format at 128.
        if (bytes.Length >= 20 && BitConverter.ToUInt32(bytes, 0) == 0x20534444u)
        {
            var height = BitConverter.ToInt32(bytes, 12);
            var width = BitConverter.ToInt32(bytes, 16);
            var format = bytes.Length >= 132 && BitConverter.ToUInt32(bytes, 84) == 0x30315844u
                ? (Format)BitConverter.ToInt32(bytes, 128)
                : Format.Unknown;
            return new TextureInfo(bytes, format, width, height);
        }
        return new TextureInfo(bytes, Format.Unknown, 0, 0);
    }

    /// <summary>Ends a Load. The stand-in keeps its pixels in managed arrays, so there is nothing to release.</summary>
    public void Complete(TextureInfo info, bool succeeded) => ArgumentNullException.ThrowIfNull(info);
}

/// <summary>A byte RGBA colour.</summary>
public readonly record struct Color(byte R, byte G, byte B, byte A);

/// <summary>Renderer-side cameras; the app only names them.</summary>
public sealed class PerspectiveCamera { }

public sealed class OrthographicCamera { }

public enum MSAALevel
{
    Disable = 0,
    Four = 4,
    X4 = Four
}

public enum FXAALevel
{
    None
}

public enum OITRenderType
{
    None
}

public enum RenderType
{
    Opaque,
    Transparent
}

/// <summary>Whether the render target is ready to draw into.</summary>
public sealed class RenderBuffer
{
    public bool Initialized { get; internal set; }
}

/// <summary>Draws a viewport's frames on request and reports each frame and failure.</summary>
public interface IRenderHost
{
    event EventHandler? Rendered;
    event EventHandler<RelayExceptionEventArgs>? ExceptionOccurred;
    RenderBuffer? RenderBuffer { get; }
    void InvalidateRender();
    bool UpdateAndRender();
}
