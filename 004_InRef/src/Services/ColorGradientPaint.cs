using System.Windows;
using System.Windows.Media;

namespace InRef.Services;

/// <summary>
/// Colour gradients kept as lists of packed 0xAARRGGBB stops, spaced evenly from the first stop
/// (offset 0) to the last (offset 1).
/// </summary>
public static class ColorGradientPaint
{
    /// <summary>A copy of the stops, or null when there are fewer than two (no gradient).</summary>
    public static List<uint>? Normalize(IEnumerable<uint>? values)
    {
        if (values is null) return null;
        var stops = values.ToList();
        return stops.Count >= 2 ? stops : null;
    }

    /// <summary>True when both hold the same stops in the same order; null and empty are equal.</summary>
    public static bool SequenceEquals(IEnumerable<uint>? left, IEnumerable<uint>? right)
        => (left ?? []).SequenceEqual(right ?? []);

    /// <summary>
    /// The colour at <paramref name="progress"/> (clamped to 0..1) along the stops, each channel
    /// interpolated linearly between its two neighbouring stops.
    /// </summary>
    public static uint SampleArgb(IReadOnlyList<uint>? stops, double progress)
    {
        if (stops is null || stops.Count == 0) return 0;
        if (stops.Count == 1 || double.IsNaN(progress)) return stops[0];
        var position = Math.Clamp(progress, 0, 1) * (stops.Count - 1);
        var index = Math.Min((int)position, stops.Count - 2);
        var t = position - index;
        uint from = stops[index], to = stops[index + 1];
        uint result = 0;
        for (var shift = 0; shift < 32; shift += 8)
        {
            double a = (from >> shift) & 0xFF, b = (to >> shift) & 0xFF;
            result |= (uint)Math.Round(a + (b - a) * t) << shift;
        }

        return result;
    }

    /// <summary>A frozen linear gradient brush from start to end with the stops evenly spaced.</summary>
    public static LinearGradientBrush CreateBrush(
        IReadOnlyList<uint> stops,
        Point start,
        Point end,
        BrushMappingMode mappingMode = BrushMappingMode.RelativeToBoundingBox,
        double opacity = 1d)
    {
        var collection = new GradientStopCollection(stops.Count);
        for (var i = 0; i < stops.Count; i++)
        {
            var argb = stops[i];
            collection.Add(new GradientStop(
                Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb),
                stops.Count == 1 ? 0 : (double)i / (stops.Count - 1)));
        }

        var brush = new LinearGradientBrush(collection, start, end)
        {
            MappingMode = mappingMode,
            Opacity = Math.Clamp(opacity, 0, 1)
        };
        brush.Freeze();
        return brush;
    }
}
