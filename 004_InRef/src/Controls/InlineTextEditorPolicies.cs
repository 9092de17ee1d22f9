/*
 * Holds three separate helpers for the inline text editor. The first turns a pointer position into
 * a caret index at a grapheme-cluster boundary. The second grows the editor's size to fit its
 * content, and the third computes the popup rectangle that contains a rotated editor.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace InRef.Controls;

/// <summary>
/// Maps a pointer position inside the inline text editor to a caret index that
/// never splits a grapheme cluster.
/// </summary>
internal static class InlineTextCaretPolicy
{
    /// <summary>
    /// An alpha-1 black brush is almost invisible, but as a painted background it still lets the
    /// area receive pointer hit tests.
    /// </summary>
    internal static Brush HitTestBackground { get; } = CreateHitTestBackground();

    internal static int GetInsertionIndex(TextBox editor, Point point)
    {
        string text = editor.Text ?? string.Empty;
        // Empty text always gives index 0, and -1 is returned whenever WPF cannot resolve a
        // character or caret rectangle.
        if (text.Length == 0)
            return 0;

        int characterIndex = editor.GetCharacterIndexFromPoint(point, true);
        if (characterIndex < 0)
            return -1;

        // The cluster starts are sorted, so a miss in the binary search gives the start of the
        // cluster that holds the character. For starts [0,2] and character 1, ~result is 1, minus
        // 1 gives cluster 0, which spans 0..2.
        int[] clusterStarts = StringInfo.ParseCombiningCharacters(text);
        int clusterIndex = Array.BinarySearch(clusterStarts, Math.Min(characterIndex, text.Length - 1));
        if (clusterIndex < 0)
            clusterIndex = ~clusterIndex - 1;

        int clusterStart = clusterStarts[clusterIndex];
        int clusterEnd = clusterIndex + 1 < clusterStarts.Length
            ? clusterStarts[clusterIndex + 1]
            : text.Length;
        Rect leadingCaret = editor.GetRectFromCharacterIndex(clusterStart, false);
        Rect trailingCaret = editor.GetRectFromCharacterIndex(clusterEnd - 1, true);
        if (leadingCaret.IsEmpty || trailingCaret.IsEmpty)
            return -1;

        // The pointer goes to whichever cluster edge, the trailing or the leading caret, is
        // nearer, and a tie goes to the leading edge.
        return DistanceToCaret(point, trailingCaret) < DistanceToCaret(point, leadingCaret)
            ? clusterEnd
            : clusterStart;
    }

    /// <summary>
    /// This returns a squared distance that is only compared: it uses the horizontal gap to the
    /// caret's X, and a vertical gap only outside the caret's top-to-bottom span.
    /// </summary>
    private static double DistanceToCaret(Point point, Rect caret)
    {
        double dx = point.X - caret.X;
        double dy = point.Y < caret.Top
            ? caret.Top - point.Y
            : point.Y > caret.Bottom
                ? point.Y - caret.Bottom
                : 0.0;
        return dx * dx + dy * dy;
    }

    private static Brush CreateHitTestBackground()
    {
        SolidColorBrush brush = new(Color.FromArgb(1, 0, 0, 0));
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// Grows the inline editor viewport to fit its content without shrinking it
/// while the user types.
/// </summary>
internal static class InlineTextEditorViewportPolicy
{
    private const int MinimumWidth = 320;
    private const int MinimumHeight = 80;
    private const int HorizontalBreathingRoom = 12;
    private const int VerticalBreathingRoom = 8;

    /// <summary>
    /// The result never falls below the current size, clamped to 1..4096, or below the 320×80
    /// minimum. A required 400×50 at a current 320×80 gives width max(320, 412) = 412 and height
    /// 80.
    /// </summary>
    internal static (int Width, int Height) Stabilize(
        int requiredWidth,
        int requiredHeight,
        int currentWidth,
        int currentHeight)
    {
        int width = Math.Max(
            Math.Max(MinimumWidth, Math.Clamp(currentWidth, 1, 4096)),
            Math.Clamp(requiredWidth + HorizontalBreathingRoom, 1, 4096));
        int height = Math.Max(
            Math.Max(MinimumHeight, Math.Clamp(currentHeight, 1, 4096)),
            Math.Clamp(requiredHeight + VerticalBreathingRoom, 1, 4096));
        return (Math.Clamp(width, 1, 4096), Math.Clamp(height, 1, 4096));
    }
}

internal readonly record struct InlineEditorPopupGeometry(
    Rect PopupRect,
    Rect EditorRect,
    double RotationDegrees);

/// <summary>
/// Computes the popup that hosts a possibly rotated inline text editor.
/// </summary>
internal static class InlineTextEditorGeometry
{
    internal static InlineEditorPopupGeometry CalculatePopupGeometry(
        Rect editorScreenRect,
        double rotationDegrees)
    {
        // A non-finite rotation is treated as 0, and rotations within 0.0001 degrees use the
        // rectangle as given, with the editor at the popup's origin.
        double rotation = double.IsFinite(rotationDegrees) ? rotationDegrees : 0.0;
        if (Math.Abs(rotation) <= 0.0001)
        {
            return new InlineEditorPopupGeometry(
                editorScreenRect,
                new Rect(0.0, 0.0, editorScreenRect.Width, editorScreenRect.Height),
                0.0);
        }

        // The corners are rotated about the rectangle's centre, and the popup is their
        // axis-aligned bounding box with a 2-pixel margin on every side.
        Point centre = new(
            editorScreenRect.X + editorScreenRect.Width * .5,
            editorScreenRect.Y + editorScreenRect.Height * .5);
        RotateTransform rotate = new(rotation, centre.X, centre.Y);
        Point[] corners =
        {
            rotate.Transform(editorScreenRect.TopLeft),
            rotate.Transform(editorScreenRect.TopRight),
            rotate.Transform(editorScreenRect.BottomRight),
            rotate.Transform(editorScreenRect.BottomLeft)
        };

        double minX = corners.Min(point => point.X);
        double minY = corners.Min(point => point.Y);
        double maxX = corners.Max(point => point.X);
        double maxY = corners.Max(point => point.Y);
        Rect popupRect = new(
            minX - 2.0,
            minY - 2.0,
            Math.Max(1.0, maxX - minX + 4.0),
            Math.Max(1.0, maxY - minY + 4.0));

        // The editor rectangle keeps its unrotated size and is placed relative to the popup
        // origin. A 100×20 editor at the origin turned 90° gives a popup of (38, -42, 24, 104) and
        // an editor rectangle at (-38, 42).
        return new InlineEditorPopupGeometry(
            popupRect,
            new Rect(
                editorScreenRect.X - popupRect.X,
                editorScreenRect.Y - popupRect.Y,
                editorScreenRect.Width,
                editorScreenRect.Height),
            rotation);
    }
}
