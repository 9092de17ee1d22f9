/*
 * Builds a WPF matrix that mirrors an image item by its flip flags, then rotates it about the
 * origin.
 */
using System.Windows;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Controls;

internal static class BoardMediaReflection
{
    internal static Matrix CreateMatrix(
        ImageItemViewModel item,
        double rotation)
    {
        var matrix = new Matrix(
            item.FlipHorizontal ? -1 : 1,
            0,
            0,
            item.FlipVertical ? -1 : 1,
            0,
            0);

        // Rotate appends to the matrix, so the flip comes first; the angle is in degrees.
        matrix.Rotate(rotation);

        return matrix;
    }
}
