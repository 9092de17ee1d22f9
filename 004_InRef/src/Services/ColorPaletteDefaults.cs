namespace InRef.Services;

/// <summary>
/// The colour and gradient swatches a new board starts with, and the rules that keep a board's
/// saved palettes in shape: no repeats, no more than the given counts.
/// </summary>
public static class ColorPaletteDefaults
{
    public static readonly IReadOnlyList<uint> DefaultBoardPaletteArgb =
    [
        0xFFFFFFFF, 0xFFC8C8C8, 0xFF808080, 0xFF404040, 0xFF000000, 0xFFE53935,
        0xFFFF7043, 0xFFFFB300, 0xFFFDD835, 0xFF7CB342, 0xFF43A047, 0xFF00897B,
        0xFF00ACC1, 0xFF1E88E5, 0xFF3949AB, 0xFF8E24AA, 0xFFD81B60, 0xFF8D6E63,
        0xFFFB8C00, 0xFFC0CA33, 0xFF039BE5, 0xFF5E35B1, 0xFF546E7A, 0xFFFFCCBC
    ];

    private static readonly uint[][] DefaultBoardGradientsArgb =
    [
        [0xFFFF512F, 0xFFF09819],
        [0xFF00C6FF, 0xFF0072FF],
        [0xFF11998E, 0xFF38EF7D],
        [0xFF8E2DE2, 0xFF4A00E0],
        [0xFFFFFFFF, 0xFF000000]
    ];

    /// <summary>
    /// The colours without repeats, at most <paramref name="maxCount"/>; null or empty gives the
    /// default palette.
    /// </summary>
    public static List<uint> Normalize(IEnumerable<uint>? values, int maxCount)
    {
        var colors = values?.Distinct().Take(maxCount).ToList();
        return colors is { Count: > 0 } ? colors : DefaultBoardPaletteArgb.Take(maxCount).ToList();
    }

    /// <summary>
    /// Gradients of two or more stops, each cut to <paramref name="maxStops"/>, without repeats,
    /// at most <paramref name="maxGradients"/>; null gives the default gradients.
    /// </summary>
    public static List<List<uint>> NormalizeGradients(IEnumerable<IEnumerable<uint>>? values, int maxGradients, int maxStops)
    {
        var result = new List<List<uint>>();
        foreach (var value in values ?? DefaultBoardGradientsArgb)
        {
            if (result.Count >= maxGradients) break;
            if (ColorGradientPaint.Normalize(value?.Take(maxStops)) is { } gradient
                && !result.Any(existing => existing.SequenceEqual(gradient)))
            {
                result.Add(gradient);
            }
        }

        return result;
    }

    public static bool GradientSequenceEquals(IReadOnlyList<IReadOnlyList<uint>> left, IReadOnlyList<IReadOnlyList<uint>> right)
        => left.Count == right.Count && left.Zip(right).All(pair => pair.First.SequenceEqual(pair.Second));
}
