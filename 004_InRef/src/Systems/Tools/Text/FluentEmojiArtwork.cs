/*
 * Loads an embedded Fluent emoji SVG for a glyph and turns it into frozen WPF geometries,
 * returning an empty array when no resource matches. Each clipPath is first collapsed into the
 * union of its child shapes and stored by id. Visit then walks the tree, skipping defs and
 * intersecting nested clips, and passes each leaf element to Shape. Shape builds the geometry,
 * widens strokes and applies a rotate transform.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;
using Pen = System.Windows.Media.Pen;

namespace InRef.Systems.Tools.Text;

internal static class FluentEmojiArtwork
{
    internal static Geometry[] LoadShapes(string glyph)
    {
        // Variation selectors U+FE0E and U+FE0F are dropped and the other code points are joined
        // as lowercase hex. For example, U+2764 U+FE0F gives "2764", and U+1F44D U+1F3FB gives
        // "1f44d-1f3fb".
        var fileName = string.Join("-", glyph.EnumerateRunes()
            .Where(rune => rune.Value is not (0xFE0E or 0xFE0F))
            .Select(rune => rune.Value.ToString("x", CultureInfo.InvariantCulture)));
        using var stream = typeof(FluentEmojiArtwork).Assembly.GetManifestResourceStream($"InRef.FluentEmoji.{fileName}.svg");
        if (stream is null) return Array.Empty<Geometry>();
        // DTD processing is prohibited and no resolver is set, so the SVG cannot pull in external
        // entities.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(stream, settings);
        var root = XDocument.Load(reader).Root ?? throw new InvalidDataException("Empty Fluent SVG.");
        // ToDictionary throws on a duplicate or missing id.
        var clips = root.Descendants()
            .Where(element => element.Name.LocalName == "clipPath")
            .ToDictionary(element => ((string?)element.Attribute("id"))!, element =>
                Combine(element.Elements().Select(Shape)));

        var shapes = new List<Geometry>();
        Visit(root, null, shapes, clips);
        return shapes.ToArray();
    }

    private static void Visit(XElement element, Geometry? inheritedClip, List<Geometry> shapes, Dictionary<string, Geometry> clips)
    {
        var name = element.Name.LocalName;
        if (name == "defs") return;

        var clip = inheritedClip;
        if (element.Attribute("clip-path")?.Value is { } reference)
        {
            // Strips the five-character "url(#" prefix and the closing parenthesis, so "url(#a)"
            // looks up "a".
            var clipGeometry = clips[reference[5..^1]];
            clip = clip is null ? clipGeometry : Geometry.Combine(clip, clipGeometry, GeometryCombineMode.Intersect, null);
        }

        if (name is "svg" or "g")
        {
            foreach (var child in element.Elements()) Visit(child, clip, shapes, clips);
            return;
        }

        var geometry = Shape(element);
        if (clip is not null)
            geometry = Geometry.Combine(geometry, clip, GeometryCombineMode.Intersect, null);
        geometry.Freeze();
        if (!geometry.Bounds.IsEmpty) shapes.Add(geometry);
    }

    private static Geometry Shape(XElement element)
    {
        var geometry = element.Name.LocalName switch
        {
            "path" => Geometry.Parse((((string?)element.Attribute("fill-rule")) == "evenodd" ? "F0 " : "F1 ") + (string)element.Attribute("d")!),
            "rect" => new RectangleGeometry(new Rect(Number("x"), Number("y"), Number("width"), Number("height")), Number("rx", Number("ry")), Number("ry", Number("rx"))),
            "circle" => new EllipseGeometry(new Point(Number("cx"), Number("cy")), Number("r"), Number("r")),
            "ellipse" => new EllipseGeometry(new Point(Number("cx"), Number("cy")), Number("rx"), Number("ry")),
            _ => throw new InvalidDataException($"Unsupported Fluent SVG element: {element.Name}")
        };

        if ((string?)element.Attribute("stroke") is { } stroke and not "none")
        {
            // Stroke width defaults to 1. The outline replaces the shape when fill is absent or
            // "none", and is unioned with it otherwise.
            var widened = geometry.GetWidenedPathGeometry(new Pen(Brushes.Black, Number("stroke-width", 1)));
            geometry = (string?)element.Attribute("fill") is null or "none" ? widened : Geometry.Combine(geometry, widened, GeometryCombineMode.Union, null);
        }

        if (element.Attribute("transform")?.Value is { } transform)
        {
            if (!transform.StartsWith("rotate(", StringComparison.Ordinal) || !transform.EndsWith(')'))
                throw new InvalidDataException("Unsupported Fluent transform: " + transform);
            // Only a rotate is accepted. "rotate(45 8 8)" gives [45, 8, 8] and rotates about
            // (8,8), while "rotate(45)" rotates about the origin.
            var parts = transform[7..^1].Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
            geometry.Transform = new RotateTransform(parts[0], parts.Length == 3 ? parts[1] : 0, parts.Length == 3 ? parts[2] : 0);
        }
        return geometry;

        double Number(string name, double fallback = 0)
            => element.Attribute(name) is { } attribute ? double.Parse(attribute.Value, CultureInfo.InvariantCulture) : fallback;
    }

    private static Geometry Combine(IEnumerable<Geometry> shapes)
    {
        Geometry result = Geometry.Empty;
        foreach (var shape in shapes)
            result = Geometry.Combine(result, shape, GeometryCombineMode.Union, null);
        return result;
    }
}
