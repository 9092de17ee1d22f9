/*
 * Runs smoke checks that the interactive parts of board objects still line up with what is drawn
 * when the objects are rotated and mirrored. Run builds a table, a gauge, a code-block text item
 * and an audio item. For each pose it maps a known content point to world space with
 * ContentToWorldPoint and asks the matching canvas or renderer hit test to recover the same cell,
 * value or button. Non-public members are reached through reflection by name. A failed condition
 * throws InvalidOperationException with a message naming the broken behaviour. The live media
 * surfaces are checked once, after the pose sweep.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using InRef.Controls;
using InRef.ViewModels;
using static InRef.ViewModels.ImageItemViewModel;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Exercises typed tables, widgets, and mirrored-selection hit-testing with reflection in every axis and rotation.
/// </summary>
internal static class BoardMirrorInteractionRegressionChecks
{
    internal static void Run()
    {
        var table = Item(BoardObjectKind.Table);
        table.SetTableData(3, 4, Enumerable.Range(0, 12).Select(index => $"Cell {index}"), true);
        var gauge = Item(BoardObjectKind.Gauge); gauge.GaugeStyle = GaugeStyleKind.Scale;
        var text = Item(BoardObjectKind.Text); text.IsCodeBlock = true; text.TextContent = "const mirrored = true;";
        var audio = Item(BoardObjectKind.Audio); audio.PackedPackagePath = "mirror-regression.inref"; audio.PackedAssetId = "audio-regression";
        // Three rotations times two horizontal flips times two vertical flips gives 12 poses, and
        // all four items share each pose.
        foreach (double rotation in new[] { 0, 31, -67 }) foreach (bool flipX in new[] { false, true }) foreach (bool flipY in new[] { false, true })
        {
            foreach (var item in new[] { table, gauge, text, audio }) { item.Rotation = rotation; item.FlipHorizontal = flipX; item.FlipVertical = flipY; }
            CheckTable(table); CheckGauge(gauge); CheckTextPlacement(text);
            // The copy button rectangle is in content space. Its centre is mapped through the
            // item's transform first, so HitTestCopy passes only if it undoes the same rotation
            // and flips.
            var copy = (Rect)InvokeStatic(typeof(CodeBlockRenderer), "GetCodeBlockCopyButtonWorldRect", text)!;
            Require(CodeBlockRenderer.HitTestCopy(text, text.ContentToWorldPoint(Center(copy))), "Mirrored code copy button does not respond at its visible position.");
            // The layout is taken from the item's world bounds at scale 1, the same 1d the hit
            // tests below receive. Its type is not used directly, so PlayButton and SeekBar are
            // read as properties by name.
            var layout = InvokeStatic(typeof(BoardAudioRenderer), "GetLayout", audio.WorldBounds, audio, 1d)!;
            var playButton = (Rect)layout.GetType().GetProperty("PlayButton")!.GetValue(layout)!;
            var seek = (Rect)layout.GetType().GetProperty("SeekBar")!.GetValue(layout)!;
            Require(BoardAudioRenderer.HitTestPlayButton(audio, audio.ContentToWorldPoint(Center(playButton)), 1d), "Mirrored audio play button does not respond at its visible position.");
            double seekPosition = double.NaN;
            // A point 23% along the seek bar from its left edge must report 0.23. Under a
            // horizontal flip that point shows on the other side, so a test that reads screen x
            // directly would give 0.77.
            var point = audio.ContentToWorldPoint(new Point(seek.Left + seek.Width * 0.23, Center(seek).Y));
            Require(BoardAudioRenderer.TryHitSeekBar(audio, point, 1d, out seekPosition) && Math.Abs(seekPosition - 0.23) < 0.0001, "Mirrored audio seek bar seeks in the wrong direction.");
        }
        CheckLiveSurfaces();
    }

    /// <summary>
    /// Every item is 400 by 240 at (53, 89) with scale 1.25, so bounds are neither at the origin
    /// nor at unit scale.
    /// </summary>
    private static ImageItemViewModel Item(BoardObjectKind kind) => new(string.Empty, new Models.FileStamp(0, 0), 400, 240) { Kind = kind, X = 53, Y = 89, Scale = 1.25 };

    private static void CheckTable(ImageItemViewModel item)
    {
        var bounds = item.WorldBounds;
        for (int row = 0; row < item.TableRowCount; row++) for (int column = 0; column < item.TableColumnCount; column++)
        {
            // This is the centre of each cell. For example, with four columns column 2 sits at
            // Left + 2.5 * Width / 4.
            var content = new Point(bounds.Left + (column + 0.5) * bounds.Width / item.TableColumnCount, bounds.Top + (row + 0.5) * bounds.Height / item.TableRowCount);
            var screen = item.ContentToWorldPoint(content);
            // The array is kept so that MethodInfo.Invoke can write the method's row and column
            // out values back into slots 2 and 3.
            var args = new object?[] { item, screen, 0, 0 };
            Require((bool)InvokeStatic(typeof(BoardCanvas), "TryGetTableCellAtWorldPoint", args)! && (int)args[2]! == row && (int)args[3]! == column, "A mirrored table click activated another cell.");
            // A 10-unit square around the transformed point stands in for the visible area. The
            // viewport computed from it must still contain the untransformed cell centre.
            var screenBand = new Rect(screen.X - 5, screen.Y - 5, 10, 10);
            Require(BoardTableRenderer.GetLocalViewport(item, bounds, screenBand).Contains(content), "Mirrored table viewport culling discarded a visible cell.");
        }
    }

    private static void CheckGauge(ImageItemViewModel item)
    {
        var bounds = item.WorldBounds;
        var target = new Point(bounds.Left + bounds.Width * 0.5139, bounds.Top + bounds.Height * 0.635);
        var screen = item.ContentToWorldPoint(target);
        var local = (Point)InvokeStatic(typeof(BoardCanvas), "GaugeLocalPoint", item, screen)!;
        // The expected 0.27 is fixed for this target point. It holds only if GaugeLocalPoint
        // cancels the rotation and flips before TryValue reads the point.
        Require(BoardGaugeRenderer.TryValue(item, local, "mirror-user", out var value) && Math.Abs(value - 0.27) < 0.0001, "Mirrored gauge input does not match the visible value.");
    }

    private static void CheckLiveSurfaces()
    {
        var video = new BoardVideoOverlayHost();
        var model = new BoardModelOverlayHost();
        var item = Item(BoardObjectKind.Video);
        var bounds = new Rect(15, 25, 320, 180);
        // The player's callbacks do nothing. It is disposed in finally, so a failed Require does
        // not leave it alive.
        var player = new BoardInlineVideoPlayer(item, _ => { }, _ => { }, (_, _) => { });
        try
        {
            foreach (bool flipX in new[] { true, false }) foreach (bool flipY in new[] { true, false })
            {
                item.FlipHorizontal = flipX; item.FlipVertical = flipY;
                foreach (object surface in new object[] { video, model })
                {
                    Invoke(surface, "PositionFrame", bounds, 29d, item);
                    var reflection = (System.Windows.Media.ScaleTransform)Field(surface, "_contentReflection")!;
                    // Each overlay host keeps its reflection in a private ScaleTransform, which
                    // must be -1 on each flipped axis and 1 otherwise.
                    Require(reflection.ScaleX == (flipX ? -1 : 1) && reflection.ScaleY == (flipY ? -1 : 1), "Live media reflection did not track the board object.");
                }
                player.Update(item, bounds, 29d, false);
                var frame = player.Frame;
                // The local point (10, 20) is reflected first, for example to (-10, 20) when
                // flipped horizontally, and then rotated 29 degrees. The frame's transform must
                // match that order.
                var local = new Point(flipX ? -10 : 10, flipY ? -20 : 20);
                var expected = new System.Windows.Media.RotateTransform(29d).Transform(local);
                var actual = frame.RenderTransform.Transform(new Point(10, 20));
                Require((actual - expected).Length < 0.0001, "Inline video reflection must be applied before card rotation.");
                // Reflection must live only on the frame, so the media element's own transform
                // stays identity.
                Require(player.Media.RenderTransform.Value.IsIdentity, "Inline frame capture would include a second reflection.");
            }
            var mediaContent = (System.Windows.Controls.Grid)Field(video, "_mediaContentHost")!;
            var plate = (System.Windows.Controls.Border)Field(video, "_messagePlate")!;
            // The status plate must sit outside the mirrored media host so its text is not
            // flipped.
            Require(!mediaContent.Children.Contains(plate), "Video status text was mirrored with the media.");
        }
        finally { player.Dispose(); }
    }

    private static void CheckTextPlacement(ImageItemViewModel item)
    {
        var canvas = new BoardCanvas();
        var body = CodeBlockRenderer.GetBodyWorldRect(item);
        var sourceCenter = item.ContentToWorldPoint(Center(body));
        // This rebuilds an axis-aligned rectangle of body size centred on the transformed body
        // centre. Only the centres of the two rectangles are compared.
        var source = new Rect(sourceCenter.X - body.Width * 0.5, sourceCenter.Y - body.Height * 0.5, body.Width, body.Height);
        var screenBounds = (Rect)Invoke(canvas, "WorldRectToScreenRect", source)!;
        var editor = (Rect)Invoke(canvas, "GetInlineEditorScreenRect", item, item.WorldBounds, false)!;
        Require((Center(editor) - Center(screenBounds)).Length < 0.0001, "The readable code editor was not placed over the mirrored code body.");
    }

    private static Point Center(Rect rect) => new(rect.Left + rect.Width * 0.5, rect.Top + rect.Height * 0.5);
    /// <summary>
    /// These helpers look members up by name. A missing member makes the lookup return null, and
    /// the following call then throws.
    /// </summary>
    private static object? Field(object instance, string name) => instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(instance);
    private static object? Invoke(object instance, string name, params object?[] arguments) => instance.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(instance, arguments);
    private static object? InvokeStatic(Type type, string name, params object?[] arguments) => type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, arguments);
    /// <summary>
    /// Every check in this class fails through this method, so a smoke run stops at the first
    /// broken behaviour.
    /// </summary>
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
}
